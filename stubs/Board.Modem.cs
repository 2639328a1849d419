// Part of the board stand-in: the Iridium A3LA-R modem's place on the board, COM3 behind power channel 4.
namespace Stubs
{
    public static partial class Board
    {
        /// <summary>The Iridium modem on COM3.</summary>
        public static IridiumModem Iridium { get; private set; }

        static partial void StartModem()
        {
            Iridium = new IridiumModem();
        }
    }
}
