// Stand-in for the OCR radiometer (four downwelling irradiance channels) on COM8 behind the bridge chip at
// 0x31, power channel 8, 19200 8N1. Each poll "P\r" is answered with one line
// "OCR,<ch1>,<ch2>,<ch3>,<ch4>\r\n", irradiance in uW/cm^2/nm falling off exponentially with the float
// model's depth (1 dbar taken as 1 m).
using System;
using System.Globalization;
using System.Text;

namespace Stubs
{
    public sealed class RadiometerOcr : BridgedDevice
    {
        /// <summary>Irradiance just below the surface, per channel (380, 443, 490, 555 nm).</summary>
        private static readonly double[] surface = { 98.4, 142.7, 155.1, 131.9 };

        /// <summary>Diffuse attenuation coefficients, 1/m.</summary>
        private static readonly double[] attenuation = { 0.045, 0.028, 0.022, 0.068 };

        private readonly StringBuilder line = new StringBuilder();

        public RadiometerOcr()
            : base(8, 19200)
        {
        }

        protected override void Received(byte value)
        {
            if (value != '\r' && value != '\n')
            {
                line.Append((char)value);
                return;
            }
            string command = line.ToString();
            line.Clear();
            if (command != "P")
                return;
            double depth = Board.Float.Pressure;
            StringBuilder reply = new StringBuilder("OCR");
            for (int i = 0; i < surface.Length; i++)
                reply.Append(',').Append((surface[i] * Math.Exp(-attenuation[i] * depth)).ToString("F4", CultureInfo.InvariantCulture));
            SendAfter(20, reply.Append("\r\n").ToString());
        }
    }
}
