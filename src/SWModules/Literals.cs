namespace SWModules
{
    /// <summary>
    /// Byte arrays of text used as separators in data written to files and ports.
    /// </summary>
    public static class Literals
    {
        public static readonly byte[] spaceBA = new byte[] { ASCII.SPACE };
        public static readonly byte[] crlfBA = new byte[] { ASCII.CR, ASCII.LF };
    }
}
