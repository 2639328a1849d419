// Part of the board stand-in: a pseudo-terminal per serial port. The firmware opens the link COMn in the
// working directory with the real System.IO.Ports.SerialPort; the device stand-in works the master side.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace Stubs
{
    /// <summary>
    /// Opens a pseudo-terminal master, grants and unlocks it, opens the slave side in raw mode, and
    /// replaces any file or link at the given name with a symbolic link to the slave path. A
    /// background thread reads the master in chunks of up to 4096 bytes and passes each one to
    /// Received. Handler exceptions are printed to standard error, and a failed read is retried
    /// after 10 ms. Write keeps writing under a lock until every byte is sent or a write fails.
    /// </summary>
    public sealed class Pty
    {
        private const int O_RDWR = 2;
        private const int O_NOCTTY = 0x100;
        private const int TCSANOW = 0;

        [DllImport("libc", SetLastError = true)] private static extern int posix_openpt(int flags);
        [DllImport("libc", SetLastError = true)] private static extern int grantpt(int fd);
        [DllImport("libc", SetLastError = true)] private static extern int unlockpt(int fd);
        [DllImport("libc", SetLastError = true)] private static extern IntPtr ptsname(int fd);
        [DllImport("libc", SetLastError = true)] private static extern int open(string path, int flags);
        [DllImport("libc", SetLastError = true)] private static extern IntPtr read(int fd, byte[] buffer, IntPtr count);
        [DllImport("libc", SetLastError = true)] private static extern IntPtr write(int fd, byte[] buffer, IntPtr count);
        [DllImport("libc", SetLastError = true)] private static extern int tcgetattr(int fd, byte[] termios);
        [DllImport("libc", SetLastError = true)] private static extern int tcsetattr(int fd, int actions, byte[] termios);
        [DllImport("libc")] private static extern void cfmakeraw(byte[] termios);

        private readonly int master;
        private readonly int slave;
        private readonly object writeLock = new object();

        public string LinkName { get; private set; }
        public string SlavePath { get; private set; }

        /// <summary>Called on the reader thread with each chunk of bytes the firmware wrote.</summary>
        public Action<byte[], int> Received;

        public Pty(string linkName)
        {
            LinkName = linkName;
            master = posix_openpt(O_RDWR | O_NOCTTY);
            if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0)
                throw new IOException("no pseudo-terminal for " + linkName);
            SlavePath = Marshal.PtrToStringAnsi(ptsname(master));

            // The board holds the slave side open itself, raw, so the master never sees a hang-up
            // while the firmware's port is closed, and nothing is echoed back.
            slave = open(SlavePath, O_RDWR | O_NOCTTY);
            byte[] termios = new byte[256];
            if (slave >= 0 && tcgetattr(slave, termios) == 0)
            {
                cfmakeraw(termios);
                tcsetattr(slave, TCSANOW, termios);
            }

            if (File.Exists(linkName) || new FileInfo(linkName).LinkTarget != null)
                File.Delete(linkName);
            File.CreateSymbolicLink(linkName, SlavePath);

            Thread reader = new Thread(ReadLoop);
            reader.IsBackground = true;
            reader.Name = linkName + " device";
            reader.Start();
        }

        public void Write(byte[] bytes)
        {
            lock (writeLock)
            {
                int done = 0;
                while (done < bytes.Length)
                {
                    byte[] rest = done == 0 ? bytes : bytes.AsSpan(done).ToArray();
                    long n = (long)write(master, rest, (IntPtr)rest.Length);
                    if (n <= 0)
                        return;
                    done += (int)n;
                }
            }
        }

        private void ReadLoop()
        {
            byte[] buffer = new byte[4096];
            while (true)
            {
                long n = (long)read(master, buffer, (IntPtr)buffer.Length);
                if (n <= 0)
                {
                    Thread.Sleep(10);
                    continue;
                }
                Action<byte[], int> handler = Received;
                if (handler != null)
                {
                    try
                    {
                        handler(buffer, (int)n);
                    }
                    catch (Exception e)
                    {
                        System.Console.Error.WriteLine(LinkName + " stand-in: " + e.Message);
                    }
                }
            }
        }
    }
}
