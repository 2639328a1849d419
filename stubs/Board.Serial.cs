// Part of the board stand-in: the instruments on the native serial ports COM1, COM2, COM4, COM5 and COM6
// (the Iridium modem on COM3 starts in its own part).
namespace Stubs
{
    public static partial class Board
    {
        public static Sbe41Ctd Ctd { get; private set; }
        public static ElmoDrive PumpDrive { get; private set; }
        public static BluetoothTerminal Terminal { get; private set; }
        public static Flbb Flbb { get; private set; }
        public static Optode4330 Optode { get; private set; }

        static partial void StartSerialDevices()
        {
            Ctd = new Sbe41Ctd();
            PumpDrive = new ElmoDrive();
            Terminal = new BluetoothTerminal();
            Flbb = new Flbb();
            Optode = new Optode4330();
        }
    }
}
