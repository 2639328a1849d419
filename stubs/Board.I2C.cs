// Part of the board stand-in: the chips on the I2C bus. The LTC2946 energy monitor (0x6F, slot 0), the
// LTC2485 bellows ADC (0x26, slot 6), the u-blox GPS (0x42, slot 6, channel 15), and the six I2C-UART bridge
// chips of COM7 to COM12 (0x30, 0x31, 0x34 on slot 3; 0x35, 0x36, 0x37 on slot 4) with the CH07 to CH12 nIRQ
// lines. The MSC board sits behind COM7, the radiometer behind COM8; COM9 to COM12 have nothing attached.
namespace Stubs
{
    public static partial class Board
    {
        private static readonly int[] bridgeAddresses = { 0x30, 0x31, 0x34, 0x35, 0x36, 0x37 };
        private static readonly int[] bridgeSlots = { 3, 3, 3, 4, 4, 4 };

        public static Ltc2946 EnergyMonitor { get; private set; }

        public static Ltc2485 BellowsAdc { get; private set; }

        public static UBloxGps Gps { get; private set; }

        /// <summary>The bridge chips of COM7 to COM12, in that order.</summary>
        public static UartBridge[] Bridges { get; private set; }

        public static MscBoard Msc { get; private set; }

        public static RadiometerOcr Radiometer { get; private set; }

        static partial void StartI2CDevices()
        {
            EnergyMonitor = new Ltc2946();
            AttachI2C(0x6F, EnergyMonitor);
            BellowsAdc = new Ltc2485();
            AttachI2C(0x26, BellowsAdc);
            Gps = new UBloxGps();
            AttachI2C(0x42, Gps);

            Bridges = new UartBridge[bridgeAddresses.Length];
            for (int i = 0; i < Bridges.Length; i++)
            {
                Bridges[i] = new UartBridge(bridgeSlots[i], IrqPins[i]);
                AttachI2C(bridgeAddresses[i], Bridges[i]);
            }
            Msc = new MscBoard();
            Bridges[0].Attach(Msc);
            Radiometer = new RadiometerOcr();
            Bridges[1].Attach(Radiometer);
        }
    }
}
