// Stand-in for the WET Labs ECO FLBB fluorometer and backscatter meter on COM5 (power channel 5): '!'
// stops sampling, "$pkt n" and "$ave n" set it up, and "$run" starts a stream of about one line a second
// whose counts follow the float model's pressure.
using System;
using System.Globalization;
using System.Text;
using System.Threading;

namespace Stubs
{
    public sealed class Flbb : SerialDevice
    {
        private const int fluorescenceWavelength = 695;
        private const int scatteringWavelength = 700;

        private readonly StringBuilder command = new StringBuilder();
        private readonly object sync = new object();
        private readonly Timer stream;

        public Flbb()
            : base("COM5", 5)
        {
            Packets = 1;
            Averages = 1;
            stream = new Timer(delegate { SendSample(); }, null, Timeout.Infinite, Timeout.Infinite);
        }

        /// <summary>True between "$run" and a stop ('!' or a loss of power).</summary>
        public bool Running { get; private set; }

        public int Packets { get; private set; }
        public int Averages { get; private set; }

        /// <summary>Chlorophyll fluorescence counts: a deep chlorophyll maximum near 60 dbar.</summary>
        public static int FluorescenceAt(double pressure)
        {
            return 50 + (int)Math.Round(300 * Math.Exp(-Math.Pow((pressure - 60) / 30, 2)));
        }

        /// <summary>Backscatter counts: most particles near the surface.</summary>
        public static int BackscatterAt(double pressure)
        {
            return 60 + (int)Math.Round(120 * Math.Exp(-pressure / 80));
        }

        /// <summary>Thermistor counts fall as the water warms.</summary>
        public static int ThermistorAt(double pressure)
        {
            return 600 - (int)Math.Round(10 * Sbe41Ctd.TemperatureAt(pressure));
        }

        /// <summary>Commands end at CR, LF or CRLF; each '!' stops sampling at once.</summary>
        protected override void Received(byte[] data, int count)
        {
            for (int i = 0; i < count; i++)
            {
                char c = (char)data[i];
                if (c == '!')
                {
                    command.Clear();
                    Stop();
                }
                else if (c == '\r' || c == '\n')
                {
                    string text = command.ToString().Trim();
                    command.Clear();
                    if (text.Length > 0)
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
            string[] words = text.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            int value = 0;
            bool hasValue = words.Length > 1 && int.TryParse(words[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
            lock (sync)
            {
                if (words[0] == "$run")
                {
                    Running = true;
                    stream.Change(1000, 1000);
                }
                else if (words[0] == "$pkt" && hasValue)
                {
                    Packets = value;
                }
                else if (words[0] == "$ave" && hasValue)
                {
                    Averages = value;
                }
            }
        }

        private void Stop()
        {
            lock (sync)
            {
                Running = false;
                stream.Change(Timeout.Infinite, Timeout.Infinite);
            }
        }

        /// <summary>One line: MM/DD/YY, HH:MM:SS, then wavelength and counts for each channel and the
        /// thermistor counts, tab separated.</summary>
        private void SendSample()
        {
            if (!Powered)
            {
                Stop();
                return;
            }
            double pressure = Board.Float.Pressure;
            DateTime now = DateTime.UtcNow;
            Send(string.Format(CultureInfo.InvariantCulture, "{0:MM/dd/yy}\t{0:HH:mm:ss}\t{1}\t{2}\t{3}\t{4}\t{5}\r\n", now,
                fluorescenceWavelength, FluorescenceAt(pressure), scatteringWavelength, BackscatterAt(pressure), ThermistorAt(pressure)));
        }
    }
}
