// Stand-in for the Sea-Bird SBE41CP CTD on COM1 (power channel 1), in command mode: it answers the
// firmware's commands with pressure from the float model and temperature and salinity from a plain ocean
// profile, and while a profile runs it takes a sample every second for the bin dumps.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Stubs
{
    public sealed class Sbe41Ctd : SerialDevice
    {
        /// <summary>Bin size of the averaged profile, dbar (the firmware sets every bin size to 2).</summary>
        private const double binSize = 2.0;

        private readonly StringBuilder command = new StringBuilder();
        private readonly object sync = new object();
        private readonly List<double[]> samples = new List<double[]>();
        private readonly Dictionary<string, string> settings = new Dictionary<string, string>();
        private readonly Timer profileTimer;
        private bool asleep;

        public Sbe41Ctd()
            : base("COM1", 1)
        {
            profileTimer = new Timer(delegate { TakeProfileSample(); }, null, Timeout.Infinite, Timeout.Infinite);
        }

        /// <summary>Sea temperature at a pressure, degC: warm at the surface, cold below the thermocline.</summary>
        public static double TemperatureAt(double pressure)
        {
            return 2.0 + 18.0 * Math.Exp(-pressure / 200.0);
        }

        /// <summary>Salinity at a pressure, PSU: a little fresher at the surface.</summary>
        public static double SalinityAt(double pressure)
        {
            return 34.0 + 0.7 * (1.0 - Math.Exp(-pressure / 300.0));
        }

        /// <summary>True between startprofile and stopprofile.</summary>
        public bool Profiling { get; private set; }

        /// <summary>The value a setting command (name=value) last gave, or null.</summary>
        public string Setting(string name)
        {
            lock (sync)
            {
                string value;
                return settings.TryGetValue(name, out value) ? value : null;
            }
        }

        /// <summary>Commands end at CR; the LF of the firmware's "LF CR" wake-up is ignored, so that
        /// pair is an empty command line.</summary>
        protected override void Received(byte[] data, int count)
        {
            for (int i = 0; i < count; i++)
            {
                char c = (char)data[i];
                if (c == '\r')
                {
                    string text = command.ToString().Trim();
                    command.Clear();
                    Command(text);
                }
                else if (c != '\n')
                {
                    command.Append(c);
                }
            }
        }

        private void Command(string text)
        {
            lock (sync)
            {
                // Asleep (after qs or qsr), the line that wakes the CTD is lost; an empty one is
                // answered with the prompt.
                if (asleep)
                {
                    asleep = false;
                    if (text.Length == 0)
                        Send("S>\r\n");
                    return;
                }

                string name = text.ToLowerInvariant();
                double pressure = Board.Float.Pressure;
                if (name.Length == 0)
                {
                    Send("S>\r\n");
                }
                else if (name == "fp")
                {
                    Send(Format("{0,10:F3}\r\n", pressure));
                }
                else if (name == "pts")
                {
                    // A PTS sample runs the pump for tswait seconds before it measures.
                    double tswait;
                    if (!double.TryParse(Setting("tswait"), NumberStyles.Float, CultureInfo.InvariantCulture, out tswait))
                        tswait = 2;
                    Task.Delay(TimeSpan.FromSeconds(tswait)).ContinueWith(delegate
                    {
                        double p = Board.Float.Pressure;
                        Send(Format("{0,9:F3},{1,9:F4},{2,9:F4}\r\n", p, TemperatureAt(p), SalinityAt(p)));
                    });
                }
                else if (name == "ds")
                {
                    Send("SBE 41CP stand-in  SERIAL NO. 4100\r\n");
                    Send(Format("pcutoff = {0} dbar, tswait = {1} s\r\n", Setting("pcutoff") ?? "1", Setting("tswait") ?? "2"));
                    Send(Setting("outputpts") == "n" ? "real-time output is P\r\n" : "real-time output is PTS\r\n");
                }
                else if (name == "dc")
                {
                    Send("POFFSET = 0.000000e+00\r\n");
                }
                else if (name == "qs" || name == "qsr")
                {
                    asleep = true;
                }
                else if (name.StartsWith("startprofile", StringComparison.Ordinal))
                {
                    samples.Clear();
                    Profiling = true;
                    profileTimer.Change(1000, 1000);
                    Send("profile started\r\n");
                }
                else if (name == "stopprofile")
                {
                    Profiling = false;
                    profileTimer.Change(Timeout.Infinite, Timeout.Infinite);
                    Send("profile stopped\r\n");
                }
                else if (name == "binaverage")
                {
                    BinAverage();
                }
                else if (name == "dd" || name == "da" || name == "dah")
                {
                    Dump(name);
                }
                else if (name.IndexOf('=') > 0)
                {
                    int equals = name.IndexOf('=');
                    settings[name.Substring(0, equals)] = name.Substring(equals + 1);
                    Send("S>\r\n");
                }
                else if (name == "pumpon" || name == "pumpoff")
                {
                    Send("S>\r\n");
                }
                else
                {
                    Send("?CMD\r\n");
                }
            }
        }

        /// <summary>One sample a second while profiling and powered.</summary>
        private void TakeProfileSample()
        {
            if (!Powered)
                return;
            double pressure = Board.Float.Pressure;
            lock (sync)
            {
                if (Profiling)
                    samples.Add(new double[] { pressure, TemperatureAt(pressure), SalinityAt(pressure) });
            }
        }

        /// <summary>binaverage reports the sample and bin counts (the firmware copies field 0 of the
        /// first line and field 1 of the second into the CP data), then "done".</summary>
        private void BinAverage()
        {
            double maxPressure = 0;
            foreach (double[] sample in samples)
                maxPressure = Math.Max(maxPressure, sample[0]);
            Send(Format("samples = {0}, maxpress = {1:F2}\r\n", samples.Count, maxPressure));
            Send(Format("bin size = {0:F0}, nbins = {1}\r\n", binSize, Bins().Count));
            Send("done\r\n");
        }

        /// <summary>The upload: the prompt and echo line (the firmware captures what follows it), then
        /// dd one line per sample (n, p, t, s), da one per bin (p, t, s, n), dah each bin in hex
        /// (p*10, (t+5)*1000, s*1000, n), and "upload complete".</summary>
        private void Dump(string name)
        {
            Send("S>" + name + "\r\n");
            if (name == "dd")
            {
                for (int i = 0; i < samples.Count; i++)
                    Send(Format("{0,5},{1,9:F3},{2,9:F4},{3,9:F4}\r\n", i + 1, samples[i][0], samples[i][1], samples[i][2]));
            }
            else
            {
                foreach (double[] bin in Bins())
                {
                    if (name == "da")
                        Send(Format("{0,9:F3},{1,9:F4},{2,9:F4},{3,4:F0}\r\n", bin[0], bin[1], bin[2], bin[3]));
                    else
                        Send(Format("{0:X4}{1:X4}{2:X4}{3:X2}\r\n", (int)Math.Round(bin[0] * 10), (int)Math.Round((bin[1] + 5) * 1000),
                            (int)Math.Round(bin[2] * 1000), (int)Math.Min(255, bin[3])));
                }
            }
            Send("upload complete\r\n");
        }

        /// <summary>Averages the profile's samples in 2 dbar bins, shallowest first: p, t, s, count.</summary>
        private List<double[]> Bins()
        {
            SortedDictionary<int, double[]> sums = new SortedDictionary<int, double[]>();
            foreach (double[] sample in samples)
            {
                int bin = (int)Math.Floor(sample[0] / binSize);
                double[] sum;
                if (!sums.TryGetValue(bin, out sum))
                    sums[bin] = sum = new double[4];
                for (int i = 0; i < 3; i++)
                    sum[i] += sample[i];
                sum[3]++;
            }
            List<double[]> bins = new List<double[]>();
            foreach (double[] sum in sums.Values)
                bins.Add(new double[] { sum[0] / sum[3], sum[1] / sum[3], sum[2] / sum[3], sum[3] });
            return bins;
        }

        private static string Format(string format, params object[] values)
        {
            return string.Format(CultureInfo.InvariantCulture, format, values);
        }
    }
}
