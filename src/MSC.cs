/*
 * Drives the MSC board over a serial link. Command methods fill a shared output buffer and write
 * it, while replies come back through the ExarUart callback ProcessMessage. That callback
 * classifies each line by its prefix and echoed command name, stores parsed values and posts
 * sample data. The two sides meet in _expectedResponse and _wfrState: a command records the reply
 * it expects, and the LastCommand setter marks the wait Arrived when that reply comes in. The
 * Sequence methods are polled, each call advancing a step counter, mostly by way of
 * WaitForResponse, and returning 0 while running, 1 when done and -1 on failure; they all share
 * one wait state and one attempt counter.
 */
using System;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using GHI.Processor;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;
using System.IO.Ports;
using SWModules;

namespace HWModules
{
    /// <summary>
    /// Provides an object interface to the MSC via RS232 using the SWModules ExarUart class.
    /// Responsibilities include protocol responses (reformatting into send times, etc.).
    /// Use timed calls to singularly set time or execute a sample.  Alternatively, use
    /// the Sequence methods to set time, get the sensor configuration, take a sample, and get data.
    /// All calls are asynchronous.
    /// </summary>
    public class MSC
    {
        #region Commands

        /// <summary>
        /// Single-byte commands are sent alone by WriteBytes. GetResponseCmd also tests several of
        /// these values against the first byte of an echoed command name, but only after every
        /// multi-byte name has been tried.
        /// </summary>
        private const byte CmdWake = 0x57;
        private const byte CmdIsusDuraConfig = 0x43;
        private const byte CmdError = 0x45;
        private const byte CmdPower = 0x50;
        private const byte CmdSample = 0x53;
        private const byte CmdTime = 0x54;
        private const byte CmdMscConfig = 0x51;

        #endregion

        #region State machine constants

        // State machine timeouts
        private readonly TimeSpan _cmdWaitSpanPostAck = new TimeSpan(0, 0, 0, 0, 0); // (WaitForResponse) Time we need to wait after sending an Ack
        /// <summary>
        /// _cmdWaitSpan takes this value each time WaitForResponse sends a command, so NeedToWait
        /// holds off the next command until 250 ms after that send. After an acknowledgement it is
        /// replaced by the zero post-ack span instead.
        /// </summary>
        private readonly TimeSpan _cmdWaitSpanReg = new TimeSpan(0, 0, 0, 0, 250); // (WaitForResponse) Time we need to wait after sending a command: prevents buffer overflow (250ms)
        /// <summary>
        /// Settling time that WaitForResponse checks before sending an acknowledgement. At zero,
        /// the ack goes out on the first poll made any time after the reply's timestamp.
        /// </summary>
        private readonly TimeSpan _wfaTimeout = new TimeSpan(0, 0, 0, 0, 0); // (WaitForResponse)
        /// <summary>
        /// Delay that the init sequence keeps after a sensor configuration request succeeds,
        /// measured from _timeLastSeqSuccess, so the configuration line can come in before the next
        /// step.
        /// </summary>
        private readonly TimeSpan _wfCfgTimeout = new TimeSpan(0, 0, 0, 5, 0); // (WaitForSensor)
        /// <summary>
        /// Long reply window used for the RTC, CTD, fit, spectra, take-sample and sensor
        /// configuration commands.
        /// </summary>
        private readonly TimeSpan _wfLongTimeout = new TimeSpan(0, 0, 0, 45, 0); // (WaitForSensor)
        /// <summary>
        /// Short reply window used for the wake, mode and error-download requests.
        /// </summary>
        private readonly TimeSpan _wfrTimeout = new TimeSpan(0, 0, 0, 3, 0); // (WaitForResponse)

        /// <summary>
        /// Largest difference allowed between a sent CTD float and its echo. Sending 12.3456 and
        /// reading back 12.35 differs by 0.0044 and passes; reading back 12.5 differs by 0.1544 and
        /// fails.
        /// </summary>
        private const double Tolerance = 0.1; // Tolerance to determine if a CTD has been sent
        /// <summary>
        /// Starting value of _remainingAttempts. CheckStateAndTryAgain fails the step once ten
        /// errored waits have used it up.
        /// </summary>
        private const short MaxAttempts = 10; // The number of attempts to try to send a command

        #endregion

        #region Responses

        /// <summary>
        /// GetResponseCode compares only the first three bytes of RespAck when classifying a reply.
        /// The full four bytes, with the trailing line feed, are what SendAck writes back to the
        /// board.
        /// </summary>
        private static readonly byte[] RespAck = { 0x41, 0x43, 0x4B, (byte)'\n' };
        private static readonly byte[] RespNak = { 0x4E, 0x41, 0x4B };
        private static readonly byte[] RespCmd = { 0x43, 0x4D, 0x44 }; // "CMD"
        private static readonly byte[] RespDat = { 0x44, 0x41, 0x54 }; // "DAT"
        private static readonly byte[] RespE = { 0x45 }; // "E"
        /// <summary>
        /// Sample lines are recognised by this two-byte prefix and carry no ACK or NAK.
        /// ProcessMessage routes them straight to ProcessSendLastData.
        /// </summary>
        private static readonly byte[] RespSamp = { 0x30, 0x78 }; // "0x"
        private static readonly byte[] RespEof = { 0x45, 0x4F, 0x46 };
        /// <summary>
        /// A line starting with this byte is taken as the sensor configuration reply that
        /// ReqSensorConfig waits for.
        /// </summary>
        private static readonly byte[] RespCfg = { 0x48 };

        #endregion

        #region Commands

        /// <summary>
        /// Multi-byte command names are written at the head of a command line. GetResponseCmd
        /// matches them again from index 4 of ACK/NAK replies.
        /// </summary>
        private static readonly byte[] CmdTakeSample = { 0x54, 0x53 };
        private static readonly byte[] CmdSendLast = { 0x53, 0x4C };
        private static readonly byte[] CmdRtc = { 0x52, 0x54, 0x43 };
        private static readonly byte[] CmdSleep = { 0x53, 0x4C, 0x50 };
        private static readonly byte[] CmdCtd = { 0x43, 0x54, 0x44 };
        private static readonly byte[] CmdFit = { 0x46, 0x49, 0x54 };
        private static readonly byte[] CmdBake = { 0x42, 0x41, 0x4B, 0x45 };
        private static readonly byte[] CmdSendError = { 0x53, 0x45 };
        private static readonly byte[] CmdMode = { 0x4D, 0x4F, 0x44, 0x45 };
        private static readonly byte[] CmdSpectra = { 0x53, 0x50, 0x45, 0x43, 0x54, 0x52, 0x41 };
        private static readonly byte[] CmdOff = { 0x4F, 0x46, 0x46 };
        private static readonly byte[] CmdInit = { 0x49, 0x4E, 0x49, 0x54 };
        private static readonly byte[] LF = { ASCII.LF };
        #endregion

        #region MessageFormats
        private static int _msAckSleep = 1000;
        private readonly string msgHeader = "[MSC] ";
        #endregion

        #region RawMessage constants



        #endregion

        #region privateMembers

        /// <summary>
        /// Serial link created in the constructor with ProcessMessage as its receive callback.
        /// WriteOutBuffer writes through it, and the finalizer closes it.
        /// </summary>
        private readonly ExarUart _port;
        /// <summary>
        /// Reused to build log and post text without allocating. _sbTemp is written by
        /// ProcessSendLastData on the receive path and by SequenceSendCtdValues on the polling
        /// path.
        /// </summary>
        private readonly StringBuilder _sbTemp;
        private readonly StringBuilder _sbTemp2;

        /// <summary>
        /// Duration sent by Bake and compared with the echoed value in ProcessBake.
        /// </summary>
        private short _bakeDuration;
        /// <summary>
        /// Minimum gap that NeedToWait enforces after the last send or acknowledgement. It
        /// alternates between the 250 ms regular span and the zero post-ack span.
        /// </summary>
        private TimeSpan _cmdWaitSpan;
        /// <summary>
        /// Pending CTD readings stored by SetCTDValues. They are static, so every MSC instance
        /// shares them.
        /// </summary>
        private static float _ctdDepth;
        private static uint _ctdPosixTime;
        private static float _ctdSalinity;
        private static float _ctdTemperature;

        /// <summary>
        /// Step counter of a sequence. A value of -1 means idle, and the next call to the owning
        /// Sequence method starts again at step 0. The fit, spectra and CTD counters below follow
        /// the same rule.
        /// </summary>
        private short _dlSequence = -1;

        private uint _errorCount;
        private uint _errorLastTime;
        private short _errorMessages;
        /// <summary>
        /// Holds the encoded text of the value being appended until CopyField copies it into
        /// _outBytes.
        /// </summary>
        private byte[] _field;

        /// <summary>
        /// Fit window stored by SetFitWindow, sent by SendFitWindow and checked against the board's
        /// echo in ProcessFit.
        /// </summary>
        private short _fitWlBegin;
        private short _fitWlEnd;
        private short _fitSequence = -1;

        /// <summary>
        /// Last command name decoded from a reply. It is written only through the LastCommand
        /// property so that the wait state can be updated.
        /// </summary>
        private ResponseCmd _lastCommand;
        /// <summary>
        /// Classification of the most recent received line. CheckGoodSampleState and
        /// SequenceDownloadErrors read it to tell an ACK from a NAK or an end-of-file, and the
        /// Error exit of WaitForResponse resets it to Unknown.
        /// </summary>
        private ResponseCode _lastResponse;

        /// <summary>
        /// Set on the receive path when a reply echoed the sent values. WaitForResponse sends the
        /// acknowledgement on its next Arrived poll and then clears it.
        /// </summary>
        private bool _needToSendAck;
        /// <summary>
        /// Holds the command being sent, with _outLength as its length. CopyCommand or WriteBytes
        /// starts a new command, and the Add methods append to it.
        /// </summary>
        private byte[] _outBytes;
        private int _outLength;

        /// <summary>
        /// Scratch buffer that ProcessSendLastData fills with one comma-separated field of a sample
        /// line.
        /// </summary>
        private byte[] _fieldBytes;
        /// <summary>
        /// Filled by ProcessPowerCounterResponse from fields 2 to 4 of the power counter reply.
        /// </summary>
        private uint _powerCycleCount;
        private uint _powerLastResetTime;
        private uint _powerResetCount;

        /// <summary>
        /// Time sent by SetRTC, kept so that ProcessRtc can compare the board's echo with it.
        /// </summary>
        private uint _rtcPosixTime;

        /// <summary>
        /// Filled by ProcessSampleCounterResponse from fields 2 and 3 of the sample counter reply.
        /// </summary>
        private uint _sampleCount;

        private uint _sampleLastTime;

        /// <summary>
        /// Set by ProcessMscSensorConfiguration from field 2 of the MSC configuration reply, cast
        /// to SensorConfig.
        /// </summary>
        private SensorConfig _sensorConfig;

        /// <summary>
        /// Spectra window stored by SetSpectra, sent by SendSpectra and checked against the echo in
        /// ProcessSpectra.
        /// </summary>
        private short _spectraWlBegin;
        private short _spectraWlEnd;
        private short _spectraSequence = -1;

        /// <summary>
        /// Parsed from field 2 of the time-of-last-sample reply.
        /// </summary>
        private double _timeOfLastCollectionSecs;
        /// <summary>
        /// Snapshot of the CTD readings taken at the start of SequenceSendCtdValues. SendCTD sends
        /// these values and ProcessCtd checks the echo against them, so a SetCTDValues call in
        /// mid-sequence cannot make the sent and checked values disagree.
        /// </summary>
        private static float _lastSentCtdDepth;
        private static uint _lastSentCtdPosixTime;
        private static float _lastSentCtdSalinity;
        private static float _lastSentCtdTemperature;

        private short _ctdSequence = -1;

        #endregion privateMembers

        /// <summary>
        /// Field separator used both when building commands and when splitting replies with
        /// Utils.getField.
        /// </summary>
        private static readonly byte comma = Convert.ToByte(',');

        #region PublicSampleMethods

        /// <summary>
        /// Step counter of SequencePHandN3Samples. A negative value means finished, failed or
        /// reset, which isPHandNO3Done reports as Arrived. The field starts at 0, not -1.
        /// </summary>
        private int _pHandN3ModeNum;
        /// <summary>
        /// Start of the isPHandNO3Done timeout window. Like firstCheck, it is static and so shared
        /// by every instance.
        /// </summary>
        static TimeSpan isDoneStartTime = new TimeSpan();
        /// <summary>
        /// isPHandNO3Done returns Error once more than this has passed since its first check of a
        /// run.
        /// </summary>
        static TimeSpan isDoneWaitSpan = new TimeSpan(0, 1, 0);					// 1 minute timeout.

        // Private variables to track state machine processes
        private short _sampleSequence;
        /// <summary>
        /// Step counter of SequenceInitializeProfile. Its default of 0 is treated as the first
        /// step.
        /// </summary>
        private short _initSequence;
        /// <summary>
        /// Shared retry budget for the wake steps. Each sequence refills it to MaxAttempts at its
        /// step 0, so two sequences driven together would spend the same counter.
        /// </summary>
        private short _remainingAttempts;
        /// <summary>
        /// Mode sent by SendMode and compared with the echo in ProcessMode. It starts as NoSensor,
        /// which SendMode would send as 0.
        /// </summary>
        private SampleMode _currentMode=SampleMode.NoSensor;
        /// <summary>
        /// Time of the last step that CheckStateAndAdvance saw arrive. The init sequence measures
        /// its configuration delays from it.
        /// </summary>
        private DateTime _timeLastSeqSuccess;

        // Command expectation
        private ResponseCmd _expectedResponse;

        // State machine
        private DateTime _wfrStartTime;
        /// <summary>
        /// Board power switch used by powerUp and powerDown.
        /// </summary>
        private MotherBoard motherboard = MotherBoard.Instance;
        /// <summary>
        /// Scratch buffer that each Process method fills with one reply field before parsing it.
        /// Every parser reuses it, so replies are parsed one at a time.
        /// </summary>
        private byte[] _parseBuff = new byte[128];
        /// <summary>
        /// Wait state shared by every sequence. Uninitialized means the next WaitForResponse sends
        /// its command; Waiting means a reply is pending; Arrived is set by the LastCommand setter
        /// when the expected reply comes in.
        /// </summary>
        private SWModules.WfrState _wfrState = WfrState.Uninitialized;

        #endregion PublicSampleMethods

        #region SerialPortConstructor

        /// <summary>
        /// Opens the port at once, so replies can reach ProcessMessage as soon as the object
        /// exists. The output and field buffers are sized at 128 bytes each, and the first command
        /// is not held back because _wfrStartTime starts far in the past.
        /// </summary>
        public MSC(string id, string portName, int baudRate, Parity parity, int dataBits, StopBits stopBits,
                    int readTimeout, int writeTimeout, bool useSTX, byte inSTX)
        {
            _port = new ExarUart(id, ProcessMessage, portName, baudRate, parity, dataBits, stopBits, readTimeout,
                                  writeTimeout, useSTX, inSTX);
            _port.Open();

            _outBytes = new byte[128];
            _outLength = 0;
            _fieldBytes = new byte[128];
            _sbTemp = new StringBuilder();
            _sbTemp2 = new StringBuilder();

            // Set initial waiting time for resposes to 250ms (intercommand wait time)
            _cmdWaitSpan = _cmdWaitSpanReg;
        }

        #endregion

        #region RawMessageLogic

        #endregion

        /// <summary>
        /// Every decoded reply passes through this property. The setter marks the pending wait
        /// Arrived only when a reply matching _expectedResponse comes in while waiting, so replies
        /// for other commands leave the wait untouched.
        /// </summary>
        private ResponseCmd LastCommand
        {
            get { return _lastCommand; }

            set
            {
                _lastCommand = value;
                // Used for state machine
                if (_wfrState == WfrState.Waiting && value == _expectedResponse)
                    _wfrState = WfrState.Arrived;
            }
        }

        #region Ack

        /// <summary>
        /// Sends the four-byte acknowledgement. It is called only from WaitForResponse, after a
        /// reply that echoed the sent values.
        /// </summary>
        private void SendAck()
        {
            CopyCommand(RespAck);
            WriteOutBuffer();
        }

        /// <summary>
        /// Logs and writes the current command while holding the instance lock that Synchronized
        /// takes. When the port is closed, the command is logged but not sent. Because CopyCommand
        /// and WriteBytes zero the whole buffer, the logged text stops at the end of this command.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void WriteOutBuffer()
        {
            EngrLogger.Comment(msgHeader + "TX: " + UtfString(_outBytes));
            if (_port.IsOpen)
            {
                _port.Write(_outBytes, 0, _outLength);
            }
        }

        #endregion

        #region Receiver handling and parse

        /// <summary>
        /// Closes the serial port when the object is collected, if the port is still open.
        /// </summary>
        ~MSC()
        {
            if (_port.IsOpen)
                _port.Close();
        }

        /// <summary>
        /// Classifies a received line by its leading bytes, tested in this order: ACK, NAK,
        /// end-of-file, error record, sample line, configuration reply. Anything else is Unknown.
        /// </summary>
        private ResponseCode GetResponseCode(byte[] inBytes)
        {
            if (Utils.CompareArray(inBytes, 0, RespAck, 0, 3)) return ResponseCode.Ack;
            if (Utils.CompareArray(inBytes, 0, RespNak, 0, 3)) return ResponseCode.Nak;
            // End-of-file must be tested before the one-byte error prefix, because RespEof begins
            // with the same byte as RespE; in the other order every end-of-file line would count
            // as an error record.
            if (Utils.CompareArray(inBytes, 0, RespEof, 0, 3)) return ResponseCode.Eof;
            if (Utils.CompareArray(inBytes, 0, RespE, 0, 1)) return ResponseCode.Error;
            if (Utils.CompareArray(inBytes, 0, RespSamp, 0, RespSamp.Length)) return ResponseCode.Sample;
            if (Utils.CompareArray(inBytes, 0, RespCfg, 0, 1)) return ResponseCode.Config;
            return ResponseCode.Unknown;
        }

        #region parseFunctions

        /// <summary>
        /// Decodes which command an ACK/NAK line answers. A carriage return at index 3, right after
        /// the three-byte ACK or NAK, marks a bare acknowledgement (NoCmd); otherwise the echoed
        /// command name is matched from index 4.
        /// </summary>
        private ResponseCmd GetResponseCmd(byte[] inBytes)
        {
            if (inBytes[3] == ASCII.CR) return ResponseCmd.NoCmd;
            if (Utils.CompareArray(inBytes, 4, CmdSpectra, 0, CmdSpectra.Length)) return ResponseCmd.Spectra;
            if (Utils.CompareArray(inBytes, 4, CmdMode, 0, CmdMode.Length)) return ResponseCmd.Mode;
            if (Utils.CompareArray(inBytes, 4, CmdBake, 0, CmdBake.Length)) return ResponseCmd.Bake;
            if (Utils.CompareArray(inBytes, 4, CmdFit, 0, CmdFit.Length)) return ResponseCmd.Fit;
            if (Utils.CompareArray(inBytes, 4, CmdCtd, 0, CmdCtd.Length)) return ResponseCmd.Ctd;
            if (Utils.CompareArray(inBytes, 4, CmdRtc, 0, CmdRtc.Length)) return ResponseCmd.Rtc;
            if (Utils.CompareArray(inBytes, 4, CmdInit, 0, CmdInit.Length)) return ResponseCmd.Init;
            if (Utils.CompareArray(inBytes, 4, CmdOff, 0, CmdOff.Length)) return ResponseCmd.Off;
            // Sleep is tested before SendLast because CmdSendLast is the first two bytes of
            // CmdSleep. In the other order, a sleep reply would decode as SendLast.
            if (Utils.CompareArray(inBytes, 4, CmdSleep, 0, CmdSleep.Length)) return ResponseCmd.Sleep;
            if (Utils.CompareArray(inBytes, 4, CmdSendLast, 0, CmdSendLast.Length)) return ResponseCmd.SendLast;
            if (Utils.CompareArray(inBytes, 4, CmdSendError, 0, CmdSendError.Length)) return ResponseCmd.SendError;

            // A take-sample echo is split further by the three bytes at index 7, just after the
            // two-byte name and a separator: the CMD form, the DAT form that TakeSample waits for,
            // or neither.
            if (Utils.CompareArray(inBytes, 4, CmdTakeSample, 0, CmdTakeSample.Length))
            {
                if (Utils.CompareArray(inBytes, 7, RespCmd, 0, 3)) return ResponseCmd.TakeSampleCmd;
                if (Utils.CompareArray(inBytes, 7, RespDat, 0, 3)) return ResponseCmd.TakeSampleDat;
                return ResponseCmd.TakeSample;
            }


            // Get configuration
            if (inBytes[4] == CmdMscConfig) return ResponseCmd.MscSensorConfig;
            // The single-byte commands are checked last because several share their first byte
            // with a longer name. For example, CmdTime matches the start of CmdTakeSample,
            // CmdIsusDuraConfig matches the start of CmdCtd, and CmdSample matches the start of
            // CmdSleep, CmdSendLast, CmdSendError and CmdSpectra.
            if (inBytes[4] == CmdTime) return ResponseCmd.TimeOfLastSample;
            if (inBytes[4] == CmdSample) return ResponseCmd.SampleCounter;
            if (inBytes[4] == CmdPower) return ResponseCmd.PowerCounter;
            if (inBytes[4] == CmdError) return ResponseCmd.ErrorCounter;
            if (inBytes[4] == CmdIsusDuraConfig) return ResponseCmd.IsusDuraConfig;

            return ResponseCmd.Unknown;
        }
        #endregion

        /// <summary>
        /// Receive callback from ExarUart for each line: it logs the line, classifies it and, for
        /// ACK/NAK lines, decodes the echoed command, which through LastCommand may complete the
        /// pending wait. When the Process method for that command returns true, the reply echoed
        /// the sent values, so an acknowledgement is queued and the settling clock restarts at the
        /// line's timestamp. Sample, error, configuration and end-of-file lines are never
        /// acknowledged.
        /// </summary>
        protected void ProcessMessage(QRecord record)
        {
            _lastResponse = GetResponseCode(record.byteArray);
            EngrLogger.Comment(msgHeader + "RX: " + UtfString(record.byteArray));
            switch (_lastResponse)
            {
                case ResponseCode.Ack:
                case ResponseCode.Nak:
                    LastCommand = GetResponseCmd(record.byteArray);
                    if (LastCommand == ResponseCmd.NoCmd)
                    {
                        // A command was executed that returned no response except the ACK or NAK
                        // We are expecting this in powering up and down the MSC, as well as setting Modes
                    }
                    else if (LastCommand == ResponseCmd.Unknown)
                        return;
                    else if (ProcessResponse(record.byteArray, _lastResponse, LastCommand))
                    {
                        _needToSendAck = true;
                        // Measuring from the reply's own timestamp makes the settling delay in
                        // WaitForResponse count from when the line arrived rather than from when a
                        // poll noticed it.
                        _wfrStartTime = record.timeStamp;
                    }
                    break;
                case ResponseCode.Sample:
                    // The Request for sample command does not return an Ack or Nak
                    LastCommand = ResponseCmd.SendLastData;
                    // The result is discarded, so a sample line never queues an acknowledgement,
                    // even when its value is posted.
                    ProcessResponse(record.byteArray, _lastResponse, LastCommand);
                    //NOTE: Unlike other responses that await an Ack (Sample and Error) do not need additional Ack
                    break;
                case ResponseCode.Error:
                    // The Request for sample command does not return an Ack or Nak
                    LastCommand = ResponseCmd.SendError;
                    ProcessErrorRecord(record.byteArray, _lastResponse);
                    break;
                // The configuration line is recognised only by its prefix; its contents are not
                // parsed on this path.
                case ResponseCode.Config:
                    // The Request for sample command does not return an Ack or Nak
                    LastCommand = ResponseCmd.IsusDuraConfig;
                    //NOTE: Unlike other responses that await an Ack (Sample and Error) do not need additional Ack
                    break;
                // Eof never equals an expected command, so it cannot complete a wait.
                // SequenceDownloadErrors notices it through _lastResponse instead.
                case ResponseCode.Eof:
                    // The Request for sample command does not return an Ack or Nak
                    LastCommand = ResponseCmd.Eof;
                    //NOTE: Unlike other responses that await an Ack (Sample and Error) do not need additional Ack
                    break;
                case ResponseCode.Unknown:
                    break;
            }
        }

        #region ProcessMethods

        /// <summary>
        /// Routes an ACK/NAK reply to the handler for its command. A true result means the board
        /// echoed what was sent and must be acknowledged. Counter, configuration and take-sample
        /// replies return false, as does any command with no case here, such as sleep, off or init.
        /// </summary>
        private bool ProcessResponse(byte[] p, ResponseCode code, ResponseCmd command)
        {
            switch (command)
            {
                case ResponseCmd.ErrorCounter:
                    return ProcessErrorCounterResponse(p, code);
                case ResponseCmd.PowerCounter:
                    return ProcessPowerCounterResponse(p, code);
                case ResponseCmd.SampleCounter:
                    return ProcessSampleCounterResponse(p, code);
                case ResponseCmd.TimeOfLastSample:
                    return ProcessTimeOfLastSampleCollection(p, code);
                case ResponseCmd.MscSensorConfig:
                    return ProcessMscSensorConfiguration(p, code);
                case ResponseCmd.TakeSample:
                    return ProcessTakeSample(p, code);
                case ResponseCmd.TakeSampleDat:
                    return ProcessTakeSampleDat(p, code);
                case ResponseCmd.SendLast:
                    return ProcessSendLast(p, code);
                case ResponseCmd.SendLastData:
                    return ProcessSendLastData(p, code);
                case ResponseCmd.Rtc:
                    return ProcessRtc(p, code);
                case ResponseCmd.Ctd:
                    return ProcessCtd(p, code);
                case ResponseCmd.Fit:
                    return ProcessFit(p, code);
                case ResponseCmd.Spectra:
                    return ProcessSpectra(p, code);
                case ResponseCmd.Bake:
                    return ProcessBake(p, code);
                case ResponseCmd.SendError:
                    return ProcessSendError(p, code);
                case ResponseCmd.Mode:
                    return ProcessMode(p, code);
            }
            // Unknown response
            return false;
        }

        /// <summary>
        /// An ACK of the take-sample DAT form calls ReqLastRecord directly from the receive path.
        /// That call sends the request and, in ISUS or DuraFET mode, moves _expectedResponse to
        /// SendLastData. A NAK does nothing, and no path asks for an acknowledgement.
        /// </summary>
        private bool ProcessTakeSampleDat(byte[] p, ResponseCode code)
        {
            switch (code)
            {
                case ResponseCode.Ack:
                    // Device is preparing to send last data packet...

                    ReqLastRecord(); // Download the last data packet
                    return false;
                case ResponseCode.Nak:
                    return false;
            }
            return false;
        }

        /// <summary>
        /// Posts one value from a sample line. Field 1 picks the instrument; then field 14 of a pH
        /// line or field 20 of a nitrate line is posted to SciLogger and logged in columns. Returns
        /// false when field 1 is empty, the instrument is not recognised or the wanted field is
        /// empty.
        /// </summary>
        private bool ProcessSendLastData(byte[] bytes, ResponseCode code)
        {
            EngrLogger.Comment(msgHeader + "Data: " + UtfString(bytes));

            if (Utils.getField(bytes, comma, 1, ref _fieldBytes) == 0)
            {
                EngrLogger.Comment(msgHeader + "ERROR: No message cmd found.");
                return false;
            }
            else
            {
                if (_fieldBytes[0] == 0x70 && _fieldBytes[1] == 0x48)		// "pH"
                {
                    if (Utils.getField(bytes, comma, 14, ref _fieldBytes) != 0)
                    {

                        // _sbTemp is cleared first because it is reused on every call and also by
                        // the CTD sequence on the polling side.
                        _sbTemp.Clear();
                        _sbTemp.Append(SafeEncoding.GetChars(_fieldBytes));

                        // output to SWRC
                        SciLogger.postSample(SciLogger.Instrument.Ph, _sbTemp);

                        _sbTemp2.Clear();
                        _sbTemp2.Append(msgHeader + "Post: ");
                        _sbTemp2.Append(_sbTemp);
                        EngrLogger.writeToColumns(_sbTemp2);
                        return true;
                    }
                    else return false;

                }
                else if (_fieldBytes[0] == 0x41)			// nitrate
                {
                    if (Utils.getField(bytes, comma, 20, ref _fieldBytes) != 0)
                    {
                        _sbTemp.Clear();
                        _sbTemp.Append(SafeEncoding.GetChars(_fieldBytes));

                        // output to SWRC
                        SciLogger.postSample(SciLogger.Instrument.NO3, _sbTemp);

                        _sbTemp2.Clear();
                        _sbTemp2.Append(msgHeader + "POST: ");
                        _sbTemp2.Append(_sbTemp);
                        EngrLogger.writeToColumns(_sbTemp2);
                        return true;
                    }
                    else return false;

                }

                else
                {
                    EngrLogger.Comment(msgHeader + "ERROR: Unknown data message received.");
                    return false;
                }

            }
        }

        /// <summary>
        /// Confirms a mode echo. When the byte after the echoed name is not '?', field 2 must parse
        /// to the number of CurrentMode: ISUS is sent as 1, and an echo of 1 returns true, so the
        /// board is acknowledged. A query echo, a missing field or a different number returns
        /// false, and a NAK logs field 2.
        /// </summary>
        private bool ProcessMode(byte[] bytes, ResponseCode code)
        {
            switch (code)
            {
                case ResponseCode.Ack:
                    if (bytes[8] != '?')
                    {
                        if (Utils.getField(bytes, comma, 2, ref _parseBuff) > 0)
                        {
                            if (!(((uint)CurrentMode) == uint.Parse(UtfString(_parseBuff))))
                                return false;
                        }
                        else
                        {
                            return false;
                        }
                        return true;
                    }
                    return false;

                case ResponseCode.Nak:
                    if (Utils.getField(bytes, comma, 2, ref _parseBuff) > 0)
                        EngrLogger.Comment(msgHeader + UtfString(_parseBuff));
                    return false;

            }
            return false;
        }

        /// <summary>
        /// Every path returns false, so a send-error ACK or NAK never queues an acknowledgement. On
        /// an ACK, field 2 is parsed as a short and compared with _errorMessages.
        /// </summary>
        private bool ProcessSendError(byte[] bytes, ResponseCode code)
        {
            switch (code)
            {
                case ResponseCode.Ack:
                    if (Utils.getField(bytes, comma, 2, ref _parseBuff) > 0)
                        if (!(_errorMessages == short.Parse(UtfString(_parseBuff))))
                            return false;
                    return false;
                case ResponseCode.Nak:
                    return false;
            }
            return false;
        }

        /// <summary>
        /// Returns true only for an ACK whose field 2 parses to the duration that Bake sent. A NAK
        /// logs field 2 and returns false.
        /// </summary>
        private bool ProcessBake(byte[] bytes, ResponseCode code)
        {
            switch (code)
            {
                case ResponseCode.Ack:
                    if (Utils.getField(bytes, comma, 2, ref _parseBuff) > 0)
                    {
                        if (!(_bakeDuration == short.Parse(UtfString(_parseBuff))))
                            return false;
                    }
                    else
                    {
                        return false;
                    }
                    return true;
                case ResponseCode.Nak:
                    if (Utils.getField(bytes, comma, 2, ref _parseBuff) > 0)
                        EngrLogger.Comment(msgHeader + UtfString(_parseBuff));
                    return false;
            }
            return false;
        }

        /// <summary>
        /// For an ACK whose byte right after the seven-byte name is not '?', fields 2 and 3 must
        /// equal the window sent by SendSpectra. For example, sending 250 and 400 needs an echo of
        /// 250 and 400. Any missing or different field returns false, so no acknowledgement
        /// follows.
        /// </summary>
        private bool ProcessSpectra(byte[] bytes, ResponseCode code)
        {
            switch (code)
            {
                case ResponseCode.Ack:
                    if (bytes[11] != '?')
                    {
                        if (Utils.getField(bytes, comma, 2, ref _parseBuff) > 0)
                        {
                            if (!(_spectraWlBegin == short.Parse(UtfString(_parseBuff))))
                                return false;
                        }
                        else
                        {
                            return false;
                        }
                        if (Utils.getField(bytes, comma, 3, ref _parseBuff) > 0)
                        {
                            if (!(_spectraWlEnd == short.Parse(UtfString(_parseBuff))))
                                return false;
                        }
                        else
                        {
                            return false;
                        }
                        return true;
                    }
                    return false;
                case ResponseCode.Nak:
                    if (Utils.getField(bytes, comma, 2, ref _parseBuff) > 0)
                        EngrLogger.Comment(msgHeader + UtfString(_parseBuff));
                    return false;
            }
            return false;
        }

        /// <summary>
        /// Same check as ProcessSpectra, against the fit window. Index 7 is the byte right after
        /// the three-byte name that starts at index 4.
        /// </summary>
        private bool ProcessFit(byte[] bytes, ResponseCode code)
        {
            switch (code)
            {
                case ResponseCode.Ack:
                    if (bytes[7] != '?')
                    {
                        if (Utils.getField(bytes, comma, 2, ref _parseBuff) > 0)
                        {
                            if (!(_fitWlBegin == short.Parse(UtfString(_parseBuff))))
                                return false;
                        }
                        else
                        {
                            return false;
                        }
                        if (Utils.getField(bytes, comma, 3, ref _parseBuff) > 0)
                        {
                            if (!(_fitWlEnd == short.Parse(UtfString(_parseBuff))))
                                return false;
                        }
                        else
                        {
                            return false;
                        }
                        return true;
                    }
                    return false;

                case ResponseCode.Nak:
                    if (Utils.getField(bytes, comma, 2, ref _parseBuff) > 0)
                        EngrLogger.Comment(msgHeader + UtfString(_parseBuff));
                    return false;
            }
            return false;
        }

        /// <summary>
        /// Confirms a CTD echo field by field. Field 2 must equal the sent time exactly, and fields
        /// 3 to 5 (temperature, salinity and depth, the order SendCTD writes them) must each lie
        /// within Tolerance of the snapshot values. The first missing or mismatched field returns
        /// false, so only a full match triggers an acknowledgement.
        /// </summary>
        private bool ProcessCtd(byte[] bytes, ResponseCode code)
        {
            switch (code)
            {
                case ResponseCode.Ack:
                    if (bytes[7] != '?')
                    {
                        if (Utils.getField(bytes, comma, 2, ref _parseBuff) > 0)
                        {
                            if (!(_lastSentCtdPosixTime == uint.Parse(UtfString(_parseBuff))))
                                return false;
                        }
                        else
                        {
                            return false;
                        }
                        if (Utils.getField(bytes, comma, 3, ref _parseBuff) > 0)
                        {
                            if (Math.Abs(_lastSentCtdTemperature - double.Parse(UtfString(_parseBuff))) > Tolerance)
                                return false;
                        }
                        else
                        {
                            return false;
                        }
                        if (Utils.getField(bytes, comma, 4, ref _parseBuff) > 0)
                        {
                            if (Math.Abs(_lastSentCtdSalinity - double.Parse(UtfString(_parseBuff))) > Tolerance)
                                return false;
                        }
                        else
                        {
                            return false;
                        }
                        if (Utils.getField(bytes, comma, 5, ref _parseBuff) > 0)
                        {
                            if (Math.Abs(_lastSentCtdDepth - double.Parse(UtfString(_parseBuff))) > Tolerance)
                                return false;
                        }
                        else
                        {
                            return false;
                        }
                        return true;
                    }
                    return false;
                case ResponseCode.Nak:
                    if (Utils.getField(bytes, comma, 2, ref _parseBuff) > 0)
                        EngrLogger.Comment(msgHeader + UtfString(_parseBuff));
                    return false;
            }
            return false;
        }

        /// <summary>
        /// Returns true only when an ACK's field 2 equals the time that SetRTC last sent. A query
        /// echo ('?' right after the name), a missing field or a different time returns false. A
        /// NAK logs field 2.
        /// </summary>
        private bool ProcessRtc(byte[] bytes, ResponseCode code)
        {
            switch (code)
            {
                case ResponseCode.Ack:
                    if (bytes[7] != '?')
                    {
                        if (Utils.getField(bytes, comma, 2, ref _parseBuff) > 0)
                        {
                            if (uint.Parse(UtfString(_parseBuff)) == _rtcPosixTime)
                                return true;
                        }
                    }
                    return false;

                case ResponseCode.Nak:
                    if (Utils.getField(bytes, comma, 2, ref _parseBuff) > 0)
                        EngrLogger.Comment(msgHeader + UtfString(_parseBuff));
                    return false;
            }
            return false;
        }

        /// <summary>
        /// ACK and NAK of a send-last request both pass through without action or acknowledgement;
        /// the data itself arrives later as a separate sample line.
        /// </summary>
        private bool ProcessSendLast(byte[] bytes, ResponseCode code)
        {
            switch (code)
            {
                case ResponseCode.Ack:
                    return false;
                case ResponseCode.Nak:
                    return false;
            }

            return false;
        }

        /// <summary>
        /// Every branch returns false, so take-sample replies routed here never queue an
        /// acknowledgement.
        /// </summary>
        private bool ProcessTakeSample(byte[] bytes, ResponseCode code)
        {
            switch (code)
            {
                case ResponseCode.Ack:
                    if (Utils.CompareArray(bytes, 7, RespCmd, 0, 3))
                        // Command is being done
                        return false;
                    if (Utils.CompareArray(bytes, 7, RespDat, 0, 3))
                        // Data is done
                        return false;
                    return false;
                case ResponseCode.Nak:
                    if (Utils.CompareArray(bytes, 7, RespDat, 0, 3))
                        // Data is done
                        return false;
                    return false;
            }

            return false;
        }

        /// <summary>
        /// Stores the MSC configuration from field 2 of an ACK; for example, an echo of 4 becomes
        /// IsusAndDuraFet. A NAK logs field 2. The handler never requests an acknowledgement.
        /// </summary>
        private bool ProcessMscSensorConfiguration(byte[] bytes, ResponseCode code)
        {
            switch (code)
            {
                case ResponseCode.Ack:
                    if (Utils.getField(bytes, comma, 2, ref _parseBuff) > 0)
                        _sensorConfig = (SensorConfig)((byte.Parse(UtfString(_parseBuff))));
                    return false;
                case ResponseCode.Nak:
                    if (Utils.getField(bytes, comma, 2, ref _parseBuff) > 0)
                        EngrLogger.Comment(msgHeader + "NAK RXD: " + UtfString(_parseBuff));
                    return false;
            }

            return false;
        }

        /// <summary>
        /// Stores field 2 of an ACK as seconds. A NAK is only logged, and no acknowledgement is
        /// requested.
        /// </summary>
        private bool ProcessTimeOfLastSampleCollection(byte[] bytes, ResponseCode code)
        {
            switch (code)
            {
                case ResponseCode.Ack:
                    if (Utils.getField(bytes, comma, 2, ref _parseBuff) > 0)
                        _timeOfLastCollectionSecs = (double.Parse(UtfString(_parseBuff)));
                    return false;
                case ResponseCode.Nak:
                    if (Utils.getField(bytes, comma, 2, ref _parseBuff) > 0)
                        EngrLogger.Comment(msgHeader + "NAK RXD: " + UtfString(_parseBuff));
                    return false;
            }
            return false;
        }

        /// <summary>
        /// A new string, so the sequencer and the receive thread can both call it while the other
        /// uses _sbTemp. The text ends at the first zero byte.
        /// </summary>
        private string UtfString(byte[] bytes)
        {
            return new string(SafeEncoding.GetChars(bytes));
        }

        /// <summary>
        /// Stores the sample count from field 2 and the last sample time from field 3. Each field
        /// is skipped if empty, and no acknowledgement is requested.
        /// </summary>
        private bool ProcessSampleCounterResponse(byte[] bytes, ResponseCode code)
        {
            switch (code)
            {
                case ResponseCode.Ack:
                    if (Utils.getField(bytes, comma, 2, ref _parseBuff) > 0)
                        _sampleCount = uint.Parse(UtfString(_parseBuff));
                    if (Utils.getField(bytes, comma, 3, ref _parseBuff) > 0)
                        _sampleLastTime = uint.Parse(UtfString(_parseBuff));
                    return false;
                case ResponseCode.Nak:
                    if (Utils.getField(bytes, comma, 2, ref _parseBuff) > 0)
                        EngrLogger.Comment(msgHeader + "NAK RXD: " + UtfString(_parseBuff));
                    return false;
            }
            return false;
        }

        /// <summary>
        /// Stores the cycle count, reset count and last reset time from fields 2 to 4. An empty
        /// field leaves its stored value unchanged.
        /// </summary>
        private bool ProcessPowerCounterResponse(byte[] bytes, ResponseCode code)
        {
            switch (code)
            {
                case ResponseCode.Ack:
                    if (Utils.getField(bytes, comma, 2, ref _parseBuff) > 0)
                        _powerCycleCount = uint.Parse(UtfString(_parseBuff));
                    if (Utils.getField(bytes, comma, 3, ref _parseBuff) > 0)
                        _powerResetCount = uint.Parse(UtfString(_parseBuff));
                    if (Utils.getField(bytes, comma, 4, ref _parseBuff) > 0)
                        _powerLastResetTime = uint.Parse(UtfString(_parseBuff));
                    return false;
                case ResponseCode.Nak:
                    if (Utils.getField(bytes, comma, 2, ref _parseBuff) > 0)
                        EngrLogger.Comment(msgHeader + "NAK RXD: " + UtfString(_parseBuff));
                    return false;
            }
            return false;
        }

        /// <summary>
        /// Stores the error count from field 2 and the last error time from field 3. No
        /// acknowledgement is requested.
        /// </summary>
        private bool ProcessErrorCounterResponse(byte[] bytes, ResponseCode code)
        {
            switch (code)
            {
                case ResponseCode.Ack:
                    if (Utils.getField(bytes, comma, 2, ref _parseBuff) > 0)
                        _errorCount = uint.Parse(UtfString(_parseBuff));
                    if (Utils.getField(bytes, comma, 3, ref _parseBuff) > 0)
                        _errorLastTime = uint.Parse(UtfString(_parseBuff));
                    return false;
                case ResponseCode.Nak:
                    if (Utils.getField(bytes, comma, 2, ref _parseBuff) > 0)
                        EngrLogger.Comment(msgHeader + "NAK RXD: " + UtfString(_parseBuff));
                    return false;
            }
            return false;
        }


        /// <summary>
        /// Logs an error record unchanged; any other code returns false. ProcessMessage does not
        /// use the result.
        /// </summary>
        private bool ProcessErrorRecord(byte[] bytes, ResponseCode code)
        {

            if (code != ResponseCode.Error) return false;
            // Did not occur in sequence so no handshake--just process and move on.
            EngrLogger.Comment(msgHeader + UtfString(bytes));
            return true;
        }
#endregion
#endregion

#region SendBytesCommands (private)

        /// <summary>
        /// Sends the take-sample command. The wait completes on the DAT form of its echo, and an
        /// ACK of that form in turn starts ReqLastRecord on the receive path.
        /// </summary>
        public void TakeSample()
        {
            CopyCommand(CmdTakeSample);
            WriteOutBuffer();
            _expectedResponse = ResponseCmd.TakeSampleDat;
        }

        /// <summary>
        /// Requests the last data record. In ISUS or DuraFET mode the next sample line completes
        /// the wait; in NoSensor mode _expectedResponse is left as it was.
        /// </summary>
        public void ReqLastRecord()
        {
            CopyCommand(CmdSendLast);
            WriteOutBuffer();

            switch (CurrentMode)
            {
                case SampleMode.ISUS:
                    _expectedResponse = ResponseCmd.SendLastData;
                    break;
                case SampleMode.DuraFET:
                    _expectedResponse = ResponseCmd.SendLastData;
                    break;
                case SampleMode.NoSensor:
                    break;
            }
        }

        /// <summary>
        /// Sends the sleep command and expects an ACK/NAK echo decoded as Sleep, which has no
        /// handler in ProcessResponse and so is never acknowledged.
        /// </summary>
        public void Suspend()
        {
            CopyCommand(CmdSleep);
            WriteOutBuffer();
            _expectedResponse = ResponseCmd.Sleep;
        }

        /// <summary>
        /// Sends the off command. Its echo completes the wait, but with no handler in
        /// ProcessResponse it is not acknowledged.
        /// </summary>
        public void Shutdown()
        {
            CopyCommand(CmdOff);
            WriteOutBuffer();
            _expectedResponse = ResponseCmd.Off;
        }

        /// <summary>
        /// Sends the init command. Its echo completes the wait without an acknowledgement.
        /// </summary>
        public void InitMsc()
        {
            CopyCommand(CmdInit);
            WriteOutBuffer();
            _expectedResponse = ResponseCmd.Init;
        }

        /// <summary>
        /// Switches the board's power channel on. It sends nothing over the serial link and sets no
        /// expected reply.
        /// </summary>
        public void powerUp()
        {
            EngrLogger.writeToColumns("[MSC] Powering up MSC");
            motherboard.EnableChannelPower(MotherBoard.ChannelNames.MSCChannel);
        }

        /// <summary>
        /// Switches the board's power channel off. Like powerUp, it does not touch the wait state.
        /// </summary>
        public void powerDown()
        {
            EngrLogger.writeToColumns("[MSC] Powering down MSC");
            motherboard.DisableChannelPower(MotherBoard.ChannelNames.MSCChannel);
        }

        /// <summary>
        /// Sends the current seconds since the epoch as decimal text after the name and a comma.
        /// The same value is kept in _rtcPosixTime so that ProcessRtc can require an exact echo.
        /// </summary>
        public void SetRTC()
        {
            _rtcPosixTime = Utils.SecondsSinceEpoch;
            CopyCommand(CmdRtc);
            AddComma();
            AddField(_rtcPosixTime);
            WriteOutBuffer();
            _expectedResponse = ResponseCmd.Rtc;
        }

        /// <summary>
        /// Appends ",?" to ask for the board's clock instead of setting it. ProcessRtc returns
        /// false when '?' follows the echoed name.
        /// </summary>
        public void ReqRTC()
        {
            CopyCommand(CmdRtc);
            AddRequest();
            WriteOutBuffer();
            _expectedResponse = ResponseCmd.Rtc;
        }

        /// <summary>
        /// Only stores the readings. They are sent by the next run of SequenceSendCtdValues, which
        /// snapshots them when it starts.
        /// </summary>
        public void SetCTDValues(uint posixTime, float temperature, float salinity, float depth)
        {
            _ctdPosixTime = posixTime;
            _ctdTemperature = temperature;
            _ctdSalinity = salinity;
            _ctdDepth = depth;
        }

        /// <summary>
        /// Builds the name followed by time, temperature, salinity and depth, all from the
        /// snapshot. AddField(float) writes each float with four decimals; for example, a
        /// temperature of 12.3 goes out as 12.3000.
        /// </summary>
        public void SendCTD()
        {
            CopyCommand(CmdCtd);
            AddComma();
            AddField(_lastSentCtdPosixTime);

            AddComma();
            AddField(_lastSentCtdTemperature);

            AddComma();
            AddField(_lastSentCtdSalinity);

            AddComma();
            AddField(_lastSentCtdDepth);

            WriteOutBuffer();
            _expectedResponse = ResponseCmd.Ctd;
        }

        /// <summary>
        /// Query form of the CTD command. ProcessCtd returns false when '?' follows the echoed
        /// name.
        /// </summary>
        public void ReqCTD()
        {
            CopyCommand(CmdCtd);
            AddRequest();
            WriteOutBuffer();
            _expectedResponse = ResponseCmd.Ctd;
        }

        /// <summary>
        /// Only stores the window. SequenceSendFitValues calls this when a run starts.
        /// </summary>
        public void SetFitWindow(short wlBegin, short wlEnd)
        {
            _fitWlBegin = wlBegin;
            _fitWlEnd = wlEnd;
        }

        /// <summary>
        /// Sends the name, begin and end; for example, 217 and 240 go out as ",217,240" after the
        /// name. ProcessFit checks the echo against the same two fields.
        /// </summary>
        public void SendFitWindow()
        {
            CopyCommand(CmdFit);
            AddComma();
            AddField(_fitWlBegin);

            AddComma();
            AddField(_fitWlEnd);

            WriteOutBuffer();
            _expectedResponse = ResponseCmd.Fit;
        }

        /// <summary>
        /// Query form of the fit command; its echo is not acknowledged when '?' follows the name.
        /// </summary>
        public void ReqFitWindow()
        {
            CopyCommand(CmdFit);
            AddRequest();
            WriteOutBuffer();
            _expectedResponse = ResponseCmd.Fit;
        }

        /// <summary>
        /// Only stores the window. SequenceSendSpectraValues calls this when a run starts.
        /// </summary>
        public void SetSpectra(short wlBegin, short wlEnd)
        {
            _spectraWlBegin = wlBegin;
            _spectraWlEnd = wlEnd;
        }

        /// <summary>
        /// Sends the name, begin and end of the spectra window. ProcessSpectra checks fields 2 and
        /// 3 of the echo against the same values.
        /// </summary>
        public void SendSpectra()
        {
            CopyCommand(CmdSpectra);
            AddComma();
            AddField(_spectraWlBegin);

            AddComma();
            AddField(_spectraWlEnd);

            WriteOutBuffer();
            _expectedResponse = ResponseCmd.Spectra;
        }

        /// <summary>
        /// Query form of the spectra command; its echo is not acknowledged when '?' follows the
        /// name.
        /// </summary>
        public void ReqSpectra()
        {
            CopyCommand(CmdSpectra);
            AddRequest();
            WriteOutBuffer();
            _expectedResponse = ResponseCmd.Spectra;
        }

        /// <summary>
        /// Only stores the duration; Bake sends it.
        /// </summary>
        public void SetBakeDuration(short duration)
        {
            _bakeDuration = duration;
        }

        /// <summary>
        /// Sends the name and duration. ProcessBake acknowledges the echo only when the duration
        /// matches.
        /// </summary>
        public void Bake()
        {
            CopyCommand(CmdBake);
            AddComma();
            AddField(_bakeDuration);
            WriteOutBuffer();
            _expectedResponse = ResponseCmd.Bake;
        }


        /// <summary>
        /// Asks for the next stored error. Each error record, or an ACK naming SendError, completes
        /// the wait, and SequenceDownloadErrors repeats the request until end-of-file.
        /// </summary>
        public void ReqErrorMessage()
        {
            CopyCommand(CmdSendError);
            WriteOutBuffer();
            _expectedResponse = ResponseCmd.SendError;
        }

        /// <summary>
        /// Sends the mode as its enum number: NoSensor 0, ISUS 1, DuraFET 2.
        /// </summary>
        public void SendMode()
        {
            CopyCommand(CmdMode);
            AddComma();
            AddField((uint)CurrentMode);

            WriteOutBuffer();
            _expectedResponse = ResponseCmd.Mode;
        }

        /// <summary>
        /// Plain property; setting it sends nothing, so SendMode must follow for the board to
        /// change mode.
        /// </summary>
        public SampleMode CurrentMode
        {
            set
            {
                _currentMode = value;
            }
            get
            {
                return _currentMode;
            }
        }

        /// <summary>
        /// Query form of the mode command. ProcessMode returns false when '?' follows the echoed
        /// name.
        /// </summary>
        public void ReqMode()
        {
            CopyCommand(CmdMode);
            AddRequest();
            WriteOutBuffer();
            _expectedResponse = ResponseCmd.Mode;
        }

        /// <summary>
        /// Sends the single wake byte. The wait completes on an ACK or NAK with a carriage return
        /// right after its three bytes, which decodes as NoCmd.
        /// </summary>
        public void Wake()
        {
            WriteBytes(CmdWake);
            _expectedResponse = ResponseCmd.NoCmd; // Will return no message
        }

        /// <summary>
        /// Single-byte request. The wait completes on the configuration line, which ProcessMessage
        /// maps to IsusDuraConfig without any ACK.
        /// </summary>
        public void ReqSensorConfig()
        {
            WriteBytes(CmdIsusDuraConfig);
            _expectedResponse = ResponseCmd.IsusDuraConfig;
        }

        /// <summary>
        /// Single-byte counter requests like this one and the three below are parsed into fields on
        /// reply but never acknowledged.
        /// </summary>
        public void ReqErrorCount()
        {
            WriteBytes(CmdError);
            _expectedResponse = ResponseCmd.ErrorCounter;
        }

        public void ReqPowerCount()
        {
            WriteBytes(CmdPower);
            _expectedResponse = ResponseCmd.PowerCounter;
        }

        public void ReqMscSampleCount()
        {
            WriteBytes(CmdSample);
            _expectedResponse = ResponseCmd.SampleCounter;
        }

        public void ReqSampleTime()
        {
            WriteBytes(CmdTime);
            _expectedResponse = ResponseCmd.TimeOfLastSample;
        }

        public void ReqMscConfig()
        {
            WriteBytes(CmdMscConfig);
            _expectedResponse = ResponseCmd.MscSensorConfig;
        }

        /// <summary>
        /// Sends nothing and sets no expected reply.
        /// </summary>
        public void DummyReq()
        {
        }
#endregion

#region AddBytesCommands
        /// <summary>
        /// Zeroes the whole output buffer without resetting _outLength.
        /// </summary>
        private void ClearOutBuffer()
        {
            ClearBuffer(ref _outBytes);
        }

        private static void ClearBuffer(ref byte[] inBytes)
        {
            Array.Clear(inBytes, 0, inBytes.Length);
        }

        /// <summary>
        /// Appends ",?" to turn a set command into a query.
        /// </summary>
        private void AddRequest()
        {
            AddComma();
            _outBytes[_outLength++] = Convert.ToByte('?');
        }

        private void AddComma()
        {
            _outBytes[_outLength++] = comma;
        }

        /// <summary>
        /// Appends the decimal text of the value; for example, -5 is written as "-5".
        /// </summary>
        private void AddField(short value)
        {
            _field = Encoding.UTF8.GetBytes(value.ToString());
            CopyField();
        }

        /// <summary>
        /// Appends _field at _outLength and advances the length. Callers must first have started
        /// the buffer with CopyCommand.
        /// </summary>
        private void CopyField()
        {
            Array.Copy(_field, 0, _outBytes, _outLength, _field.Length);
            _outLength += _field.Length;
        }

        private void AddField(uint value)
        {
            _field = Encoding.UTF8.GetBytes(value.ToString());
            CopyField();
        }

        /// <summary>
        /// Uses fixed four decimals; for example, 35.1 becomes "35.1000".
        /// </summary>
        private void AddField(float value)
        {
            _field = Encoding.UTF8.GetBytes(value.ToString("F4"));
            CopyField();
        }

        /// <summary>
        /// Starts a new command. It zeroes all 128 bytes so that an earlier, longer command leaves
        /// no tail, then copies the name and sets the length to the name's length.
        /// </summary>
        private void CopyCommand(byte[] cmd)
        {
            Array.Clear(_outBytes, 0, _outBytes.Length);
            Array.Copy(cmd, _outBytes, cmd.Length);
            _outLength = cmd.Length;
        }

        /// <summary>
        /// Sends a one-byte command immediately, replacing anything in the buffer.
        /// </summary>
        private void WriteBytes(byte inByte)
        {
            Array.Clear(_outBytes, 0, _outBytes.Length);
            _outBytes[0] = inByte;
            _outLength = 1;
            WriteOutBuffer();
        }

        #endregion

        #region Sequence Functions
        /// <summary>
        /// Any parameterless command method, such as Wake or SendMode, can be passed to
        /// WaitForResponse as this delegate.
        /// </summary>
        public delegate void SendCommand();


        #region Sample Sequence


        /// <summary>
        /// Polled after starting SequencePHandN3Samples. The first call of a run records the start
        /// time; the method then returns Arrived once the step counter is negative, Error once a
        /// minute has passed since that first call, and Waiting otherwise. Success and failure both
        /// set the counter to -1, so Arrived here does not tell which occurred. Each final result
        /// re-arms firstCheck for the next run.
        /// </summary>
        public int isPHandNO3Done()
        {
            if (firstCheck)									// Initialize elapsed time value.
            {
                isDoneStartTime = Utility.GetMachineTime();
                firstCheck = false;
                EngrLogger.writeToColumns("[MSC] Checking for sequencePHandN03 done");
            }

            if (_pHandN3ModeNum < 0)						// Sequence finished or reset.
            {
                firstCheck = true;
                return (int)SWModules.WfrState.Arrived;
            }

            if ((Utility.GetMachineTime() - isDoneStartTime) > isDoneWaitSpan)
            {
                EngrLogger.writeToColumns("[MSC] Checking for sequencePHandNO3 done timed out");
                firstCheck = true;
                return (int)SWModules.WfrState.Error;						// No. Timed out.
            }

            return (int)SWModules.WfrState.Waiting;							// Still waiting.
        }



        /// <summary>
        /// True between runs of isPHandNO3Done. It is static, so all instances share it.
        /// </summary>
        private static bool firstCheck = true;

        /// <summary>
        /// Runs a CTD upload, an ISUS sample and a DuraFET sample in that order, one sub-sequence
        /// per step. A sub-result of 0 returns 0 so the caller polls again at the same step; 1
        /// advances and falls into the next step in the same call; anything else leaves the switch,
        /// logs and returns -1. Completion and failure both reset the step to -1.
        /// </summary>
        public int SequencePHandN3Samples()
        {
            try
            {
                // A negative counter, left by completion, failure or reset, starts a new run at
                // step 0.
                if (_pHandN3ModeNum < 0)
                    _pHandN3ModeNum = 0;

                int result;
                switch (_pHandN3ModeNum)
                {
                    case 0:
                        EngrLogger.writeToColumns("[MSC] Starting ISUS sample");
                        _pHandN3ModeNum++;
                        goto case 1;
                    case 1:
                        result = SequenceSendCtdValues();
                        if (result == 0)
                            return result;
                        if (result != 1)
                            break;
                        _pHandN3ModeNum++;
                        goto case 2;
                    case 2:
                        result = SequenceSample(SampleMode.ISUS);
                        if (result == 0)
                            return result;
                        if (result != 1)
                            break;
                        _pHandN3ModeNum++;
                        goto case 3;
                    case 3:
                        EngrLogger.writeToColumns("[MSC] Starting pH sample");
                        _pHandN3ModeNum++;
                        goto case 4;
                    case 4:
                        result = SequenceSample(SampleMode.DuraFET);
                        if (result == 0)
                            return result;
                        if (result != 1)
                            break;
                        _pHandN3ModeNum++;
                        goto case 5;
                    case 5:
                        _pHandN3ModeNum = -1;
                        return 1;
                }
                EngrLogger.writeToColumns("[MSC] ERROR: Failed sample sequence.");
                _pHandN3ModeNum = -1;
                return -1;
            }
            catch (Exception e)
            {
                // The sample step is reset as well, so a half-done SequenceSample does not resume
                // on the next run.
                _sampleSequence = -1;
                _pHandN3ModeNum = -1;
                EngrLogger.Comment("[MSC] SequencePHandN3 critical failure" + e);
                return -1;
            }
        }

        /// <summary>
        /// Takes one sample in the given mode. It sets the mode and waits for its echo, then sends
        /// take-sample and, once the DAT echo arrives as an ACK, reports completion on the
        /// following call. Step 0 jumps straight to step 2, passing over the wake step.
        /// </summary>
        public int SequenceSample(SampleMode mode)
        {
            WfrState state;
            short completionStatus=0;
            if (_sampleSequence < 0) _sampleSequence = 0;
            try
            {
                switch (_sampleSequence)
                {
                    case 0:
                        _remainingAttempts = MaxAttempts;
                        _sampleSequence = 2; // Skip to WFR
                        goto case 2;
                    case 1:
                        // Attempt to wake mainboard
                        state = WaitForResponse(Wake, _wfrTimeout);
                        completionStatus = CheckStateAndTryAgain(state, ref _sampleSequence,
                                                        ref _remainingAttempts);
                        if (state == WfrState.Arrived)
                            goto case 2;
                        return completionStatus;
                    case 2:
                        // Attempt to change mode
                        CurrentMode = mode;
                        // Once the mode echo arrives, the step advances and falls into step 3, so
                        // take-sample can go out on the same call if NeedToWait allows it.
                        state = WaitForResponse(SendMode, _wfrTimeout);
                        completionStatus = CheckStateAndAdvance(state, ref _sampleSequence);
                        if (state == WfrState.Arrived)
                            goto case 3;
                        return completionStatus;
                    case 3:
                        // Wait for mainboard
                        state = WaitForResponse(TakeSample, _wfLongTimeout);
                        // CheckGoodSampleState moves to step 4 on an ACK (success on the next
                        // call), to step 5 on any other arrived reply (failure on the next call,
                        // through default), or back to 0 on a timeout.
                        return (CheckGoodSampleState(state, ref _sampleSequence));

                    case 4:
                        // Done with sampling
                        _sampleSequence = -1;
                        EngrLogger.Comment("[MSC] Done Sampling.");
                        return 1;
                    // Also reached from step 5, which is set when the take-sample reply was not an
                    // ACK.
                    default:
                        _sampleSequence = -1;
                        return -1;
                }
            }
            catch (Exception e)
            {
                _sampleSequence = -1;
                EngrLogger.Comment("[MSC] Sample():" + e);
                return -1;
            }
        }

        /// <summary>
        /// Abandons every sequence and the pending wait so that the next call of each restarts
        /// from step 0.
        /// </summary>
        public void ResetSequencers()
        {
            _initSequence = -1;
            _ctdSequence = -1;
            _dlSequence = -1;
            _fitSequence = -1;
            _spectraSequence = -1;
            _sampleSequence = -1;
            _pHandN3ModeNum = -1;
            // Returning the wait to Uninitialized makes the next WaitForResponse send its own
            // command instead of polling for the abandoned one's reply. _needToSendAck and the
            // attempt counter are left as they are.
            _wfrState = WfrState.Uninitialized;
        }

        #endregion Sample Sequence

        #region Init Sequence

        /// <summary>
        /// Brings the board up in ten polled steps. It wakes the board with retries, sets the
        /// clock, selects ISUS and requests the sensor configuration, then waits five seconds. It
        /// then wakes the board again, selects DuraFET, requests the configuration again and waits
        /// five seconds more before returning 1.
        /// </summary>
        public int SequenceInitializeProfile()
        {
            // A new object starts at 0, so the first call begins at step 0 even before any reset.
            if (_initSequence < 0) _initSequence = 0;

            // Attempt to wake mainboard
            WfrState state;
            switch (_initSequence)
            {
                case 0:
                    _initSequence++;
                    _remainingAttempts = MaxAttempts;
                    goto case 1; // Falls through
                case 1:
                    state = WaitForResponse(Wake, _wfrTimeout);
                    return (CheckStateAndTryAgain(state, ref _initSequence,
                                                  ref _remainingAttempts));
                case 2:
                    // Set RTC
                    _remainingAttempts = MaxAttempts;
                    // This step refills the retry budget, which gives the second wake at step 6 a
                    // full ten attempts. Because it uses CheckStateAndAdvance, a clock timeout
                    // fails the whole profile.
                    state = WaitForResponse(SetRTC, _wfLongTimeout);
                    return (CheckStateAndAdvance(state, ref _initSequence));

                case 3:
                    // Attempt to set ISUS only
                    CurrentMode = SampleMode.ISUS;
                    state = WaitForResponse(SendMode, _wfrTimeout);
                    return (CheckStateAndAdvance(state, ref _initSequence));

                case 4:
                    // Send Request for sensor configuration quick response is completion satisfied
                    state = WaitForResponse(ReqSensorConfig, _wfLongTimeout);
                    // CheckStateAndAdvance records the arrival time in _timeLastSeqSuccess, and
                    // step 5 measures its delay from it.
                    return (CheckStateAndAdvance(state, ref _initSequence));
                case 5:
                    // Delay for configuration to be returned
                    if (DateTime.Now - _timeLastSeqSuccess < _wfCfgTimeout)
                        // Return a false if we are in the sensor configuration timeout window.
                        return 0;
                    // For example, if the configuration arrived at t, polls at t+2 s and t+4 s
                    // return 0, and a poll at t+5.1 s moves on to the second wake in the same
                    // call.
                    _initSequence++;
                    goto case 6; // falls through

                case 6:
                    // Wake-up the MSC again 
                    state = WaitForResponse(Wake, _wfrTimeout);
                    return (CheckStateAndTryAgain(state, ref _initSequence,
                                                  ref _remainingAttempts));
                case 7:
                    // Attempt to set DuraFET and ISUS (if both are not there to prevent the unused sensor from returning errors each sample sequence)
                    CurrentMode = SampleMode.DuraFET;
                    state = WaitForResponse(SendMode, _wfrTimeout);
                    if (CheckStateAndAdvance(state, ref _initSequence) < 0)
                    {
                        _initSequence = -1;
                        return -1;
                    }
                    return 0;
                case 8:
                    state = WaitForResponse(ReqSensorConfig, _wfLongTimeout);
                    if (CheckStateAndAdvance(state, ref _initSequence) < 0)
                    {
                        _initSequence = -1;
                        return -1;
                    }
                    return 0;
                case 9:
                    // Delay for configuration to be returned
                    if (DateTime.Now - _timeLastSeqSuccess < _wfCfgTimeout)
                        // Return a false if we are in the sensor configuration timeout window.
                        return 0;
                    // The profile ends here, and the counter goes back to -1 so that the next call
                    // starts over.
                    _initSequence = -1;
                    return 1;
                default:
                    _initSequence = -1;
                    return -1;
            }
        }

        #endregion

        #region Download Errors

        /// <summary>
        /// Drains the board's error log. After a wake with retries, step 2 sends ReqErrorMessage;
        /// each error record that completes the wait returns 0, so the next call requests another.
        /// The method returns 1 once end-of-file is seen and -1 on a timeout.
        /// </summary>
        public int SequenceDownloadErrors()
        {
            if (_dlSequence < 0) _dlSequence = 0;

            // Attempt to wake mainboard
            WfrState state;
            switch (_dlSequence)
            {
                case 0:
                    _dlSequence++;
                    _remainingAttempts = MaxAttempts;
                    goto case 1;
                case 1:
                    state = WaitForResponse(Wake, _wfrTimeout);
                    return (CheckStateAndTryAgain(state, ref _dlSequence,
                                                  ref _remainingAttempts));
                case 2:
                    state = WaitForResponse(ReqErrorMessage, _wfrTimeout);
                    if (state == WfrState.Arrived)
                    {
                        // _lastResponse can already be end-of-file if that line came in after the
                        // record that completed the wait.
                        if (_lastResponse == ResponseCode.Eof)
                        {
                            _dlSequence = -1;
                            return 1;
                        }
                        return 0;
                    }

                    if (state == WfrState.Error)
                    {
                        _dlSequence = -1;
                        return -1;
                    }
                    
                    // Expected return
                    if (_lastResponse == ResponseCode.Eof)
                    {
                        // While still waiting, end-of-file ends the download at once. _wfrState is
                        // cleared here because the pending wait would otherwise stay Waiting for
                        // whatever runs next.
                        _dlSequence = -1;
                        _wfrState = WfrState.Uninitialized;
                        return 1;
                    }
                    // Still waiting and no end-of-file yet: poll again next call without resending
                    // the request.
                    return 0;

                default:
                    _dlSequence = -1;
                    return -1;
            }
        }

#endregion
        /// <summary>
        /// Copies the pending CTD readings into the snapshot that SendCTD and ProcessCtd use.
        /// </summary>
        private void SetLastSentCTDValues()
        {
            _lastSentCtdPosixTime = _ctdPosixTime;
            _lastSentCtdSalinity = _ctdSalinity;
            _lastSentCtdTemperature = _ctdTemperature;
            _lastSentCtdDepth = _ctdDepth;
        }

        /// <summary>
        /// Sends the CTD readings. The first call of a run snapshots and logs them; later calls
        /// wake the board with retries, send the values, wait up to 45 s for a matching echo and
        /// return 1 on the call after it arrives.
        /// </summary>
        public int SequenceSendCtdValues()
        {
            if (_ctdSequence < 0)
            {
                // Just set values on first call of a sequence
                SetLastSentCTDValues();
                _sbTemp.Clear();
                _sbTemp.Append("[MSC] Starting MSC Sequence CTDValues (time, press, temp, salinity) ");
                _sbTemp.Append(_lastSentCtdPosixTime.ToString());
                _sbTemp.Append(", ");
                _sbTemp.Append(_lastSentCtdDepth.ToString("f2"));
                _sbTemp.Append(", ");
                _sbTemp.Append(_lastSentCtdTemperature.ToString("f3"));
                _sbTemp.Append(", ");
                _sbTemp.Append(_lastSentCtdSalinity.ToString("f2"));
                EngrLogger.writeToColumns(_sbTemp);
                SetLastSentCTDValues();
                _ctdSequence = 0;
            }
            WfrState state;
            switch (_ctdSequence)
            {
                case 0:
                    _remainingAttempts = MaxAttempts;
                    _ctdSequence++;
                    goto case 1; // falls through
                case 1:
                    state = WaitForResponse(Wake, _wfrTimeout);
                    // A timeout repeats the wake on the next call until the ten attempts are used
                    // up, which then returns -1.
                    return CheckStateAndTryAgain(state, ref _ctdSequence, ref _remainingAttempts);

                case 2:
                    state = WaitForResponse(SendCTD, _wfLongTimeout);
                    return CheckStateAndAdvance(state, ref _ctdSequence);
                case 3:
                    _ctdSequence = -1;
                    return 1;
                default:
                    _ctdSequence = -1;
                    return -1;
            }
        }

        #region Upload Spectra

        /// <summary>
        /// Same steps as SequenceSendCtdValues, using the spectra window. The window is stored only
        /// on the first call of a run; later calls ignore their arguments until the run ends.
        /// </summary>
        public int SequenceSendSpectraValues(short wlBegin, short wlEnd)
        {
            if (_spectraSequence < 0)
            {
                // Just set values on first call of a sequence
                SetSpectra(wlBegin, wlEnd);
                _spectraSequence = 0;
            }
            WfrState state;
            switch (_spectraSequence)
            {
                case 0:
                    _remainingAttempts = MaxAttempts;
                    _spectraSequence++;
                    goto case 1; // falls through
                case 1:
                    state = WaitForResponse(Wake, _wfrTimeout);
                    return CheckStateAndTryAgain(state, ref _spectraSequence, ref _remainingAttempts);

                case 2:
                    state = WaitForResponse(SendSpectra, _wfLongTimeout);
                    return CheckStateAndAdvance(state, ref _spectraSequence);
                case 3:
                    _spectraSequence = -1;
                    return 1;
                default:
                    _spectraSequence = -1;
                    return -1;
            }
        }

        #endregion Upload Spectra

        #region FitWindow

        /// <summary>
        /// Same steps as SequenceSendSpectraValues, using the fit window, which is likewise taken
        /// only on the first call of a run.
        /// </summary>
        public int SequenceSendFitValues(short wlBegin, short wlEnd)
        {
            if (_fitSequence < 0)
            {
                // Just set values on first call of a sequence
                SetFitWindow(wlBegin, wlEnd);
                _fitSequence = 0;
            }
            WfrState state;
            switch (_fitSequence)
            {
                case 0:
                    _remainingAttempts = MaxAttempts;
                    _fitSequence++;
                    goto case 1; // falls through
                case 1:
                    state = WaitForResponse(Wake, _wfrTimeout);
                    return CheckStateAndTryAgain(state, ref _fitSequence, ref _remainingAttempts);
                case 2:
                    state = WaitForResponse(SendFitWindow, _wfLongTimeout);
                    return CheckStateAndAdvance(state, ref _fitSequence);
                case 3:
                    _fitSequence = -1;
                    return 1;
                default:
                    _fitSequence = -1;
                    return -1;
            }
        }
        #endregion Fit Window
        #region Sequencer helpers

        /// <summary>
        /// Checks the state and advances the sequence
        /// </summary>
        /// <param name="state">Checks state to see if failure occurred or not ie. NAK from MSC, also known as WFR timeout</param>
        /// <param name="sequence">Sequence number index pointer</param>
        /// <returns>-1 for a failure, otherwise 0.</returns>
        public short CheckStateAndAdvance(WfrState state, ref short sequence)
        {
            // Example: at step 2, Arrived moves the counter to 3 and returns 0, so the caller runs
            // step 3 on its next call. Waiting returns 0 and leaves the counter at 2 for another
            // poll.
            switch (state)
            {
                case WfrState.Error:
                    EngrLogger.Comment("[MSC] ERROR: Failed Sample on Sequence #" + sequence);
                    sequence = -1;
                    return -1;
                case WfrState.Uninitialized:
                    break;
                case WfrState.Arrived:
                    sequence++;
                    _timeLastSeqSuccess = DateTime.Now;
                    break;
                default:
                    break;
            }
            return 0;
        }

        /// <summary>
        /// Checks the state and advances the sequence by one if arrived.
        /// </summary>
        /// <param name="state">Checks state to see if failure occurred or not ie. NAK from MSC, also known as WFR timeout</param>
        /// <param name="sequence">Sequence number index pointer</param>
        /// <param name="remainingAttempts">Checks to see that we exceed our number of attempts (including Nak) or not before trying again and returning that we can try again; should be set at the initialization of that sequence</param>
        /// <returns>-1 for a failure, otherwise 0.</returns>
        public short CheckStateAndTryAgain(WfrState state, ref short sequence, ref short remainingAttempts)
        {
            // An Arrived state advances as usual; a Waiting state costs no attempt.
            if (state == WfrState.Arrived)
                return CheckStateAndAdvance(state, ref sequence);
            
            // Each Error from WaitForResponse uses one attempt and leaves the step unchanged, so
            // the next call resends the same command. Starting from 10, the tenth timeout fails
            // the sequence.
            if (state != WfrState.Waiting)
                remainingAttempts--;
            
            // After resending a command ten times, we return a failure and start over with 
            // that command in the sequencer until all channels fail and return to the command
            // on the next go.
            if (remainingAttempts == 0)
            {
                sequence = -1;
                return -1;
            }
            return 0;
        }

        /// <summary>
        /// Used only for the take-sample step. A timeout logs, sets the step back to 0 and returns
        /// -1; an ACK advances the step by one and any other arrived reply by two, and both return
        /// 0.
        /// </summary>
        private int CheckGoodSampleState(WfrState state, ref short sequence)
        {
            switch (state)
            {
                case WfrState.Error:
                    EngrLogger.Comment("[MSC] ERROR Failed Sample on Sequence #" + _sampleSequence);
                    sequence = 0;
                    return -1;
                case WfrState.Uninitialized:
                    break;
                case WfrState.Arrived:
                    if (_lastResponse == ResponseCode.Ack)
                    {
                        sequence++;
                        return 0;
                    }
                    sequence += 2;
                    return 0;
                default:
                    break;
            }
            return 0;
        }
        #endregion

        #endregion Sequence Functions

        #region State Machine

        /// <summary>
        /// True until _cmdWaitSpan has passed since _wfrStartTime, the time of the last send,
        /// acknowledgement or acknowledged reply. For example, a command sent at t blocks the next
        /// send until t+250 ms, while after an acknowledgement the zero span lets it go at once.
        /// </summary>
        private bool NeedToWait
        {
            get { return (DateTime.Now - _wfrStartTime) < (_cmdWaitSpan); }
        }

        /// <summary>
        /// Provide a method/delegate and a timeout; sends the command once and polls for its response.
        /// </summary>
        /// <param name="sendCommand"></param>
        /// <param name="timeOut"></param>
        /// <returns>
        /// .Waiting
        /// .Arrived
        /// .Error
        /// </returns>
        public WfrState WaitForResponse(SendCommand sendCommand, TimeSpan timeOut)
        {
            // Are we just starting?
            switch(_wfrState)
            {
                // A new command is held back while NeedToWait is true; the method returns Waiting
                // without sending.
                case WfrState.Uninitialized:
                    if (NeedToWait)
                    {
                        return WfrState.Waiting;
                    }

                    // The start time is taken before sending, so both the reply timeout and the
                    // 250 ms gap count from the send.
                    _wfrStartTime = DateTime.Now;
                    sendCommand();
                    _cmdWaitSpan = _cmdWaitSpanReg;
                    
                    _wfrState = WfrState.Waiting;
                    return WfrState.Waiting;
                // Waiting ends only when the receive path sets Arrived or when the timeout below
                // fires, which leaves the switch for the shared Error exit.
                case WfrState.Waiting:
                    // Has the command timed out?
                    if (DateTime.Now - _wfrStartTime > timeOut)
                    {
                        EngrLogger.Comment("[MSC] Timeout for Command" + sendCommand.Method.Name);
                        break;
                    }
                    return WfrState.Waiting;
                case WfrState.Arrived:
                    // Did we need to send an Ack or Nak?
                    if (_needToSendAck)
                    {
                        // Allow for a settling time for responding to the arrived response
                        // NOTE: This is necessary because not allowing a settling time
                        //   before responding with an acknowledge made the Control Board
                        //   return overly quickly and crashed the whole instrument
                        //   repetitively at the end of a sample sequence.
                        if (DateTime.Now - _wfrStartTime > _wfaTimeout)
                        {
                            // After the ack the clock restarts, and _cmdWaitSpan becomes the zero
                            // post-ack span, so the sequence's next command can go out on the very
                            // next poll.
                            SendAck();
                            _wfrStartTime = DateTime.Now;
                            _cmdWaitSpan = _cmdWaitSpanPostAck;
                            _needToSendAck = false;
                        }
                        else
                            return WfrState.Waiting;
                    }
                    // Indicate that we are ready for another command
                    _wfrState = WfrState.Uninitialized;
                    return WfrState.Arrived;
            }
            // Error exit: the wait is reset so the next call resends, and _lastResponse is cleared
            // so that a stale ACK or end-of-file cannot be read by CheckGoodSampleState or
            // SequenceDownloadErrors.
            _wfrState = WfrState.Uninitialized;
            _lastResponse = ResponseCode.Unknown;
            return WfrState.Error;
        }
        #endregion

        #region Enum

        /// <summary>
        /// Numbered 0 to 2 in declaration order; SendMode sends that number and ProcessMode parses
        /// it back.
        /// </summary>
        public enum SampleMode
        {
            NoSensor,
            ISUS,
            DuraFET
        }

        /// <summary>
        /// Names the command a reply answers. Unknown, Eof and NoCmd also mark an undecodable name,
        /// an end-of-file line and a bare acknowledgement.
        /// </summary>
        private enum ResponseCmd
        {
            IsusDuraConfig, ErrorCounter, PowerCounter, SampleCounter, TimeOfLastSample,
            MscSensorConfig, TakeSample, TakeSampleDat, TakeSampleCmd,
            SendLast, SendLastData, Sleep, Off, Init, Rtc, Ctd, Fit, Spectra, Bake, SendError, Mode, Unknown, Eof, NoCmd

        }

        /// <summary>
        /// Classification of a received line, made from its leading bytes by GetResponseCode.
        /// </summary>
        private enum ResponseCode
        {
            Ack, Nak, Eof, Error, Sample, Config, Unknown
        }

        /// <summary>
        /// Values 1 to 4 as parsed from the MSC configuration reply; a parsed number outside this
        /// range is still cast without error.
        /// </summary>
        public enum SensorConfig
        {
            NoSensors = 1, IsusOnly = 2, DuraFetOnly = 3, IsusAndDuraFet = 4
        }

        #endregion
    }

}
