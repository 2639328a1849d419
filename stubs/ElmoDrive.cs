// Stand-in for the Elmo Twitter motor drive of the buoyancy pump on COM2 (power channel 2): it takes the
// firmware's ';'-terminated commands and runs the pump motor at the jog velocity, which the float model
// turns into bellows travel while the valve is open.
using System;
using System.Globalization;
using System.Text;
using System.Threading;

namespace Stubs
{
    public sealed class ElmoDrive : SerialDevice
    {
        /// <summary>Status register bit: the motor is enabled (MO=1).</summary>
        private const int motorOnBit = 0x10;

        private readonly StringBuilder command = new StringBuilder();
        private readonly object sync = new object();
        private readonly Timer powerWatch;
        private int jogVelocity;

        public ElmoDrive()
            : base("COM2", 2)
        {
            // A drive that loses its power stops the motor and forgets MO=1.
            powerWatch = new Timer(delegate
            {
                if (!Powered)
                    Halt();
            }, null, 200, 200);
        }

        /// <summary>MO=1 and not yet MO=0.</summary>
        public bool MotorOn { get; private set; }

        protected override void Received(byte[] data, int count)
        {
            for (int i = 0; i < count; i++)
            {
                char c = (char)data[i];
                if (c == ';')
                {
                    string text = command.ToString().Trim().ToUpperInvariant();
                    command.Clear();
                    Command(text);
                }
                else
                {
                    command.Append(c);
                }
            }
        }

        private void Command(string text)
        {
            lock (sync)
            {
                int value;
                if (text == "MO=1")
                {
                    MotorOn = true;
                }
                else if (text == "MO=0")
                {
                    Halt();
                }
                else if (text.StartsWith("JV=", StringComparison.Ordinal)
                    && int.TryParse(text.Substring(3), NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
                {
                    jogVelocity = value;
                }
                else if (text == "BG")
                {
                    // The jog velocity takes effect on BG, and only with the motor enabled.
                    if (MotorOn)
                        Board.Float.JogVelocity = jogVelocity;
                }
                else if (text == "ST")
                {
                    Board.Float.JogVelocity = 0;
                }
                else if (text == "SR")
                {
                    Send((MotorOn ? motorOnBit : 0).ToString(CultureInfo.InvariantCulture) + ";");
                }
            }
        }

        private void Halt()
        {
            lock (sync)
            {
                MotorOn = false;
                Board.Float.JogVelocity = 0;
            }
        }
    }
}
