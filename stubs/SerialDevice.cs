// Part of the board stand-in: the base of the instruments on the native serial ports. Each one sits on
// the master side of its port's pseudo-terminal and answers only while its power channel is on.
using System;
using System.Text;

namespace Stubs
{
    public abstract class SerialDevice
    {
        private readonly Pty pty;
        private readonly StringBuilder line = new StringBuilder();

        /// <summary>The motherboard power channel that feeds this instrument (0: always powered).</summary>
        public int PowerChannel { get; private set; }

        protected SerialDevice(string portName, int powerChannel)
        {
            PowerChannel = powerChannel;
            pty = new Pty(portName);
            pty.Received = delegate(byte[] data, int count)
            {
                if (Powered)
                    Received(data, count);
            };
        }

        public bool Powered
        {
            get { return PowerChannel == 0 || Board.ChannelPowered(PowerChannel); }
        }

        /// <summary>Sends text to the firmware in one write; an unpowered instrument sends nothing.</summary>
        protected void Send(string text)
        {
            Send(Encoding.ASCII.GetBytes(text));
        }

        protected void Send(byte[] bytes)
        {
            if (Powered)
                pty.Write(bytes);
        }

        /// <summary>Raw bytes from the firmware. By default they are cut into lines at CR or LF.</summary>
        protected virtual void Received(byte[] data, int count)
        {
            for (int i = 0; i < count; i++)
            {
                char c = (char)data[i];
                if (c == '\r' || c == '\n')
                {
                    if (line.Length > 0)
                    {
                        string text = line.ToString();
                        line.Clear();
                        Line(text);
                    }
                }
                else
                {
                    line.Append(c);
                }
            }
        }

        /// <summary>One command line from the firmware, without its terminator.</summary>
        protected virtual void Line(string text)
        {
        }
    }
}
