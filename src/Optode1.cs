/*
 * Exposes one lazily created optode driver, built on first access to Instance and fixed to COM6 at
 * 9600 baud, 8 data bits, no parity, one stop bit.
 */
using System.IO.Ports;

using SWModules;

using Microsoft.SPOT.Hardware;
using GHI.Utilities;
using Microsoft.SPOT;

namespace HWModules
{
    public sealed class Optode1 : Aandera4330Optode
    {
        private static Optode1 instance;

        private Optode1()
            : base("OPTODE1", "COM6", 9600, Parity.None, 8, StopBits.One, 5000, 20, false,0x0A)
        {}


        public static Optode1 Instance
        {
            get
            {
                return instance ?? (instance = new Optode1());
            }
        }
    }
}
