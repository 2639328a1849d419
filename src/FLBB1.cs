using System.IO.Ports; // implements the Parity and StopBits enumrations

namespace HWModules
{
    /*!
    \brief The concrete class that instantiates the Wetlabs FLBB2K on this system
    */
    public sealed class FLBB1 : WetlabsFLBB2K
    {
        /// <summary>
        /// Created on first access; the accessor has no lock, so the first call must not race with
        /// another thread.
        /// </summary>
        private static FLBB1 instance;

        /*!
        \brief construct the instrument 
        */
        private FLBB1() : base("FLBB1",
                               "COM5",
                               19200,
                               Parity.None,
                               8,
                               StopBits.One,
                               5000,
                               20,
                               true,
                               0x2F) { }


        /*!
         \brief Singleton accessor
         */
        public static FLBB1 Instance
        {
            get
            {
                // Lazily constructs the one instance, so the port is set up on first use.
                return instance ?? (instance = new FLBB1());
            }
        }
    }
}
