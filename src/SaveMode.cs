namespace ODX.Core
{
    /// <summary>
    /// Complete sends every row. The other modes send only changed rows and differ in how the
    /// provider handles concurrency.
    /// </summary>
    public enum SaveMode
    {
        ConcurrentFast,
        Concurent,
        Overwrite,
        Complete
    }
}
