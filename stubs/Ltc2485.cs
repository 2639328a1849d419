// Stand-in for the LTC2485 24-bit ADC at 0x26 on slot 6 (I2C_ENA6) that reads the bellows string pot. A
// one-byte write selects the conversion (the firmware sends 0x04); a read gives the last finished
// conversion as four bytes, most significant first. As on the chip, a conversion starts at the STOP that
// ends each transfer and takes ConversionMilliseconds, during which the chip does not acknowledge its
// address. The pot spans 0 to 500 mm over the input range: the code is ((mm / 100 - 2.5) / 5 * 2^31) with
// the top bit flipped, so 250 mm reads 80 00 00 00. A conversion takes the float model's bellows position
// at its start.
using System;

namespace Stubs
{
    public sealed class Ltc2485 : I2CSlave
    {
        private DateTime conversionStart = DateTime.MinValue;
        private double converted = double.NaN;

        public Ltc2485()
        {
            Slot = 6;
            ConversionMilliseconds = 150;
        }

        /// <summary>The last configuration byte written.</summary>
        public byte Configuration { get; private set; }

        /// <summary>Conversion time, ms (about 150 at 1x speed with 50/60 Hz rejection).</summary>
        public int ConversionMilliseconds { get; set; }

        private bool Converting
        {
            get { return (DateTime.Now - conversionStart).TotalMilliseconds < ConversionMilliseconds; }
        }

        public override bool Write(byte[] data)
        {
            if (Converting)
                return false;
            if (data.Length > 0)
                Configuration = data[0];
            return true;
        }

        public override bool Read(byte[] buffer)
        {
            if (Converting)
                return false;
            // Before its first transfer the chip holds its power-on conversion.
            double mm = double.IsNaN(converted) ? Board.Float.BellowsPosition : converted;
            uint raw = (uint)(int)((mm / 100.0 - 2.5) / 5.0 * 2147483648.0) ^ 0x80000000;
            for (int i = 0; i < buffer.Length; i++)
                buffer[i] = i < 4 ? (byte)(raw >> (24 - 8 * i)) : (byte)0xFF;
            return true;
        }

        public override void Stop()
        {
            if (Converting)
                return;
            conversionStart = DateTime.Now;
            converted = Board.Float.BellowsPosition;
        }
    }
}
