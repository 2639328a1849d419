using System;
using System.IO;
using System.Text;
using System.Threading;
using HWModules;

namespace SWModules
{
    /// <summary>
    /// A data session over a serial port's raw byte stream, such as a modem data call. While a
    /// session is connected the port's default data handler is released, so the session reads
    /// the bytes itself.
    /// </summary>
    public class PosixSession
    {
        /// <summary>
        /// Bytes read at most per poll, and sent per write.
        /// </summary>
        private const int chunkSize = 512;

        /// <summary>
        /// ExpectEither keeps at most this many received characters to search.
        /// </summary>
        private const int maxReceivedLength = 2048;

        /// <summary>
        /// Pause between polls of the port while waiting.
        /// </summary>
        private const int pollMilliseconds = 50;

        private readonly NativeUART port;
        private readonly byte[] readBytes = new byte[chunkSize];
        private readonly StringBuilder received = new StringBuilder(maxReceivedLength);
        private readonly StringBuilder sbTemp = new StringBuilder(128);

        /// <summary>
        /// When set, SendFile ends each file with CR LF.
        /// </summary>
        public bool bSendExtraCRLF;

        public PosixSession(NativeUART port)
        {
            this.port = port;
        }

        /// <summary>
        /// Reads the port until one of the three strings appears in what was read.
        /// </summary>
        /// <param name="timeoutSeconds">How long to wait, in seconds.</param>
        /// <returns>The index (0, 1 or 2) of the string seen first in the stream, or -1 when none
        /// appeared in time. A null or empty string is never matched.</returns>
        public int ExpectEither(int timeoutSeconds, string s0, string s1, string s2)
        {
            string[] expected = new string[] { s0, s1, s2 };
            DateTime endTime = DateTime.Now.AddSeconds(timeoutSeconds);
            received.Clear();

            while (true)
            {
                int count = readAvailable();
                if (count > 0)
                {
                    received.Append(SafeEncoding.UTF8.GetChars(readBytes, 0, count));
                    if (received.Length > maxReceivedLength)
                        received.Remove(0, received.Length - maxReceivedLength);

                    string text = received.ToString();
                    int found = -1;
                    int foundAt = int.MaxValue;
                    for (int i = 0; i < expected.Length; i++)
                    {
                        if (expected[i] == null || expected[i].Length == 0)
                            continue;
                        int at = text.IndexOf(expected[i], StringComparison.Ordinal);
                        if (at >= 0 && at < foundAt)
                        {
                            found = i;
                            foundAt = at;
                        }
                    }
                    if (found >= 0)
                        return found;
                }

                if (DateTime.Now >= endTime)
                    break;
                if (count == 0)
                    Thread.Sleep(pollMilliseconds);
            }

            sbTemp.Clear();
            sbTemp.Append("PosixSession: no expected response within ");
            sbTemp.Append(timeoutSeconds.ToString());
            sbTemp.Append(" s");
            EngrLogger.writeToColumns(new object[] { sbTemp.ToString() });
            return -1;
        }

        /// <summary>
        /// Writes the file's bytes to the port in chunks, then CR LF when bSendExtraCRLF is set.
        /// </summary>
        /// <returns>The number of file bytes sent, or -1 on an error (logged).</returns>
        public int SendFile(string path)
        {
            int total = 0;
            byte[] chunk = new byte[chunkSize];

            try
            {
                using (FileStream file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    int count;
                    while ((count = file.Read(chunk, 0, chunk.Length)) > 0)
                    {
                        port.Write(chunk, 0, count);
                        total += count;
                    }
                }

                if (bSendExtraCRLF)
                    port.Write(Literals.crlfBA, 0, Literals.crlfBA.Length);
            }
            catch (Exception ex)
            {
                sbTemp.Clear();
                sbTemp.Append("ERROR: PosixSession SendFile ");
                sbTemp.Append(path);
                sbTemp.Append(": ");
                sbTemp.Append(ex.Message);
                EngrLogger.writeToColumns(new object[] { sbTemp.ToString() });
                return -1;
            }

            sbTemp.Clear();
            sbTemp.Append("PosixSession sent ");
            sbTemp.Append(path);
            sbTemp.Append(", bytes: ");
            sbTemp.Append(total.ToString());
            EngrLogger.writeToColumns(new object[] { sbTemp.ToString() });
            return total;
        }

        /// <summary>
        /// Reads what the port holds now, up to one chunk; 0 when nothing is there or the read
        /// fails.
        /// </summary>
        private int readAvailable()
        {
            try
            {
                if (!port.IsOpen)
                    return 0;

                int count = port.BytesToRead;
                if (count <= 0)
                    return 0;
                if (count > readBytes.Length)
                    count = readBytes.Length;

                return port.Read(readBytes, 0, count);
            }
            catch
            {
                return 0;
            }
        }
    }
}
