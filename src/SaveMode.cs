namespace ODX.Core
{
    /// <summary>
    /// Complete and CompleteStatic send every row; CompleteStatic is saved through the data
    /// adapter and command builder. The other modes send only changed rows and differ in how the
    /// provider handles concurrency.
    /// </summary>
    public enum SaveMode
    {
        ConcurrentFast,
        Concurent,
        Overwrite,
        Complete,
        CompleteStatic
    }
}
