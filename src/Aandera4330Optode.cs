using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;
using SWModules;
using System;
using System.Threading;
using System.Text;
using System.IO.Ports;

namespace HWModules
{
    /// <summary>
    /// Drives the 4330 optode over a NativeUART. Buffers, builders and response flags are static,
    /// so every instance shares them and two instances must not send or receive at once.
    /// </summary>
    public class Aandera4330Optode
    {
        // Lists the Optode Serial Port Commands
        public enum commands
        {
            none,
            getAll,
            doSample
        }

        // Optode output
        public enum OptodeSampleFields
        {   O2Conc,
            //ASCII (6 decimal numbers). The O2 concentration must be calculated by the CTD 
            //using the co-observed temperature, salinity and pressure.

            AirSat,
            //Air-Saturation in ASCII (6 decimal numbers). The Air-Saturation must be 
            //calculated by the CTD using the co-observed temperature, salinity and
            //pressure.

            TOpt,
            // ASCII (6 decimal numbers). Temperature output from Temperature Sensor

            CalPhase,
            // ASCII (6 decimal numbers). The O2 concentration calibration constants, the 
            //temperature, salinity and pressure must be known to calculate theoxygen
            //concentration.

            TCPhase,
            // ASCII (6 decimal numbers). The TC phase calibration constants, the 
            //temperature, salinity and pressure must be known to calculate the TC phase.
            
            C1RPh,
            // ASCII (6 decimal numbers). This phase reading is the result of a 
            //temperature-compensated measurement of the intensity-ratio between
            //the red sample signal and the red reference signal.

            C2RPh,
            // ASCII (6 decimal numbers). This phase reading is the result of a 
            //temperature-compensated measurement of the intensity-ratio between
            //the blue sample signal and the blue reference signal.

            C1Amp,
            // ASCII (6 decimal numbers). This amplitude measurement is the direct result
            // of the red sample signal. The amplitude will vary based on the amount of
            //luminescent foil exposed and the intensity of the blue LED excitation.

            C2Amp,
            // ASCII (6 decimal numbers). This amplitude measurement is the direct result
            // of the blue sample signal. The amplitude will vary based on the amount of
            // luminescent foil exposed and the intensity of the blue LED excitation.

            RawTemp,
            // ASCII (6 decimal numbers). This temperature output corresponds to the on
            // -board thermistor’s resistance. The resistance is calculated by the instru-
            // ment using the reference resistor. 
        }

        /// <summary>
        /// Each command is copied in with its string length as the byte count, which works only
        /// because every command is plain ASCII. The longest, disableAirSat, is 30 bytes, well
        /// inside 64.
        /// </summary>
        private static byte[] txBytes = new byte[64];
        /// <summary>
        /// A caller sets expectedResponse, expectedResponseLength and this flag. processMessage
        /// then sets gotResponse when a received message contains that byte sequence.
        /// </summary>
        public static bool waitingForResponse = false;
        public static bool gotResponse = false;
        private static readonly StringBuilder getAllResponse = new StringBuilder("#\r");
        public static byte[] expectedResponse = new byte[64];
        public static int expectedResponseLength = 0;
        private const string setPasskeyLow = "Set Passkey(1)\r\n";
        private const string disableText = "Set Enable Text(no)\r\n";
        private const string enableText = "Set Enable Text(yes)\r\n";
        private const string disableAirSat = "Set Enable AirSaturation(no)\r\n";
        private const string disableRawdata = "Set Enable Rawdata(no)\r\n";
        private const string doSampleCmd = "Do Sample\r\n";
        private static StringBuilder sbTemp = new StringBuilder(128);
        private static StringBuilder sbTemp2 = new StringBuilder(128);
        private const string doSampleHeader = "Sending Optode Do Sample";
        private const string getAllCmd = "get all\r\n";
        private static StringBuilder wakeUpCmd = new StringBuilder("\r");
        private static int msgLength = 0;
        private readonly NativeUART IOPort;
        private static readonly StringBuilder OptodeHeader = new StringBuilder("Optode Message");
        /// <summary>
        /// Marks a measurement line. It is searched for only within a message's first 8 bytes.
        /// </summary>
        private static readonly byte[] dataHeader = Encoding.UTF8.GetBytes("4330");
        private MotherBoard motherboard = MotherBoard.Instance;

        public Aandera4330Optode(string id, string portName, int baudRate, Parity parity, int dataBits, StopBits stopBits, int readTimeout, int writeTimeout, bool useSTX, byte STX)
        {
            // Replies come back through processMessage, not as return values of the send methods.
            IOPort = new NativeUART(id, new ProcessMessage(this.processMessage), portName, baudRate, parity, dataBits, stopBits, readTimeout, writeTimeout, useSTX, STX, ASCII.LF);
        }

        /// <summary>
        /// Opens the port if needed, drops stale bytes, then wakes the sensor and sends its
        /// settings. Each send is followed by a 1 s pause, so the call blocks about 4 s.
        /// </summary>
        public void init()
        {
            if (!IOPort.IsOpen)
                IOPort.Open();

            IOPort.DiscardInBuffer();
            IOPort.DiscardOutBuffer();

            wakeUp();
            Thread.Sleep(1000);

            Array.Clear(txBytes, 0, txBytes.Length);
            // Keep the passkey ahead of the Set commands below; each command gets 1 s before the
            // next is written.
            System.Array.Copy(UTF8Encoding.UTF8.GetBytes(setPasskeyLow), txBytes, setPasskeyLow.Length);
            IOPort.Write(txBytes, 0, setPasskeyLow.Length);
            Thread.Sleep(1000);

            Array.Clear(txBytes, 0, txBytes.Length);
            System.Array.Copy(UTF8Encoding.UTF8.GetBytes(disableText), txBytes, disableText.Length);
            IOPort.Write(txBytes, 0, disableText.Length);
            Thread.Sleep(1000);

            Array.Clear(txBytes, 0, txBytes.Length);
            System.Array.Copy(UTF8Encoding.UTF8.GetBytes(disableAirSat), txBytes, disableAirSat.Length);
            IOPort.Write(txBytes, 0, disableAirSat.Length);
            Thread.Sleep(1000);
        }

        /// <summary>
        /// Applies channel power and repeats init's wakeup and settings. It does not open the port;
        /// only init does that.
        /// </summary>
        public void powerUp()
        {
            EngrLogger.writeToColumns("Powering up 4330 Optode");
            motherboard.EnableChannelPower(MotherBoard.ChannelNames.OptodeChannel);
            // Gives the sensor 1.5 s after power is applied before the buffers are flushed, so
            // bytes sent while it starts are dropped.
            Thread.Sleep(1500);

            IOPort.DiscardInBuffer();
            IOPort.DiscardOutBuffer();
            IOPort.DiscardInBuffer();
            IOPort.DiscardOutBuffer();

            wakeUp();
            Thread.Sleep(1000);

            Array.Clear(txBytes, 0, txBytes.Length);
            System.Array.Copy(UTF8Encoding.UTF8.GetBytes(setPasskeyLow), txBytes, setPasskeyLow.Length);
            IOPort.Write(txBytes, 0, setPasskeyLow.Length);
            Thread.Sleep(1000);

            Array.Clear(txBytes, 0, txBytes.Length);
            System.Array.Copy(UTF8Encoding.UTF8.GetBytes(disableText), txBytes, disableText.Length);
            IOPort.Write(txBytes, 0, disableText.Length);
            Thread.Sleep(1000);

            Array.Clear(txBytes, 0, txBytes.Length);
            System.Array.Copy(UTF8Encoding.UTF8.GetBytes(disableAirSat), txBytes, disableAirSat.Length);
            IOPort.Write(txBytes, 0, disableAirSat.Length);
            Thread.Sleep(1000);
        }

        /// <summary>
        /// Only removes channel power; the serial port is left as it is.
        /// </summary>
        public void powerDown()
        {
            EngrLogger.writeToColumns("Powering down 4330 Optode");
            motherboard.DisableChannelPower(MotherBoard.ChannelNames.OptodeChannel);
        }

        public void wakeUp()
        {
            EngrLogger.writeToColumns("Sending Optode Wakeup");
            Array.Clear(txBytes, 0, txBytes.Length);
            // The builder is turned into a string for encoding; the wakeup is that one carriage
            // return.
            System.Array.Copy(UTF8Encoding.UTF8.GetBytes("" + wakeUpCmd), txBytes, wakeUpCmd.Length);
            IOPort.Write(txBytes, 0, wakeUpCmd.Length);
        }

        /// <summary>
        /// Sends the request and returns at once; the sample line arrives later through
        /// processMessage. 500 ms separates the wakeup from the command.
        /// </summary>
        public void doSample()
        {
            EngrLogger.writeToColumns(doSampleHeader);
            wakeUp();
            Thread.Sleep(500);
            Array.Clear(txBytes, 0, txBytes.Length);
            System.Array.Copy(UTF8Encoding.UTF8.GetBytes("" + doSampleCmd), txBytes, doSampleCmd.Length);
            IOPort.Write(txBytes, 0, doSampleCmd.Length);
        }

        /// <summary>
        /// Same sequence as doSample, with getAllCmd as the command.
        /// </summary>
        public void getAll()
        {
            EngrLogger.writeToColumns("Sending Optode GetAll");
            wakeUp();
            Thread.Sleep(500);
            Array.Clear(txBytes, 0, txBytes.Length);
            System.Array.Copy(UTF8Encoding.UTF8.GetBytes("" + getAllCmd), txBytes, getAllCmd.Length);
            IOPort.Write(txBytes, 0, getAllCmd.Length);
        }

        // Logs each message. A message holding "4330" is converted to csv and sent to SciLog
        public void processMessage(QRecord qRecord)
        {
            // change tabs to commas for better formatting
            for (int i = 0; i < qRecord.byteArray.Length; i++)
            {
                // Tab (9) becomes comma (44) in place, so the record itself changes and both the
                // engineering log and the science post see commas.
                if (qRecord.byteArray[i] == 9)
                    qRecord.byteArray[i] = 44;
            }

            //Log optode message
            if (double.IsNaN(SV.Pressure))
            {
                // No pressure column is written while SV.Pressure is NaN.
                EngrLogger.writeToColumns(
                    EngrLogger.ColumnNums.dateTime,
                    qRecord.timeStamp,
                    EngrLogger.ColumnNums.state,
                    qRecord.state,
                    EngrLogger.ColumnNums.comment,
                    OptodeHeader,
                    EngrLogger.ColumnNums.TOpt,
                    qRecord.byteArray);
            }
            else
            {
                EngrLogger.writeToColumns(
                    EngrLogger.ColumnNums.dateTime,
                    qRecord.timeStamp,
                    EngrLogger.ColumnNums.state,
                    qRecord.state,
                    EngrLogger.ColumnNums.comment,
                    OptodeHeader,
                    EngrLogger.ColumnNums.pressure,
                    SV.Pressure,
                    EngrLogger.ColumnNums.TOpt,
                    qRecord.byteArray);
            }

            //Check for optode response
            msgLength = qRecord.byteArray.Length;
            // Searches only while waitingForResponse is set and the message is longer than the
            // expected sequence; otherwise gotResponse keeps its earlier value.
            if (waitingForResponse)
            {
                if (msgLength > expectedResponseLength)
                {
                    gotResponse = false;
                    // Tries every start offset at which the whole sequence still fits, and stops
                    // at the first hit. For example, a 10-byte message and a 4-byte sequence give
                    // offsets 0 to 6, so i + j never passes 9.
                    for (int i = 0; i <= (msgLength - expectedResponseLength) && !gotResponse; i++)
                    {
                        bool match = true;
                        for (int j = 0; j < expectedResponseLength; j++)
                        {
                            if (qRecord.byteArray[i + j] != expectedResponse[j])
                            {
                                match = false;
                                break;
                            }
                        }
                        if (match)
                            gotResponse = true;
                    }
                }
            }

            // A science sample is posted only while SciLogger.getOptode is set and "4330" lies in
            // the first 8 bytes. Every other line goes to the engineering log only.
            if (SciLogger.getOptode)
            {
                //Search for 4330
                if (GHI.Utilities.Arrays.Contains(qRecord.byteArray, 0, 8, dataHeader, 0, dataHeader.Length) > -1)
                {
                    //Got a good one... format and send to Scilog
                    sbTemp.Clear();
                    // Converted after the tab replacement, so the posted sample is
                    // comma-separated.
                    sbTemp.Append(SafeEncoding.GetChars(qRecord.byteArray));
                    SciLogger.postSample(SciLogger.Instrument.Optode, sbTemp);
                    // The static builders are reused for every message, so no new builder is
                    // allocated here.
                    sbTemp2.Clear();
                    sbTemp2.Append("Optode post: ");
                    sbTemp2.Append(sbTemp);
                    EngrLogger.writeToColumns(sbTemp2);
                }
            }
        }
    }
}
