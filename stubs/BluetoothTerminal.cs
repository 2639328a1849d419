// Stand-in for the Bluetooth module on COM4 (power channel 3) and the operator's terminal at its far
// end: each line typed on standard input goes to the firmware as "line\r\n", and what the firmware
// writes appears on standard output. A test types and reads through the same link.
using System;
using System.Text;
using System.Threading;

namespace Stubs
{
    public sealed class BluetoothTerminal : SerialDevice
    {
        /// <summary>The text kept for ReceivedText; older text is dropped past this length.</summary>
        private const int maxKept = 65536;

        private readonly object sync = new object();
        private readonly StringBuilder received = new StringBuilder();

        public BluetoothTerminal()
            : base("COM4", 3)
        {
            Thread reader = new Thread(ReadStandardInput);
            reader.IsBackground = true;
            reader.Name = "terminal input";
            reader.Start();
        }

        /// <summary>What the firmware sent since the last Type, without the NUL padding.</summary>
        public string ReceivedText
        {
            get { lock (sync) return received.ToString(); }
        }

        /// <summary>The operator types a line; it reaches the firmware only while the module is
        /// powered.</summary>
        public void Type(string line)
        {
            lock (sync)
                received.Clear();
            if (!Powered)
                System.Console.Error.WriteLine("(Bluetooth module unpowered: \"" + line + "\" not sent)");
            Send(line + "\r\n");
        }

        /// <summary>The operator types text one key at a time: each character goes out on its own.</summary>
        public void Keys(string text)
        {
            lock (sync)
                received.Clear();
            foreach (char key in text)
            {
                Send(key.ToString());
                Thread.Sleep(5);
            }
        }

        /// <summary>Waits until the text received since the last Type contains the given text.</summary>
        public bool WaitFor(string text, TimeSpan timeout)
        {
            DateTime deadline = DateTime.UtcNow + timeout;
            lock (sync)
            {
                while (received.ToString().IndexOf(text, StringComparison.Ordinal) < 0)
                {
                    TimeSpan left = deadline - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero)
                        return false;
                    Monitor.Wait(sync, left);
                }
                return true;
            }
        }

        protected override void Received(byte[] data, int count)
        {
            StringBuilder screen = new StringBuilder(count);
            lock (sync)
            {
                for (int i = 0; i < count; i++)
                {
                    char c = (char)data[i];
                    if (c == '\0')
                        continue;
                    received.Append(c);
                    if (c != '\r')
                        screen.Append(c);
                }
                if (received.Length > maxKept)
                    received.Remove(0, received.Length - maxKept / 2);
                Monitor.PulseAll(sync);
            }
            if (screen.Length > 0)
            {
                System.Console.Out.Write(screen.ToString());
                System.Console.Out.Flush();
            }
        }

        /// <summary>Standard input closed or redirected from nothing ends the typing, not the link.</summary>
        private void ReadStandardInput()
        {
            try
            {
                string line;
                while ((line = System.Console.In.ReadLine()) != null)
                    Type(line);
            }
            catch (Exception)
            {
            }
        }
    }
}
