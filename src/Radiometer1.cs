using System.IO.Ports;
using System.Text;
using System.Threading;
using SWModules;

namespace HWModules
{
    /// <summary>
    /// The one OCR radiometer, on COM8 (the bridged port of power channel 8, RadiometerChannel):
    /// 19200 baud, 8N1, no STX. Each poll "P\r" is answered with one line
    /// "OCR,&lt;ch1&gt;,&lt;ch2&gt;,&lt;ch3&gt;,&lt;ch4&gt;\r\n". Every line is logged; while
    /// SciLogger waits for the radiometer, an OCR line is posted to it as the sample.
    /// </summary>
    public sealed class Radiometer1
    {
        private static Radiometer1 instance;

        private readonly ExarUart IOPort;
        private MotherBoard motherboard = MotherBoard.Instance;

        private static readonly byte[] pollCmd = Encoding.UTF8.GetBytes("P\r");
        /// <summary>
        /// Marks a measurement line; it must start the line.
        /// </summary>
        private static readonly byte[] dataHeader = Encoding.UTF8.GetBytes("OCR");
        private static readonly StringBuilder RadiometerHeader = new StringBuilder("Radiometer Message");
        private static StringBuilder sbTemp = new StringBuilder(128);
        private static StringBuilder sbTemp2 = new StringBuilder(128);

        /// <summary>
        /// Opens the bridged port. A failure is logged and leaves the port closed, so the
        /// radiometer is then not polled.
        /// </summary>
        private Radiometer1()
        {
            IOPort = new ExarUart("RADIOMETER1", new ProcessMessage(this.processMessage), "COM8", 19200, Parity.None, 8, StopBits.One, 5000, 20, false, 0);
            if (!IOPort.Open())
                EngrLogger.writeToColumns("ERROR: Radiometer port COM8 did not open");
        }

        public static Radiometer1 Instance
        {
            get
            {
                return instance ?? (instance = new Radiometer1());
            }
        }

        /// <summary>
        /// Applies channel power and gives the sensor 1 s to start.
        /// </summary>
        public void powerUp()
        {
            EngrLogger.writeToColumns("Powering up Radiometer");
            motherboard.EnableChannelPower(MotherBoard.ChannelNames.RadiometerChannel);
            Thread.Sleep(1000);
        }

        /// <summary>
        /// Sends the poll and returns at once; the reply arrives later through processMessage.
        /// </summary>
        public void sendPollSample()
        {
            EngrLogger.writeToColumns("Sending Radiometer Poll");
            if (IOPort.IsOpen)
                IOPort.Write(pollCmd, 0, pollCmd.Length);
        }

        /// <summary>
        /// Logs each line; an OCR line is posted to SciLogger while it waits for the radiometer,
        /// without its CR and LF.
        /// </summary>
        public void processMessage(QRecord qRecord)
        {
            EngrLogger.writeToColumns(
                EngrLogger.ColumnNums.dateTime,
                qRecord.timeStamp,
                EngrLogger.ColumnNums.state,
                qRecord.state,
                EngrLogger.ColumnNums.comment,
                RadiometerHeader,
                EngrLogger.ColumnNums.pressure,
                SV.Pressure,
                EngrLogger.ColumnNums.OCR,
                qRecord.byteArray);

            if (SciLogger.getRadiometer)
            {
                if (Utils.CompareArray(qRecord.byteArray, 0, dataHeader, 0, dataHeader.Length))
                {
                    sbTemp.Clear();
                    sbTemp.Append(SafeEncoding.GetChars(qRecord.byteArray));
                    sbTemp.Replace("\r", "");
                    sbTemp.Replace("\n", "");
                    SciLogger.postSample(SciLogger.Instrument.Radiometer, sbTemp);

                    sbTemp2.Clear();
                    sbTemp2.Append("Radiometer post: ");
                    sbTemp2.Append(sbTemp);
                    EngrLogger.writeToColumns(sbTemp2);
                }
            }
        }
    }
}
