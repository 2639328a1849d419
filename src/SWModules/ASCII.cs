namespace SWModules
{
    /// <summary>
    /// ASCII control and space byte values.
    /// </summary>
    public static class ASCII
    {
        public const byte LF = 0x0A;
        public const byte CR = 0x0D;
        public const byte SPACE = 0x20;
    }
}
