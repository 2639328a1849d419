// Part of the board stand-in: one small model of the float that the pump, the bellows ADC and the CTD
// share. The pump's jog velocity moves the inner bellows while the valve is open; the bellows position
// against the neutral position gives the vertical speed; pressure integrates it and stays at or above 0.
using System;
using System.Threading;

namespace Stubs
{
    public sealed class FloatModel
    {
        /// <summary>Bellows travel of the string pot, mm.</summary>
        public const double BellowsMin = 60;
        public const double BellowsMax = 275;

        /// <summary>Bellows position at which the float is neutrally buoyant, mm.</summary>
        public const double NeutralPosition = 180;

        /// <summary>Pump: 30000 counts/s moves the bellows about 15 mm/s.</summary>
        public const double MillimetresPerCount = 0.0005;

        /// <summary>Sinking speed per mm of bellows beyond neutral, dbar/s (a larger bellows sinks).</summary>
        public const double SpeedPerMillimetre = 0.004;

        private const int stepMilliseconds = 100;
        private readonly object sync = new object();
        private double bellows = NeutralPosition - 30;
        private double pressure;
        private int jogVelocity;

        public FloatModel()
        {
            Thread thread = new Thread(Run);
            thread.IsBackground = true;
            thread.Name = "float model";
            thread.Start();
        }

        /// <summary>Inner bellows position, mm.</summary>
        public double BellowsPosition
        {
            get { lock (sync) return bellows; }
            set { lock (sync) bellows = Math.Max(BellowsMin, Math.Min(BellowsMax, value)); }
        }

        /// <summary>Sea pressure at the CTD, dbar.</summary>
        public double Pressure
        {
            get { lock (sync) return pressure; }
            set { lock (sync) pressure = Math.Max(0, value); }
        }

        /// <summary>The pump motor's jog velocity, counts/s; positive raises buoyancy.</summary>
        public int JogVelocity
        {
            get { lock (sync) return jogVelocity; }
            set { lock (sync) jogVelocity = value; }
        }

        /// <summary>Downward speed, dbar/s.</summary>
        public double SinkingSpeed
        {
            get { lock (sync) return (bellows - NeutralPosition) * SpeedPerMillimetre; }
        }

        private void Run()
        {
            double dt = stepMilliseconds / 1000.0;
            while (true)
            {
                Thread.Sleep(stepMilliseconds);
                bool valveOpen = Board.ValveOpen;
                lock (sync)
                {
                    if (valveOpen && jogVelocity != 0)
                        bellows = Math.Max(BellowsMin, Math.Min(BellowsMax, bellows - jogVelocity * MillimetresPerCount * dt));
                    pressure = Math.Max(0, pressure + (bellows - NeutralPosition) * SpeedPerMillimetre * dt);
                }
            }
        }
    }
}
