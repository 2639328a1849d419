using System;
using System.Text;
using System.Threading;
using System.IO.Ports;  // implements the Parity and StopBits enumrations
using Microsoft.SPOT;
using SWModules;

namespace HWModules
{
    /*!
    \brief This class implements a serial connection to a Wetlabs FLBB via a serial port comm link and provides methods to set work with the instrument.
    */
    public class WetlabsFLBB2K
    {
        /// <summary>
        /// Packet and averaging values sent by init and powerUp and written into the science
        /// message header; both paths must see the same values.
        /// </summary>
        private const int flbbPkt = 1;
        private const int flbbAve = 1;

        /// <summary>
        /// Log lines written before each command so the engineering log shows what was sent.
        /// </summary>
        const string pktCmdHeader = "Sending FLBB pkt command";
        const string aveCmdHeader = "Sending FLBB ave command";
        const string stopCmdHeader = "Sending FLBB stop command";
        const string runCmdHeader = "Sending FLBB run command";

        /* object to conatin the serial port implementation */
        private NativeUART IOPort;

        /* byte array to hold serial data */
        private static byte[] txBytes = new byte[64];

        /* initialize the sampling string commands */
        private static StringBuilder pktCmd = new System.Text.StringBuilder("$pkt ");
        /// <summary>
        /// The count is appended after this prefix, so with a value of 1 the wire text is "$ave 1"
        /// followed by a line ending.
        /// </summary>
        private static StringBuilder aveCmd = new System.Text.StringBuilder("$ave ");
        // Note that this stop command needs to be repeated a number of times as it can get swallowed in the incoming 1 Hz data stream
        private static readonly byte[] stopCmd = Encoding.UTF8.GetBytes("!!!!!!!!!!!!!!!");
        /// <summary>
        /// Sent as a whole line ending in CR LF so the instrument sees a complete command.
        /// </summary>
        private static readonly byte[] runCmd = Encoding.UTF8.GetBytes("$run\r\n");
        /// <summary>
        /// Used only for the Replace failure message so the failing text in sbTemp is not
        /// overwritten while it is being logged.
        /// </summary>
        private static StringBuilder sbTemp2 = new StringBuilder(128);

        /* an instance of the motherboard*/
        private MotherBoard motherboard = MotherBoard.Instance;

        // A header is required to distinguish STP upload FLBB messages from engineering mode upload FLBB messages
        private static readonly StringBuilder FLBBHeader = new StringBuilder("FLBB Message");

        /// <summary>
        /// Static, so every instance shares the time of the most recent message.
        /// </summary>
        private static DateTime timeNow = new DateTime(); 

        /// <summary>
        /// Shared scratch buffer for command building, logging and message reformatting; the
        /// methods that use it must not run at the same time.
        /// </summary>
        private StringBuilder sbTemp = new StringBuilder(256);

        /*!
        \brief Class constructor
        \param id char string that defines the port on the motherboard that this instrument is connected to (J button on the motherboard)
        \param portName string that defines the UART on the CCXX that this instrument is connected to
        \param baudRate int that defines the rate that we communicate to the instrument (19.2k)
        \param parity Parity - an enumeration from the Microsoft.SPOT.Hardware.SerialPort namespace
        \param dataBits int for the number of data bits in the serial protocol
        \param stopBits StopBits - an enumeraiton from the Microsoft.SPOT.Hardware.SerialPort namespace
        \param readTimeout int for the number of milliseconds to wait for a successful read from the UART
        \param writeTimeout int for the number of milliseconds to wait for a successful write to the UART
        \param useSTX bool to use the start byte 
        \param STX the start byte
        */
        public WetlabsFLBB2K(string id,
                             string portName,
                             int baudRate,
                             Parity parity,
                             int dataBits,
                             StopBits stopBits,
                             int readTimeout,
                             int writeTimeout,
                             bool useSTX,
                             byte STX)
        {
            // construct the IO serial port object
            IOPort = new NativeUART(id, processMessage, portName, baudRate, parity, dataBits, stopBits, readTimeout, writeTimeout, useSTX, STX, ASCII.LF);
        }

        /*!
        \brief Method to do all of the hardware initializations required to operate the instrument
        */
        public void init()
        {
            // this instrument does not support the espah command as it operates continuously

            if (!IOPort.IsOpen)
                IOPort.Open();

            // Clear stale bytes left in the buffers before the stop command so the setup replies
            // are not mixed with old data.
            IOPort.DiscardInBuffer();
            IOPort.DiscardOutBuffer();

            // Stop first so the settings are not sent into a running data stream; the pauses give
            // the instrument time to act on each command.
            sendStopCmd();
            Thread.Sleep(1500);
            sendPktCmd(flbbPkt);
            Thread.Sleep(1000);
            sendAveCmd(flbbAve);
            Thread.Sleep(1000);

            // The setup values go into the science message header so they travel with the data.
            sbTemp.Clear();
            sbTemp.Append("FLBB setup: Pkt = ");
            sbTemp.Append(flbbPkt);
            sbTemp.Append(" Ave = ");
            sbTemp.Append(flbbAve);
            SciLogger.appendToMsgHeader(sbTemp);
        }

        /*!
        \brief Method to power up the instrument if power control is supported
        */
        public void powerUp()
        {
            EngrLogger.writeToColumns(new object[] { "Powering up FLBB" });

            // Power up before the settle delay; the serial buffers are flushed afterwards because
            // power-on can leave noise in them.
            motherboard.EnableChannelPower(MotherBoard.ChannelNames.FLBBChannel);

            Thread.Sleep(1500);
            IOPort.DiscardInBuffer();
            IOPort.DiscardOutBuffer();

            // Same sequence as init, needed again because the instrument has just been powered up.
            sendStopCmd();
            Thread.Sleep(1500);
            sendPktCmd(flbbPkt);
            Thread.Sleep(1000);
            sendAveCmd(flbbAve);
            Thread.Sleep(1000);
        }

        /*!
        \brief Method to power down the instrument if power control is supported
        */
        public void powerDown()
        {
            EngrLogger.writeToColumns(new object[] { "Powering down FLBB" });

            // Only the power channel is switched off; the serial port stays open, so Initialized
            // may still report true.
            motherboard.DisableChannelPower(MotherBoard.ChannelNames.FLBBChannel);
        }

        /* This prperty reports the state of the serial port on the instrument */
        public bool Initialized
        {
            get
            {
                // Reports only whether the port is open, not whether the instrument replied.
                return IOPort.IsOpen;
            }
        }

 
        /// <summary>
        /// Builds "$pkt n" with a line ending into the shared 64-byte txBytes; the text must fit in
        /// that buffer or Array.Copy throws.
        /// </summary>
        private void sendPktCmd(int numPkt)
        {
            sbTemp.Clear();
            sbTemp.Append(pktCmdHeader);
            sbTemp.Append(": ");
            sbTemp.Append(pktCmd);
            sbTemp.AppendLine(numPkt.ToString());
            EngrLogger.writeToColumns(sbTemp);

            sbTemp.Clear();
            sbTemp.Append(pktCmd);
            sbTemp.AppendLine(numPkt.ToString());

            // Clearing first leaves no bytes from a longer earlier command in the buffer.
            Array.Clear(txBytes, 0, txBytes.Length);
            // The length copied is the character count, which matches the byte count because the
            // command text is ASCII.
            Array.Copy(Encoding.UTF8.GetBytes(sbTemp.ToString()), txBytes, sbTemp.Length);
            IOPort.Write(txBytes, 0, sbTemp.Length);
        }

        /// <summary>
        /// Same pattern as sendPktCmd, but with the averaging prefix.
        /// </summary>
        private void sendAveCmd(int numAve)
        {
            sbTemp.Clear();
            sbTemp.Append(aveCmdHeader);
            sbTemp.Append(": ");
            sbTemp.Append(aveCmd);
            sbTemp.AppendLine(numAve.ToString());
            EngrLogger.writeToColumns(sbTemp);

            sbTemp.Clear();
            sbTemp.Append(aveCmd);
            sbTemp.AppendLine(numAve.ToString());

            Array.Clear(txBytes, 0, txBytes.Length);
            Array.Copy(Encoding.UTF8.GetBytes(sbTemp.ToString()), txBytes, sbTemp.Length);
            IOPort.Write(txBytes, 0, sbTemp.Length);
        }

        /*!
        \brief Method to stop sampling
        */
        public void sendStopCmd()
        {
            EngrLogger.writeToColumns(stopCmdHeader);

            IOPort.Write(stopCmd, 0, stopCmd.Length);
        }

        /*!
        \brief Method to start sampling
        */
        public void sendRunCmd()
        {
            EngrLogger.writeToColumns(runCmdHeader);

            IOPort.Write(runCmd, 0, runCmd.Length);
        }

        /*!
        \brief Event handler called after the instrument responds to a serial port command
        \param qRecord object of type QRecord that contains the date, state and serial message on the FLBB instrument
        */
        public void processMessage(QRecord qRecord)
        {
            timeNow = DateTime.Now;

            // A tab byte (9) marks tab-separated data; those records are rewritten with commas
            // before they are logged.
            if (Array.IndexOf(qRecord.byteArray, (byte)9) > -1)
            {
                sbTemp.Clear();
                sbTemp.Append(Encoding.UTF8.GetChars(qRecord.byteArray));

                try
                {
                    sbTemp.Replace('\t', ',');
                }
                catch
                {
                    sbTemp2.Clear();
                    sbTemp2.Append("Program /t .Replace error location 1 string: ");
                    sbTemp2.Append(sbTemp);
                    EngrLogger.writeToColumns(sbTemp2);
                }

                // The record is changed in place; the comma text has the same length as the tab
                // text, so the copy fits.
                Array.Clear(qRecord.byteArray, 0, qRecord.byteArray.Length);
                Array.Copy(Encoding.UTF8.GetBytes(sbTemp.ToString()), qRecord.byteArray, sbTemp.Length);
            }

            // Report the results - simple if no pressure
            if (double.IsNaN(SV.Pressure))
            {
                // The pressure column is left out when there is no reading yet, that is while
                // SV.Pressure is NaN.
                EngrLogger.writeToColumns(new object[] {EngrLogger.ColumnNums.dateTime, timeNow,
                                                        EngrLogger.ColumnNums.state, qRecord.state,
                                                        EngrLogger.ColumnNums.comment, FLBBHeader,
                                                        EngrLogger.ColumnNums.FLBB, qRecord.byteArray});
            }
            else
            {
                EngrLogger.writeToColumns(new object[] {EngrLogger.ColumnNums.dateTime, timeNow,
                                                        EngrLogger.ColumnNums.state, qRecord.state,
                                                        EngrLogger.ColumnNums.comment, FLBBHeader,
                                                        EngrLogger.ColumnNums.pressure, SV.Pressure,
                                                        EngrLogger.ColumnNums.FLBB, qRecord.byteArray});
            }

            // Post the results to queue for transmission via telemetry 
            if (SciLogger.getFLBB)
            {
                sbTemp.Clear();
                sbTemp.Append(SafeEncoding.GetChars(qRecord.byteArray));
                SciLogger.postSample(SciLogger.Instrument.Flbb, sbTemp);

                // show the debug message if necessary
                sbTemp.Clear();
                sbTemp.Append("FLBB post: ");
                sbTemp.Append(SafeEncoding.GetChars(qRecord.byteArray));
                EngrLogger.writeToColumns(sbTemp);
            }
        }
    }
}
