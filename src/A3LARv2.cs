/*
 * Drives a serial AT-command satellite modem. It writes fixed command strings to a NativeUART and
 * logs every record the port hands back, checking records against an expected reply, and it can
 * hand the port to a dial-up session. Each received record arrives in processMessage, which logs
 * it and passes it to checkResponse while a command is being awaited. The record that follows a
 * +SBDRT: header goes to the console command parser. waitForResponse is a polled state machine
 * over static fields it shares with checkResponse: its first call arms an expected reply and sends
 * the command, and later calls report a match, keep waiting, ask for a resend after 40 seconds, or
 * give up. IridiumModem1 is a lazily created single instance on COM3, and IridiumPosixSession
 * releases the modem's default data handler while a dialed connection is in use.
 */
using System;
using System.IO.Ports;
using GHI.Utilities;
using GHI.Pins;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;
using Microsoft.SPOT.IO;
using System.Threading;
using System.Text;
using SWModules;

namespace HWModules
{
    /// <summary>
    /// Holds one UART and the fixed AT command byte arrays; the reply-tracking state below is
    /// mostly static, so it is shared by every instance rather than kept per modem.
    /// </summary>
    public class NAL_A3LAR
    {
        // A3LA is the NAL Research Corp designation for the device made by Honeywell DDC.
        // This module was originally written for operation of the Siemens iridium modules that used AT command structures

        private static readonly StringBuilder IModemHeader = new StringBuilder("A3LA Message");

        // the available commands for the modem
        static readonly byte[] a3laAT = UTF8Encoding.UTF8.GetBytes("AT\r");

        static readonly byte[] a3laSBDC = UTF8Encoding.UTF8.GetBytes("AT+SBDC\r"); // clear the outgoing buffer

        static readonly byte[] a3laGSN = UTF8Encoding.UTF8.GetBytes("AT+GSN\r");

        static readonly byte[] a3laCSQ = UTF8Encoding.UTF8.GetBytes("AT+CSQ\r");

        static readonly byte[] a3laD0 = UTF8Encoding.UTF8.GetBytes("AT&D0\r");

        static readonly byte[] setFactoryDefault = UTF8Encoding.UTF8.GetBytes("AT&F0\r");

        /// <summary>
        /// A single '+' with no carriage return; sendEscapeSequence writes it three times with
        /// pauses in between.
        /// </summary>
        static readonly byte[] baEscapeSeq = UTF8Encoding.UTF8.GetBytes("+");

        static readonly byte[] noEcho = UTF8Encoding.UTF8.GetBytes("ATE0\r");

        static readonly byte[] a3laK0 = UTF8Encoding.UTF8.GetBytes("AT&K0\r");
        /// <summary>
        /// Shared scratch text for log lines and for parsing SBDIX fields; every user clears it
        /// first, so its content lasts only until the next method that uses it.
        /// </summary>
        private static readonly StringBuilder sbTemp = new StringBuilder(2000);

        /// <summary>
        /// Terminator written after the free-text message body in loadSBDWTBuffer.
        /// </summary>
        static byte[] baCR = { ASCII.CR };
        /// <summary>
        /// Outgoing message text; loadSBDWTBuffer writes at most its first 1910 characters.
        /// </summary>
        private StringBuilder sbdwtMsg = new StringBuilder(2000);
        static readonly byte[] baSBDWT = UTF8Encoding.UTF8.GetBytes("AT+SBDWT\r");
   
        static readonly byte[] baSBDRT = UTF8Encoding.UTF8.GetBytes("AT+SBDRT\r");

        static readonly byte[] baSBDD2 = UTF8Encoding.UTF8.GetBytes("AT+SBDD2\r");

        static readonly byte[] baSBDI = UTF8Encoding.UTF8.GetBytes("AT+SBDI\r");

        static readonly byte[] baSBDIX = UTF8Encoding.UTF8.GetBytes("AT+SBDIX\r");

        static readonly byte[] baCREG = UTF8Encoding.UTF8.GetBytes("AT+CREG?\r");

        static readonly byte[] baPAPUBX00 = UTF8Encoding.UTF8.GetBytes("AT+PA=A\r"); // go into pass thru mode, turn gps on to transmit

        static readonly byte[] baCMEEVerbose = UTF8Encoding.UTF8.GetBytes("AT+CMEE=2\r");

        static readonly byte[] baCMEE = UTF8Encoding.UTF8.GetBytes("AT+CMEE\r");

        static readonly byte[] baCICCID = UTF8Encoding.UTF8.GetBytes("AT+CICCID\r");

        static readonly byte[] baCIER11 = UTF8Encoding.UTF8.GetBytes("AT+CIER=1,1\r");

        static readonly byte[] baPAPUBX04 = UTF8Encoding.UTF8.GetBytes("AT+PA=C\r"); // exit pass thru mode, turn gps off

        static readonly byte[] baATH0 = UTF8Encoding.UTF8.GetBytes("ATH0\r");

        static readonly byte[] baCHUP = UTF8Encoding.UTF8.GetBytes("AT+CHUP\r"); // This is the hangup command

        static byte LF = 0x0a;

        static byte[] bytesRead = new byte[2048];

        public static byte[] messageBytes = new byte[2048];

        static int messageIndex = 0;
        private const byte commaByte = (byte)','; // , comma 
        private const byte colonByte = (byte)':'; // : colon
        static int signalQuality = -1;

        static readonly byte[] baATD = UTF8Encoding.UTF8.GetBytes("ATD");
        /// <summary>
        /// Complete dial command that already ends in a carriage return; Connect uses it through
        /// dialDefaultRudics when it is given no number.
        /// </summary>
        static readonly byte[] baATDRUDICS = UTF8Encoding.UTF8.GetBytes("atdt00881600005391\r");

        public int returnCode;
        public NativeUART IOPort;
        /// <summary>
        /// Modem power is switched through this shared board object in powerUp and powerDown.
        /// </summary>
        MotherBoard motherboard = MotherBoard.Instance;
        private static int bytesToRead;
        /// <summary>
        /// Canned text that fakeMTSBD passes straight to the console parser, the same path a
        /// received MT message body takes in processMessage.
        /// </summary>
        static byte[] fakeMTSBDMessage = UTF8Encoding.UTF8.GetBytes("$PARKTIME,5;$PARKPRESSURE,30;\r\n");

        // command/response interaction with the AT device
        public static bool waitingForResponse = false;
        /// <summary>
        /// Set only by checkResponse on a match and cleared each time waitForResponse arms a new
        /// wait; while it is true, processMessage stops passing records to checkResponse.
        /// </summary>
        public static bool gotResponse = false;
        /// <summary>
        /// Expected replies are matched as byte patterns found inside a record; for D0, K0 and
        /// SBDD2 the pattern is the command text itself.
        /// </summary>
        static readonly StringBuilder d0Response = new StringBuilder("AT&D0");
        static readonly StringBuilder k0Response = new StringBuilder("AT&K0");
        static readonly StringBuilder sbdd2Response = new StringBuilder("AT+SBDD2");
        /// <summary>
        /// Matched as a literal byte pattern, so the reply has to contain exactly these characters.
        /// </summary>
        static readonly StringBuilder cregResponse = new StringBuilder("+CREG:000,001");
        /// <summary>
        /// Only this prefix is matched; parseSQ then reads the value that follows the colon.
        /// </summary>
        static readonly StringBuilder csqResponse = new StringBuilder("+CSQ:");
        /// <summary>
        /// The reply awaited after the SBDWT command is sent, before loadSBDWTBuffer writes the
        /// message text.
        /// </summary>
        static readonly StringBuilder sendSBDWTResponse = new StringBuilder("READY");
        static readonly StringBuilder loadSBDWTResponse = new StringBuilder("OK");
        static readonly StringBuilder sbdiResponse = new StringBuilder("+SBDI:");
        static readonly StringBuilder sbdixResponse0 = new StringBuilder("+SBDIX: 0,");
        static readonly StringBuilder sbdixResponse1 = new StringBuilder("+SBDIX: 1,");
        static readonly StringBuilder sbdixResponse2 = new StringBuilder("+SBDIX: 2,");
        static readonly StringBuilder sbdixResponse3 = new StringBuilder("+SBDIX: 3,");
        static readonly StringBuilder sbdixResponse4 = new StringBuilder("+SBDIX: 4,");
        /// <summary>
        /// The five SBDIX prefixes differ only in the first status digit, 0 to 4. checkResponse
        /// tries them in this order and stops at the first one found. All have the same length, so
        /// each copy fully overwrites the previous pattern in expectedResponse.
        /// </summary>
        static readonly StringBuilder[] sbdixResponses = new[] { sbdixResponse0, sbdixResponse1, sbdixResponse2, sbdixResponse3, sbdixResponse4 };
        static readonly StringBuilder papubx00Response = new StringBuilder("$PUBX,00");
        static readonly StringBuilder papubx04Response = new StringBuilder("$PUBX,04");
        static readonly StringBuilder noCarrierResponse = new StringBuilder("NO CARRIER");
        static readonly StringBuilder connectedResponse = new StringBuilder("CONNECT");
        static readonly StringBuilder okResponse = new StringBuilder("OK");
        /// <summary>
        /// Header that marks the next record as an MT message body in processMessage.
        /// </summary>
        static readonly byte[] sbdrtResponse = UTF8Encoding.UTF8.GetBytes("+SBDRT:");
        /// <summary>
        /// Set by a record that contains the +SBDRT: header and cleared by the very next record,
        /// which is the only one given to the console parser.
        /// </summary>
        static bool readingMTMessage = false;

        public enum ReturnCodes
        {
            none = 0,
            CSQ = 1,
            SBDWT = 2,
            SBDIX = 3
        }

        /// <summary>
        /// Selects which expected reply waitForResponse arms and which command it sends. nocarrier
        /// arms an expectation without writing anything, and sbdix arms no fixed pattern.
        /// </summary>
        public enum commands
        {
            none = 0,
            d0 = 1,
            k0 = 2,
            sbdd2 = 3,
            creg = 4,
            csq = 5,
            sendSBDWT = 6,
            loadSBDWTBuffer = 7,
            sbdi = 8,
            sbdix = 9,
            papubx00 = 10,
            papubx04 = 11,
            nocarrier = 12,
            connected = 13,
            escapeSeq = 14,
            ath0 = 15,
            chup = 16
        }

        // variables to monitor the SBDIX response command from the Iridium modem
        public static int sbdixMTQueued = -1;
        /// <summary>
        /// All three are reset to -1 when an SBDIX wait is armed and are filled from the reply by
        /// checkResponse, so -1 means no SBDIX reply has been parsed since the last send.
        /// </summary>
        public int sbdixMTStatus = -1;
        public static int sbdixMOStatus = -1;

        // variables for determining if response was received and if it was correct
        static readonly StringBuilder expectedResponseSB = new StringBuilder(64);
        /// <summary>
        /// Byte form of the awaited pattern; only the first expectedResponseLength bytes are
        /// compared, and the array is zeroed before each new command so the debug log shows no
        /// leftovers.
        /// </summary>
        static byte[] expectedResponse = new byte[64];
        static int expectedResponseLength = 0;
        /// <summary>
        /// Counts the sends of the current command: raised on every arm and reset to 0 on a match
        /// or on final failure.
        /// </summary>
        static int numRetries = 0;// number of times the send/receive has been attempted
        static readonly int maxNumRetries = 3; // number of times to try resending command/response
        /// <summary>
        /// Set when a command is sent; the 40-second timeout is measured from this time.
        /// </summary>
        static DateTime wfrStartTime = new DateTime();
        static readonly TimeSpan wfrTimeout = new TimeSpan(0, 0, 40); // time to reply after which there will be another send/receive attempt
        static readonly string wfrFail = "IModem waitingForResponse expended all retries";
        /// <summary>
        /// Read by checkResponse to choose between the single fixed pattern and the SBDIX prefix
        /// loop, and to decide when to parse signal quality.
        /// </summary>
        static commands currentCommand = commands.none;
        static StringBuilder sbResponse = new StringBuilder(512); // for debug output
        static StringBuilder sbExpectedResponse = new StringBuilder(512);// for debug output
        /// <summary>
        /// Scratch buffers for splitting SBDIX replies: returnField holds one comma field, and
        /// returnField2 holds the part of field 0 after its colon.
        /// </summary>
        static byte[] returnField = new byte[16];
        static byte[] returnField2 = new byte[16];

        // baud rates for the modem
        public enum CallSpeed
        {
            /// <summary>
            /// The numeric value is what SelectBearerServiceType writes as the first AT+CBST
            /// parameter.
            /// </summary>
            AUTO = 0,
            BPS300 = 1,
            BPS1200 = 2,
            BPS2400 = 3,
            BPS4800 = 6,
            BPS9600 = 7,
            BPS300V110 = 65,
            BPS1200V110 = 66,
            BPS2400V110 = 68,
            BPS4800V110 = 70,
            BPS9600V110 = 71
        }

        /// <summary>
        /// Builds the UART and registers processMessage as the callback for the records it reads;
        /// the port is not opened here, since init or simpleInit does that.
        /// </summary>
        public NAL_A3LAR(string id, string portName, int baudRate, Parity parity, int dataBits, StopBits stopBits, int readTimeout,
            int writeTimeout, bool useSTX, byte STX)
        {
            // Call the NativeUART constructor without an input buffer, overriding the input thread
            IOPort = new NativeUART(id, new ProcessMessage(processMessage), portName, baudRate, parity, dataBits, stopBits, readTimeout, writeTimeout,
                useSTX, STX, ASCII.LF);
        }

        /// <summary>
        /// Leaves IOPort null, so a port has to be assigned before any method that touches it is
        /// called.
        /// </summary>
        public NAL_A3LAR()
        {
            // Default Constructor.
        }

        /// <summary>
        /// Opens the port if needed and attaches the default handler so that records reach
        /// processMessage, empties both buffers, then sends the setup commands one second apart.
        /// None of these sends waits for a reply; the replies only reach the log through
        /// processMessage.
        /// </summary>
        public void init()
        {
            // normally called the first time powering up the modem
            if (!IOPort.IsOpen)
            {
                IOPort.Open();
                AttachDataHandler();
            }

            // Stale input is dropped so that it is not logged as, or matched as, a reply to the
            // setup commands.
            IOPort.DiscardInBuffer();
            IOPort.DiscardOutBuffer();

            Thread.Sleep(3000); // let it get ready to respond
            sendD0();
            Thread.Sleep(1000);
            sendK0();
            Thread.Sleep(1000);
            sendSBDD2();
            Thread.Sleep(1000);
            sendGSN();
            Thread.Sleep(1000);
            sendSBDC();
            Thread.Sleep(1000);
            sendNoEcho(); // so there is no error on responses
            Thread.Sleep(1000);
            sendCICCID();
        }

        /// <summary>
        /// Same port opening and buffer flush as init, but unlike init it sends no modem commands.
        /// </summary>
        public void simpleInit()
        {
            // normally called each time port is opened after it was closed
            if (!IOPort.IsOpen)
            {
                IOPort.Open();
                AttachDataHandler();
            }

            IOPort.DiscardInBuffer();
            IOPort.DiscardOutBuffer();
        }

        /// <summary>
        /// Switches the modem channel on and then repeats the init command sequence; unlike init it
        /// neither opens the port nor attaches the handler, so it assumes both are already done.
        /// </summary>
        public void powerUp()
        {
            IOPort.DiscardInBuffer();
            IOPort.DiscardOutBuffer();
            EngrLogger.writeToColumns("Powering up Iridium Modem");
            motherboard.EnableChannelPower(MotherBoard.ChannelNames.IridiumChannel);
            // Gives the newly powered modem time before the first command reaches it.
            Thread.Sleep(3000);
            sendD0();
            Thread.Sleep(1000);
            sendK0();
            Thread.Sleep(1000);
            sendSBDD2();
            Thread.Sleep(1000);
            sendGSN();
            Thread.Sleep(1000);
            sendSBDC();
            Thread.Sleep(1000);
            sendNoEcho();
            Thread.Sleep(1000);
            sendCICCID();
        }
        
        /// <summary>
        /// Only cuts channel power; the port and its handler are left as they are.
        /// </summary>
        public void powerDown()
        {
            EngrLogger.writeToColumns("Powering down Iridium Modem");
            motherboard.DisableChannelPower(MotherBoard.ChannelNames.IridiumChannel);
        }
        
        /// <summary>
        /// Every record is logged first, whatever the wait state. Only records that arrive while a
        /// wait is armed and not yet matched are checked, so after a match the rest of a multi-line
        /// reply is only logged.
        /// </summary>
        public void processMessage(QRecord qRecord)
        {
            // this method is called by the NativeUART throughput the attachment to the PS001DataHandler
            EngrLogger.writeToColumns(EngrLogger.ColumnNums.dateTime, qRecord.timeStamp,
                EngrLogger.ColumnNums.state, qRecord.state,
                EngrLogger.ColumnNums.comment, IModemHeader,
                EngrLogger.ColumnNums.IModem, qRecord.byteArray);

            // check to see if the responses should be checked for their validity
            if (waitingForResponse && !gotResponse)
                checkResponse(qRecord.byteArray);

            // The record after the +SBDRT: header is the MT message: its commands go to the console.
            if (readingMTMessage)
            {
                // Cleared before dispatch so that only this one record is taken as the message
                // body.
                readingMTMessage = false;
                BTConsole.Instance.checkForConsoleCommands(qRecord.byteArray);
            }
            else if (Arrays.Contains(qRecord.byteArray, sbdrtResponse) >= 0)
                readingMTMessage = true;
        }

        /// <summary>
        /// The int results of these send methods are fixed and say nothing about the modem's reply;
        /// replies are judged only through waitForResponse and checkResponse.
        /// </summary>
        public int sendAT()
        {
            // standard start/continue command
            WriteArray(a3laAT);
            return 1;
        }

        public int sendSBDC()
        {
            WriteArray(a3laSBDC);
            return 1;
        }

        public int sendGSN()
        {
            WriteArray(a3laGSN);
            IOPort.WriteByte(ASCII.CR);
            return 1;
        }

        public int sendCSQ()
        {
            WriteArray(a3laCSQ);
            return 1;
        }

        public void sendD0()
        {
            // "AT&D0\r" set DTR handling to ignore DTR signal
            WriteArray(a3laD0);
        }

        public void sendFactoryDefault()
        {
            WriteArray(setFactoryDefault);
        }

        /// <summary>
        /// Three '+' bytes with gaps of 150 ms and 250 ms and no carriage return; when armed
        /// through waitForResponse, the wait is for a plain OK.
        /// </summary>
        public void sendEscapeSequence()
        {
            WriteArray(baEscapeSeq);
            Thread.Sleep(150);
            WriteArray(baEscapeSeq);
            Thread.Sleep(250);
            WriteArray(baEscapeSeq);
        }

        public void sendNoEcho()
        {
            WriteArray(noEcho);
        }

        public void sendK0()
        {
            // "AT&K0\r","AT&K0\rOK\r
            WriteArray(a3laK0);
        }

        /// <summary>
        /// The setter replaces the builder itself, so a caller still holding the old builder no
        /// longer changes what loadSBDWTBuffer sends.
        /// </summary>
        public StringBuilder SBDWTMsg
        {
            get { return sbdwtMsg; }
            set { sbdwtMsg = value; }
        }

        /// <summary>
        /// Writes the message text capped at 1910 characters, then a carriage return. The cap is
        /// taken from the character length and used as a byte count of the UTF-8 text, and the two
        /// agree for ASCII text. Example: a 2500-character message sends its first 1910 bytes,
        /// while the log line still shows the whole message.
        /// </summary>
        public int loadSBDWTBuffer()
        {
            int nByte = 0;
            if (sbdwtMsg.Length > 1910)
                nByte = 1910;
            else
                nByte = sbdwtMsg.Length;
            
            IOPort.Write(UTF8Encoding.UTF8.GetBytes(sbdwtMsg.ToString()),0,nByte);
            IOPort.Write(baCR, 0, 1);

            sbTemp.Clear();
            sbTemp.Append("Loaded SBDWT Buffer with->");
            sbTemp.Append(sbdwtMsg);
            sbTemp.Append("<-");
            EngrLogger.writeToColumns(sbTemp);

            return 1;
        }

        public void sendSBDWTCommand()
        {
            WriteArray(baSBDWT);

            sbTemp.Clear();
            sbTemp.Append("Sent SBDWT Command");
            EngrLogger.writeToColumns(sbTemp);
        }

        /// <summary>
        /// Every fixed command goes out through here as a single write of the whole array.
        /// </summary>
        private void WriteArray(byte[] ba)
        {
            IOPort.Write(ba, 0, ba.Length);
        }

        public void sendSBDRT()
        {
            WriteArray(baSBDRT);

            sbTemp.Clear();
            sbTemp.Append("Sent SBDRT Command");
            EngrLogger.writeToColumns(sbTemp);
        }

        public int sendSBDD2()
        {
            WriteArray(baSBDD2);
            return 1;
        }

        public int sendSBDI()
        {
            WriteArray(baSBDI);
            return 1;
        }

        public void sendSBDIX()
        {
            WriteArray(baSBDIX);

            sbTemp.Clear();
            sbTemp.Append("Sent SBDIX Command");
            EngrLogger.writeToColumns(sbTemp);
        }

        public void sendCREG()
        {
            WriteArray(baCREG);
        }

        public void sendPAPUBX00()
        {
            WriteArray(baPAPUBX00);
        }

        public void sendCMEE()
        {
            WriteArray(baCMEEVerbose);
            Thread.Sleep(1000);
            WriteArray(baCMEE);// verbose error reporting
        }

        public void sendCICCID()
        {
            WriteArray(baCICCID);
        }

        public void sendCIER11()
        {
            WriteArray(baCIER11);
        }

        public void sendPAPUBX04()
        {
            WriteArray(baPAPUBX04);
        }

        public void sendATH0()
        {
            WriteArray(baATH0);
        }

        public void sendCHUP()
        {
            WriteArray(baCHUP);
        }

        /// <summary>
        /// Reads only the one byte after the first colon as a digit: for +CSQ:4 that byte is '4'
        /// (52), and 52 - 48 gives 4. A record with no colon sets -1.
        /// </summary>
        public void parseSQ(byte[] inBytes)
        {
            int colonIndex = -1;
            colonIndex = System.Array.IndexOf(inBytes, colonByte);
            if (colonIndex >= 0)
                SignalQuality = inBytes[colonIndex + 1] - 48;
            else
                SignalQuality = -1;
        }

        /// <summary>
        /// Static, so it holds the last parsed value for every instance; it is -1 until a CSQ reply
        /// has been parsed, and again after a reply with no colon.
        /// </summary>
        public static int SignalQuality
        {
            get { return signalQuality; }
            set { signalQuality = value; }
        }

        /// <summary>
        /// Writes ATD and then the number as given, adding a carriage return only if the number
        /// does not already end with one. An empty array returns -1 and writes nothing; otherwise
        /// the result is 0, which does not show whether a call was made, and Connect learns that
        /// from ExpectEither.
        /// </summary>
        public int dialNumber(byte[] baNumber)
        {
            int returnCode = 0;
            if (baNumber.Length <= 0)
                return -1;

            WriteArray(baATD);
            WriteArray(baNumber);
            
            if (baNumber[baNumber.Length - 1] != ASCII.CR)
                IOPort.WriteByte(ASCII.CR);

            return returnCode;
        }

        public int dialDefaultRudics()
        {
            WriteArray(baATDRUDICS);
            return 0;
        }
        
        /// <summary>
        /// IridiumPosixSession calls this before dialing and undoes it with AttachDataHandler when
        /// the dial fails or the session ends.
        /// </summary>
        public void ReleaseDataHandler()
        {
            IOPort.ReleaseDefaultDataHandler();
        }
        
        public void AttachDataHandler()
        {
            IOPort.AttachDefaultDataHandler();
        }

        /// <summary>
        /// Runs the canned command text through the console parser as if it had arrived after a
        /// +SBDRT: header, with no modem I/O at all.
        /// </summary>
        public static void fakeMTSBD()
        {
            BTConsole.Instance.checkForConsoleCommands(fakeMTSBDMessage);
        }

        /// <summary>
        /// Example: BPS9600 has the value 7, which gives AT+CBST=7,0,1 followed by a carriage
        /// return.
        /// </summary>
        public void SelectBearerServiceType(CallSpeed speed)
        {
            int standardspeed = (int)speed;
            WriteArray(UTF8Encoding.UTF8.GetBytes("AT+CBST=" + standardspeed.ToString() + ",0,1\r"));
        }

        // Method to determine if the device has responded to the send command
        public int waitForResponse(commands commandNum)
        {
            // prepare the response parameters for the expected responses
            // clear the expectedResponse array
            if (waitingForResponse)
            {
                // The method is meant to be called repeatedly. While a wait is armed, 1 means
                // matched, 0 means still waiting, -2 means a timeout with retries left (the next
                // call sends again), and -1 means it gave up. A match resets the retry count and
                // clears the current command.
                if (gotResponse)
                {
                    waitingForResponse = false;
                    numRetries = 0;
                    currentCommand = commands.none;
                    return 1;
                }

                // Worked example: numRetries is 1 after the first send. Timeouts at counts 1, 2
                // and 3 each return -2, and each following call sends again and raises the count.
                // The timeout after the fourth send finds 4 > 3 and returns -1, so at most four
                // sends are made.
                if ((DateTime.Now - wfrStartTime) > wfrTimeout)
                {
                    if (numRetries > maxNumRetries)
                    {
                        waitingForResponse = false;
                        numRetries = 0;
                        gotResponse = false;
                        currentCommand = commands.none;
                        EngrLogger.writeToColumns(wfrFail);
                        return -1;
                    }
                    else
                    {
                        // Clearing only the waiting flag makes the next call fall through to the
                        // arming code and send the command again, while numRetries is kept so the
                        // limit still applies.
                        waitingForResponse = false;
                        sbTemp.Clear();
                        sbTemp.Append("IModem waitingForResponse try number ");
                        sbTemp.Append(numRetries);
                        return -2;
                    }
                }

                return 0;
            }

            // Arming starts here. commandNum is read only when no wait is armed and is ignored
            // during an armed wait. The clock starts and the flags are set only after the command
            // has been written.
            currentCommand = commandNum;
            System.Array.Clear(expectedResponse, 0, expectedResponse.Length);

            switch (commandNum)
            {
                case commands.d0:
                    System.Array.Copy(UTF8Encoding.UTF8.GetBytes(d0Response.ToString()), expectedResponse, d0Response.Length);
                    expectedResponseSB.Clear();
                    expectedResponseSB.Append(d0Response);
                    expectedResponseLength = d0Response.Length;
                    EngrLogger.writeToColumns("Sending D0 cmd");
                    sendD0();
                    break;
                case commands.k0:
                    System.Array.Copy(UTF8Encoding.UTF8.GetBytes(k0Response.ToString()), expectedResponse, k0Response.Length);
                    expectedResponseSB.Clear();
                    expectedResponseSB.Append(k0Response);
                    expectedResponseLength = k0Response.Length;
                    EngrLogger.writeToColumns("Sending K0 cmd");
                    sendK0();
                    break;
                case commands.sbdd2:
                    System.Array.Copy(UTF8Encoding.UTF8.GetBytes(sbdd2Response.ToString()), expectedResponse, sbdd2Response.Length);
                    expectedResponseSB.Clear();
                    expectedResponseSB.Append(sbdd2Response);
                    expectedResponseLength = sbdd2Response.Length;
                    EngrLogger.writeToColumns("Sending SBDD2 cmd");
                    sendSBDD2();
                    break;
                case commands.creg:
                    System.Array.Copy(UTF8Encoding.UTF8.GetBytes(cregResponse.ToString()), expectedResponse, cregResponse.Length);
                    expectedResponseSB.Clear();
                    expectedResponseSB.Append(cregResponse);
                    expectedResponseLength = cregResponse.Length;
                    EngrLogger.writeToColumns("Sending CREG cmd");
                    sendCREG();
                    break;
                case commands.csq:
                    System.Array.Copy(UTF8Encoding.UTF8.GetBytes(csqResponse.ToString()), expectedResponse, csqResponse.Length);
                    expectedResponseSB.Clear();
                    expectedResponseSB.Append(csqResponse);
                    expectedResponseLength = csqResponse.Length;
                    EngrLogger.writeToColumns("Sending CSQ cmd");
                    sendCSQ();
                    break;
                case commands.sendSBDWT:
                    System.Array.Copy(UTF8Encoding.UTF8.GetBytes(sendSBDWTResponse.ToString()), expectedResponse, sendSBDWTResponse.Length);
                    expectedResponseSB.Clear();
                    expectedResponseSB.Append(sendSBDWTResponse);
                    expectedResponseLength = sendSBDWTResponse.Length;
                    EngrLogger.writeToColumns("Sending SBDWT cmd");
                    sendSBDWTCommand();
                    break;
                case commands.loadSBDWTBuffer:
                    System.Array.Copy(UTF8Encoding.UTF8.GetBytes(loadSBDWTResponse.ToString()), expectedResponse, loadSBDWTResponse.Length);
                    expectedResponseSB.Clear();
                    expectedResponseSB.Append(loadSBDWTResponse);
                    expectedResponseLength = loadSBDWTResponse.Length;
                    EngrLogger.writeToColumns("Sending loadSBDWT cmd");
                    loadSBDWTBuffer();
                    break;
                case commands.sbdi:
                    System.Array.Copy(UTF8Encoding.UTF8.GetBytes(sbdiResponse.ToString()), expectedResponse, sbdiResponse.Length);
                    expectedResponseSB.Clear();
                    expectedResponseSB.Append(sbdiResponse);
                    expectedResponseLength = sbdiResponse.Length;
                    EngrLogger.writeToColumns("Sending SBDI cmd");
                    sendSBDI();
                    break;
                // No fixed pattern is copied here, because checkResponse tries each SBDIX prefix
                // itself. The status fields are reset so that values from an earlier exchange
                // cannot be read as this one's.
                case commands.sbdix:
                    sbdixMTQueued = -1;
                    sbdixMOStatus = -1;
                    sbdixMTStatus = -1;
                    EngrLogger.writeToColumns("Sending SBDIX cmd");
                    sendSBDIX();
                    break;
                case commands.papubx00:
                    System.Array.Copy(UTF8Encoding.UTF8.GetBytes(papubx00Response.ToString()), expectedResponse, papubx00Response.Length);
                    expectedResponseSB.Clear();
                    expectedResponseSB.Append(papubx00Response);
                    expectedResponseLength = papubx00Response.Length;
                    EngrLogger.writeToColumns("Sending PAPUBX00 cmd");
                    sendPAPUBX00();
                    break;
                case commands.papubx04:
                    System.Array.Copy(UTF8Encoding.UTF8.GetBytes(papubx04Response.ToString()), expectedResponse, papubx04Response.Length);
                    expectedResponseSB.Clear();
                    expectedResponseSB.Append(papubx04Response);
                    expectedResponseLength = papubx04Response.Length;
                    EngrLogger.writeToColumns("Sending PAPUBX04 cmd");
                    sendPAPUBX04();
                    break;
                // Only arms a wait for NO CARRIER; nothing is written to the modem.
                case commands.nocarrier:
                    System.Array.Copy(UTF8Encoding.UTF8.GetBytes(noCarrierResponse.ToString()), expectedResponse, noCarrierResponse.Length);
                    expectedResponseSB.Clear();
                    expectedResponseSB.Append(noCarrierResponse);
                    expectedResponseLength = noCarrierResponse.Length;
                    break;
                // ATH0, CHUP and the escape sequence all wait for a plain OK.
                case commands.ath0:
                    System.Array.Copy(UTF8Encoding.UTF8.GetBytes(okResponse.ToString()), expectedResponse, okResponse.Length);
                    expectedResponseSB.Clear();
                    expectedResponseSB.Append(okResponse);
                    expectedResponseLength = okResponse.Length;
                    EngrLogger.writeToColumns("Sending ATH0 cmd");
                    sendATH0();
                    break;
                case commands.chup:
                    System.Array.Copy(UTF8Encoding.UTF8.GetBytes(okResponse.ToString()), expectedResponse, okResponse.Length);
                    expectedResponseSB.Clear();
                    expectedResponseSB.Append(okResponse);
                    expectedResponseLength = okResponse.Length;
                    EngrLogger.writeToColumns("Sending CHUP cmd");
                    sendCHUP();
                    break;
                case commands.escapeSeq:
                    System.Array.Copy(UTF8Encoding.UTF8.GetBytes(okResponse.ToString()), expectedResponse, okResponse.Length);
                    expectedResponseSB.Clear();
                    expectedResponseSB.Append(okResponse);
                    expectedResponseLength = okResponse.Length;
                    EngrLogger.writeToColumns("Sending Escape sequence");
                    sendEscapeSequence();
                    break;
            }

            wfrStartTime = DateTime.Now;
            numRetries++;
            gotResponse = false;
            waitingForResponse = true;
            return 0;
        }

        /// <summary>
        /// Compares one received record with the armed pattern and sets gotResponse on a match.
        /// Records that do not match are logged as invalid and leave the wait running, so echoes
        /// and unsolicited lines do not end it. A record has to be longer than the pattern: for OK
        /// (2 bytes) it needs at least 3 bytes.
        /// </summary>
        public void checkResponse(byte[] response)
        {
            int length = response.Length;
            if (waitingForResponse)
            {
                if (length > expectedResponseLength)
                {
                    if (currentCommand != commands.sbdix)
                    {
                        sbExpectedResponse.Clear();
                        sbExpectedResponse.Append("Looking for IModem-->");
                        sbExpectedResponse.Append(SafeEncoding.GetChars(expectedResponse));
                        sbExpectedResponse.AppendLine("<--");
                        sbResponse.Clear();
                        sbResponse.Append("Got-->");
                        sbResponse.Append(SafeEncoding.GetChars(response));
                        sbResponse.AppendLine("<--");
                        // A non-negative result from Arrays.Contains is taken to mean that the
                        // pattern was found in the record.
                        if (Arrays.Contains(response, 0, expectedResponse, 0, expectedResponseLength) >= 0)
                        {
                            sbTemp.Clear();
                            sbTemp.Append("iModem correct response: ");
                            sbTemp.Append(sbExpectedResponse);
                            sbTemp.Append(sbResponse);
                            EngrLogger.writeToColumns(sbTemp);
                            // Signal strength is parsed only from a record already matched as the
                            // CSQ reply, before the waiting caller is told of the match.
                            if (currentCommand == commands.csq)
                                parseSQ(response);
                            gotResponse = true;
                        }
                        else
                        {
                            sbTemp.Clear();
                            sbTemp.Append("iModem invalid response: ");
                            sbTemp.Append(sbExpectedResponse);
                            sbTemp.Append(sbResponse);
                            EngrLogger.writeToColumns(sbTemp);
                        }
                    }
                    else
                    {
                        // Each prefix is copied over expectedResponse in turn and searched for;
                        // every miss logs its own invalid line, so one record that does not match
                        // can log up to five.
                        for (int nResp = 0; nResp < sbdixResponses.Length; nResp++)
                        {
                            System.Array.Copy(UTF8Encoding.UTF8.GetBytes(sbdixResponses[nResp].ToString()), expectedResponse, sbdixResponses[nResp].Length);
                            expectedResponseSB.Clear();
                            expectedResponseSB.Append(sbdixResponses[nResp]);
                            expectedResponseLength = sbdixResponses[nResp].Length;
                            sbExpectedResponse.Clear();
                            sbExpectedResponse.Append("Looking for IModem-->");
                            sbExpectedResponse.Append(SafeEncoding.GetChars(expectedResponse));
                            sbExpectedResponse.AppendLine("<--");
                            sbResponse.Clear();
                            sbResponse.Append("Got-->");
                            sbResponse.Append(SafeEncoding.GetChars(response));
                            sbResponse.AppendLine("<--");
                            if (Arrays.Contains(response, 0, expectedResponse, 0, expectedResponseLength) >= 0)
                            {
                                sbTemp.Clear();
                                System.Array.Clear(returnField, 0, returnField.Length);
                                System.Array.Clear(returnField2, 0, returnField2.Length);
                                // Comma field 0 holds the prefix and the MO status, and splitting
                                // it at the colon and taking field 1 leaves only the status.
                                // Example: in +SBDIX: 1, 5, 0, 0, 0, 2, comma fields 0, 2 and 5
                                // hold MO status 1, MT status 0 and MT queued count 2.
                                Utils.getField(response, commaByte, 0, ref returnField);
                                Utils.getField(returnField, colonByte, 1, ref returnField2);
                                sbTemp.Append(SafeEncoding.GetChars(returnField2));
                                sbdixMOStatus = int.Parse(sbTemp.ToString());
                                sbTemp.Clear();
                                System.Array.Clear(returnField, 0, returnField.Length);
                                Utils.getField(response, commaByte, 2, ref returnField);
                                sbTemp.Append(SafeEncoding.GetChars(returnField));
                                sbdixMTStatus = int.Parse(sbTemp.ToString());
                                sbTemp.Clear();
                                System.Array.Clear(returnField, 0, returnField.Length);
                                Utils.getField(response, commaByte, 5, ref returnField);
                                sbTemp.Append(SafeEncoding.GetChars(returnField));
                                sbdixMTQueued = int.Parse(sbTemp.ToString());
                                sbTemp.Clear();
                                sbTemp.Append("SBDIX Response: ");
                                sbTemp.Append(SafeEncoding.GetChars(response));
                                sbTemp.Append("   sbdixMOStatus = ");
                                sbTemp.Append(sbdixMOStatus.ToString());
                                sbTemp.Append("   sbdixMTStatus = ");
                                sbTemp.Append(sbdixMTStatus.ToString());
                                sbTemp.Append("   sbdixMTQueued = ");
                                sbTemp.Append(sbdixMTQueued.ToString());
                                EngrLogger.writeToColumns(sbTemp);
                                // The waiting caller is told of the match once the status fields are set.
                                gotResponse = true;
                                // Stopping at the first matching prefix keeps the parsed fields
                                // and the log line tied to a single match.
                                break;
                            }
                            else
                            {
                                sbTemp.Clear();
                                sbTemp.Append("iModem invalid response: ");
                                sbTemp.Append(sbExpectedResponse);
                                sbTemp.Append(sbResponse);
                                EngrLogger.writeToColumns(sbTemp);
                            }
                        }
                    }
                }
            }
        }
    }
    /// <summary>
    /// Fixes the port settings: COM3 at 19200 baud, no parity, 8 data bits, one stop bit, and no
    /// start byte.
    /// </summary>
    public sealed class IridiumModem1 : NAL_A3LAR
    {
        private static IridiumModem1 instance;

        private IridiumModem1()
            : base("IridiumModem1", "COM3", 19200, Parity.None, 8, StopBits.One, 5000, 20, false, 0)
        {
        }

        public static IridiumModem1 Instance
        {
            get
            {
                // Created on first access and reused afterwards; because the constructor is
                // private, this is the only way to obtain one.
                instance = instance ?? new IridiumModem1();
                return instance;
            }
        }
    }

    /// <summary>
    /// Runs a dialed session over the modem's own UART, which is passed to the base session;
    /// Connect and Disconnect switch the modem's default data handler off and back on around it.
    /// </summary>
    public class IridiumPosixSession : PosixSession
    {
        #region IridiumPosixSession Fields

        private readonly IridiumModem1 _iModem;

        #endregion IridiumPosixSession Fields

        #region IridiumPosixSession properties

        bool _IsConnected;

        bool _hasHandler;

        #endregion Connection properties

        #region IridiumPosixSession methods

        /// <summary>The constructor of IridiumPosixSession.</summary>
        /// <param name="imodem">IridiumModem1 object</param>
        public IridiumPosixSession(IridiumModem1 imodem)
            : base(imodem.IOPort)
        {
            _iModem = imodem;
            bSendExtraCRLF = true;
        }

        public bool IsConnected
        {
            get { return _IsConnected; }
            protected set { _IsConnected = value; }
        }

        public bool hasHandler
        {
            get { return _hasHandler; }
            protected set { _hasHandler = value; }
        }

        /// <summary>
        /// A null number dials the fixed default command, and any other array goes through
        /// dialNumber. The result is 0 on CONNECT and -2 on NO CARRIER, on ERROR or on a negative
        /// ExpectEither result. The handler is reattached on every failure, and on success it stays
        /// released until Disconnect.
        /// </summary>
        public int Connect(byte[] phonenumber)
        {
            _iModem.ReleaseDataHandler();

            hasHandler = true;
            if (phonenumber == null)
                _iModem.dialDefaultRudics();
            else
                _iModem.dialNumber(phonenumber);

            int ret = 0;
            // The result is read as the index of the string that was seen: 0 for NO CARRIER, 1 for
            // CONNECT, 2 for ERROR.
            int status = ExpectEither(90, "NO CARRIER", "CONNECT", "ERROR");
            if (status >= 0)
            {
                EngrLogger.Comment("IRIDIUM Modem Response: " + status.ToString());
                if (status == 0)
                {
                    EngrLogger.Comment("PS001 Connect: NO CARRIER received.");
                    ret = -2;
                }
                else if (status == 1)
                {
                    EngrLogger.Comment("Unit Connected! ");
                    IsConnected = true;
                    ret = 0;
                }
                else if (status == 2)
                {
                    EngrLogger.Comment("PS005 Connect: ERROR Received");
                    ret = -2;
                }
            }
            else
            {
                ret = -2;
            }

            // A failed dial reattaches the default handler that was released before dialing.
            if (ret < 0)
                _iModem.AttachDataHandler();

            return ret;
        }
        public void Disconnect()
        {
            // The handler is reattached only if Connect left it detached.
            if (IsConnected)
            {
                _iModem.AttachDataHandler();
            }
            IsConnected = false;
        }

        /// <summary>
        /// Runs Disconnect when the session is collected, so a session that is still connected
        /// reattaches the modem's handler.
        /// </summary>
        ~IridiumPosixSession()
        {
            Disconnect();
        }

        #endregion IridiumPosixSession methods

    }
}
