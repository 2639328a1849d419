// Stand-in for the MSC board (the controller of the ISUS nitrate sensor and the DuraFET pH sensor) on COM7
// behind the bridge chip at 0x30, power channel 7, 19200 8N1. Host commands carry no terminator, so a
// command ends after a 50 ms pause or at the LF of the host's "ACK\n"; replies end in CR, each line in one
// burst a few ms later. A sample (TS) is taken with the CTD values the host sent last and is sent in
// answer to SL: a "pH" line (pH in field 14) in DuraFET mode, an "A..." line (nitrate in field 20) in ISUS
// mode.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading;

namespace Stubs
{
    public sealed class MscBoard : BridgedDevice
    {
        /// <summary>Pause that ends a host command, ms.</summary>
        private const int commandGap = 50;

        /// <summary>Reply delay, ms.</summary>
        private const int replyDelay = 5;

        private static readonly DateTime posixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        private static readonly CultureInfo invariant = CultureInfo.InvariantCulture;

        private readonly StringBuilder command = new StringBuilder();
        private readonly Timer gap;
        private readonly DateTime started = DateTime.UtcNow;
        private TimeSpan clockOffset = TimeSpan.Zero;
        private DateTime sampleReady = DateTime.MinValue;
        private string lastSample;
        private int sampleCount;
        private uint lastSampleTime;
        private short bakeSeconds;

        public MscBoard()
            : base(7, 19200)
        {
            Temperature = 20.0;
            Salinity = 35.0;
            FitBegin = SpectraBegin = 217;
            FitEnd = SpectraEnd = 240;
            SampleSeconds = 1.0;
            DataDelaySeconds = 2.5;
            Errors = new List<string>();
            Errors.Add("E," + Now + ",0x0012,ISUS lamp current low");
            Errors.Add("E," + Now + ",0x0031,DuraFET reference drift");
            gap = new Timer(delegate { EndCommand(); }, null, Timeout.Infinite, Timeout.Infinite);
        }

        /// <summary>Sensor selected by MODE: 0 none, 1 ISUS, 2 DuraFET.</summary>
        public int Mode { get; private set; }

        /// <summary>The host's last command, without its terminator.</summary>
        public string LastCommand { get; private set; }

        /// <summary>Wavelength windows, nm, set by FIT and SPECTRA.</summary>
        public short FitBegin { get; private set; }
        public short FitEnd { get; private set; }
        public short SpectraBegin { get; private set; }
        public short SpectraEnd { get; private set; }

        /// <summary>CTD values from the host's last CTD command.</summary>
        public uint CtdTime { get; private set; }
        public double Temperature { get; private set; }
        public double Salinity { get; private set; }
        public double Pressure { get; private set; }

        /// <summary>Time from TS to "ACK,TS,DAT", s.</summary>
        public double SampleSeconds { get; set; }

        /// <summary>The sample line follows "ACK,TS,DAT" by at least this long, s (the host polls first).</summary>
        public double DataDelaySeconds { get; set; }

        /// <summary>Error records not yet downloaded, oldest first; SE sends one a request, then EOF.</summary>
        public List<string> Errors { get; private set; }

        /// <summary>The board's clock, POSIX seconds; RTC sets it.</summary>
        private uint Now
        {
            get { return (uint)(DateTime.UtcNow + clockOffset - posixEpoch).TotalSeconds; }
        }

        protected override void Received(byte value)
        {
            lock (command)
            {
                if (value == '\n' || value == '\r')
                {
                    gap.Change(Timeout.Infinite, Timeout.Infinite);
                    EndCommand();
                    return;
                }
                command.Append((char)value);
                gap.Change(commandGap, Timeout.Infinite);
            }
        }

        private void EndCommand()
        {
            string text;
            lock (command)
            {
                text = command.ToString();
                command.Clear();
            }
            if (text.Length > 0 && Powered)
            {
                lock (this)
                    Execute(text);
            }
        }

        private void Execute(string text)
        {
            LastCommand = text;
            string[] f = text.Split(',');
            switch (f[0])
            {
                case "W":
                    Reply("ACK");
                    return;
                case "ACK":
                    return;
                case "RTC":
                    uint seconds;
                    if (f.Length == 2 && uint.TryParse(f[1], NumberStyles.None, invariant, out seconds))
                    {
                        clockOffset = posixEpoch.AddSeconds(seconds) - DateTime.UtcNow;
                        Reply("ACK,RTC," + seconds);
                        return;
                    }
                    break;
                case "MODE":
                    int mode;
                    if (f.Length == 2 && int.TryParse(f[1], NumberStyles.None, invariant, out mode) && mode <= 2)
                    {
                        Mode = mode;
                        Reply("ACK,MODE," + mode);
                        return;
                    }
                    break;
                case "C":
                    if (Mode == 1)
                        Reply("H,ISUS,SN 0317\rH,spectra 190-394 nm,fit " + FitBegin + "-" + FitEnd);
                    else if (Mode == 2)
                        Reply("H,DuraFET,SN 1024\rH,k0 -1.392,k2 -0.00103");
                    else
                        Reply("H,none");
                    return;
                case "CTD":
                    uint time;
                    double t, s, p;
                    if (f.Length == 5 && uint.TryParse(f[1], NumberStyles.None, invariant, out time) &&
                        double.TryParse(f[2], NumberStyles.Float, invariant, out t) &&
                        double.TryParse(f[3], NumberStyles.Float, invariant, out s) &&
                        double.TryParse(f[4], NumberStyles.Float, invariant, out p))
                    {
                        CtdTime = time;
                        Temperature = t;
                        Salinity = s;
                        Pressure = p;
                        Reply("ACK,CTD," + time + "," + t.ToString("F2", invariant) + "," + s.ToString("F2", invariant) + "," + p.ToString("F2", invariant));
                        return;
                    }
                    break;
                case "TS":
                    if (Mode == 0)
                        break;
                    TakeSample();
                    return;
                case "SL":
                    if (lastSample == null)
                        break;
                    int wait = (int)Math.Max(replyDelay, (sampleReady.AddSeconds(DataDelaySeconds) - DateTime.Now).TotalMilliseconds);
                    SendAfter(wait, lastSample + "\r");
                    return;
                case "SE":
                    if (Errors.Count > 0)
                    {
                        Reply(Errors[0]);
                        Errors.RemoveAt(0);
                    }
                    else
                        Reply("EOF");
                    return;
                case "FIT":
                case "SPECTRA":
                    short begin, end;
                    if (f.Length == 3 && short.TryParse(f[1], NumberStyles.None, invariant, out begin) &&
                        short.TryParse(f[2], NumberStyles.None, invariant, out end) && begin < end)
                    {
                        if (f[0] == "FIT")
                        {
                            FitBegin = begin;
                            FitEnd = end;
                        }
                        else
                        {
                            SpectraBegin = begin;
                            SpectraEnd = end;
                        }
                        Reply("ACK," + f[0] + "," + begin + "," + end);
                        return;
                    }
                    break;
                case "BAKE":
                    if (f.Length == 2 && short.TryParse(f[1], NumberStyles.None, invariant, out bakeSeconds))
                    {
                        Reply("ACK,BAKE," + bakeSeconds);
                        return;
                    }
                    break;
                case "SLP":
                case "OFF":
                case "INIT":
                    Reply("ACK," + f[0]);
                    return;
                case "Q":
                    Reply("ACK,Q,4");
                    return;
                case "T":
                    Reply("ACK,T," + lastSampleTime);
                    return;
                case "S":
                    Reply("ACK,S," + sampleCount + "," + lastSampleTime);
                    return;
                case "P":
                    Reply("ACK,P,1,0," + (uint)(started - posixEpoch).TotalSeconds);
                    return;
                case "E":
                    Reply("ACK,E," + Errors.Count + "," + Now);
                    return;
            }
            Errors.Add("E," + Now + ",0x0001,bad command " + text);
            Reply("NAK," + text);
        }

        /// <summary>"ACK,TS,CMD" now, "ACK,TS,DAT" when the sample is done; the line is kept for SL.</summary>
        private void TakeSample()
        {
            Reply("ACK,TS,CMD");
            sampleReady = DateTime.Now.AddSeconds(SampleSeconds);
            sampleCount++;
            lastSampleTime = Now;
            double p = Pressure, t = Temperature, s = Salinity;
            string head = "0x" + sampleCount.ToString("X4") + ",";
            string ctd = "," + lastSampleTime + "," + p.ToString("F2", invariant) + "," + t.ToString("F4", invariant) + "," + s.ToString("F4", invariant);
            if (Mode == 2)
            {
                // DuraFET: fields 6-13 the cell voltages, currents and housing values, 14 pH (total scale).
                double pH = 8.06 + 0.012 * (t - 15.0) - 0.00035 * p;
                double vrs = -0.9814 - 0.0019 * (pH - 8.0) + 0.00005 * (t - 15.0);
                lastSample = head + "pH" + ctd + "," + vrs.ToString("F6", invariant) + ",-0.8762,12.4,-0.0021," +
                             "0.000085," + t.ToString("F3", invariant) + ",14.2,1013.0," + pH.ToString("F4", invariant);
            }
            else
            {
                // ISUS: fields 6-19 the lamp, dark, fit window and fit quality values, 20 nitrate, uM.
                double no3 = Math.Max(0, 38.0 * (1.0 - Math.Exp(-p / 400.0)) - 0.4 * (t - 15.0) + 1.5);
                lastSample = head + "APF0317" + ctd + ",12.05,0.612,21.6,812,0.000412," + SpectraBegin + "," + SpectraEnd + "," +
                             FitBegin + "," + FitEnd + ",0.00091,0.0042,-0.011,0.98,3," + no3.ToString("F3", invariant);
            }
            SendAfter((int)(SampleSeconds * 1000), "ACK,TS,DAT\r");
        }

        private void Reply(string line)
        {
            SendAfter(replyDelay, line + "\r");
        }
    }
}
