// Stand-in for the LTC2946 energy monitor at 0x6F on slot 0 (the always-on part of the bus), read by both
// EnergyMonitorBatteryBus and EnergyMonitorPump. A write sets the register pointer and writes any further
// bytes from there (CTRLA 0x00, CTRLB 0x01); a read returns registers from the pointer on, which then moves
// on. The 12-bit results are left-justified in their MSB/LSB pairs: VIN (0x1E) 25 mV a count, ADIN (0x28)
// 0.5 mV a count behind a 50:1 divider from the bus, DELTA_SENSE (0x14) 25 uV a count across 50 mOhm.
// Voltage and current come from BusVoltage and the load: IdleCurrent plus the pump motor's current,
// which follows the float model's jog velocity.
using System;

namespace Stubs
{
    public sealed class Ltc2946 : I2CSlave
    {
        private const double senseOhms = 0.05;

        private readonly byte[] control = { 0x18, 0x00 };
        private int pointer;

        public Ltc2946()
        {
            Slot = 0;
            BusVoltage = 29.6;
            IdleCurrent = 120;
        }

        /// <summary>Battery bus voltage, V; a test may lower it (under-voltage below 26.5 V).</summary>
        public double BusVoltage { get; set; }

        /// <summary>Current drawn with the pump stopped, mA.</summary>
        public double IdleCurrent { get; set; }

        /// <summary>Current through the sense resistor: idle load plus the pump, 1 A per 100000 counts/s, mA.</summary>
        public double Current
        {
            get { return IdleCurrent + Math.Abs(Board.Float.JogVelocity) * 0.01; }
        }

        public override bool Write(byte[] data)
        {
            if (data.Length == 0)
                return true;
            pointer = data[0];
            for (int i = 1; i < data.Length; i++, pointer++)
                if (pointer < control.Length)
                    control[pointer] = data[i];
            return true;
        }

        public override bool Read(byte[] buffer)
        {
            for (int i = 0; i < buffer.Length; i++, pointer++)
                buffer[i] = Register(pointer);
            return true;
        }

        private byte Register(int address)
        {
            switch (address)
            {
                case 0x00:
                case 0x01:
                    return control[address];
                case 0x14:
                case 0x15:
                    return Half(Current / 1000.0 * senseOhms / 25e-6, address - 0x14);
                case 0x1E:
                case 0x1F:
                    return Half(BusVoltage / 0.025, address - 0x1E);
                case 0x28:
                case 0x29:
                    return Half(BusVoltage / 50.0 / 0.0005, address - 0x28);
                default:
                    return 0;
            }
        }

        /// <summary>One byte of a left-justified 12-bit code: the MSB (D11-D4) or the LSB (D3-D0 in the high nibble).</summary>
        private static byte Half(double counts, int lsb)
        {
            int code = (int)Math.Max(0, Math.Min(4095, Math.Round(counts)));
            return lsb == 0 ? (byte)(code >> 4) : (byte)((code & 0x0F) << 4);
        }
    }
}
