namespace SWModules
{
    /// <summary>
    /// State of a wait for a response: not armed, waiting, the response arrived, or an error
    /// (timeout).
    /// </summary>
    public enum WfrState
    {
        Uninitialized,
        Waiting,
        Arrived,
        Error
    }
}
