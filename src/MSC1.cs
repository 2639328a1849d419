using System.IO.Ports;

namespace HWModules
{
    /// <summary>
    /// The one MSC board, on COM7 (the bridged port of power channel 7, MSCChannel): 19200 baud,
    /// 8N1, 5000 ms read and 20 ms write timeout, no STX. The port is opened when Instance is
    /// first read.
    /// </summary>
    public sealed class MSC1 : MSC
    {
        private static MSC1 instance;

        private MSC1()
            : base("MSC1", "COM7", 19200, Parity.None, 8, StopBits.One, 5000, 20, false, 0)
        {
        }

        public static MSC1 Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new MSC1();
                }
                return instance;
            }
        }
    }
}
