using System;
using System.Text;

namespace SWModules
{
    /// <summary>
    /// Field extraction, array comparison and POSIX time helpers.
    /// </summary>
    public static class Utils
    {
        private static readonly DateTime posixEpoch = new DateTime(1970, 1, 1, 0, 0, 0);

        /// <summary>
        /// Copies field fieldNum (0-based) of src, where fields are separated by separator, into
        /// dst. The line, and so the last field, ends at a 0 byte, a CR or an LF, so the copied
        /// field never carries the line end. The rest of dst after the field is zeroed, so the
        /// field is zero-terminated whenever dst has room for it, and no old text is left behind.
        /// At most dst.Length bytes are copied.
        /// </summary>
        /// <returns>The number of bytes copied; 0 when the field is empty or there is no such
        /// field (dst is then all zeros).</returns>
        public static int getField(byte[] src, byte separator, int fieldNum, ref byte[] dst)
        {
            if (dst == null)
                return 0;

            if (src == null || fieldNum < 0)
            {
                Array.Clear(dst, 0, dst.Length);
                return 0;
            }

            // Skip to the start of the wanted field.
            int index = 0;
            int field = 0;
            while (field < fieldNum)
            {
                if (index >= src.Length || isLineEnd(src[index]))
                {
                    Array.Clear(dst, 0, dst.Length);
                    return 0;
                }
                if (src[index] == separator)
                    field++;
                index++;
            }

            // The field runs to the next separator or the end of the line.
            int start = index;
            while (index < src.Length && src[index] != separator && !isLineEnd(src[index]))
                index++;

            int length = index - start;
            if (length > dst.Length)
                length = dst.Length;

            Array.Copy(src, start, dst, 0, length);
            Array.Clear(dst, length, dst.Length - length);

            return length;
        }

        /// <summary>
        /// Appends field fieldNum (0-based) of src, where fields are separated by separator, to
        /// dst. As in the byte version the text ends at a '\0', a CR or an LF. Callers clear dst
        /// first.
        /// </summary>
        /// <exception cref="ArgumentOutOfRangeException">src has no field fieldNum.</exception>
        public static void getField(StringBuilder src, char separator, int fieldNum, ref StringBuilder dst)
        {
            if (dst == null)
                dst = new StringBuilder();

            if (src == null || fieldNum < 0)
                throw new ArgumentOutOfRangeException("fieldNum");

            int index = 0;
            int field = 0;
            while (field < fieldNum)
            {
                if (index >= src.Length || isLineEnd(src[index]))
                    throw new ArgumentOutOfRangeException("fieldNum");
                if (src[index] == separator)
                    field++;
                index++;
            }

            while (index < src.Length && src[index] != separator && !isLineEnd(src[index]))
            {
                dst.Append(src[index]);
                index++;
            }
        }

        /// <summary>
        /// True when length bytes of a from aOffset equal length bytes of b from bOffset. A range
        /// that does not fit in its array gives false.
        /// </summary>
        public static bool CompareArray(byte[] a, int aOffset, byte[] b, int bOffset, int length)
        {
            if (a == null || b == null || aOffset < 0 || bOffset < 0 || length < 0)
                return false;
            if (aOffset + length > a.Length || bOffset + length > b.Length)
                return false;

            for (int i = 0; i < length; i++)
            {
                if (a[aOffset + i] != b[bOffset + i])
                    return false;
            }
            return true;
        }

        /// <summary>
        /// POSIX seconds (since 1970-01-01 00:00:00) of the board's clock now. The board keeps
        /// UTC, so DateTime.Now is taken as it is.
        /// </summary>
        public static uint SecondsSinceEpoch
        {
            get
            {
                return dateTimeToPosixTime(DateTime.Now);
            }
        }

        /// <summary>
        /// Seconds from 1970-01-01 00:00:00 to dateTime, whose time is taken as UTC; a time before
        /// 1970 gives 0.
        /// </summary>
        public static uint dateTimeToPosixTime(DateTime dateTime)
        {
            double seconds = (dateTime - posixEpoch).TotalSeconds;
            if (seconds <= 0)
                return 0;
            if (seconds >= uint.MaxValue)
                return uint.MaxValue;
            return (uint)seconds;
        }

        private static bool isLineEnd(byte b)
        {
            return (b == 0) || (b == ASCII.CR) || (b == ASCII.LF);
        }

        private static bool isLineEnd(char c)
        {
            return (c == '\0') || (c == '\r') || (c == '\n');
        }
    }
}
