/*
 * Drives a CTD over a serial port: two output pins switch it into command mode, command text goes
 * out as fixed byte sequences, and the replies become pressure, temperature and salinity readings.
 * Replies arrive in processMessage, the UART receive callback. It skips echoes, sends point-sample
 * uploads to the science log, and otherwise parses a reading, updates the shared pressure values,
 * runs the pressure and velocity filters in LPFPressure and can drive the buoyancy engine's
 * velocity PID. A Timer callback sends a pressure request and a CR/LF once every 3 s, with an
 * optional full sample between cycles. waitForResponse and checkResponse form a polled handshake:
 * one sends a command, the other watches incoming lines for that command's reply text. Almost all
 * buffers, filter state and handshake flags are static, so every instance shares them. init opens
 * the port and builds the start-profile bytes, so it comes before the timer and before any command
 * write.
 */
using System;
using System.IO.Ports;

using Microsoft.SPOT.Hardware;
using Microsoft.SPOT;

using GHI.Utilities;

using SWModules;
using System.Text;
using System.Threading;

namespace HWModules
{
    /// <summary>
    /// Each instance owns its UART and a buoyancy engine reference. The pins, parse buffers, filter
    /// history and handshake flags are static, so they are shared by all instances.
    /// </summary>
    public class SBE41CTD
    {

        // SBE41 IO parameters
        private BuoyancyEngine buoyancyEngine;

        // SBE41 I/O hardware ports. 
        private static OutputPort DR = new OutputPort((Cpu.Pin)28, false);
        /// <summary>
        /// DR starts low and Mode starts high, the same levels exitCommandMode leaves.
        /// setCommandMode reverses both, changing Mode first.
        /// </summary>
        private static OutputPort Mode = new OutputPort((Cpu.Pin)93, true);

        // state in the timer callback the SBE41 is in, used to setup communications
        private static int timerState = 0;

        /// <summary>
        /// stopTimer sets this flag. The timer callback reads it only at the end of a cycle or
        /// after a full sample, so ticks continue until then. SBE41TimerStopped turns true once the
        /// timer has actually been halted.
        /// </summary>
        public bool stopSBE41Timer = false;
        public bool SBE41TimerStopped = true;
        /// <summary>
        /// A request flag. The callback's third step turns it into onePTSSample and clears it, so
        /// one full sample goes out on the next tick.
        /// </summary>
        public bool sbe41SamplePTS = false;


        //string builders for ongoing processing and reuse of strings
        private static StringBuilder sbTemp = new StringBuilder(512);
        #region SBE41 Commands

        //This is special because it is shared with AUVC5 which enter a startprofile via command line
        private static readonly StringBuilder startProfileCommand = new StringBuilder("startprofile5\r");
        /// <summary>
        /// Sized from the builder's length when the type is initialized, but filled only in init.
        /// Before init, startProfile would write an array of zero bytes.
        /// </summary>
        private static byte[] startProfileCommandBytes = new byte[startProfileCommand.Length];

        //start a Profile from waypoint navigator with default parameters given in doc 4.2.1.4
        //without auto bin average, dump data command will dump all the data in the buffer


        private NativeUART IOPort;
        static MSC1 msc;
        // Byte array of commands:
        private static readonly byte[] dontAutoBinAvg = System.Text.Encoding.UTF8.GetBytes("autobinavg=n\r");
        private static readonly byte[] doAutoBinAvg = System.Text.Encoding.UTF8.GetBytes("autobinavg=y\r");
        private static readonly byte[] topBinInterval = System.Text.Encoding.UTF8.GetBytes("top_bin_interval=2\r");
        private static readonly byte[] topBinSize = System.Text.Encoding.UTF8.GetBytes("top_bin_size=2\r");
        private static readonly byte[] topBinMax = System.Text.Encoding.UTF8.GetBytes("top_bin_max=10\r");
        private static readonly byte[] middleBinInterval = System.Text.Encoding.UTF8.GetBytes("middle_bin_interval=2\r");
        private static readonly byte[] middleBinSize = System.Text.Encoding.UTF8.GetBytes("middle_bin_size=2\r");
        private static readonly byte[] middleBinMax = System.Text.Encoding.UTF8.GetBytes("middle_bin_max=20\r");
        private static readonly byte[] bottomBinInterval = System.Text.Encoding.UTF8.GetBytes("bottom_bin_interval=2\r");
        private static readonly byte[] bottomBinSize = System.Text.Encoding.UTF8.GetBytes("bottom_bin_size=2\r");
        private static readonly byte[] dontIncludeTransitionBin = System.Text.Encoding.UTF8.GetBytes("includetransitionbin=n\r");
        private static readonly byte[] doIncludeNumScansPerBin = System.Text.Encoding.UTF8.GetBytes("includenbin=y\r");

        // timer to query CTD in command mode every second
        private static Timer SBE41Timer = null;

        // SBE41CTD commands
        private static byte[] fpCommand = { 0x66, 0x70, 0x0d };
        private static byte[] dsCommand = { 0x64, 0x73, 0x0d };
        private static byte[] dcCommand = { 0x64, 0x63, 0x0d };
        private static byte[] pumponCommand = { 0x70, 0x75, 0x6d, 0x70, 0x6f, 0x6e, 0x0d };
        private static byte[] pumpoffCommand = { 0x70, 0x75, 0x6d, 0x70, 0x6f, 0x66, 0x66, 0x0d };
        private static readonly byte[] qsCommand = { 0x71, 0x73, 0x0d };
        private static byte[] qsrCommand = { 0x71, 0x73, 0x72, 0x0d };
        private static StringBuilder pcutoff = new StringBuilder("pcutoff=");
        private static StringBuilder qs = new StringBuilder("qs");
        private static byte[] outputptsYes = System.Text.Encoding.UTF8.GetBytes("outputpts=y\r");
        private static byte[] tsWait = System.Text.Encoding.UTF8.GetBytes("tswait=2\r");
        private static StringBuilder outputptsNo = new StringBuilder("outputpts=n\r");
        private static byte[] stopProfileCommand = System.Text.Encoding.UTF8.GetBytes("stopprofile\r");
        private static byte[] ddCommand = { 0x64, 0x64, 0x0d };
        private static byte[] daCommand = System.Text.Encoding.UTF8.GetBytes("da\r");
        private static byte[] dahCommand = System.Text.Encoding.UTF8.GetBytes("dah\r");
        private static byte[] binaverageCommand = System.Text.Encoding.UTF8.GetBytes("binaverage\r");

        private static StringBuilder sendPTSHeader = new StringBuilder("Sending CTD PTS");
        private static byte[] ptsCommand = { 0x70, 0x74, 0x73, 0x0d };
        private static byte[] crlfCommand = { 0x0a, 0x0d };
        /// <summary>
        /// Set in the timer's third step and consumed on the next tick. That tick sends pts instead
        /// of starting the pressure cycle.
        /// </summary>
        private static bool onePTSSample = false;
        #endregion

        

        const char CR = '\r';
        const char LF = '\n';


        /// <summary>
        /// One parsed reading. parse2 puts float.MaxValue in any field it could not parse, and the
        /// code tests for that value, not NaN.
        /// </summary>
        public struct PTSRecord
        {
            public float pressure;
            public float temperature;
            public float salinity;
            /// <summary>
            /// Set from DateTime.Now when parse2 starts, not from the record's receive time.
            /// </summary>
            public DateTime timeStamp;
        }

        /// <summary>
        /// Static scratch record that parse2 fills and returns by value, so each caller keeps its
        /// own copy and later calls don't change it.
        /// </summary>
        private static SBE41CTD.PTSRecord ptsRecord;
        /// <summary>
        /// The last record processMessage received from parse2.
        /// </summary>
        private SBE41CTD.PTSRecord returnedPTSRecord = new SBE41CTD.PTSRecord ();

        /// <summary>
        /// Markers searched for in incoming lines by checkForBinaverageData and checkForCPData.
        /// </summary>
        private static byte[] binaverageSamplesBA = System.Text.Encoding.UTF8.GetBytes("samples =");
        private static byte[] binaverageNBinsBA = System.Text.Encoding.UTF8.GetBytes("nbins =");
        /// <summary>
        /// A 16-byte field buffer reused for every bin-average field copied into the CP data.
        /// </summary>
        private static byte[] retField = new byte[16];
        /// <summary>
        /// True from the line that carries the echoed dah prompt until a line that contains the
        /// upload-complete text.
        /// </summary>
        private static bool gotDAH = false;
        private static byte[] uploadCompleteBA = System.Text.Encoding.UTF8.GetBytes("upload complete");
        private static byte[] dahBA = System.Text.Encoding.UTF8.GetBytes("S>dah");
        /// <summary>
        /// Holds the decoded incoming line before CR/LF replacement. isOneNumberOnly takes its
        /// length as the number of bytes to check.
        /// </summary>
        private static StringBuilder inSB = new StringBuilder(4096);
        private static StringBuilder sbTemp2 = new StringBuilder(512);

        #region SBE41 LPF velocity parameters

        /// <summary>
        /// Output of LPFPressure. All three velocities and slope are in pressure units per second
        /// and are positive when pressure falls. DiffVelocity subtracts newer from older, and
        /// LPFVelocity and slope are sign-flipped. timestamp is in seconds.
        /// </summary>
        public struct LPFResults
        {
            public double RawPressure;  //uncompensated pressure
            public double LPFPressure;
            public double LPFVelocity;
            public double DiffVelocity;
            public double Diff2Velocity;
            public double slope;
            public double timestamp;
        };

        /// <summary>
        /// Two symmetric 11-tap smoothing filters, picked by filterType: row 0 for a 3 s sample
        /// period, row 1 for 1 s. Each row sums to about 1, so a steady pressure comes out
        /// unchanged, and a delay line filled with one sample outputs that sample.
        /// </summary>
        static double[][] PFilterCoef = new double[2][]
        {
            new double[11]
            {
                8.811312980556040e-06,
                0.002117081774693350,
                0.024014921674393500,
                0.102119533086314000,
                0.225973798612221000,
                0.291531707078795000,
                0.225973798612221000,
                0.102119533086314000,
                0.024014921674393500,
                0.002117081774693350,
                8.811312980556040e-06,
            },
            new double[11]
            {
                0.000015724628768661,
                0.002948764258914330,
                0.028179914163992300,
                0.106973234459911000,
                0.221807456935806000,
                0.280149811105215000,
                0.221807456935806000,
                0.106973234459911000,
                0.028179914163992300,
                0.002948764258914330,
                0.000015724628768661
            }

        };

        /// <summary>
        /// Two 9-tap filters whose taps are antisymmetric around the middle, so each row sums to
        /// zero and a constant pressure gives zero velocity. For a steady ramp, row 0 produces
        /// about 1.03 times the change per sample and row 1 about 0.99 times. LPFPressure then
        /// divides by the period and flips the sign.
        /// </summary>
        static double[][] VFilterCoef = new double[2][]
         {
            new double[9]
           { 
                -0.035538709937166000,
                0.121018262495538000,               
                0.110204653307495000,               
                0.075228720456011000,
                0.000000000000000000,
                -0.075228720456011000,
                -0.110204653307495000,
                -0.121018262495538000,
                0.035538709937166000
         },
           new double[9]
         {
                0.123601865482124000,
                0.000071541838701000,
                0.000051713468660000,
                0.000027758225109000,
                0.000000000000000000,
               -0.000027758225109000,
               -0.000051713468660000,
               -0.000071541838701000,
               -0.123601865482124000
         },
};

        // these lines need to be included if the # of PCoefs is going to change.
        static int[] numPCoef = new int[2] { PFilterCoef[0].Length, PFilterCoef[1].Length };
        /// <summary>
        /// Tap counts used as loop bounds. Both must stay at or below maxDelayLineLength.
        /// </summary>
        static int[] numVCoef = new int[2] { VFilterCoef[0].Length, VFilterCoef[1].Length };

        /// <summary>
        /// Shared accumulator for both filter passes in LPFPressure, reset before each pass.
        /// </summary>
        static double accum = 0.0d;
        /// <summary>
        /// The delay lines are 64 long, but only the first numPCoef or numVCoef entries are
        /// weighted. The rest only carry shifted history.
        /// </summary>
        static int maxDelayLineLength = 64;

        static double[] PFilterDelayLine = new double[maxDelayLineLength];
        static double[] VFilterDelayLine = new double[maxDelayLineLength];

        /// <summary>
        /// Filtered pressures and their times in seconds, newest at index 0. Only the first ss
        /// entries enter the slope fit.
        /// </summary>
        static double[] lpfPressureArray = new double[128];
        static double[] lpfPressureArrayTimeStamps = new double[128];
        /// <summary>
        /// Static loop counter shared by every filter loop in LPFPressure.
        /// </summary>
        static int filterIndex;
        /// <summary>
        /// Static result that LPFPressure updates field by field and returns as a copy.
        /// processMessage also writes RawPressure before calling it.
        /// </summary>
        static SBE41CTD.LPFResults sbe41LPF;

        /// <summary>
        /// 0 selects the 3 s coefficient rows and 1 selects the 1 s rows. It is recomputed from the
        /// sample period on every LPFPressure call.
        /// </summary>
        static int filterType = 0;
        /// <summary>
        /// Number of newest points in the slope fit. With a 3 s period, 40 points span 39
        /// intervals, 117 s.
        /// </summary>
        static int ss = 40;
        static double sx = 0d;
        static double sy = 0d;
        static double sxoss = 0d;
        static double st2 = 0d;
        static double b = 0d;
        static double t = 0d;
        /// <summary>
        /// Copy of the latest filter output, set by processMessage after each accepted reading.
        /// </summary>
        public SBE41CTD.LPFResults lpfResults = new SBE41CTD.LPFResults();
        #endregion

        #region Waiting For Responses Stuff

        /// <summary>
        /// Set by waitForResponse when it sends a command, and cleared on success, on timeout and
        /// when it gives up. processMessage checks it to decide whether to run checkResponse.
        /// </summary>
        public static bool waitingForResponse = false;
        /// <summary>
        /// Set by checkResponse on the receive path and read by the next waitForResponse poll.
        /// </summary>
        private static bool gotResponse = false;

        /// <summary>
        /// Text that must appear in a reply before its command counts as answered. dd, da and dah
        /// all wait for the same text.
        /// </summary>
        private static readonly StringBuilder dsResponse = new StringBuilder("real-time output is P");
        private static readonly StringBuilder dcResponse = new StringBuilder("POFFSET");
        private static readonly StringBuilder crlfResponse = new StringBuilder("S>");
        private static readonly StringBuilder startProfileResponse = new StringBuilder("profile started");
        private static readonly StringBuilder stopProfileResponse = new StringBuilder("profile stopped");
        private static readonly StringBuilder ddResponse = new StringBuilder("upload complete");
        private static readonly StringBuilder daResponse = new StringBuilder("upload complete");
        private static readonly StringBuilder dahResponse = new StringBuilder("upload complete");
        private static readonly StringBuilder binaverageResponse = new StringBuilder("done");

        /// <summary>
        /// Holds the current expected text, zero-padded. Each reply text here is much shorter than
        /// 64 bytes.
        /// </summary>
        private static byte[] expectedResponse = new byte[64];

        private static int expectedResponseLength = 0;

        /// <summary>
        /// Selects which command waitForResponse sends and which reply text it waits for. none has
        /// no case, so it sends nothing but still starts a wait.
        /// </summary>
        public enum commands
        {
            none	= 0,
            crlf    = 1,
            ds      = 2,
            dc      = 3,
            startProfile = 4,
            stopProfile   =5,
            binaverage    = 6,
            dd      = 7,
            da      = 8,
            dah     = 9
        }

        /// <summary>
        /// Counts sends of the current command across timeouts. It is reset only on success or when
        /// the wait gives up.
        /// </summary>
        private static int numRetries = 0;
        private static readonly int maxNumRetries = 3;

        private static TimeSpan wfrStartTime = new TimeSpan();
        private static readonly TimeSpan wfrTimeout = new TimeSpan(0, 0, 40); // 40 seconds to wait for a response.

        #endregion


        /// <summary>
        /// NaN until the first reading taken in a profiling state. checkMaxPressureThisProfile
        /// raises it.
        /// </summary>
        public static double maxPressureThisProfile = Double.NaN;

        #region MiscellaneousStuff



        //Methods

        //Constructor:  sets up ports and gets things ready
        public SBE41CTD(String id, String portName, int baudRate, Parity parity, int dataBits, StopBits stopBits, int readTimeout, int writeTimeout, bool useSTX, byte STX)
        {
            // Registers processMessage as the receive callback. The port is opened in init, not
            // here.
            IOPort = new NativeUART(id, processMessage, portName, baudRate, parity, dataBits, stopBits, readTimeout, writeTimeout, useSTX, STX, ArraySize.SMALL);

            // Singleton that supplies the pump lock and the velocity PID used in processMessage.
            buoyancyEngine = BuoyancyEngine.Instance;
        }

 


        //init():  does all the initial setup of the CTD.
        public void init()
        {
            msc = MSC1.Instance;
            IOPort.Open();
            // Drops anything already buffered in either direction before the setup commands go
            // out.
            IOPort.DiscardInBuffer();
            IOPort.DiscardOutBuffer();

            // Rebuilds the start-profile bytes from the builder. The copy length is the builder's
            // current length, which must not exceed the array sized at type initialization, or
            // Array.Copy throws.
            Array.Clear(startProfileCommandBytes, 0, startProfileCommandBytes.Length);
            Array.Copy(Encoding.UTF8.GetBytes(startProfileCommand.ToString()), startProfileCommandBytes, startProfileCommand.Length);

            // The pins go to command mode before any text is written.
            setCommandMode ();
            // 3.0 makes LPFPressure use filter row 0 with a 3 s period, which matches the timer's
            // 3 s cycle.
            SV.CtdSamplePeriod = 3.0;

            // The first CR/LF gets a 5 s pause and each later write 1 s. With the 5.5 s inside
            // setBinParameters, init blocks for about 15.5 s. Replies are not checked here; they
            // reach processMessage like any other line.
            this.sendCRLF();
            Thread.Sleep(5000);
            this.sendStopProfile();
            Thread.Sleep(1000);
            this.setPressureCutoff();
            Thread.Sleep(1000);
            this.sendOutputPTSYesCommand();
            Thread.Sleep(1000);
            this.setTSWait();
            Thread.Sleep(1000);
            this.setBinParameters();
            Thread.Sleep(1000);
            
        }

        /// <summary>
        /// Writes the eleven bin settings with 500 ms after each, 5.5 s in all, without waiting for
        /// confirmations.
        /// </summary>
        private void setBinParameters()
        {
            EngrLogger.writeToColumns("Sending 11 bin setup commands");
            IOPort.Write(dontAutoBinAvg, 0, dontAutoBinAvg.Length);
            System.Threading.Thread.Sleep(500);
            IOPort.Write(topBinInterval, 0, topBinInterval.Length);
            System.Threading.Thread.Sleep(500);
            IOPort.Write(topBinSize, 0, topBinSize.Length);
            System.Threading.Thread.Sleep(500);
            IOPort.Write(topBinMax, 0, topBinMax.Length);
            System.Threading.Thread.Sleep(500);
            IOPort.Write(middleBinInterval, 0, middleBinInterval.Length);
            System.Threading.Thread.Sleep(500);
            IOPort.Write(middleBinSize, 0, middleBinSize.Length);
            System.Threading.Thread.Sleep(500);
            IOPort.Write(middleBinMax, 0, middleBinMax.Length);
            System.Threading.Thread.Sleep(500);
            IOPort.Write(bottomBinInterval, 0, bottomBinInterval.Length);
            System.Threading.Thread.Sleep(500);
            IOPort.Write(bottomBinSize, 0, bottomBinSize.Length);
            System.Threading.Thread.Sleep(500);
            IOPort.Write(dontIncludeTransitionBin, 0, dontIncludeTransitionBin.Length);
            System.Threading.Thread.Sleep(500);
            IOPort.Write(doIncludeNumScansPerBin, 0, doIncludeNumScansPerBin.Length);
            System.Threading.Thread.Sleep(500);
        }

        //startSBE41CommandModeTimer() - start a CTD command mode timer
        public void startSBE41CommandModeTimer()
        {
            // The first tick comes after 500 ms. Every tick then reprograms its own due time and
            // period, so the 3000 ms given here only matters until the first callback.
            SBE41Timer = new Timer(new TimerCallback(SBE41CommandModeTimerCallback), null, 500, 3000);
            this.SBE41TimerStopped = false;
        }

        
        /// <summary>
        /// Only requests a stop. The callback halts the timer at its next stop point, and
        /// SBE41TimerStopped shows when that has happened.
        /// </summary>
        public void stopTimer()
        {
            this.stopSBE41Timer = true;
            return;
        }


        /// <summary>
        /// Needs startSBE41CommandModeTimer to have created the timer first. dueTime and period set
        /// only the next tick, because the callback reprograms the timer on every run.
        /// </summary>
        public void restartTimer(int dueTime, int period)
        {
            this.stopSBE41Timer = false;
            SBE41Timer.Change(dueTime, period);
            this.SBE41TimerStopped = false;
            return;
        }


        
        //  send specific commands to the SBE41 CTD
        //********start sendCTD commands*********
        public void sendFastPressure()
        {
            // Sent by the timer's first step. The reply comes back through processMessage and goes
            // to parse2.
            IOPort.Write(fpCommand, 0, fpCommand.Length);
        }

        public void sendDS()
        {
            EngrLogger.writeToColumns("Sending ds command");
            IOPort.Write(dsCommand, 0, dsCommand.Length);
        }

        public void sendDC()
        {
            EngrLogger.writeToColumns("Sending dc command");
            IOPort.Write(dcCommand, 0, dcCommand.Length);
        }

        public void sendPumpon()
        {
            EngrLogger.writeToColumns("Sending pumpon command");
            IOPort.Write(pumponCommand, 0, pumponCommand.Length);
        }

        public void sendPumpoff()
        {
            EngrLogger.writeToColumns("Sending dc command");
            IOPort.Write(pumpoffCommand, 0, pumpoffCommand.Length);
        }

        public void sendQS()
        {
            IOPort.Write(qsCommand, 0, qsCommand.Length);
        }

        /// <summary>
        /// Blocks about 2 s between the two writes.
        /// </summary>
        public void resetSBE41()
        {
            sendQSR();
            Thread.Sleep(2000);
            sendCRLF();
        }

        public void sendQSR()
        {
            EngrLogger.writeToColumns("Sending qsr command");
            IOPort.Write(qsrCommand, 0, qsrCommand.Length);
        }

        private void setPressureCutoff()
        {
            // Appends to a static builder, so the text sent grows with each call. init is the only
            // caller.
            pcutoff.Append(Convert.ToString(1));
            pcutoff.Append(CR);
            EngrLogger.writeToColumns(pcutoff.ToString());
            IOPort.Write(Encoding.UTF8.GetBytes(pcutoff.ToString()), 0, pcutoff.Length);
        }

        private void sendQSCommand()
        {
            IOPort.Write(Encoding.UTF8.GetBytes(qs.ToString()), 0, qs.Length);
        }

        private void sendOutputPTSYesCommand()
        {
            EngrLogger.writeToColumns("Sending outputPTSyes");
            IOPort.Write(outputptsYes, 0, outputptsYes.Length);
        }

        private void setTSWait()
        {
            EngrLogger.writeToColumns("Sending tsWait");
            IOPort.Write(tsWait, 0, tsWait.Length);
        }
        private void sendOutputPTSNoCommand()
        {
            EngrLogger.writeToColumns("Sending outputPTSNo");
            IOPort.Write(Encoding.UTF8.GetBytes(outputptsNo.ToString()), 0, outputptsNo.Length);
        }

        // start a Profile from insidious waypoint navigator with default parameters given in doc 4.2.1.4
        // without auto bin average, dump data command will dump all the data in the buffer
        public void startProfile()
        {
            // Writes the bytes prepared in init. waitForResponse(commands.startProfile) wraps this
            // call when the reply must be confirmed.
            IOPort.Write(startProfileCommandBytes, 0, startProfileCommandBytes.Length);
        }

         
        public void sendStopProfile()
        {
            EngrLogger.writeToColumns("Sending SBE41 stopProfile");
            IOPort.Write(stopProfileCommand, 0, stopProfileCommand.Length);
        }

        public void dumpData()
        {
            EngrLogger.writeToColumns("Sending dd command");
            IOPort.Write(ddCommand, 0, ddCommand.Length);
        }

        public void dumpBinnedData()
        {
            EngrLogger.writeToColumns("Sending da command");
            IOPort.Write(daCommand, 0, daCommand.Length);
        }

        public void dumpBinnedDataHex()
        {
            EngrLogger.writeToColumns("Sending dah command");
            IOPort.Write(dahCommand, 0, dahCommand.Length);
        }


        public void sendBinAverage()
        {
            EngrLogger.writeToColumns("Sending binaverage");
            IOPort.Write(binaverageCommand, 0, binaverageCommand.Length);
        }

        
        public void sendPTS()
        {
            EngrLogger.writeToColumns(sendPTSHeader);
            // Called from the timer callback when a full sample was requested.
            IOPort.Write(ptsCommand, 0, ptsCommand.Length);
        }

        public void sendCRLF()
        {
            IOPort.Write(crlfCommand, 0, crlfCommand.Length);
        }
        //********end sendCTD commands***********


        
        //********start modeSetting **********
        public void exitCommandMode()
        {
            //Send 'qsr' command
            this.sendQSR();
            //give us time to process
            System.Threading.Thread.Sleep(1000);

            // DR goes low before Mode goes high, the opposite order to setCommandMode. The 1 s
            // waits come before and after the pin change.
            DR.Write(false);
            Mode.Write(true);
            System.Threading.Thread.Sleep(1000);
        }

        public void setCommandMode()
        {
            Mode.Write(false);
            // 1 ms gap between dropping Mode and raising DR.
            System.Threading.Thread.Sleep(1);
            DR.Write(true);
        }

        /// <summary>
        /// Runs a three-step cycle. Step 0 sends the pressure request and waits 1 s, step 1 sends
        /// CR/LF and waits 0.5 s, and step 2 waits 1.5 s, so a request goes out every 3 s. If step
        /// 2 armed a full sample, the next tick sends pts instead, and the cycle resumes 10 s
        /// later.
        /// </summary>
        private void SBE41CommandModeTimerCallback(Object state)
        {
            // Checked before the switch, so this tick skips step 0. timerState is already 0, so
            // the following tick starts a fresh cycle.
            if (onePTSSample)
            {
                sendPTS();
                onePTSSample = false;
                if (stopSBE41Timer)
                {
                    // Stops happen only here and in step 2. timerState is 0 at both points, so
                    // restartTimer resumes at step 0.
                    SBE41Timer.Change(Timeout.Infinite, Timeout.Infinite);
                    this.SBE41TimerStopped = true;
                }
                else
                {
                    SBE41Timer.Change(10000, 10000);
                    this.SBE41TimerStopped = false;
                }
                return;
            }

            switch (timerState)
            {
                case 0:
                    sendFastPressure();
                    timerState = 1;
                    SBE41Timer.Change(1000, 1000); //wait a second
                    break;

                case 1:
                    sendCRLF();
                    timerState = 2;
                    SBE41Timer.Change(500, 500); //wait a half second
                    break;

                case 2:
                    timerState = 0;
                    // The request is turned into onePTSSample only here, so a request made
                    // mid-cycle waits until the cycle ends.
                    if (this.sbe41SamplePTS)
                    {
                        onePTSSample = true;
                        this.sbe41SamplePTS = false;
                    }
                    if (stopSBE41Timer)
                    {
                        SBE41Timer.Change(Timeout.Infinite, Timeout.Infinite);
                        this.SBE41TimerStopped = true;
                    }
                    else
                    {
                        SBE41Timer.Change(1500, 1500); //wait one and a half seconds
                        this.SBE41TimerStopped = false;
                    }
                    break;
            }
        }

        //********end modeSetting ************



        public static PTSRecord parse2(byte[] inBytes)
        {

            // Every field starts at float.MaxValue, the failure marker. The record is returned
            // with whatever fields did parse.
            ptsRecord.pressure = float.MaxValue;
            ptsRecord.temperature = float.MaxValue;
            ptsRecord.salinity = float.MaxValue;
            ptsRecord.timeStamp = DateTime.Now;

            
            //see doc section 4.3.2.1 for CTD output format
            byte[] pField = new byte[16];

            // inSB keeps the text from before CR/LF replacement. Its length bounds the check in
            // isOneNumberOnly.
            inSB.Clear();
            inSB.Append(SafeEncoding.GetChars(inBytes));

            // Turns CR and LF into spaces in the caller's own array, so the bytes processMessage
            // logs afterwards show spaces instead.
            replaceCRLF(ref inBytes);


            // convert to a stringBuilder temporarily to fit in with the generic code
            sbTemp.Clear();
            sbTemp.Append(System.Text.Encoding.UTF8.GetChars(inBytes));

            // A line of only digits, spaces, '-' and '.' is taken as a bare pressure. Temperature
            // and salinity stay at float.MaxValue, and nothing is posted to the science log from
            // this branch.
            if (isOneNumberOnly(inBytes))
            {
                // parse pressure
                try
                    {
                        sbTemp.Clear();
                        sbTemp.Append(System.Text.Encoding.UTF8.GetChars(inBytes));
                        // The whole line, padding included, goes to double.Parse. Any exception
                        // leaves the MaxValue marker.
                        ptsRecord.pressure = (float) double.Parse(sbTemp.ToString());
                    }
                catch 
                    {
                        Debug.Print(DateTime.Now.TimeOfDay.ToString() + " Error parsing pressure only SBE41 data");
                        EngrLogger.writeToColumns("Error parsing pressure only in SBE41CTD.parse2");
                        ptsRecord.pressure = float.MaxValue;
                    }
            }

            else if (has2Commas(inBytes))
            {
                //SBE41 code does not handle leading white spaces well. inBytes is a byte array of the form where are leading white spaces
                //this SBE41 code was not developed by by GHI
                //pressure=xxx.xxx, temp=xx.xxx, salinity =   x.xx as in: caution, x.xx is actually x.xx
                //  0.392,   17.426,  18.07
                //i'm changing the first ' ' to be an 'S'. then 'S' gets parsed into each floating point parameter (5 chars each).
                //hence the 2nd caharacter of 'S' is changed to a ' ', and the third parameter is changed to a '>' to prevent the code from interpretting
                //this an=s a leading '-'  
                if (inBytes[1] == (byte)'S') inBytes[1] = (byte)' ';
                // Blanks an 'S' at index 1 and a '>' at index 2, so a prompt sitting there is not
                // read into the pressure field.
                if (inBytes[2] == (byte)'>') inBytes[2] = (byte)' ';

                // parse pressure
                Array.Clear(pField, 0, pField.Length);
                // pField is cleared before each field so a short field is not followed by leftover
                // bytes from the previous one.
                Utils.getField(inBytes, (byte)',', 0, ref pField);
                try
                    {
                        sbTemp.Clear();
                        sbTemp.Append(System.Text.Encoding.UTF8.GetChars(pField));
                        // A failed pressure parse leaves MaxValue. That blocks the science post
                        // below and makes processMessage reject the reading.
                        ptsRecord.pressure = (float) double.Parse(sbTemp.ToString());
                    }
                catch
                    {
                        Debug.Print(DateTime.Now.TimeOfDay.ToString() + " Error parsing pressure SBE41 data");
                        EngrLogger.writeToColumns("Error parsing pressure in SBE41CTD.parse2 2 commas");
                        ptsRecord.pressure = float.MaxValue;
                    }


                // parse temperature
                Array.Clear(pField, 0, pField.Length);
                Utils.getField(inBytes, (byte)',', 1, ref pField);
                try
                    {
                        sbTemp.Clear();
                        sbTemp.Append(System.Text.Encoding.UTF8.GetChars(pField));

                        // A failed temperature or salinity does not stop the post. That column is
                        // written as NaN.
                        ptsRecord.temperature = (float) double.Parse(sbTemp.ToString());
                    }
                catch
                    {
                        
                        EngrLogger.writeToColumns("Error parsing temperature in SBE41CTD.parse2 2 commas");
                        ptsRecord.temperature = float.MaxValue;
                    }

                // parse salinity
                Array.Clear(pField, 0, pField.Length);

                Utils.getField(inBytes, (byte)',', 2, ref pField);

                try
                {
                    sbTemp.Clear();
                    sbTemp.Append(System.Text.Encoding.UTF8.GetChars(pField));
                    ptsRecord.salinity = (float)double.Parse(sbTemp.ToString());
                }
                catch
                {
                        
                        EngrLogger.writeToColumns("Error parsing salinity in SBE41CTD.parse2 2 commas");
                        ptsRecord.salinity = float.MaxValue;
                }


                // Posting needs both SciLogger.getCTD and a parsed pressure.
                if (SciLogger.getCTD)
                {
                    if (ptsRecord.pressure != float.MaxValue)
                    {
                        sbTemp.Clear();

                        // The columns are tab-separated: pressure to 2 decimals, temperature to 3,
                        // salinity to 2. For the line "0.392, 17.426, 18.07" the posted text is
                        // 0.39, tab, 17.426, tab, 18.07.
                        if (ptsRecord.pressure != float.MaxValue)
                            sbTemp.Append(ptsRecord.pressure.ToString("f2"));
                        else
                            sbTemp.Append("NaN");
                        sbTemp.Append('\t');
                        if (ptsRecord.temperature != float.MaxValue)
                            sbTemp.Append(ptsRecord.temperature.ToString("f3"));
                        else
                            sbTemp.Append("NaN");
                        sbTemp.Append('\t');
                        if (ptsRecord.salinity != float.MaxValue)
                            sbTemp.Append(ptsRecord.salinity.ToString("f2"));
                        else
                            sbTemp.Append("NaN");

                        // set CTD values
                        SciLogger.setCTDValues(ptsRecord);

                        // post
                        SciLogger.postSample(SciLogger.Instrument.Ctd, sbTemp);

                        // The same text, with a "CTD post: " prefix, also goes to the engineering
                        // log.
                        sbTemp2.Clear();
                        sbTemp2.Append("CTD post: ");
                        sbTemp2.Append(sbTemp);
                        EngrLogger.writeToColumns(sbTemp2);
                    }
                }
            }
            // Returns a copy of the static record.
            return ptsRecord;
        }


        /// <summary>
        /// Used in point-sample state. A line containing "samples =" adds its first comma field and
        /// a space to the CP data. A line containing "nbins =" adds its second field and
        /// Literals.crlfBA. Any other line adds nothing.
        /// </summary>
        private static void checkForBinaverageData(byte[] inBytes)
        {
            if (Arrays.Contains(inBytes, binaverageSamplesBA) >= 0)   // number of samples
            {
                Utils.getField(inBytes, (byte)',', 0, ref retField);
                SciLogger.appendCPData(retField);
                SciLogger.appendCPData(Literals.spaceBA);
            }
            else if (Arrays.Contains(inBytes, binaverageNBinsBA) >= 0)   // start of bins
            {
                Utils.getField(inBytes, (byte)',', 1, ref retField);
                SciLogger.appendCPData(retField);
                SciLogger.appendCPData(Literals.crlfBA);
            }
        }

        /// <summary>
        /// Collects the dah upload. Each line after the one with the echoed prompt is appended to
        /// the CP data. A line containing "upload complete" writes the collected data and ends
        /// collection. The prompt test runs after the append test, so the prompt line itself is not
        /// appended.
        /// </summary>
        private static void checkForCPData(byte[] inBytes)
        {
            if (gotDAH)
            {
                if (Arrays.Contains(inBytes, uploadCompleteBA) >= 0)
                {
                    SciLogger.writeCPData();
                    gotDAH = false;
                }
                else
                {
                    SciLogger.appendCPData(inBytes);
                }
            }
            if (Arrays.Contains(inBytes, dahBA) >= 0)
                gotDAH = true; 
        }

        private static bool dontParse(byte[] inBytes)
        {
            int len = inBytes.Length;
            for (int i = 0; i < len; i++)
            {
                if ((inBytes[i] == ASCII.SPACE) ||
                    (inBytes[i] == ASCII.LF) ||
                    (inBytes[i] == ASCII.CR) ||
                    (inBytes[i] == (byte)'-') ||
                    (inBytes[i] == (byte)',') ||
                    (inBytes[i] == (byte)'.') ||
                    ((inBytes[i] > (byte)'/') && inBytes[i] < ((byte)'9'+1))  // parse if numeric
                    )
                {
                    return false;
                }
                else
                    return true;

            }
            return false;

        }

        /// <summary>
        /// Keeps the length and replaces each CR or LF byte with a space.
        /// </summary>
        private static void replaceCRLF(ref byte[] inBytes)
        {
            int len = inBytes.Length;
            for (int i = 0; i < len; i++)
            {
                if (inBytes[i] == LF)
                    inBytes[i] = (byte)' ';
                if (inBytes[i] == CR)
                    inBytes[i] = (byte)' ';
            }
        }

        /// <summary>
        /// Checks inSB.Length bytes from the start, so parse2 must have filled inSB from this same
        /// array first. The range between '/' and ':' accepts '0' to '9'. An empty line returns
        /// true; double.Parse then throws and pressure stays at MaxValue.
        /// </summary>
        private static bool isOneNumberOnly(byte[] inBytes)
        {
            int strLength = inSB.Length;

            for (int indx = 0; indx < strLength; indx++)
            {
                if ((inBytes[indx] == '-') ||
                    (inBytes[indx] == ' ') ||
                    (inBytes[indx] == '.') ||
                    ((inBytes[indx] > '/') && (inBytes[indx] < ':')))
                {
                    continue;
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Exactly two commas are needed. A line with a trailing comma or a fourth field does not
        /// qualify, and parse2 then returns only the MaxValue markers.
        /// </summary>
        private static bool has2Commas(byte[] inBytes)
        {
            int numCommas = 0;

            int strLength = inBytes.Length;
            for (int indx = 0; indx < strLength; indx++)
            {
                if (inBytes[indx] == (byte)',')
                    numCommas++;
            }

            if (numCommas == 2)
                return true;
            else
                return false;
        }

        private int numberOfCommas(byte[] inBytes)
        {
            int numCommas = 0;

            int strLength = inBytes.Length;
            for (int indx = 0; indx < strLength; indx++)
            {
                if (inBytes[indx] == (byte)',')
                    numCommas++;
            }


            return numCommas;
        }

        //getter/setter for sbe41LPF
        public LPFResults SBE41LPF
        {
            get { return (sbe41LPF); }
            private set { sbe41LPF = value; }
        }

        //start of callable LPF functions
        public LPFResults LPFPressure(double pressureSample, double timeStamp, bool initialize)
        {

            //filter the Pressure from the CTD
            
            double SBE41SamplePeriodSeconds;

            //determine the CTD filter to use
            if (SV.CtdSamplePeriod == 1.0d)
            {
                // Use the  1.0Hz LPF filter
                filterType = 1;
                // A period of exactly 1.0 selects row 1 and 1 s. Any other value, including the
                // 3.0 that init sets, selects row 0 and 3 s. Velocities are divided by this fixed
                // period, not by the real gap between timestamps.
                SBE41SamplePeriodSeconds = 1.0d;
            }
            else
            {
                // Use the 0.3334Hz for any SBE41 sample rate slower than 1.0Hz.
                filterType = 0;
                SBE41SamplePeriodSeconds = 3.0d;
            }

            // First pass( or reinitialize), so initialize the delay line with the sample.
            if (initialize)
            {
                // Fills all 64 pressure taps with the sample. Because the taps sum to about 1, the
                // first output equals the sample and both difference velocities are 0. The call in
                // processMessage passes false, so there the lines start from whatever they already
                // hold.
                EngrLogger.writeToColumns("Initializing SBE 41 LPF");
                for (filterIndex = 0; filterIndex < maxDelayLineLength; filterIndex++)
                {
                    PFilterDelayLine[filterIndex] = pressureSample;
                }
            }

            //** critical section for filter operation.
            accum = 0.0d;

            // Insert most recent pressure in the delay line.
            PFilterDelayLine[0] = pressureSample;

            //Run the filter through whole digital delay line.
            for (filterIndex = 0; filterIndex < numPCoef[filterType]; filterIndex++)
            {
                // Index 0 is the newest sample and index k the sample from k calls ago, because
                // the shift at the end of every call moves entries up by one.
                accum += (PFilterCoef[filterType][filterIndex] * PFilterDelayLine[filterIndex]);
            }
            //*****  end of critical filter operation

            // raw uncompensated from the CTD
            sbe41LPF.RawPressure = pressureSample;

            //compensated, or filtered values
            sbe41LPF.LPFPressure = accum;
            
            // These should last a CTD Sample Period, since the CTD is less frequent than the pressure.
            sbe41LPF.DiffVelocity = (PFilterDelayLine[1] - PFilterDelayLine[0]) / SBE41SamplePeriodSeconds;
            // DiffVelocity uses the newest and previous raw samples, and Diff2Velocity the newest
            // and the one from two calls back. With a 3 s period and samples 10.0, 9.4, 8.8
            // (newest first): (9.4 - 10.0)/3 = -0.2 and (8.8 - 10.0)/6 = -0.2. Both are negative
            // because pressure is rising.
            sbe41LPF.Diff2Velocity = (PFilterDelayLine[2] - PFilterDelayLine[0]) / (2.0d * SBE41SamplePeriodSeconds);


            //first pass, initialize output arrays to current pressure and dt = 0.
            if (initialize)
            {
                // Fills the history with the filtered value and with times one period apart going
                // back. The first slope fit then sees a flat line and returns 0.
                for (int i = 0; i < 128; i++)
                {
                    lpfPressureArray[i] = sbe41LPF.LPFPressure;
                    lpfPressureArrayTimeStamps[i] = timeStamp - (i * SBE41SamplePeriodSeconds);
                }
            }

            // put current value in array
            lpfPressureArray[0] = sbe41LPF.LPFPressure;

            //put current timestamp in array
            lpfPressureArrayTimeStamps[0] = timeStamp;



            //calc the Slope
            sx = 0.0d;
            sy = 0.0d;

            //calculate the X mean and Y mean for the slope calculation.
            for (int n= 0; n < ss; n++)
            {
                // Sums the newest ss times to get their mean. Centring on the mean keeps the later
                // sums small and makes the fit independent of the pressure mean.
                sx += lpfPressureArrayTimeStamps[n];
                sy += lpfPressureArray[n];
            }

            //mean x value for slope calculation.
            sxoss = sx / ((double)ss);

            //calc the slope per Numerical Recipes for Regression
            st2 = 0.0d;
            b = 0.0d;
            for (int n = 0; n < ss; n++)
            {
                // A least-squares fit over the newest ss points. With times centred on their mean,
                // the sum of t times pressure divided by the sum of t squared is the pressure
                // rate.
                t = lpfPressureArrayTimeStamps[n] - sxoss;
                st2 += t * t;
                b += t * lpfPressureArray[n];
            }

            // Negating the rate makes slope positive when pressure falls: a rise of 0.1 per second
            // gives -0.1.
            b = -b / st2;
            sbe41LPF.slope = b;


            
            // Done calculating the slope of the filtered pressure.

            //initialize the delay line for the Velocity filter if we should initialize
            if (initialize)
            {
                for (filterIndex = 0; filterIndex < maxDelayLineLength; filterIndex++)
                {
                    // The velocity line is fed the filtered pressure, not the raw sample, and is
                    // filled only on initialize.
                    VFilterDelayLine[filterIndex] = sbe41LPF.LPFPressure;
                }
            }

            //critical section for filter operation.
            accum = 0.0d;

            // Insert most recent pressure for velocity in the delay line.
            VFilterDelayLine[0] = sbe41LPF.LPFPressure;

            //Velocity filter: Run the filter through whole digital delay line.
            for (filterIndex = 0; filterIndex < numVCoef[filterType]; filterIndex++)
            {
                // With the antisymmetric taps, a ramp rising 0.1 per sample in row 0 gives accum
                // of about 0.103. After the sign flip and division by 3 s, LPFVelocity is about
                // -0.034.
                accum += (VFilterCoef[filterType][filterIndex] * VFilterDelayLine[filterIndex]);
            }
            //done filtering for velocity.


            //Filtered velocity from the filter with sign change because of the way the filters were built upstream.
            sbe41LPF.LPFVelocity = -1.0d * accum / SBE41SamplePeriodSeconds;


            // Shift the data in the delayline, rolling the data on the
            for (filterIndex = maxDelayLineLength-2; filterIndex >= 0; filterIndex--)
            {
                // Shifts run after all outputs are computed, so on the next call index 1 holds
                // this call's sample. Entry 63 of each line is dropped.
                PFilterDelayLine[filterIndex + 1] = PFilterDelayLine[filterIndex];
            }

            // Shift the data in the delayline, rolling the data on the
            for (filterIndex = maxDelayLineLength-2; filterIndex >= 0; filterIndex--)
            {
                VFilterDelayLine[filterIndex + 1] = VFilterDelayLine[filterIndex];
            }
            for (int n = 126; n >= 0; n--)
            {
                     // The oldest of the 128 points falls off. Index 0 is overwritten on the next
                     // call.
                     lpfPressureArray[n + 1] = lpfPressureArray[n];
                     lpfPressureArrayTimeStamps[n + 1] = lpfPressureArrayTimeStamps[n];
            }

            sbe41LPF.timestamp = timeStamp;
            return sbe41LPF;
        }

        //each command will first check to see if we're waiting for a response... if not, then they'll set waitingForRespone to true
        //and send their command.  Waiting for response uses a completly different function and receive event that the regular commands do.  
        public int waitForResponse(SBE41CTD.commands commandNum)
        {
            // Meant to be polled. The first call for a command sends it and returns 0. Later calls
            // return 1 once checkResponse has seen the reply, or 0 while waiting. After each 40 s
            // timeout a call returns 0 and clears the wait, so the next call sends again.
            // numRetries counts sends: the timeout after the fourth send finds 4 > 3 and returns
            // -1, so at most four sends in about 160 s.
            if (waitingForResponse)
            {
                if (gotResponse)
                {
                    waitingForResponse = false;
                    numRetries = 0;
                    return 1;
                }
                else if ((Utility.GetMachineTime() - wfrStartTime) > wfrTimeout)
                {
                    if (numRetries > maxNumRetries)
                    {
                        waitingForResponse = false;
                        numRetries = 0;
                        gotResponse = false;
                        EngrLogger.writeToColumns("ERROR: exceed number wait for retries in SBE41CTD");
                        return -1;
                    }
                    else
                    {
                        // numRetries is kept so the next send adds to it.
                        waitingForResponse = false;
                        return 0;
                    }
                }
                else
                    return 0;
            }
            else
            {
                // Clearing first leaves zeros after a shorter expected text.
                Array.Clear(expectedResponse, 0, expectedResponse.Length);
                switch (commandNum)
                {
                    case commands.ds:
                        Array.Copy(Encoding.UTF8.GetBytes(dsResponse.ToString()), expectedResponse, dsResponse.Length);
                        expectedResponseLength = dsResponse.Length;
                        sendDS();
                        break;
                    case commands.dc:
                        Array.Copy(Encoding.UTF8.GetBytes(dcResponse.ToString()), expectedResponse, dcResponse.Length);
                        expectedResponseLength = dcResponse.Length;
                        sendDC();
                        break;
                    case commands.crlf:
                        Array.Copy(Encoding.UTF8.GetBytes(crlfResponse.ToString()), expectedResponse, crlfResponse.Length);
                        expectedResponseLength = crlfResponse.Length;

                        Debug.Print(DateTime.Now.TimeOfDay.ToString() + " Sending SBE41 CR/LF");
                        sendCRLF();
                        break;
                    case commands.startProfile:
                        Array.Copy(Encoding.UTF8.GetBytes(startProfileResponse.ToString()), expectedResponse, startProfileResponse.Length);
                        expectedResponseLength = startProfileResponse.Length;
                        startProfile();
                        break;
                    case commands.stopProfile:
                        Array.Copy(Encoding.UTF8.GetBytes(stopProfileResponse.ToString()), expectedResponse, stopProfileResponse.Length);
                        expectedResponseLength = stopProfileResponse.Length;
                        sendStopProfile();
                        break;
                    case commands.binaverage:
                        Array.Copy(Encoding.UTF8.GetBytes(binaverageResponse.ToString()), expectedResponse, binaverageResponse.Length);
                        expectedResponseLength = binaverageResponse.Length;
                        sendBinAverage();
                        break;
                    case commands.dd:
                        Array.Copy(Encoding.UTF8.GetBytes(ddResponse.ToString()), expectedResponse, ddResponse.Length);
                        expectedResponseLength = ddResponse.Length;
                        dumpData();
                        break;
                    case commands.da:
                        Array.Copy(Encoding.UTF8.GetBytes(daResponse.ToString()), expectedResponse, daResponse.Length);
                        expectedResponseLength = daResponse.Length;
                        dumpBinnedData();
                        break;
                    case commands.dah:
                        Array.Copy(Encoding.UTF8.GetBytes(dahResponse.ToString()), expectedResponse, dahResponse.Length);
                        expectedResponseLength = dahResponse.Length;
                        dumpBinnedDataHex();
                        break;
                }
                // Timing starts after the write call returns.
                wfrStartTime = Utility.GetMachineTime();
                numRetries += 1;
                gotResponse = false;
                waitingForResponse = true;
                return 0;
            }
        }

        /// <summary>
        /// Runs on the receive path for each line while a wait is open. The line must be strictly
        /// longer than the expected text and contain it, as reported by a non-negative index from
        /// Arrays.Contains. A line of exactly the two-byte prompt text therefore does not satisfy
        /// the crlf case.
        /// </summary>
        public void checkResponse(byte[] response)
        {
            int responseLength = response.Length;
            if (waitingForResponse)
            {
                if (responseLength > expectedResponseLength)
                {
                    if (Arrays.Contains(response, 0, expectedResponse, 0, expectedResponseLength) >= 0)
                    {
                        gotResponse = true;
                    }
                }
            }
        }

    #endregion

        /// <summary>
        /// Updates the maximum only in dive, descent, transition, climb, point-sample and
        /// bottom-profile states, so surface readings never raise it. The first reading replaces
        /// the NaN start value.
        /// </summary>
        private void checkMaxPressureThisProfile(double currentPressure)
        {
            if ((SV.CurrentState == CPFStates.OceanProfileDive)
                || (SV.CurrentState == CPFStates.OceanProfileDescend)
                || (SV.CurrentState == CPFStates.OceanProfileTransition)
                || (SV.CurrentState == CPFStates.OceanProfileClimb)
                || (SV.CurrentState == CPFStates.OceanProfilePointSample)
                || (SV.CurrentState == CPFStates.BottomProfileTransition)
                || (SV.CurrentState == CPFStates.BottomProfileCompression))
                
            {
                // Any comparison with NaN is false, so the negation is true and the first reading
                // is taken. After that a reading replaces the maximum only when it is larger.
                if (!(currentPressure <= maxPressureThisProfile))
                    maxPressureThisProfile = currentPressure;
            }
        }
        


        /// <summary>
        /// Comment-column texts for the engineering log rows that processMessage writes.
        /// </summary>
        static readonly StringBuilder SBE41Header = new StringBuilder("SBE41 Message");
        static readonly StringBuilder unParsedSBE41Header = new StringBuilder("Unparsed SBE41 Message");
        static readonly StringBuilder parsingCPDataHeader = new StringBuilder("CP Message");
        static readonly StringBuilder velPIDHeader = new StringBuilder("Vel PID Values");

        /// <summary>
        /// The last values returned by the velocity PID, kept for logging.
        /// </summary>
        static BuoyancyEngine.PIDLogValues pidLogValues;

        /// <summary>
        /// Receive callback given to NativeUART, called once per received record. A negative
        /// errorCode only logs the bytes. Otherwise the line is ignored if it starts with the
        /// echoed request or with a fixed six-byte prefix. In point-sample state it goes to the CP
        /// upload, and in any other state it is parsed as a reading. Whichever branch ran, an open
        /// waitForResponse is then checked against the same bytes.
        /// </summary>
        public void processMessage(QRecord qRecord)
        {
            int nullIndex = 0;
            double pressureFromCTD = double.NaN;

            
            // Handle incomming messages as if this msg is the result of calling the commands manually (VS is not calling).  
            if (qRecord.errorCode >= 0)
            {
                //purpose:  analyzes returned messages from CTD
                //the CTD may be polling for pressure (fastpressure) or performing a pts sample
                //waiting for response waits for specific responses to commands (like stopProfile)
                //the if statements are to make sure that we don't treat the responses to the binaverage command
                //like we treat the pressure returned from fastpressure

                //the commands and responses are buried amongst the profile data that is returned to the glider
                //so we have to check endlessly for the responses to any command...blah

                //Skip the echoed prompt 'S>fp'
                if ((qRecord.byteArray[0] == 0x53) &&
                    (qRecord.byteArray[1] == 0x3E) &&
                    (qRecord.byteArray[2] == 0x66) &&
                    (qRecord.byteArray[3] == 0x70))
                { 			
                }

                //check to see if this is a version message, 
                else if ( (qRecord.byteArray[0] == 0x53) &&
                     (qRecord.byteArray[1] == 0x42) &&
                     (qRecord.byteArray[2] == 0x45) &&
                     (qRecord.byteArray[3] == 0x20) &&
                     (qRecord.byteArray[4] == 0x34) &&
                     (qRecord.byteArray[5] == 0x31)
                    )
                {
                }

                else if (SV.CurrentState == CPFStates.OceanProfilePointSample)
                {
                        // In point-sample state, lines are treated as upload or bin-average
                        // output. No pressure is parsed, and the filters and PID are not updated.
                        checkForBinaverageData(qRecord.byteArray);
                        checkForCPData(qRecord.byteArray);


                        EngrLogger.writeToColumns(EngrLogger.ColumnNums.dateTime, qRecord.timeStamp,
                                                EngrLogger.ColumnNums.state, qRecord.state,
                                                EngrLogger.ColumnNums.comment, parsingCPDataHeader,
                                                EngrLogger.ColumnNums.CTDSalinity, qRecord.byteArray);
                    }
                else
                {

                    nullIndex = Array.IndexOf(qRecord.byteArray, (byte)0x00);

                    // assume everything is after the last comma
                   returnedPTSRecord = parse2(qRecord.byteArray);

                    //get the pressure out of the struct
                    pressureFromCTD = returnedPTSRecord.pressure;

                    // min value is essentially -0.002 bar == -0.001 decibars (or whatever it works out to)

                    if ( (pressureFromCTD > -5.0d) && (pressureFromCTD < (5000.0d )) )
                    {
                        // parse2 failures give float.MaxValue, far above 5000, so they fall to the
                        // unparsed branch. A reading strictly between -5 and 5000 updates the
                        // shared pressure and its time.
                        sbe41LPF.RawPressure = pressureFromCTD;
                        SV.Pressure = pressureFromCTD;
                        // This time is taken now, while the filter below uses the record's receive
                        // time.
                        SV.PressureTimeStamp = System.DateTime.Now;

                        //timestamp in seconds instead of ticks
                        checkMaxPressureThisProfile(pressureFromCTD);
                        // DateTime ticks are 100 ns units, so dividing by 10,000,000 gives seconds
                        // for the slope fit.
                        lpfResults = LPFPressure(sbe41LPF.RawPressure, (qRecord.timeStamp.Ticks/10000000d), false);

                        if (SV.RunPVPID)
                        {
                            // startSurfacing clears RunPVPID and stops the pump under this lock, so
                            // a PID jog cannot reach the drive after that stop.
                            lock (buoyancyEngine.pumpLock)
                            if (SV.RunPVPID)
                            {
                                // The PID gets the setpoint and the two-sample DiffVelocity, not
                                // the filtered LPFVelocity.
                                pidLogValues = buoyancyEngine.PIDPlatformVelocity(SV.PVSetPoint, lpfResults.DiffVelocity);

                                if (missionConfig.verbosityLevel > 2)
                                {
                                    EngrLogger.writeToColumns(EngrLogger.ColumnNums.dateTime, qRecord.timeStamp,
                                                                EngrLogger.ColumnNums.state, qRecord.state,
                                                                EngrLogger.ColumnNums.comment, velPIDHeader,
                                                                EngrLogger.ColumnNums.PID_SP, pidLogValues.setPoint,
                                                                EngrLogger.ColumnNums.PID_PV, pidLogValues.PV,
                                                                EngrLogger.ColumnNums.PID_y1, pidLogValues.y1,
                                                                EngrLogger.ColumnNums.PID_y2, pidLogValues.y2,
                                                                EngrLogger.ColumnNums.PID_I, pidLogValues.I,
                                                                EngrLogger.ColumnNums.PID_v, pidLogValues.v,
                                                                EngrLogger.ColumnNums.PID_u, pidLogValues.u,
                                                                EngrLogger.ColumnNums.PID_uCPS, pidLogValues.uCPS,
                                                                EngrLogger.ColumnNums.PID_h, pidLogValues.h
                                    );

                                }



                            }
                        }

                        // The detailed row is written only above verbosity 2.
                        if (missionConfig.verbosityLevel > 2)
                        {
                            EngrLogger.writeToColumns(EngrLogger.ColumnNums.dateTime, qRecord.timeStamp,
                                                EngrLogger.ColumnNums.state, qRecord.state,
                                                EngrLogger.ColumnNums.comment, SBE41Header,
                                                EngrLogger.ColumnNums.CTDSalinity, qRecord.byteArray,
                                                EngrLogger.ColumnNums.SBE41Pressure, lpfResults.RawPressure,
                                                EngrLogger.ColumnNums.SBE41LPFPressure, lpfResults.LPFPressure,
                                                EngrLogger.ColumnNums.SBE41LPFVelocity, lpfResults.LPFVelocity,
                                                EngrLogger.ColumnNums.SBE41DiffVelocity, lpfResults.DiffVelocity,
                                                EngrLogger.ColumnNums.SBE41Diff2Velocity, lpfResults.Diff2Velocity,
                                                EngrLogger.ColumnNums.SBE41Slope, lpfResults.slope,
                                                EngrLogger.ColumnNums.CTDSamplePeriod, SV.CtdSamplePeriod
                                                );
                        }
                    }
                    else
                    {
                        // Out-of-range readings and failed parses are logged with their raw bytes.
                        EngrLogger.writeToColumns(EngrLogger.ColumnNums.dateTime, qRecord.timeStamp,
                                                EngrLogger.ColumnNums.state, qRecord.state,
                                                EngrLogger.ColumnNums.comment, unParsedSBE41Header,
                                                EngrLogger.ColumnNums.CTDSalinity, qRecord.byteArray);
                    }


                }
                // Runs after every branch, so command replies are matched in point-sample state
                // and in skipped lines too.
                if (waitingForResponse)
                    this.checkResponse(qRecord.byteArray);
            }
            else
            {
                // Negative errorCode: nothing is parsed, and the bytes are logged behind this
                // prefix.
                sbTemp.Clear();
                sbTemp.Append("Error in SBE41 Message: ");
                EngrLogger.writeToColumns(EngrLogger.ColumnNums.dateTime, qRecord.timeStamp,
                                                EngrLogger.ColumnNums.state, qRecord.state,
                                                EngrLogger.ColumnNums.comment, sbTemp,
                                                EngrLogger.ColumnNums.CTDSalinity, qRecord.byteArray);
            }
               
        }
    }
}
