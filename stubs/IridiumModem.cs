// Stand-in for the NAL Research A3LA-R Iridium modem on COM3 (power channel 4): the AT commands the
// firmware's NAL_A3LAR driver sends (echo, registration and signal, the SBD buffers and sessions with a
// mailbox of MT messages that a test fills, the GPS lines of AT+PA) and a RUDICS data call that keeps
// the bytes the firmware sends until the "+++" escape with its guard times.
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;

namespace Stubs
{
    public sealed class IridiumModem : SerialDevice
    {
        public const string PortName = "COM3";
        public const int Channel = 4;

        /// <summary>Longest MO text the modem takes, bytes.</summary>
        public const int MaxMOLength = 1960;

        public const string Imei = "300234063904190";
        public const string Iccid = "8988169514000123456";

        /// <summary>Escape guard time (S12 = 50, 1 s): silence before the first '+' and after the
        /// third, and the longest gap between the '+'s.</summary>
        private static readonly TimeSpan guardTime = TimeSpan.FromSeconds(1);

        /// <summary>A reply leaves the modem this long after the command's CR (a few characters at
        /// 19200 baud and the modem's own turnaround).</summary>
        private const int replyMilliseconds = 20;

        /// <summary>An SBD session with the gateway, and setting up a call.</summary>
        private const int sessionMilliseconds = 1000;
        private const int dialMilliseconds = 1000;

        private enum Mode { Command, Text, Data }

        private readonly object sync = new object();
        private readonly StringBuilder line = new StringBuilder();
        private readonly List<byte> callData = new List<byte>();
        private readonly List<byte[]> earlierCalls = new List<byte[]>();
        private readonly Queue<string> gatewayMT = new Queue<string>();
        private readonly List<string> sentMO = new List<string>();
        private Mode mode = Mode.Command;
        private bool echo = true;
        private bool inCall;
        private string moBuffer = "";
        private string mtBuffer = "";
        private int momsn;
        private int mtmsn;
        private int signal = 4;
        private int plusCount;
        private DateTime lastDataByte;
        private DateTime lastPlus;
        private bool wasPowered;

        public IridiumModem()
            : base(PortName, Channel)
        {
            Thread clock = new Thread(Watch);
            clock.IsBackground = true;
            clock.Name = "Iridium modem clock";
            clock.Start();
        }

        /// <summary>Signal level 0..5 that +CSQ reports; 0 means no network service.</summary>
        public int Signal
        {
            get { lock (sync) return signal; }
            set { lock (sync) signal = Math.Max(0, Math.Min(5, value)); }
        }

        /// <summary>When set, a dial ends in NO CARRIER even with signal.</summary>
        public bool DialFails { get; set; }

        /// <summary>Number of the last ATD, as sent.</summary>
        public string DialledNumber { get; private set; }

        /// <summary>Position reported in the $PUBX,00 line, degrees (north and east positive).</summary>
        public double Latitude { get; set; } = 47.6062;
        public double Longitude { get; set; } = -122.3321;

        public bool InCall
        {
            get { lock (sync) return inCall; }
        }

        /// <summary>The bytes received in the data mode of the last call, escape excluded.</summary>
        public byte[] CallData
        {
            get { lock (sync) return callData.ToArray(); }
        }

        /// <summary>The data of every call before the last one, in order.</summary>
        public byte[][] EarlierCalls
        {
            get { lock (sync) return earlierCalls.ToArray(); }
        }

        /// <summary>Each MO text that went out in a successful SBD session, in order.</summary>
        public string[] SentMO
        {
            get { lock (sync) return sentMO.ToArray(); }
        }

        /// <summary>An MT message waiting at the gateway; the next session with signal fetches it.</summary>
        public void QueueMT(string text)
        {
            lock (sync)
                gatewayMT.Enqueue(text);
        }

        protected override void Received(byte[] data, int count)
        {
            for (int i = 0; i < count; i++)
            {
                byte b = data[i];
                string command = null;
                string text = null;
                lock (sync)
                {
                    if (mode == Mode.Data)
                        DataByte(b);
                    else if (b == '\r')
                    {
                        if (mode == Mode.Text)
                            text = line.ToString();
                        else
                            command = line.ToString();
                        line.Clear();
                    }
                    else if (b != '\n' || mode == Mode.Text)
                        line.Append((char)b);
                }
                if (command != null)
                    Command(command);
                else if (text != null)
                    MOText(text);
            }
        }

        /// <summary>Data mode: every byte is the call's, and three '+' between guard times leave it.</summary>
        private void DataByte(byte b)
        {
            DateTime now = DateTime.UtcNow;
            if (b == '+' && plusCount > 0 && plusCount < 3 && now - lastPlus <= guardTime)
                plusCount++;
            else if (b == '+' && now - lastDataByte >= guardTime)
                plusCount = 1;
            else
                plusCount = 0;
            if (plusCount > 0)
                lastPlus = now;
            lastDataByte = now;
            callData.Add(b);
        }

        private void Command(string command)
        {
            Thread.Sleep(replyMilliseconds);
            bool echoOn;
            lock (sync)
                echoOn = echo;
            if (echoOn)
                Send(command + "\r");

            string upper = command.Trim().ToUpperInvariant();
            if (!upper.StartsWith("AT"))
                return;
            string body = upper.Substring(2);

            if (body == "" || body.StartsWith("&D") || body.StartsWith("&K") || body.StartsWith("+CMEE")
                || body.StartsWith("+CIER=") || body.StartsWith("+CBST="))
                Reply();
            else if (body == "&F0" || body == "&F")
            {
                lock (sync)
                    echo = true;
                Reply();
            }
            else if (body == "E0" || body == "E" || body == "E1")
            {
                lock (sync)
                    echo = body == "E1";
                Reply();
            }
            else if (body == "H0" || body == "H" || body == "+CHUP")
            {
                lock (sync)
                {
                    inCall = false;
                    mode = Mode.Command;
                }
                Reply();
            }
            else if (body == "+GSN")
                Reply(Imei);
            else if (body == "+CICCID")
                Reply(Iccid);
            else if (body == "+CSQ")
                Reply("+CSQ:" + Signal);
            else if (body == "+CREG?")
                Reply("+CREG:000," + (Signal > 0 ? "001" : "002"));
            else if (body == "+SBDWT")
            {
                lock (sync)
                    mode = Mode.Text;
                Send("\r\nREADY\r\n");
            }
            else if (body.StartsWith("+SBDWT="))
            {
                string text = command.Trim().Substring(9);
                if (text.Length > MaxMOLength)
                    Error();
                else
                {
                    lock (sync)
                        moBuffer = text;
                    Reply();
                }
            }
            else if (body == "+SBDD0" || body == "+SBDD1" || body == "+SBDD2")
            {
                lock (sync)
                {
                    if (body != "+SBDD1")
                        moBuffer = "";
                    if (body != "+SBDD0")
                        mtBuffer = "";
                }
                Reply("0");
            }
            else if (body == "+SBDC")
            {
                lock (sync)
                    momsn = 0;
                Reply("0");
            }
            else if (body == "+SBDIX" || body == "+SBDI")
                Session(body == "+SBDIX");
            else if (body == "+SBDRT")
            {
                string mt;
                lock (sync)
                    mt = mtBuffer;
                Send("\r\n+SBDRT:\r\n" + mt + "\r\n\r\nOK\r\n");
            }
            else if (body == "+PA=A")
                Reply(Pubx00(DateTime.UtcNow));
            else if (body == "+PA=C")
                Reply(Pubx04(DateTime.UtcNow));
            else if (body.StartsWith("D"))
                Dial(command.Trim().Substring(3).TrimStart('T', 't', 'P', 'p'));
            else
                Error();
        }

        /// <summary>The text after READY, ended by CR, becomes the MO buffer.</summary>
        private void MOText(string text)
        {
            Thread.Sleep(replyMilliseconds);
            lock (sync)
            {
                mode = Mode.Command;
                if (text.Length <= MaxMOLength)
                    moBuffer = text;
            }
            Reply(text.Length <= MaxMOLength ? "0" : "3");
        }

        /// <summary>One SBD session: without signal the gateway is not reached (MO 32, MT 2); with it
        /// the MO buffer goes out, if it holds text, and one MT message comes from the gateway.</summary>
        private void Session(bool extended)
        {
            Thread.Sleep(sessionMilliseconds);
            int mo, mt, length = 0, queued, mtNumber = 0, moNumber;
            lock (sync)
            {
                bool sent = false;
                if (signal == 0)
                {
                    mo = extended ? 32 : 2;
                    mt = 2;
                }
                else
                {
                    if (moBuffer.Length > 0)
                    {
                        momsn++;
                        sentMO.Add(moBuffer);
                        sent = true;
                    }
                    mo = extended ? 0 : (sent ? 1 : 0);
                    mt = 0;
                    if (gatewayMT.Count > 0)
                    {
                        mtBuffer = gatewayMT.Dequeue();
                        mtNumber = ++mtmsn;
                        length = mtBuffer.Length;
                        mt = 1;
                    }
                }
                moNumber = momsn;
                queued = gatewayMT.Count;
            }
            Reply((extended ? "+SBDIX: " : "+SBDI: ") + mo + ", " + moNumber + ", " + mt + ", " + mtNumber + ", " + length + ", " + queued);
        }

        /// <summary>A RUDICS call: CONNECT after the call is set up, or NO CARRIER without signal.</summary>
        private void Dial(string number)
        {
            DialledNumber = number;
            Thread.Sleep(dialMilliseconds);
            bool connected;
            lock (sync)
            {
                connected = signal > 0 && !DialFails && Powered;
                if (connected)
                {
                    if (callData.Count > 0)
                        earlierCalls.Add(callData.ToArray());
                    callData.Clear();
                    inCall = true;
                    mode = Mode.Data;
                    plusCount = 0;
                    lastDataByte = DateTime.UtcNow;
                }
            }
            Send(connected ? "\r\nCONNECT 19200\r\n" : "\r\nNO CARRIER\r\n");
        }

        /// <summary>Runs beside the port: a power cut resets the modem, and the escape completes after
        /// the guard time of silence that follows the third '+'.</summary>
        private void Watch()
        {
            while (true)
            {
                Thread.Sleep(50);
                bool powered = Powered;
                bool escaped = false;
                lock (sync)
                {
                    if (wasPowered && !powered)
                    {
                        mode = Mode.Command;
                        echo = true;
                        inCall = false;
                        moBuffer = "";
                        mtBuffer = "";
                        plusCount = 0;
                        line.Clear();
                    }
                    wasPowered = powered;

                    if (mode == Mode.Data && plusCount == 3 && DateTime.UtcNow - lastPlus >= guardTime)
                    {
                        callData.RemoveRange(callData.Count - 3, 3);
                        plusCount = 0;
                        mode = Mode.Command;
                        escaped = true;
                    }
                }
                if (escaped)
                    Reply();
            }
        }

        /// <summary>Each text line as "\r\n[text]\r\n", then OK, in one write.</summary>
        private void Reply(params string[] lines)
        {
            StringBuilder reply = new StringBuilder();
            foreach (string text in lines)
                reply.Append("\r\n").Append(text).Append("\r\n");
            reply.Append("\r\nOK\r\n");
            Send(reply.ToString());
        }

        private void Error()
        {
            Send("\r\nERROR\r\n");
        }

        /// <summary>u-blox PUBX,00 position line for the set position, at the given UTC time.</summary>
        private string Pubx00(DateTime utc)
        {
            return Nmea("PUBX,00," + utc.ToString("HHmmss.ff") + "," + Angle(Latitude, 2) + "," + (Latitude >= 0 ? "N" : "S")
                + "," + Angle(Longitude, 3) + "," + (Longitude >= 0 ? "E" : "W") + ",12.000,G3,2.1,3.4,0.000,0.00,0.000,,0.95,1.21,0.80,9,0,0");
        }

        /// <summary>u-blox PUBX,04 time line: time, date, GPS time of week and week number.</summary>
        private static string Pubx04(DateTime utc)
        {
            const int leapSeconds = 18;
            TimeSpan gps = utc.AddSeconds(leapSeconds) - new DateTime(1980, 1, 6, 0, 0, 0, DateTimeKind.Utc);
            int week = (int)(gps.TotalDays / 7);
            double timeOfWeek = gps.TotalSeconds - week * 7 * 86400.0;
            return Nmea("PUBX,04," + utc.ToString("HHmmss.ff") + "," + utc.ToString("ddMMyy") + "," + timeOfWeek.ToString("0.00")
                + "," + week + "," + leapSeconds + ",0,0.000,21");
        }

        /// <summary>Degrees as NMEA (d)ddmm.mmmmm, without the sign.</summary>
        private static string Angle(double degrees, int degreeDigits)
        {
            degrees = Math.Abs(degrees);
            int whole = (int)degrees;
            return whole.ToString(new string('0', degreeDigits)) + ((degrees - whole) * 60).ToString("00.00000");
        }

        private static string Nmea(string sentence)
        {
            int sum = 0;
            foreach (char c in sentence)
                sum ^= c;
            return "$" + sentence + "*" + sum.ToString("X2");
        }
    }
}
