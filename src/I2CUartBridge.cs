/*
 * Drives a 16C550-style UART that sits behind an I2C bus, reached through the I2CPortBase it
 * derives from. The constructor records baud rate, parity, data bits and stop bits, then Init
 * writes a fixed sequence of registers: the enhanced register set, divisor latch values picked
 * from three tables by a baud index, the line format, and the FIFO and interrupt enables. Init
 * then drains the receive FIFO and reads ISR. Every register access goes through RegRead or
 * RegWrite, which turn a register number into a sub-address byte and overwrite the shared one-byte
 * RegisterNum buffer, so each caller sets RegisterNum[0] again before every call. FifoRead pulls
 * bytes by polling the FIFO level counter, and get_i2c_buffer turns them into text.
 */
using System;
using System.Text;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;
using System.IO.Ports;
using System.Runtime.CompilerServices;
using Parity = System.IO.Ports.Parity;

namespace HWModules
{

    public class  I2CUartBridge :  I2CPortBase
    {

#pragma warning disable
        #region Enums

        /// <summary>
        /// Member values 0 to 8 are used as indexes into DllBytes, DlmBytes and DldBytes, so the
        /// order here must match the table entries; UartBaud stores the chosen index in _baudIndex.
        /// </summary>
        private enum  BaudRate
        {
            B1200 = 0,
            B2400,
            B4800,
            B9600,
            B19200,
            B28800,
            B38400,
            B57600,
            B115200
        }

        #region Registers and Bits

        // Reading and Writing through I2C is very straight forward.  A Write is
        // preceded with the address and waits for an ACK.  You then send the command
        // register and this is again ACK'd.  Lastly the data is sent and one last ACK
        // is expected.  To Read the command register is written to the address and
        // ACK'd.  You then just execute a read with no preceding command and one will
        // be returned.


        // General Configuration Registers

        // 16C550 Read-Only receiver holding register FIFO access (in)
        private const byte RHR = 0x00;
        // 16C550 Write-Only transmitter holding register FIFO access (out)
        private const byte THR = 0x00;

        // 16C550 Read/Write interrupt enable register
        private const byte IER = 0x01;

        // 16C550 Write-Only FIFO control register
        private const byte FCR = 0x02;
        // 16C550 Read-Only interrupt status register
        private const byte ISR = 0x02;

        // 16C550 Read/Write line control register
        private const byte LCR = 0x03;

        // 16C550 Read/Write modem control register
        private const byte MCR = 0x04;

        // 16C550 Read-Only line status register
        private const byte LSR = 0x05;
        private const byte SHR = 0x05;

        // 16C550 Read modem status register
        private const byte MSR = 0x06;
        // Special Function Register (SFR)
        private const byte SFR = 0x06;
        // Transmission control register
        private const byte TCR = 0x06;

        // Scratch Pad Register (SPR)
        private const byte SPR = 0x07;
        // GPIO Pin Levels Register
        private const byte GPIOLVL = 0x07;
        private const byte EMSR = 0x07;

        // FIFO level counter
        private const byte FC = 0x07;

        // Revision identification register
        private const byte DREV = 0x00;

        // Divisor Latch: LSB
        private const byte DLL = 0x00;

        // Divisor Latch: MSB
        private const byte DLM = 0x01;

        // Divisor Latch fractional
        private const byte DLD = 0x02;

        // Trigger level register
        private const byte TRIG = 0x00;

        // Feature control register
        private const byte FCTR = 0x01;

        // Enhanced feature register
        private const byte EFR = 0x02;


        /// <summary>
        /// These share addresses 0x04 to 0x07 with MCR, LSR, MSR and SPR, so only the register set
        /// selected through LCR beforehand decides which of them a transfer reaches.
        /// </summary>
        private const byte XON1 = 0x04;
        private const byte XON2 = 0x05;
        private const byte XOFF1 = 0x06;
        private const byte XOFF2 = 0x07;

        private const byte GPIOINT = 0x04;
        private const byte GPIO3T = 0x05;
        private const byte GPIOINV = 0x06;
        private const byte GPIOSEL = 0x07;


        /// <summary>
        /// The low nibble holds the fractional divisor value, and bits 4-5 and 6-7 are the sampling
        /// and generator-select fields. Every DldBytes entry fits in MaskValue, which leaves both
        /// fields at zero, the values named Samp16x and BrgTxRxSame.
        /// </summary>
        [Flags]
        private enum  RegDLD
        {
            MaskValue = 0x0F,
            MaskSamp = 0x30,
            Samp16x = 0x00,
            Samp8x = 0x10,
            Samp4x = 0x30,
            MaskBrgSelect = 0xC0,
            BrgTxRxSame = 0x00,
            BrgDiffCfgTx = 0x40,
            BrgDiffCfgRx = 0xC0,
            BrgDiffCfgNone = 0x80
        }
        [Flags]
        private enum  RegEFR
        {
            MaskSoftFlowCtl = 0x0F,
            NoTxRxFlowCtl = 0x00,
            EnhFuncEn = 0x10,
            SpecCharDet = 0x20,
            AutoRtsEn = 0x40,
            AutoCtsEn = 0x80
        }
        [Flags]
        private enum  RegEMSR
        {
            MaskFifoLevel = 0x03,
            FifoLvlRx = 0x00,
            FifoLvlTx = 0x01,
            FifoLvlAlt = 0x03,
            SendTxImmediately = 0x04,
            InvertRtsIn485 = 0x08,
            ModemThreeState = 0x10,
            LsrIntImmediate = 0x40,
            XoffIntClrIsr = 0x80
        }
        [Flags]
        private enum RegFCR
        {
            FifoEnable = 0x01,
            RxFifoReset = 0x02,
            TxFifoReset = 0x04,
            WakeUpIntEn = 0x08,
            MaskTxFifoTrig = 0x30,
            TxFifoLvlOpt0 = 0x00,
            TxFifoLvlOpt1 = 0x10,
            TxFifoLvlOpt2 = 0x20,
            TxFifoLvlOpt3 = 0x30,
            MaskRxFifoTrig = 0xC0,
            RxFifoLvlOpt0 = 0x00,
            RxFifoLvlOpt1 = 0x40,
            RxFifoLvlOpt2 = 0x80,
            RxFifoLvlOpt3 = 0xC0
        }
        [Flags]
        private enum  RegFCTR
        {
            PwrdnEn = 0x01,
            Reserved = 0x02,
            IrDaRxInvert = 0x04,
            AutoRs485En = 0x08,
            MaskTxRxTable = 0x30,
            TxRxTableA = 0x00,
            TxRxTableB = 0x10,
            TxRxTableC = 0x20,
            TxRxTableD = 0x30,
            ScratchpadSwap = 0x40,
            TxTrigReg = 0x80
        }
        [Flags]
        private enum  RegIER
        {
            RHRInterrupt = 0x01,
            THRInterrupt = 0x02,
            RxLineInterrupt = 0x04,
            ModemStatRegInterrupt = 0x08,
            SleepMode = 0x10,
            SoftwareFlowControl = 0x20,
            RtsInterrupt = 0x40,
            CtsInterrupt = 0x80
        }
        /// <summary>
        /// Several members overlap: IntSrcNone equals IntStatus, because a set bit 0 means no
        /// interrupt is pending. The source codes are values inside MaskIntSrc rather than
        /// independent flags, so compare the masked value instead of testing single bits.
        /// </summary>
        [Flags]
        private enum  RegISR
        {
            IntStatus = 0x01,
            MaskIntSrc = 0x1F,
            IntSrcLSR = 0x06,
            IntSrcRxTimeout = 0x0C,
            IntSrcRxDataRdy = 0x04,
            IntSrcTxReady = 0x02,
            IntSrcMsr = 0x00,
            IntSrcXonXoff = 0x10,
            IntSrcCtsRts = 0x20,
            IntSrcNone = 0x01,
            GpioIntStatus = 0x40,
            FifoEnableStatus = 0x80
        }
        /// <summary>
        /// Stop1p5 and Stop2 are the same bit. As in the 16C550 line control register, it gives 1.5
        /// stop bits with a 5-bit word and 2 otherwise. BrDivLatch (bit 7) switches addresses 0x00
        /// and 0x01 from the holding registers and IER to the divisor latch.
        /// </summary>
        [Flags]
        private enum  RegLCR
        {
            MaskWordLen = 0x03,
            WordLen5 = 0x00,
            WordLen6 = 0x01,
            WordLen7 = 0x02,
            WordLen8 = 0x03,
            MaskStop = 0x04,
            Stop1 = 0x00,
            Stop1p5 = 0x04,
            Stop2 = 0x04,
            MaskParity = 0x38,
            ParityNone = 0x00,
            ParityOdd = 0x08,
            ParityEven = 0x18,
            ParityForceMark = 0x28,
            ParityForceSpace = 0x38,
            TxBreakNone = 0x00,
            TxBreakSpace = 0x40,
            BrDivData = 0x00,
            BrDivLatch = 0x80
        }
        [Flags]
        private enum  RegLSR
        {
            RxDataReady = 0x01,
            OverrunError = 0x02,
            ParityError = 0x04,
            FramingError = 0x08,
            BreakRx = 0x10,
            TxHoldingRegEmpty = 0x20,
            ThrTsrEmpty = 0x40,
            RxFifoError = 0x80
        }
        [Flags]
        private enum  RegMCR
        {
            DtrOutputLow = 0x01,
            RtsOutputLow = 0x02,
            ModemIoPins = 0x04,
            OP2OutputLow = 0x08,
            LoopBackEn = 0x10,
            XonAnyEn = 0x20,
            IrdaEn = 0x40,
            ClockDiv4 = 0x80
        }
        [Flags]
        private enum  RegMSR
        {
            CtsChanged = 0x01,
            DsrChanged = 0x02,
            RiChanged = 0x04,
            CdChanged = 0x08,
            CtsStatus = 0x10,
            DsrStatus = 0x20,
            RiStatus = 0x40,
            CdStatus = 0x80
        }

        [Flags]
        private enum RegSFR
        {
            GpioEnable = 0x01,
            GpioSelectHigh = 0x02,
            GpioIntEnable = 0x04,
            FastIrEnable = 0x08,
            TxDisable = 0x10,
            RxDisable = 0x20,
            NineBitEnable = 0x40,
            TxAddrBit = 0x80
        }
        [Flags]
        private enum RegSHR
        {
            Tad00 = 0x00,
            Tad04 = 0x01,
            Tad06 = 0x02,
            Tad08 = 0x03,
            Tad08b = 0x04,
            Tad16 = 0x05,
            Tad24 = 0x06,
            Tad32 = 0x07,
            Tad40 = 0x08,
            Tad44 = 0x09,
            Tad48 = 0x0A,
            Tad52 = 0x0B,
            Tad12 = 0x0C,
            Tad20 = 0x0D,
            Tad28 = 0x0E,
            Tad36 = 0x0F,
            RtsBitLen0 = 0x00,
            RtsBitLen1 = 0x10,
            RtsBitLen2 = 0x20,
            RtsBitLen3 = 0x30,
            RtsBitLen4 = 0x40,
            RtsBitLen5 = 0x50,
            RtsBitLen6 = 0x60,
            RtsBitLen7 = 0x70,
            RtsBitLen8 = 0x80,
            RtsBitLen9 = 0x90,
            RtsBitLen10 = 0xA0,
            RtsBitLen11 = 0xB0,
            RtsBitLen12 = 0xC0,
            RtsBitLen13 = 0xD0,
            RtsBitLen14 = 0xE0,
            RtsBitLen15 = 0xF0
        }
        #endregion

#pragma warning restore

        #endregion
        #region RegisterValues

        /// <summary>
        /// The three tables are read only by SetBrgValues, at _baudIndex. Each has nine entries,
        /// one per BaudRate member, so a new rate needs an entry in every table and in the enum.
        /// Example: 9600 gives index 3, so DLD 0x0F, DLM 0x00 and DLL 0x0B are written.
        /// </summary>
        private static readonly byte[] DlmBytes = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

        // DLL  0x5F  0x2F  0x17  0x0B  0x05  0x03  0x02  0x01  0x01  
        private static readonly byte[] DllBytes = new byte[] { 0x5F, 0x2F, 0x17, 0x0B, 0x05, 0x03, 0x02, 0x01, 0x01 };

        private static readonly byte[] DldBytes = new byte[] { 0x0D, 0x0E, 0x0F, 0x0F, 0x0F, 0x0F, 0x0F, 0x0F, 0x0F };

        #endregion

        /// <summary>
        /// Count of bytes placed in str by the latest get_i2c_buffer or clear_i2c_buffer call.
        /// FifoRead declares its own local nb and leaves this field alone.
        /// </summary>
        private int nb = 0;

        /// <summary>
        /// Set only by the UartBaud setter, where every branch assigns a BaudRate member, so it
        /// always stays within 0 to 8.
        /// </summary>
        private int _baudIndex;

        private int _baud;

        public int UartBaud
        {
            get { return _baud; }
            // Only records the rate and table index; the chip is programmed from them when Init
            // runs. An unlisted rate falls back to 19200: 14400, for example, stores _baud 19200
            // and index 4, so UartBaud reads back the rate actually used.
            protected set
            {
                _baud = value;

                switch (value)
                {
                    case 1200:
                        _baudIndex = (int) BaudRate.B1200;
                        break;
                    case 2400:
                        _baudIndex = (int) BaudRate.B2400;
                        break;
                    case 4800:
                        _baudIndex = (int) BaudRate.B4800;
                        break;
                    case 9600:
                        _baudIndex = (int) BaudRate.B9600;
                        break;
                    case 19200:
                        _baudIndex = (int) BaudRate.B19200;
                        break;
                    case 28800:
                        _baudIndex = (int) BaudRate.B28800;
                        break;
                    case 38400:
                        _baudIndex = (int) BaudRate.B38400;
                        break;
                    case 57600:
                        _baudIndex = (int) BaudRate.B57600;
                        break;
                    case 115200:
                        _baudIndex = (int) BaudRate.B115200;
                        break;
                    default:
                        _baud = 19200;
                        _baudIndex = (int) BaudRate.B19200;
                        break;
                }
            }
        }

        private Parity _parity;

        public Parity UartParity
        {
            get { return _parity; }
            protected set { _parity = value; }
        }

        private int _dataBits;

        public int UartDataBits
        {
            get { return _dataBits; }
            protected set { _dataBits = value; }
        }

        private StopBits _stopBits;

        public StopBits UartStopBits
        {
            get { return _stopBits; }
            protected set { _stopBits = value; }
        }

        /// <summary>
        /// Shared register-number buffer. RegRead and RegWrite overwrite element 0 with the shifted
        /// sub-address, and RegRead then overwrites it with the byte read, so every user assigns
        /// element 0 right before each call.
        /// </summary>
        private byte[] RegisterNum = new byte[1] {0x12};
        /// <summary>
        /// Shared value buffer for RegWrite; only element 0 is sent.
        /// </summary>
        private byte[] RegisterValue = new byte[1];

        /// <summary>
        /// Receive buffer shared by Init, get_i2c_buffer and clear_i2c_buffer. FifoRead leaves its
        /// last slot unused, so at most 255 bytes are kept per read.
        /// </summary>
        private byte[] str = new byte[256];

        /// <summary>
        /// get_i2c_buffer returns this same instance, so a caller holding it sees the text replaced
        /// by the next call that finds data.
        /// </summary>
        private StringBuilder strLine = new StringBuilder(128);


        public I2CUartBridge(I2CDevice.Configuration config, int slotnumber = 3,
            int baudrate = 19200,
            Parity parity = Parity.None, int dataBits = 8, StopBits stopBits = StopBits.One)
            : base(config, slotnumber)
        {

            // The properties and TimeOut are set before Init because SetBrgValues and
            // SetLcrRegister read _baudIndex and the Uart properties, and every transfer uses
            // TimeOut. An unsupported data-bit count, StopBits.None or an unknown parity makes
            // Init throw from here, after the divisor latch has already been written.
            UartBaud = baudrate;
            UartParity = parity;
            UartDataBits = dataBits;
            UartStopBits = stopBits;
            TimeOut = 50;
            Init();

        }


        /// <summary>
        /// Order matters. LCR 0xBF must come before FCTR and EFR, which share addresses 0x01 and
        /// 0x02 with IER and FCR. LCR 0x80 must come before SetBrgValues for the same reason with
        /// DLL, DLM and DLD. SetLcrRegister then clears bit 7, so the later MCR, FCR and IER writes
        /// reach the normal registers. Always returns 0.
        /// </summary>
        private int Init()
        {
            int retval = 0;


            RegisterNum[0] = LCR;
            RegisterValue[0] = 0xBF; // access enhanced registers
            RegWrite(RegisterNum, RegisterValue);

            RegisterNum[0] = FCTR;
            RegisterValue[0] = (byte) RegFCTR.ScratchpadSwap; // FIFO level counter instead of scratch pad
            RegWrite(RegisterNum, RegisterValue);

            RegisterNum[0] = EFR;
            RegisterValue[0] = (byte) RegEFR.EnhFuncEn; // enable enhanced functions
            RegWrite(RegisterNum, RegisterValue);


            // Select Baud Rate Generator
            RegisterNum[0] = LCR;
            RegisterValue[0] = (byte) RegLCR.BrDivLatch; // divisor latch enable
            RegWrite(RegisterNum, RegisterValue);


            SetBrgValues();
            SetLcrRegister();


            RegisterNum[0] = MCR;
            RegisterValue[0] = 0; // register Modem Control
            RegWrite(RegisterNum, RegisterValue);


            RegisterNum[0] = FCR;
            RegisterValue[0] = (byte) RegFCR.FifoEnable; // register Fifo Control
            RegWrite(RegisterNum, RegisterValue);



            // MSR names a read register. At address 0x06 this write lands on whichever register
            // shares that number (SFR and TCR use it too) under the current LCR setting.
            RegisterNum[0] = MSR;
            RegisterValue[0] = 0; // register Modem status
            RegWrite(RegisterNum, RegisterValue);



            RegisterNum[0] = GPIOLVL;
            RegisterValue[0] = 0; // register GPIO Level
            RegWrite(RegisterNum, RegisterValue);




            RegisterNum[0] = IER;
            RegisterValue[0] = (byte) RegIER.RHRInterrupt; // enable RHR interrupt
            RegWrite(RegisterNum, RegisterValue);


            // Draining into str and then reading ISR in ClearIRQ means the first get_i2c_buffer
            // after construction sees only data that arrives afterwards.
            FifoRead(str);

            ClearIRQ();


            return retval;
        }

        /// <summary>
        /// Builds the line-format byte from the three Uart properties, starting at zero so bit 7
        /// (divisor latch) and bit 6 (break) end up cleared. Example: 8 data bits, StopBits.One and
        /// Parity.Even give 0x03 | 0x00 | 0x18 = 0x1B. A property with an unsupported value throws
        /// before anything is written.
        /// </summary>
        private void SetLcrRegister()
        {
            RegisterNum[0] = LCR;
            RegLCR lcr = RegLCR.WordLen5;
            switch (UartDataBits)
            {
                    case 5:
                    lcr |= RegLCR.WordLen5;
                    break;
                    case 6:
                    lcr |= RegLCR.WordLen6;
                    break;
                        case 7:
                    lcr |= RegLCR.WordLen7;
                    break;
                        case 8:
                    lcr |= RegLCR.WordLen8;
                    break;

                default:
                    throw new ArgumentOutOfRangeException("I2CUartBridge.DataBits",
                        "Databits must be 5-8 for EXAR");
            }

            switch (UartStopBits)
            {
                case StopBits.OnePointFive:
                    lcr |= RegLCR.Stop1p5;
                    break;
                case StopBits.Two:
                    lcr |= RegLCR.Stop2;
                    break;
                case StopBits.None:
                    throw new ArgumentException(
                        "No stop bit configurations are not supported by the EXAR specification.");
                case StopBits.One:
                    lcr |= RegLCR.Stop1;
                    break;
                default:
                    throw new ArgumentOutOfRangeException();

            }

            switch (UartParity)
            {
                case Parity.None:
                    lcr |= RegLCR.ParityNone;
                    break;
                case Parity.Even:
                    lcr |= RegLCR.ParityEven;
                    break;
                case Parity.Odd:
                    lcr |= RegLCR.ParityOdd;
                    break;
                case Parity.Mark:
                    lcr |= RegLCR.ParityForceMark;
                    break;
                case Parity.Space:
                    lcr |= RegLCR.ParityForceSpace;
                    break;

                default:
                    throw new ArgumentOutOfRangeException();
            }


            RegisterValue[0] = (byte) lcr;
            RegWrite(RegisterNum, RegisterValue);

        }


        /// <summary>
        /// Must run while LCR has BrDivLatch set, as Init arranges, because DLL and DLM share
        /// addresses 0x00 and 0x01 with THR and IER. _baudIndex is always 0 to 8, so the lookups
        /// stay in range. Always returns true.
        /// </summary>
        private bool SetBrgValues()
        {
            RegisterNum[0] = DLD;
            RegisterValue[0] = DldBytes[_baudIndex];
            RegWrite(RegisterNum, RegisterValue);

            RegisterNum[0] = DLM;
			RegisterValue[0] = DlmBytes[_baudIndex];
            RegWrite(RegisterNum, RegisterValue);

            RegisterNum[0] = DLL;
			RegisterValue[0] = DllBytes[_baudIndex];
            RegWrite(RegisterNum, RegisterValue);

            return true;
        }

        #region ---- i2c fifo buffer read ----- rtstr
        /// <summary>
        /// Repeats rounds that read the FC level counter and then that many bytes from RHR. It
        /// stops at the first round whose level reads 0, which includes a failed RegRead since that
        /// returns 0. Each round takes at most 128 bytes. Returns the count stored; rtstr needs at
        /// least two elements to keep any byte.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public int FifoRead(byte[] rtstr)
        {
            int nb = 0, poll = 0;
            bool ex;
            do
            {
                RegisterNum[0] = FC;
                int fifoLevel = RegRead(RegisterNum); // fill level of the receive FIFO

                if (fifoLevel < 1) fifoLevel = 0;
                if (fifoLevel > 128) fifoLevel = 128;


                // RegRead leaves the received byte in RegisterNum[0], so the RHR number is
                // assigned again before every read in this loop.
                for (int i = 0; i < fifoLevel; i++)
                {
                    // get what is now in RHR
                    RegisterNum[0] = RHR;
                    // Keeps the last slot free. Once nb reaches rtstr.Length - 1, further bytes
                    // are still read, so the FIFO is emptied, but they are dropped; with 256
                    // elements nb stops at 255.
                    if (nb + 1 == rtstr.Length)
                    {
                        RegRead(RegisterNum);
                    }
                    else
                    {
                        rtstr[nb] = (byte)RegRead(RegisterNum);
                        nb++;

                    }

                }



                // poll only grows in a round that read level 0, and such a round also ends the
                // loop, so the loop ends at the first empty level read.
                if (fifoLevel <= 0) poll++;

                if (fifoLevel > 0 && poll < 3)
                    ex = true;
                else
                {
                    ex = false;
                }

            } while (ex);

            return nb;

        }
        #endregion

        /// <summary>
        /// Each byte is sent as its own I2C write to THR. offset + nb must not exceed
        /// sndstr.Length, or indexing throws. A zero or negative nb sends nothing. Synchronized like
        /// FifoRead, as both use the shared RegisterNum buffer.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public int i2cprint(byte[] sndstr, int nb, int offset = 0)
        {
            for (int i = 0; i < nb; i++)
            {
                // RegWrite replaces RegisterNum[0] with the shifted sub-address, so THR is set
                // again for each byte.
                RegisterNum[0] = THR;
                RegisterValue[0] = sndstr[i + offset];

                RegWrite(RegisterNum, RegisterValue);
            }

            return nb;

        }

        #region Write and Read registers
        /// <summary>
        /// The register number keeps its low four bits, which move to bits 3 to 6 of the
        /// sub-address byte: FC 0x07 becomes 0x38 and ISR 0x02 becomes 0x10. The write and read
        /// transactions share the RegNum array, so the read stores the received byte over the
        /// sub-address and that byte is returned. The caller's array is changed either way.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public ushort RegRead(byte[] RegNum)
        {
            var I2CTransactions = new I2CDevice.I2CTransaction[]
            {
                 

            I2CDevice.CreateWriteTransaction(RegNum),
            I2CDevice.CreateReadTransaction(RegNum)
        };

            RegNum[0] = (byte) (RegNum[0] & 0xf); // X X X X 0 0 0 0
            RegNum[0] = (byte) (RegNum[0] << 3);
            I2CTransactions[0] = I2CDevice.CreateWriteTransaction(RegNum);
            I2CTransactions[1] = I2CDevice.CreateReadTransaction(RegNum);

            // A failed transfer is tried once more. If both attempts fail, the method returns 0.
            if (Execute(I2CTransactions, TimeOut) < 1) // Execute I2C Transaction
                if (Execute(I2CTransactions, TimeOut) < 1) // retry once
                    RegNum[0] = 0;


            return RegNum[0];
        }

// write register
        public ushort RegWrite(byte[] RegNum, byte[] RegVal)
        {
            // Returns 0 when the write succeeds on the first or second try, and 1 when both
            // Execute calls return 0. The two-byte buffer carries the shifted sub-address, then
            // the value: LCR 0x03 with 0x1B sends 0x18, 0x1B. The caller's RegNum[0] is left
            // holding the shifted sub-address.
            ushort iret = 0;

            var I2CTransactions = new[]
            {
            I2CDevice.CreateWriteTransaction(RegNum)
        };



            RegNum[0] = (byte) (RegNum[0] & 0xf); // X X X X 0 0 0 0
            RegNum[0] = (byte) (RegNum[0] << 3);
            byte[] regNumVal = {RegNum[0], RegVal[0]};
            I2CTransactions[0] = I2CDevice.CreateWriteTransaction(regNumVal);


            if (Execute(I2CTransactions, TimeOut) == 0) // Execute I2C Transaction
                if (Execute(I2CTransactions, TimeOut) == 0) // retry once
                    iret = 1;


            return iret;
        }
        #endregion

        /// <summary>
        /// The ISR value read (sub-address 0x10) is discarded; RegisterNum[0] is left holding it.
        /// </summary>
        public void ClearIRQ()
        {
            // clear any current ISR by reading it
            RegisterNum[0] = ISR;
            RegRead(RegisterNum);
        }

        #region i2c read buffer
        /// <summary>
        /// Bytes above 126 are set to 0 before decoding, so the UTF8 decoder only sees single-byte
        /// values and each stored byte gives one char, 0 for replaced ones. When FifoRead returns
        /// 0, strLine is not cleared and the previous text is returned again.
        /// </summary>
        public StringBuilder get_i2c_buffer()
        {
            int i = 0;
            nb = FifoRead(str);

            if (nb > 0)
            {
                for (i = 0; i < nb; i++ )
                {
                    if (str[i] > 126)
                        str[i] = 0;

                }
                strLine.Clear();
                strLine.Append(UTF8Encoding.UTF8.GetChars(str, 0, nb));
            }
            return strLine;

        }

        /// <summary>
        /// Empties the receive FIFO into str without touching strLine, so get_i2c_buffer keeps
        /// returning the earlier text until new data arrives.
        /// </summary>
        public void clear_i2c_buffer(int x)
        {
            nb = FifoRead(str);
        }
        #endregion
        /// <summary>
        /// Passed to every Execute call in RegRead and RegWrite; the constructor sets it to 50
        /// before Init makes its first transfer.
        /// </summary>
        private int _timeOut;

        public int TimeOut
        {
            get { return _timeOut; }
            set { _timeOut = value; }
        }

    }
}
