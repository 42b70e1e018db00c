/*
 * Where a provider sorts null values relative to others.
 */
namespace ODX.Core
{
    public enum NullsPosition
    {
        Undefined,
        Minimum,
        Maximum
    }
}
