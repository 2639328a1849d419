namespace SWModules
{
    /// <summary>
    /// Size of the queue record a serial port fills; the value is the record length in bytes.
    /// </summary>
    public enum ArraySize
    {
        SMALL = 512,
        MEDIUM = 1024,
        LARGE = 2048
    }
}
