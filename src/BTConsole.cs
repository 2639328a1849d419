/*
 * Runs a Bluetooth serial console on COM4 and turns the text commands it receives, or commands
 * relayed inside satellite short-burst messages, into changes to shared mission state. One lazily
 * created instance owns the NativeUART, whose receive callback processMessage hands each framed
 * record to processConsoleCommand. checkForConsoleCommands splits a relayed payload on ';',
 * recognises a fixed set of '$' commands and sends each through processConsoleCommand, with a CR
 * appended so it passes the terminator check. processConsoleCommand separates "$NAME,value" from
 * plain "$NAME", range-checks numeric values and writes them into SV or Mission.descendTable. All
 * methods share static StringBuilder and byte buffers, so each call overwrites what the previous
 * one left there.
 */
using System;
using System.Runtime.CompilerServices;
using System.Text;
using GHI.Utilities;
using Microsoft.SPOT;

using System.IO.Ports;

using Microsoft.SPOT.Hardware;

using SWModules;


namespace HWModules
{
    /// <summary>
    /// Singleton: the constructor is private, so the only way to get an instance is through
    /// Instance.
    /// </summary>
    public sealed class BTConsole
    {
        // The Bluetooth console port
        public HWModules.NativeUART IOPort;

        private static HWModules.BTConsole instance = null;

        MotherBoard motherboard = MotherBoard.Instance;

        //
        // CONSOLE
        //
        public static Boolean BTSend = true;

        /// <summary>
        /// Builds the UART wrapper on COM4 at 115200 baud, 8 data bits, no parity and one stop bit,
        /// registers processMessage as its message handler, and passes '$' and '\n' (STX, ETX) as
        /// framing bytes. It does not open the port; init does that.
        /// </summary>
        private BTConsole()
        {
            //              param 2 = message processor(MessageProcessor)
            IOPort = new HWModules.NativeUART("BTconsole", new SWModules.ProcessMessage(this.processMessage), "COM4", 115200, Parity.None, 8, StopBits.One, 5000, 20, true, STX, ETX);
        }

        public static HWModules.BTConsole Instance
        {
            get
            {
                // Created on first access; every later read returns the same object and therefore
                // the same port.
                if (instance == null)
                {
                    instance = new BTConsole();
                }
                return instance;
            }
        }

        public Boolean IsOpen
        {
            get { return this.IOPort.IsOpen; }
        }

        public void init()
        {
            // Opens only when closed, so calling init again does not reopen an open port.
            if (this.IOPort.IsOpen == false)
            {
                this.IOPort.Open();
            }
            // Both buffers are discarded on every call, dropping anything received or queued
            // before init.
            this.IOPort.DiscardInBuffer();
            this.IOPort.DiscardOutBuffer();
        }

        /// <summary>
        /// Only switches power to the Bluetooth channel through the motherboard; the serial port's
        /// open state is left as it was.
        /// </summary>
        public void powerUp()
        {
            EngrLogger.writeToColumns("Powering up BT Module");

            motherboard.EnableChannelPower(MotherBoard.ChannelNames.BluetoothChannel);
        }

        /// <summary>
        /// Removes channel power without closing IOPort; CloseConsolePort is a separate call.
        /// </summary>
        public void powerDown()
        {
            EngrLogger.writeToColumns("Powering down BT Module");

            motherboard.DisableChannelPower(MotherBoard.ChannelNames.BluetoothChannel);

        }

        /// <summary>
        /// Scratch builder shared by every method here, including as the argument SendLine receives
        /// from the invalid-command branch; any Clear discards what another method put there.
        /// </summary>
        private static StringBuilder sbTemp = new StringBuilder(512);

        public void SendLine(StringBuilder sbLineToSend)
        {
            // Output is gated by the static BTSend flag, and a false flag drops the line silently.
            // processConsoleCommand sets it true whenever it accepts a CR-terminated command.
            if (BTSend == true)
            {
                // Appends CR LF so the remote terminal receives a complete line.
                byte[] lineBytes = Encoding.UTF8.GetBytes(sbLineToSend.ToString() + "\r\n");
                this.IOPort.Write(lineBytes, 0, lineBytes.Length);
            }
        }

        public void CloseConsolePort()
        {
            this.IOPort.Close();
        }

        /// <summary>
        /// Written only by the SIMP command.
        /// </summary>
        private static double simPressure = 0.0;

        /// <summary>
        /// Stays -1 until an UPENGR command supplies a file number.
        /// </summary>
        public static int uploadEngrFileNum = -1;

        /// <summary>
        /// Set true once GETDIR has run EngrLogger.getDirectory.
        /// </summary>
        public static bool DirectoryValid { get; set; }

        //
        //   CONSOLE COMMANDS FROM SBD
        private static readonly StringBuilder sbConsoleCommand = new StringBuilder(32);
        private static StringBuilder sbCommand = new StringBuilder(64);
        private static StringBuilder sbInBytes = new StringBuilder(256);
        private static byte[] commandBytes = new byte[64];
        /// <summary>
        /// Appended to each extracted SBD field so processConsoleCommand's CR check accepts it.
        /// </summary>
        private static readonly byte[] CR = new byte[1] { ASCII.CR };
        private static readonly byte[] dollarSign = new byte[1] { 36 };
        private static byte[] sbdwtByteArray = new byte[1024];
        private static byte[] sbdwtHeader = new byte[9] {0x41, 0x54, 0x2b, 0x53, 0x42, 0x44, 0x57, 0x54, 0x3d};
        /// <summary>
        /// Only the names below are forwarded from SBD payloads; SIMP, UPENGR, GETDIR, EXIT and the
        /// other plain commands reach processConsoleCommand only through the Bluetooth port.
        /// </summary>
        private static byte[] sbdrtHeader = Encoding.UTF8.GetBytes("SBDRT:");
        private static byte[] sbdRecoveryTrue = Encoding.UTF8.GetBytes("$RECOVERYTRUE");
        private static byte[] sbdRecoveryFalse = Encoding.UTF8.GetBytes("$RECOVERYFALSE");
        private static byte[] sbdGo = Encoding.UTF8.GetBytes("$GO");
        private static byte[] sbdMaxProfiles = Encoding.UTF8.GetBytes("$MAXPROFILES");
        private static byte[] sbdMissionTimeout = Encoding.UTF8.GetBytes("$MISSIONTIMEOUT");
        private static byte[] sbdParkTime = Encoding.UTF8.GetBytes("$PARKTIME");
        private static byte[] sbdParkPressure = Encoding.UTF8.GetBytes("$PARKPRESSURE");

        /// <summary>
        /// Handles one relayed SBD payload of up to ten ';'-separated fields, logging the raw
        /// payload first and then dispatching each recognised field.
        /// </summary>
        public void checkForConsoleCommands(byte[] inBytes)
        {
            sbInBytes.Clear();
            sbInBytes.Append(Encoding.UTF8.GetChars(inBytes));

            sbTemp.Clear();
            sbTemp.Append("Received SBD Command: ");
            sbTemp.Append(SafeEncoding.GetChars(inBytes));
            EngrLogger.writeToColumns(sbTemp);

            // The loop ends early as soon as getField returns zero or less for field i, so a
            // three-field payload takes three passes; any fields after the tenth are ignored.
            for (int i = 0; i < 10; i++) // check for up to 10 commands in message
            {
                sbCommand.Clear();
                sbInBytes.Clear();

                // Tests the whole payload for '$', not field i, so the result is the same on every
                // pass.
                if (Arrays.Contains(inBytes, dollarSign) >= 0)  // look for $
                {
                    try
                    {
                        if (Utils.getField(inBytes, (byte)';', i, ref commandBytes) > 0)
                        {
                            // Writes a CR at the first zero byte in commandBytes to end the field
                            // for processConsoleCommand. With no zero byte IndexOf gives -1,
                            // Array.Copy throws, and the catch logs the error and the loop
                            // continues with the next field.
                            Array.Copy(CR, 0, commandBytes, Array.IndexOf(commandBytes, (byte)0), 1);
                            sbCommand.Append(Encoding.UTF8.GetChars(commandBytes));
                        }
                        else
                            return;

                        // A match is any index of zero or more. The three flag commands are
                        // re-sent as fixed "$NAME\r\n" strings, while the valued ones forward the
                        // field itself so its ",value" part survives. A field matching none of the
                        // patterns is skipped without a log line.
                        if (Arrays.Contains(commandBytes, sbdRecoveryTrue) >= 0)
                        {
                            EngrLogger.writeToColumns("Received SBD: RecoveryTrue");
                            processConsoleCommand(Encoding.UTF8.GetBytes("$RECOVERYTRUE\r\n"));
                        }
                        else if (Arrays.Contains(commandBytes, sbdRecoveryFalse) >= 0)
                        {
                            EngrLogger.writeToColumns("Received SBD: RecoveryFalse");
                            processConsoleCommand(Encoding.UTF8.GetBytes("$RECOVERYFALSE\r\n"));
                        }
                        else if (Arrays.Contains(commandBytes, sbdGo) >= 0)
                        {
                            EngrLogger.writeToColumns("Received SBD: Go");
                            processConsoleCommand(Encoding.UTF8.GetBytes("$GO\r\n"));
                        }
                        else if (Arrays.Contains(commandBytes, sbdMaxProfiles) >= 0)
                        {
                            EngrLogger.writeToColumns("Received SBD: MaxProfiles");
                            processConsoleCommand(commandBytes);
                        }
                        else if (Arrays.Contains(commandBytes, sbdMissionTimeout) >= 0)
                        {
                            EngrLogger.writeToColumns("Received SBD: MissionTimeout");
                            processConsoleCommand(commandBytes);
                        }
                        else if (Arrays.Contains(commandBytes, sbdParkTime) >= 0)
                        {
                            EngrLogger.writeToColumns("Received SBD: ParkTime");
                            processConsoleCommand(commandBytes);
                        }
                        else if (Arrays.Contains(commandBytes, sbdParkPressure) >= 0)
                        {
                            EngrLogger.writeToColumns("Received SBD: ParkPressure");
                            processConsoleCommand(commandBytes);
                        }
                    }
                    catch
                    {
                        // A failure ends only the current pass; the loop goes on to the next
                        // field.
                        EngrLogger.writeToColumns("Error processing SBD checkForConsoleCommands");
                    }
                }
            }
        }


        /// <summary>
        /// Expects '$' at index 0 (skipped, never checked) and a CR terminator. Example
        /// "$PARKTIME,30\r": comma at 9, CR at 12, so the value is taken from index 10 with length
        /// 12-9-1=2, giving "30", and the name from index 1 with length 8, giving "PARKTIME".
        /// </summary>
        public void processConsoleCommand(byte[] consoleCommandMessage)
        {
            int valueToken = -1;
            double consoleArg = -1.0;

            // Without a CR the command is only logged and no state changes.
            if (Array.IndexOf(consoleCommandMessage, ASCII.CR) >= 0)   // \R = 13
            {
                // Any accepted command turns Bluetooth output back on.
                BTSend = true;

                sbTemp.Clear();
                sbTemp.Append("Processing Console Command: ");
                sbTemp.Append(Encoding.UTF8.GetChars(consoleCommandMessage, 0, Array.IndexOf(consoleCommandMessage, ASCII.CR)));
                EngrLogger.writeToColumns(sbTemp);

                // The first comma picks the valued branch; valueToken must be above 0, so a comma
                // at index 0 falls through to the plain-command branch.
                valueToken = Array.IndexOf(consoleCommandMessage, (byte)',');

                if (valueToken > 0)
                {
                    // DO VALUE COMMADS ============================
                    //                                             ||
                    //                                             \/

                    // Extract the command value

                    sbTemp.Clear();
                    sbTemp.Append(Encoding.UTF8.GetChars(consoleCommandMessage,
                                valueToken + 1,
                                Array.IndexOf(consoleCommandMessage, ASCII.CR) - valueToken - 1));

                    try
                    {
                        // A non-numeric value is logged and returns before any state change, which
                        // also skips the reset at the end of the method.
                        consoleArg = Double.Parse(sbTemp.ToString());

                        sbTemp.Clear();
                        sbTemp.Append("Console arg value = ");
                        sbTemp.Append(consoleArg.ToString());
                    }
                    catch
                    {
                        sbTemp.Clear();
                        sbTemp.Append("Error parsing console command argument: ");
                        sbTemp.Append((Encoding.UTF8.GetChars(consoleCommandMessage, 0, Array.IndexOf(consoleCommandMessage, ASCII.CR) - 1)));
                        EngrLogger.writeToColumns(sbTemp);
                        return;
                    }

                    // NOTE: NOT case sensitive


                    sbTemp.Clear();
                    sbTemp.Append(Encoding.UTF8.GetChars(consoleCommandMessage, 1, valueToken - 1));
                    // ToUpper makes names case-insensitive, so "$parktime,30" matches PARKTIME. An
                    // unknown valued name falls out of the switch with no reply.
                    switch (sbTemp.ToString().ToUpper())
                    {                        
                        case "SIMP":
                            simPressure = consoleArg;

                            sbTemp.Clear();
                            sbTemp.Append("Sim P = ");
                            sbTemp.Append(simPressure.ToString());
                            break;

                        case "UPENGR":
                            SWModules.SV.UploadEngrFile = true;
                            // The value is truncated to a file number, so 3.7 becomes 3.
                            uploadEngrFileNum = (int)consoleArg;
                            break;


                        case "MAXPROFILES":
                            // The cast truncates before the check, so accepted values are 1 to
                            // 199; 0.5 becomes 0 and is rejected.
                            if ((((int)consoleArg) > 0) && (((int)consoleArg) < 200))
                            {
                                sbTemp.Clear();
                                sbTemp.Append("Setting Max Number of Profiles to: ");
                                sbTemp.Append(((float)consoleArg).ToString());
                                EngrLogger.writeToColumns(sbTemp.ToString());
                                SWModules.SV.MaxProfiles = (int)consoleArg;
                            }
                            else
                                EngrLogger.writeToColumns("MaxProfiles value out of range");
                            break;

                        case "MISSIONTIMEOUT":

                            if ((((int)consoleArg) > 0) && (((int)consoleArg) < 120))
                            {
                                // TimeSpan(days, hours, minutes, seconds) puts the value in hours,
                                // 1 to 119; 24 gives 1.00:00:00. Setting a timeout also clears
                                // MissionTimedOut.
                                SWModules.SV.MissionTimeoutTS = new TimeSpan(0, (int)consoleArg, 0, 0);
                                SWModules.SV.MissionTimedOut = false;


                                sbTemp.Clear();
                                sbTemp.Append("Set MissionTimeout hours to: ");
                                sbTemp.Append(SWModules.SV.MissionTimeoutTS.ToString());
                                EngrLogger.writeToColumns(sbTemp.ToString());
                            }
                            else
                                EngrLogger.writeToColumns("MissionTimeout value out of range");
                            break;

                        case "PARKTIME":
                            if ((((int)consoleArg) > 0) && (((int)consoleArg) < 172800))
                            {
                                // The value is in minutes, 1 to 172799, and only entry 0 of
                                // descendTable is changed; 30 gives 00:30:00.
                                Mission.descendTable[0].parkTime = new TimeSpan(0, 0, (int)consoleArg, 0);
                                sbTemp.Clear();
                                sbTemp.Append("Park time minutes to: ");
                                sbTemp.Append(Mission.descendTable[0].parkTime.ToString());
                                EngrLogger.writeToColumns(sbTemp.ToString());
                            }
                            else
                                EngrLogger.writeToColumns("ParkTime value out of range");
                            break;
                        case "PARKPRESSURE":
                            // Compared as float with both ends exclusive, so 4.0 is rejected and
                            // 4.5 accepted; unlike the integer commands, the fraction is kept.
                            if ((((float)consoleArg) > 4.0) && (((float)consoleArg) < 300.0))
                            {
                                sbTemp.Clear();
                                sbTemp.Append("Setting Park Pressure to: ");
                                sbTemp.Append(((float)consoleArg).ToString());
                                EngrLogger.writeToColumns(sbTemp.ToString());

                                Mission.descendTable[0].pressure = (float)consoleArg;
                            }
                            else
                                EngrLogger.writeToColumns("ParkPressure value out of range");
                            break;
                    }

                }
                else    // No value separator, just process the command
                {
                    sbTemp.Clear();
                    // The name runs from after '$' up to the CR; "$GO\r" has its CR at 3, so index
                    // 1 with length 2 gives "GO". SBD's "$GO\r\n" parses the same because the
                    // search stops at the first CR.
                    sbTemp.Append(Encoding.UTF8.GetChars(consoleCommandMessage, 1, Array.IndexOf(consoleCommandMessage, ASCII.CR) - 1));
                    switch (sbTemp.ToString().ToUpper())
                    {
                        case "GETDIR":
                            EngrLogger.getDirectory();
                            // Set only after getDirectory returns, so readers of DirectoryValid
                            // see it after the listing has run.
                            DirectoryValid = true;

                            break;


                        case "GO":
                            SWModules.SV.SurfaceOpsGo = true;
                            break;

                        

                        case "RECOVERYTRUE":
                            SWModules.SV.RecoveryMode = true;

                            sbTemp.Clear();
                            sbTemp.Append("Recovery mode set true");
                            EngrLogger.writeToColumns(sbTemp);
                            break;

                        case "RECOVERYFALSE":
                            SWModules.SV.RecoveryMode = false;

                            sbTemp.Clear();
                            sbTemp.Append("Recovery mode set false");
                            EngrLogger.writeToColumns(sbTemp);
                            break;


                        case "STARTDOG":
                            sbTemp.Clear();
                            sbTemp.Append("Starting Watchdog");
                            EngrLogger.writeToColumns(sbTemp);

                            SWModules.WatchDog.startWatchdog();
                            break;

                        case "FAKEMTSBD":
                            NAL_A3LAR.fakeMTSBD();
                            break;

                        case "EXIT":
                            // Moves the state machine to TerminatingMission; the state change
                            // itself happens elsewhere.
                            SWModules.SV.CurrentState = SWModules.CPFStates.TerminatingMission;
                            break;

                       
                        // Only this branch replies over Bluetooth, and the reply is sent because
                        // BTSend was set true at the start of the method.
                        default:
                            // Invalid command
                            sbTemp.Clear();
                            sbTemp.Append("Invalid command, try again");
                            SendLine(sbTemp);
                            break;
                    }
                }
            }
            else
            {
                sbTemp.Clear();
                sbTemp.Append("Received non-CR terminated Console Command: ");
                // TrimEnd strips the trailing '\n' left by the framing so the log line is not
                // split.
                sbTemp.Append(new string(SafeEncoding.GetChars(consoleCommandMessage)).TrimEnd('\n'));
                EngrLogger.writeToColumns(sbTemp);
            }

            // Reset after every command that gets this far, invalid names included; argument parse
            // failures return before reaching it.
            sbConsoleCommand.Clear();
            sbConsoleCommand.Append("NONE");
        }



        //
        // MESSAGE PROCESSING/TRANSMISSION CONTROL FUNCTIONS
        //

        private static byte[] header = Encoding.UTF8.GetBytes("CON");
        private static byte[] message = new byte[256];
        /// <summary>
        /// Start byte given to NativeUART; it matches the '$' that processConsoleCommand skips at
        /// index 0.
        /// </summary>
        private static byte STX = (byte)'$';
        private static byte ETX = (byte)'\n';
        private static int messageNum = 0;

        private static byte[] consolePortReadBytes = new byte[64];

        private static byte[] consolePortInBytes = new byte[128];

        private static int consolePortBytesToRead = 0;
        private static int consolePortInBytesIndex = 0;

        /// <summary>
        /// Callback registered in the constructor; it passes the record's bytes unchanged to
        /// processConsoleCommand.
        /// </summary>
        public void processMessage(SWModules.QRecord qRecord)
        {
            processConsoleCommand(qRecord.byteArray);
        }

    }  // end class 
} // end namespace
