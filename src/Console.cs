using System;
using System.IO.Ports;
using System.Text;
using GHI.Processor;
using GHI.IO.Storage;

using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;
using Microsoft.SPOT.IO;
using GHI.Utilities;





namespace HWModules
{
    /// <summary>
    /// The serial port is opened in the constructor, so it must not already be open.
    /// </summary>
    class Console
    {
        //this is a simplified version of the consoles used on BP, 
        //SN, and CB. that version this version of console can be expanded when
        //desired by making a Console class to create a this class at run time.

        //The Serial port is expected to always be opened

        #region Console
        private const bool GC_LOCALECHO = true;
        /// <summary>
        /// This is the maximum number of tokens kept from one command line. cmdtok holds exactly
        /// this many.
        /// </summary>
        private const byte GC_MAXTOKENS = 10;
        private const byte GC_MAXFILEN = 255;
        private const int GC_MAXPATHL = 4095;
        private const int GC_MAXMESSAGESIZE = 4095;
        private System.IO.Ports.SerialPort sPort;
        private System.IO.Ports.SerialPort comPort;
        private I2CSerialPort i2cComport;
        private bool isI2cPort;
        private MotherBoard _mb;
        private SWModules.MessageQueue _messageQueue;
        private SWModules.QRecord _msgQEntry;
        private SDCard sdCard;
        private VolumeInfo viSDCard;
        private StringBuilder sbTemp = new StringBuilder(GC_MAXPATHL);   //use by the console to create strings for outputs, put into new string and clear before a for a the console is more stable, performance could be improved
        private StringBuilder sbInput = new StringBuilder(GC_MAXMESSAGESIZE); //Use to procses input messages, more stable if cleared or put into another string before using. Performance could be improve.

        private byte[] txbuff;
        private byte[] rxbuff;
        private int rxbuffpos;

        private enum UT                          //task ids
        {
            Console = 0,            //oters are subsets of console
            ZmodemConsole = 1,
            EngLogger = 2,
            Iridium = 3,
            Rudics = 4,
            Ctd = 5,
            Optode = 6,
            Pump = 7,
            Pth = 8,
            Elmo = 9,
            Gps = 10,
            Watchdog = 11,
            EMonBatt = 12,
            EMonPump = 13,
            Msc = 14,
            Unknown = 15,
        }

        /// <summary>
        /// The values are zero-based indices, so COM2 maps to 0 and COM12 to 10.
        /// </summary>
        private enum PORT : int                 //serial port names, as expected by .NET
        {
            COM2 = 0,
            COM3 = 1,
            COM4 = 2,
            COM5 = 3,
            COM6 = 4,
            COM7 = 5,
            COM8 = 6,
            COM9 = 7,
            COM10 = 8,
            COM11 = 9,
            COM12 = 10,
            Unknown = 11,
        }


        public enum CMD
        {
            HELP = 0,          //commands in comand mode
            PWD = 1,
            DIR = 2,
            CD = 3,
            MKDIR = 4,
            CP = 5,
            RM = 6,
            MV = 7,            
            SZ = 8,
            RZ = 9,
            UT = 10,
            COM = 11,
            REBOOT = 12,
            POW = 13,
            DATE = 14,
            SET = 15,
            CPF = 16,                   //read/send COMPF file
            /// <summary>
            /// UNKNOWN is the last entry, and the mode starts there before any command has been
            /// parsed.
            /// </summary>
            UNKNOWN = 17,               //last token must be unknown - do not add tokens past this point
        }
        public CMD modeCMD { get; protected set; }       //current CMD mode
        private char[] GC_DELIMITERS = new char[2] { ' ', ',' };
        private string[] cmdtok = new string[GC_MAXTOKENS];      //storage for parsed tokens

        private StringBuilder srcdir = new StringBuilder(GC_MAXPATHL);
        private StringBuilder desdir = new StringBuilder(GC_MAXPATHL);
        private StringBuilder pwDir = new StringBuilder(GC_MAXPATHL);

        private int bytesAvailable;

        #endregion

        public Console(System.IO.Ports.SerialPort port)
        {
            modeCMD = CMD.UNKNOWN;

            sPort = port;
            txbuff = new byte[GC_MAXPATHL];
            rxbuff = new byte[GC_MAXPATHL];
            
            _mb = MotherBoard.Instance;

            rxbuffpos = 0;


            /* Open the serial port.  Number of bits and stop bits are set in the
             * port properties on the MotherBoard. */
            sPort.Open();

            #region Mount the SD Card
            // If the SD card can't be mounted, viSDCard stays null and pwDir stays empty.
            try
            {
                viSDCard = new VolumeInfo("\\SD");
            }
            catch (Exception ex)
            {
                Debug.Print("Can't Load SDCard:" + ex.ToString());
            }
            #endregion

            pwDir.Clear();
            if (viSDCard != null)
                pwDir.Append(viSDCard.RootDirectory);

            /*We need to get a Message Queue reference here so we can send error messages to the pam error task.\
             * THis was failling later in code when we tried Get Instance during exceptions.
             */
            _messageQueue = SWModules.MessageQueue.Instance;
        }
    }

}
