// Stand-in for the u-blox GPS receiver on its DDC (I2C) port at 0x42, slot 6 (I2C_ENA6), power channel 15.
// Registers 0xFD/0xFE hold the number of bytes waiting (high byte first), 0xFF is the output stream (0xFF
// when empty); a write of one or two bytes from 0xFD up sets the register pointer, any other write is input
// to the receiver. It answers the NMEA polls $PUBX,00 (position), $PUBX,03 (satellites) and $PUBX,04 (time)
// with the position and satellite count set here and the UTC clock, a short while after the poll. After
// power-up the first polls find no fix (time to first fix); "no fix" is also fewer than 4 satellites.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading;

namespace Stubs
{
    public sealed class UBloxGps : I2CSlave
    {
        private const int replyDelay = 100;
        private static readonly CultureInfo invariant = CultureInfo.InvariantCulture;
        private static readonly DateTime gpsEpoch = new DateTime(1980, 1, 6, 0, 0, 0, DateTimeKind.Utc);

        private readonly Queue<byte> stream = new Queue<byte>();
        private readonly StringBuilder input = new StringBuilder();
        private readonly Timer powerWatch;
        private int pointer = 0xFF;
        private bool powered;
        private int positionPolls;

        public UBloxGps()
        {
            Slot = 6;
            PowerChannel = 15;
            Latitude = 36.8024;
            Longitude = -121.7881;
            Satellites = 9;
            PollsToFirstFix = 2;
            powerWatch = new Timer(delegate { WatchPower(); }, null, 0, 50);
        }

        /// <summary>Position, degrees (north and east positive).</summary>
        public double Latitude { get; set; }
        public double Longitude { get; set; }

        /// <summary>Satellites used once the receiver has its fix; below 4 there is no fix.</summary>
        public int Satellites { get; set; }

        /// <summary>Position polls after power-up that still find no fix, plus one.</summary>
        public int PollsToFirstFix { get; set; }

        /// <summary>True once enough position polls have passed since power-up and 4 or more satellites are used.</summary>
        public bool HasFix
        {
            get { lock (this) return positionPolls >= PollsToFirstFix && Satellites >= 4; }
        }

        /// <summary>Power-up starts the receiver afresh: nothing waiting, no fix yet.</summary>
        private void WatchPower()
        {
            bool on = Board.ChannelPowered(PowerChannel);
            lock (this)
            {
                if (on && !powered)
                    PowerUp();
                powered = on;
            }
        }

        private void PowerUp()
        {
            stream.Clear();
            input.Clear();
            positionPolls = 0;
            pointer = 0xFF;
            powered = true;
        }

        /// <summary>The board passes transactions only while the channel is on; the first one may come
        /// before the power watch has seen the power-up.</summary>
        public override bool Write(byte[] data)
        {
            if (!powered)
                PowerUp();
            if (data.Length > 0 && data.Length <= 2 && data[0] >= 0xFD)
            {
                pointer = data[0];
                return true;
            }
            foreach (byte b in data)
            {
                if (b == '\n')
                {
                    Poll(input.ToString().TrimEnd('\r'));
                    input.Clear();
                }
                else
                    input.Append((char)b);
            }
            return true;
        }

        public override bool Read(byte[] buffer)
        {
            if (!powered)
                PowerUp();
            for (int i = 0; i < buffer.Length; i++)
            {
                if (pointer == 0xFD)
                    buffer[i] = (byte)(Math.Min(stream.Count, 0xFFFE) >> 8);
                else if (pointer == 0xFE)
                    buffer[i] = (byte)Math.Min(stream.Count, 0xFFFE);
                else
                    buffer[i] = stream.Count > 0 ? stream.Dequeue() : (byte)0xFF;
                if (pointer < 0xFF)
                    pointer++;
            }
            return true;
        }

        /// <summary>An NMEA sentence with a good checksum; the PUBX polls are answered.</summary>
        private void Poll(string sentence)
        {
            int star = sentence.IndexOf('*');
            if (!sentence.StartsWith("$") || star < 0 || sentence.Substring(star + 1) != Checksum(sentence.Substring(1, star - 1)))
                return;
            string body = sentence.Substring(1, star - 1);
            string reply;
            DateTime now = DateTime.UtcNow;
            if (body == "PUBX,00")
            {
                positionPolls++;
                reply = Position(now);
            }
            else if (body == "PUBX,03")
                reply = SatelliteStatus();
            else if (body == "PUBX,04")
                reply = Time(now);
            else
                return;
            string line = "$" + reply + "*" + Checksum(reply) + "\r\n";
            Timer later = null;
            later = new Timer(delegate
            {
                lock (this)
                    if (powered)
                        foreach (char c in line)
                            stream.Enqueue((byte)c);
                later.Dispose();
            }, null, replyDelay, Timeout.Infinite);
        }

        private int UsedSatellites
        {
            get { return positionPolls >= PollsToFirstFix && Satellites >= 4 ? Satellites : 0; }
        }

        private string Position(DateTime now)
        {
            int used = UsedSatellites;
            string lat = "0000.00000,N", lon = "00000.00000,E";
            if (used > 0)
            {
                lat = Angle(Math.Abs(Latitude), 2) + (Latitude < 0 ? ",S" : ",N");
                lon = Angle(Math.Abs(Longitude), 3) + (Longitude < 0 ? ",W" : ",E");
            }
            return "PUBX,00," + now.ToString("HHmmss.ff", invariant) + "," + lat + "," + lon + "," +
                   (used > 0 ? "1.2,G3,3.4,5.1," : "0.0,NF,5303316,3750010,") + "0.021,0.00,0.000,," +
                   (used > 0 ? "1.04,1.62,0.91," : "99.99,99.99,99.99,") + used + ",0,0";
        }

        private string SatelliteStatus()
        {
            int tracked = Math.Max(Satellites, 0);
            StringBuilder s = new StringBuilder("PUBX,03," + tracked.ToString("00"));
            for (int i = 0; i < tracked; i++)
            {
                string status = UsedSatellites > 0 ? "U" : "-";
                s.Append(',').Append(3 + 2 * i).Append(',').Append(status).Append(',')
                 .Append((37 * i) % 360).Append(',').Append(15 + (23 * i) % 70).Append(',').Append(30 + i % 15).Append(",064");
            }
            return s.ToString();
        }

        private static string Time(DateTime now)
        {
            TimeSpan sinceEpoch = now - gpsEpoch;
            int week = (int)(sinceEpoch.TotalDays / 7);
            double tow = (sinceEpoch - TimeSpan.FromDays(7 * week)).TotalSeconds;
            return "PUBX,04," + now.ToString("HHmmss.ff", invariant) + "," + now.ToString("ddMMyy", invariant) + "," +
                   tow.ToString("F2", invariant) + "," + week + ",18,216420,-563.235,21,";
        }

        /// <summary>Degrees as NMEA (d)ddmm.mmmmm.</summary>
        private static string Angle(double degrees, int degreeDigits)
        {
            int whole = (int)degrees;
            return whole.ToString(new string('0', degreeDigits), invariant) + ((degrees - whole) * 60).ToString("00.00000", invariant);
        }

        private static string Checksum(string body)
        {
            int sum = 0;
            foreach (char c in body)
                sum ^= c;
            return sum.ToString("X2");
        }
    }
}
