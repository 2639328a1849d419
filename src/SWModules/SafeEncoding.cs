using System;
using System.Text;

namespace SWModules
{
    /// <summary>
    /// UTF-8 decoding as NETMF did it: the text ends at the first 0 byte, and decoding never
    /// throws (invalid bytes become U+FFFD).
    /// </summary>
    public static class SafeEncoding
    {
        /// <summary>
        /// The encoding for text written to files; invalid input is replaced, not thrown on.
        /// </summary>
        public static readonly Encoding UTF8 = new UTF8Encoding(false, false);

        /// <summary>
        /// Decodes bytes up to, not including, the first 0 byte (or all of them when there is
        /// none). A null array gives no characters.
        /// </summary>
        public static char[] GetChars(byte[] bytes)
        {
            if (bytes == null)
                return new char[0];

            int length = Array.IndexOf(bytes, (byte)0);
            if (length < 0)
                length = bytes.Length;

            try
            {
                return UTF8.GetChars(bytes, 0, length);
            }
            catch
            {
                return new char[0];
            }
        }
    }
}
