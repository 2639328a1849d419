namespace SWModules
{
    /// <summary>
    /// Handles one received message. The message queue's consumer thread calls it with the
    /// queued copy of the record.
    /// </summary>
    public delegate void ProcessMessage(QRecord qRecord);
}
