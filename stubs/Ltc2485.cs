// Stand-in for the LTC2485 24-bit ADC at 0x26 on slot 6 (I2C_ENA6) that reads the bellows string pot. A
// one-byte write selects the conversion (the firmware sends 0x04); a read gives the conversion as four
// bytes, most significant first. The pot spans 0 to 500 mm over the input range: the code is
// ((mm / 100 - 2.5) / 5 * 2^31) with the top bit flipped, so 250 mm reads 80 00 00 00. The position is the
// float model's bellows position at the time of the read.
using System;

namespace Stubs
{
    public sealed class Ltc2485 : I2CSlave
    {
        public Ltc2485()
        {
            Slot = 6;
        }

        /// <summary>The last configuration byte written.</summary>
        public byte Configuration { get; private set; }

        public override bool Write(byte[] data)
        {
            if (data.Length > 0)
                Configuration = data[0];
            return true;
        }

        public override bool Read(byte[] buffer)
        {
            double mm = Board.Float.BellowsPosition;
            uint raw = (uint)(int)((mm / 100.0 - 2.5) / 5.0 * 2147483648.0) ^ 0x80000000;
            for (int i = 0; i < buffer.Length; i++)
                buffer[i] = i < 4 ? (byte)(raw >> (24 - 8 * i)) : (byte)0xFF;
            return true;
        }
    }
}
