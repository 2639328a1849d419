namespace SWModules
{
    /// <summary>
    /// Byte arrays of text used as separators in data written to files.
    /// </summary>
    public static class Literals
    {
        public static readonly byte[] spaceBA = new byte[] { 0x20 };
        public static readonly byte[] crlfBA = new byte[] { 0x0D, 0x0A };
    }
}
