// Stand-in for the Aanderaa 4330 oxygen optode on COM6 (power channel 6): "Set ..." lines are
// acknowledged with '#', and "Do Sample" gives one tab-separated line of oxygen, temperature, phases and
// amplitudes computed from the float model's pressure.
using System;
using System.Globalization;

namespace Stubs
{
    public sealed class Optode4330 : SerialDevice
    {
        private const int serialNumber = 1234;

        /// <summary>Phase without oxygen, degrees, and the quenching per uM (a plain Stern-Volmer law).</summary>
        private const double phaseZero = 60.0;
        private const double quenching = 0.003;

        public Optode4330()
            : base("COM6", 6)
        {
        }

        /// <summary>Oxygen concentration, uM: near saturation at the surface, less below.</summary>
        public static double OxygenAt(double pressure)
        {
            return 150.0 + 100.0 * Math.Exp(-pressure / 300.0);
        }

        /// <summary>The temperature-compensated phase the optode measures at that oxygen.</summary>
        public static double PhaseAt(double pressure)
        {
            return phaseZero / (1.0 + quenching * OxygenAt(pressure));
        }

        protected override void Line(string text)
        {
            if (text.StartsWith("Set ", StringComparison.OrdinalIgnoreCase))
            {
                Send("#\r\n");
            }
            else if (text.Equals("Do Sample", StringComparison.OrdinalIgnoreCase))
            {
                double pressure = Board.Float.Pressure;
                double temperature = Sbe41Ctd.TemperatureAt(pressure);
                double phase = PhaseAt(pressure);
                double redPhase = 1.2 + 0.01 * temperature;
                Send(string.Format(CultureInfo.InvariantCulture,
                    "4330\t{0}\t{1:F3}\t{2:F3}\t{3:F3}\t{4:F3}\t{5:F3}\t{6:F3}\t{7:F1}\t{8:F1}\t{9:F1}\r\n",
                    serialNumber, OxygenAt(pressure), temperature, phase, phase, phase + redPhase, redPhase,
                    700.0 - 2.0 * phase, 600.0 + temperature, 400.0 - 10.0 * temperature));
            }
        }
    }
}
