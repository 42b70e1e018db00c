/*
 * Two kinds of filtering a pager can apply.
 */
namespace ODX.Core
{
    public enum PagerFilterType
    {
        Filter,
        Select
    }
}
