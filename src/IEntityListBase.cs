namespace ODX.Core
{
    /// <summary>
    /// Marks the list interfaces, so list properties are recognised when mapping and building
    /// proxies.
    /// </summary>
    public interface IEntityListBase
    {
    }
}
