using System;
using System.Text;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;
using System.Threading;
using GHI.Processor;
using GHI.IO.Storage;
using Microsoft.SPOT.IO;
using System.Runtime.CompilerServices;
using System.IO;
using SWModules;

namespace HWModules
{
    public static class EngrLogger
    {
        // this class handles both logging and fetching .eng files.  It uses most of the same
        // global variables as the console except for keeping track of CPU clock.  It also creates,
        // opens, closes, and writes both .eng and .sci files. 

        // stringbuilders for building console and write lines

        public static bool engFileOpen { get; private set; }
        /// <summary>
        /// Init subscribes debugLine, so calling the event does not throw for lack of a handler
        /// once init has run. Before init, the event is null, so invoking it would throw.
        /// </summary>
        public static event SendLineDelegate SendConsoleLine;
        private static void debugLine(StringBuilder sb) { }
        
        /// <summary>
        /// Written as-is into the State column of every row, so changing this StringBuilder's
        /// contents changes what later rows show.
        /// </summary>
        public static StringBuilder CurrentState { get; set; }

        private static SDStorage sdStorage;

        // builder for .eng header names
        private static StringBuilder columnNames = new StringBuilder();

        // end of line string including sending to uplink port
        private static StringBuilder sbTemp = new StringBuilder(4096);

        // capital B for byte[] (non-serializeable) counterpart of sbWrite
        private static StringBuilder sbWrite = new StringBuilder(4096);

        // maximum number of files listed by getDirectory
        private const int numFilesToGet = 20;

        // delimiter (end of each column, or \t for tsv)
        private static char token = '\t';

        // build column headers
        private static StringBuilder sbPrefix = new StringBuilder(4096);

        // global specifier to test for SD card existence
        private static bool SDMounted = false;

        // names of the files listed by getDirectory
        public static StringBuilder[] sbFileNames = new StringBuilder[numFilesToGet];

        // specify columns
        private static StringBuilder[] columnName = new StringBuilder[(int)ColumnNums.lastColumn];

        // get reset controller status from the RHM.  This allows the software to
        // check the reset cause (or like the error handler to check wakeup cause?)
        private static GHI.Processor.Register resetControllerStatus = new GHI.Processor.Register(0xFFFFFE04);

        // global variables to keep from making new ones inside EngrLogger while logging
        private static int lastValueIndex = 0;
        /// <summary>
        /// Static loop counters are shared across calls. writeToColumns is Synchronized, which
        /// keeps two calls from using them at the same time.
        /// </summary>
        private static int columnNum = 0;
        private static int valueNum = 0;

        // end of the line label (1/2 of 4096 should be allowed if you made a new engr line)
        // but we'll be optimistic (1/7)
        private static StringBuilder sbTemp2 = new StringBuilder(512);

        // number of files in disk.
        public static int numFilesOnDisk = 0;

        /// <summary>
        /// Set only in init; getDirectory, openNewEngFile and printVolInfo all dereference it, so
        /// each of them depends on init having run first.
        /// </summary>
        public static VolumeInfo sdVol;
        private static FileStream engrLogFile;
        private static DateTime timeNow;

        public static StringBuilder fileName = new StringBuilder(128);
        public static StringBuilder fileNameBase = new StringBuilder(128);

        /// <summary>
        /// These values are column indexes. Callers of writeToColumns pass a ColumnNums value
        /// followed by its value, so reordering members moves data into other columns, both in the
        /// header and in every row.
        /// </summary>
        public enum ColumnNums
        {
            dateTime,           //0
            state,              //1
            comment,            //2
            pressure,           //3
            bellowsPosition,    //4
            batteryBusVolts,    //5
            batteryBusAmps,     //6
            CTDTemp,            //7
            CTDSalinity,        //8
            SBE41Pressure,      //9
            SBE41LPFPressure,   //10
            SBE41LPFVelocity,   //11
            SBE41DiffVelocity,  //12
            SBE41Diff2Velocity, //13
            SBE41Slope,         //14
            CTDSamplePeriod,    //15
            LPS331Pressure,     //16
            LPS331Temperature,  //17
            SHT21Humidity,      //18
            SHT21Temperature,   //19
            PID_SP,             //20
            PID_PV,             //21
            PID_y1,             //22
            PID_y2,             //23
            PID_I,              //24
            PID_v,              //25
            PID_u,              //26
            PID_uCPS,           //27
            PID_h,              //28
            FLBB,               //29
            TOpt,               //30
            TPhase,		//31
            RPhase,             //32
            NO3,                //33
            pH,                 //34
            OCR,                //35
            GPS,		//36
            IModem,		//37
            /// <summary>
            /// Must stay last, because it sizes the columnName array and bounds every column loop.
            /// </summary>
            lastColumn          //38, artificial; just one past total
        };

        /// <summary>
        /// Called from SWModules.SoftwareInit as thee first listed task.  The engr logger is an SD card memory system.
        /// </summary>
        /// <param name="currentstate"></param>
        /// <returns></returns>
        public static bool init(StringBuilder currentstate)
        {
            // The steps below depend on order: the column names must exist before the header is
            // built, and sdVol must be set before startNewEngAndSciFiles uses it.
            engFileOpen = false;
            CurrentState = currentstate;
            sdStorage = SDStorage.Instance;

            SendConsoleLine += debugLine;

            for (int i = 0; i < (int)ColumnNums.lastColumn; i++)
            {
                columnName[i] = new StringBuilder(32);
            }

            // The dateTime header holds three labels ($, Date and Time) to match the "$", date and
            // time fields that each row starts with.
            columnName[(int)ColumnNums.dateTime].Append("$\tDate\tTime");
            columnName[(int)ColumnNums.state].Append("State");
            columnName[(int)ColumnNums.comment].Append("Comment");
            columnName[(int)ColumnNums.pressure].Append("Pressure");
            columnName[(int)ColumnNums.bellowsPosition].Append("Bel Pos");
            columnName[(int)ColumnNums.batteryBusVolts].Append("Batt Volt");
            columnName[(int)ColumnNums.GPS].Append("GPS");
            columnName[(int)ColumnNums.IModem].Append("Irid Modem");
            columnName[(int)ColumnNums.LPS331Pressure].Append("LPS331 Press");
            columnName[(int)ColumnNums.LPS331Temperature].Append("LPS311 Temp");
            columnName[(int)ColumnNums.SHT21Humidity].Append("SHT21 Humid");
            columnName[(int)ColumnNums.SHT21Temperature].Append("SHT21 Temp");
            columnName[(int)ColumnNums.CTDTemp].Append("CTD Temp");
            columnName[(int)ColumnNums.CTDSalinity].Append("CTD Sal");
            columnName[(int)ColumnNums.FLBB].Append("FLBB");
            columnName[(int)ColumnNums.OCR].Append("OCR");
            columnName[(int)ColumnNums.pH].Append("pH");
            columnName[(int)ColumnNums.TOpt].Append("Topt");
            columnName[(int)ColumnNums.TPhase].Append("Tphase");
            columnName[(int)ColumnNums.RPhase].Append("Rphase");
            columnName[(int)ColumnNums.NO3].Append("NO3");
            columnName[(int)ColumnNums.SBE41Pressure].Append("Raw Press");
            columnName[(int)ColumnNums.SBE41LPFPressure].Append("LPF Press");
            columnName[(int)ColumnNums.SBE41LPFVelocity].Append("LPF Vel");
            columnName[(int)ColumnNums.SBE41DiffVelocity].Append("Diff Vel");
            columnName[(int)ColumnNums.SBE41Diff2Velocity].Append("Diff 2 Vel");
            columnName[(int)ColumnNums.SBE41Slope].Append("Slope of LPF Press.");
            columnName[(int)ColumnNums.CTDSamplePeriod].Append("CTD Sample Period");
            columnName[(int)ColumnNums.PID_SP].Append("PID SP");
            columnName[(int)ColumnNums.PID_PV].Append("PID PV");
            columnName[(int)ColumnNums.PID_y1].Append("PID Y1");
            columnName[(int)ColumnNums.PID_y2].Append("PID Y2");
            columnName[(int)ColumnNums.PID_I].Append("PID I");
            columnName[(int)ColumnNums.PID_v].Append("PID v");
            columnName[(int)ColumnNums.PID_u].Append("PID u");
            columnName[(int)ColumnNums.PID_uCPS].Append("PID uCPS");
            columnName[(int)ColumnNums.PID_h].Append("PID h");
            columnName[(int)ColumnNums.batteryBusAmps].Append("Batt Amps");

            columnNames.Clear();

            // A tab follows every name, including the last one, so the header line ends with a tab
            // before the \r\n.
            for (int i = 0; i < (int)ColumnNums.lastColumn; i++)
            {
                columnNames.Append(columnName[i]);
                columnNames.Append(token);
            }
            columnNames.Append("\r\n");

            for (int i = 0; i < sbFileNames.Length; i++)
            {
                sbFileNames[i] = new StringBuilder(128);
            }

            sdVol = new VolumeInfo("\\SD");

            // SDMounted is set to true without checking the card; init returns true only if the
            // .eng file was opened.
            SDMounted = true;

            // A failure while opening the .eng file is caught inside openNewEngFile and only
            // leaves engFileOpen false. Later writes then fail on the Write call and are reported
            // through the console instead of being logged.
            startNewEngAndSciFiles();

            uint rcSR = resetControllerStatus.Value;

            sbTemp.Clear();
            sbTemp.Append("Reset Controller Status Register Value = ");
            sbTemp.Append(rcSR.ToString());
            // A single argument takes the one-value path, which stamps the row with the current
            // time and state and puts the text in the next column.
            writeToColumns(sbTemp); // Reset controller status value, project 11 pg 627

            sbTemp.Clear();
            sbTemp.Append("File Name = ");
            sbTemp.Append(fileName.ToString());
            writeToColumns(sbTemp);

            sbTemp.Clear();
            sbTemp.Append("Volume Total Size:     ");
            sbTemp.Append(sdVol.TotalSize.ToString());
            writeToColumns(sbTemp);

            sbTemp.Clear();
            sbTemp.Append("Volume Free Space:     ");
            sbTemp.Append(sdVol.TotalFreeSpace.ToString());
            writeToColumns(sbTemp);

            // write BuoyancyEngine PlatVel PID constants to the .eng file
            // just for confidence that we're seeing what we think we are

            sbTemp.Clear();
            sbTemp.Append("PlatVel PID K = ");
            // These PID values are fixed literals, not read from BuoyancyEngine.PlatVel. Only h is
            // read from the live object.
            sbTemp.Append((80.0).ToString());
            writeToColumns(sbTemp);
            sbTemp.Clear();
            sbTemp.Append("PlatVel PID Ti = ");
            sbTemp.Append((50000.0).ToString());
            writeToColumns(sbTemp);
            sbTemp.Clear();
            sbTemp.Append("PlatVel PID Td = ");
            sbTemp.Append((10.0).ToString());
            writeToColumns(sbTemp);
            sbTemp.Clear();
            sbTemp.Append("PlatVel PID Tf = ");
            sbTemp.Append((10.0).ToString());
            writeToColumns(sbTemp);
            sbTemp.Clear();
            sbTemp.Append("PlatVel PID Tt = ");
            sbTemp.Append((100.0).ToString());
            writeToColumns(sbTemp);
            sbTemp.Clear();
            sbTemp.Append("PlatVel PID B = ");
            sbTemp.Append((1.0).ToString());
            writeToColumns(sbTemp);
            sbTemp.Clear();
            sbTemp.Append("PlatVel PID uLow = ");
            sbTemp.Append((-50.0).ToString());
            writeToColumns(sbTemp);
            sbTemp.Clear();
            sbTemp.Append("PlatVel PID uHigh = ");
            sbTemp.Append((50.0).ToString());
            writeToColumns(sbTemp);
            sbTemp.Clear();
            sbTemp.Append("PlatVel PID h = ");
            sbTemp.Append(BuoyancyEngine.PlatVel.h.ToString());
            writeToColumns(sbTemp);

            if (engFileOpen)
            {
                sbTemp.Clear();
                sbTemp.Append("Engr Logger Initialized");
                writeToColumns(sbTemp);
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Allow Comment calls to not require stringbuilder conversion so as to save typing on one hand (doesn't) work well, and
        /// save code length 
        /// </summary>
        /// <param name="msg"></param>
        public static void Comment(string msg)
        {
            writeToColumns(msg);
        }
        /// <summary>
        /// Synchronized serializes calls on the type lock, which openNewEngFile also holds until
        /// the header is written.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void writeToColumns(params Object[] values)
        {

            try
            {
                timeNow = DateTime.Now;

                sbWrite.Clear();
                sbWrite.Append('$');
                sbWrite.Append(token);
                // A single value is treated as a comment line. Two or more values are read as
                // pairs of a column number and a value.
                if (values.Length == 1)
                {
                    sbWrite.Append(timeNow.ToString("dd-MMM-yyyy"));
                    sbWrite.Append(token);
                    sbWrite.Append(timeNow.ToString("HH:mm:ss.fff"));
                    sbWrite.Append(token);
                    sbWrite.Append(CurrentState);
                    sbWrite.Append(token);
                    sbWrite.Append(values[0]);
                }
                else
                {
                    // With 4 values, lastValueIndex is 3, so keys at indexes 0 and 2 are tested.
                    // If the count is odd, the last element is ignored.
                    lastValueIndex = values.Length - 1;

                    // ColumnNum is a limit on how many columns will be used at time of running.  It is not the subtended
                    // real number of columns which is much larger.
                    // What you do here is open the number of columns and fill each with what is in the 'values' constructor
                    // whey need to be entered in the form of pairs (column number, value)
                    // so here one has an outer loop of columns, and if one of those columns is in values constructor, that
                    // value is placed in the column otherwise not.  If the constructor is poorly chosen in name or passed variable
                    // type then an error results -- recall this occurs locally because the method allows a range of variable types
                    // into it.
                    // The string builder is first cleared and data added contiguously.  The column locations are essentially
                    // filled because the method is often constructed to pass multiple columns of data for the outer loop to fill
                    // correctly.
                    // After the sbWrite's data allocation is completed the file is coded with this data.
                    try
                    {
                        // Columns are written in ColumnNums order no matter how the pairs are
                        // ordered. Every column gets a tab even when empty, which keeps the
                        // columns aligned.
                        for (columnNum = 0; columnNum < (int)ColumnNums.lastColumn; columnNum++)
                        {
                            for (valueNum = 0; valueNum < lastValueIndex; valueNum += 2)
                            {
                                // A key that is not an int or an enum backed by int throws here.
                                // So does a wrong value type, such as a non-double in a numeric
                                // column, and both lead to the catch below.
                                if ((int)values[valueNum] == columnNum)
                                {
                                    if (columnNum == (int)ColumnNums.dateTime)
                                    {
                                        // In this form the row's time comes from the caller, not
                                        // from the clock.
                                        timeNow = (DateTime)values[valueNum + 1];
                                        sbWrite.Append(timeNow.ToString("dd-MMM-yyyy")); //Date
                                        sbWrite.Append(token);
                                        sbWrite.Append(timeNow.ToString("HH:mm:ss.fff")); //Time
                                    }
                                    else if (columnNum == (int)ColumnNums.state)
                                        sbWrite.Append(CurrentState);
                                    else if (columnNum == (int)ColumnNums.comment)
                                        sbWrite.Append(values[valueNum + 1]);
                                    else if (columnNum == (int)ColumnNums.CTDSalinity || columnNum == (int)ColumnNums.GPS || columnNum == (int)ColumnNums.IModem || columnNum == (int)ColumnNums.FLBB
                                            || columnNum == (int)ColumnNums.OCR || columnNum == (int)ColumnNums.TOpt)
                                        sbWrite.Append(SafeEncoding.GetChars((byte[])values[valueNum + 1]));
                                    else
                                        sbWrite.Append(((double)values[valueNum + 1]).ToString("f6"));
                                    // Only the first pair matching a column is used; a duplicate
                                    // key for the same column is ignored.
                                    break;
                                }
                            }
                            sbWrite.Append(token);
                        }
                    }
                    catch
                    {
                        // Text already appended stays in the row, so the error follows any partial
                        // columns. This path uses SV.CurrentState, not the CurrentState property.
                        sbWrite.Append(timeNow.ToString("dd-MMM-yyyy"));
                        sbWrite.Append(token);
                        sbWrite.Append(timeNow.ToString("HH:mm:ss.fff"));
                        sbWrite.Append(token);
                        sbWrite.Append(SV.CurrentState);
                        sbWrite.Append(token);
                        sbWrite.Append("Error putting values in columns in EngrLogger.writeToColumns");
                    }
                }
                // Removing line breaks inside the values keeps each record on one line of the
                // file.
                sbWrite.Replace('\r', ' ');
                sbWrite.Replace('\n', ' ');

                Debug.Print(sbWrite.ToString());
                terminateSBWrite();

                if (SDMounted)
                {
                    // Every UTF-8 byte of the line is written, whatever its length.
                    byte[] rowBytes = Encoding.UTF8.GetBytes(sbWrite.ToString());
                    try
                    {
                        engrLogFile.Write(rowBytes, 0, rowBytes.Length);
                        SendConsoleLine(sbWrite);
                    }
                    catch
                    {
                        sbTemp.Clear();
                        sbTemp.Append("Error writing to Engineering log file: ");
                        sbTemp.Append(sbWrite);
                        SendConsoleLine(sbTemp);
                        Debug.Print(sbTemp.ToString());
                    }
                }
                else
                {
                    sbTemp.Clear();
                    sbTemp.Append("No SD: ");
                    sbTemp.Append(sbWrite);
                    SendConsoleLine(sbTemp);
                    Debug.Print(sbTemp.ToString());
                }
            }
            catch
            {
                sbTemp.Clear();
                sbTemp.Append("Error in EngrLogger.WriteToColumns ");
                sbTemp.Append(sbWrite);
                sbWrite.Clear();
                sbWrite.Append(sbTemp);

                SendConsoleLine(sbTemp);

                Debug.Print(sbTemp.ToString());
            }
        }

        // remove the trailing \t's and end the line with \r\n
        private static void terminateSBWrite()
        {
            // The loop stops at index 1, so the leading '$' is never checked.
            for (int i = sbWrite.Length - 1; i > 0; i--)
            {
                if (sbWrite[i] == '\t')
                {
                    sbWrite.Remove(i, 1);
                }
                else
                {
                    break;
                }
            }
            sbWrite.Append("\r\n");
        }

        /// <summary>
        /// The two-value call pairs the comment column with a StringBuilder. Since comment values
        /// are appended as-is, the text lands in the comment column.
        /// </summary>
        private static void printVolInfo()
        {
            sbTemp.Clear();
            sbTemp.Append("Volume Total Size:     ");
            sbTemp.Append(sdVol.TotalSize.ToString());

            writeToColumns(ColumnNums.comment, sbTemp);

            sbTemp.Clear();
            sbTemp.Append("Volume Free Space:     ");
            sbTemp.Append(sdVol.TotalFreeSpace.ToString());

            writeToColumns(ColumnNums.comment, sbTemp);
        }

        public static void getDirectory()
        {
            // returns a maximum of numFilesToGet in allocated output buffer
            string[] saveFile;
            saveFile = System.IO.Directory.GetFiles(sdVol.RootDirectory + "/data");
            Array.Sort(saveFile);

            // Echo console command to log file
            sbTemp.Clear();
            sbTemp.Append("Processing GETDIR Console message");
            writeToColumns(sbTemp);


            // The directory is listed a second time here. If files change between the two
            // listings, the count may not match the length of saveFile.
            numFilesOnDisk = Directory.GetFiles(sdVol.RootDirectory + "/data").Length;
            // number of files needs to be greater than or equal to this file id

            int fileId = 19;
            // Only the last 20 entries are listed. For example, with 25 files, i runs from 5 to 24
            // and fileId runs from 19 down to 0, so the newest entry in listing order becomes ID
            // 0.
            int i = numFilesOnDisk - numFilesToGet;
            if (i < 0) i = 0;

            if (numFilesOnDisk > 0)
            {
                while (i < numFilesOnDisk)
                {
                    try
                    {
                        fileId = numFilesOnDisk - (i + 1);

                        FileInfo f = new FileInfo(saveFile[i]);

                        sbFileNames[fileId].Clear();
                        sbFileNames[fileId].Append(saveFile[i]);
                        sbTemp.Clear();
                        sbTemp.Append("File ID = " + fileId.ToString() + " File Name = " + f.Name
                            + "  Creation Date = " + f.CreationTime.ToString() + "  Length = " + f.Length.ToString()
                            + "  FileNum = " + i.ToString());
                        Debug.Print(sbTemp.ToString());
                        sbTemp.AppendLine();
                        SendConsoleLine(sbTemp);
                        // This decrement has no effect, because fileId is recomputed from i at the
                        // top of each pass.
                        fileId--;
                    }
                    catch
                    {
                        // A failure on one entry is logged and the loop goes on to the next file.
                        writeToColumns("Error in getDir get FileInfo");
                    }

                    i++;
                };
            }
            else
            {
                sbTemp.Clear();
                sbTemp.Append("No files on disk!");
                Debug.Print(sbTemp.ToString());
                sbTemp.AppendLine();
                SendConsoleLine(sbTemp);
            }
        }

        public static void closeFile()
        {
            if (engFileOpen)
            {
                // engFileOpen is cleared even when it was already false, so calling this again is
                // harmless.
                engrLogFile.Close();
            }
            engFileOpen = false;
        }
        public static int startNewEngAndSciFiles()
        {
            if (engFileOpen)
            {
                sbTemp.Clear();
                sbTemp.Append("Closing old .eng file");
                writeToColumns(sbTemp);
                closeFile();
            }
            // The .eng file is opened before the .msg and .log files are rotated, so the rotation
            // messages go into the new .eng file.
            openNewEngFile();
            sbTemp.Clear();
            sbTemp.Append("Opened new engr log file: ");
            sbTemp.Append(fileName);
            writeToColumns(sbTemp);
            writeToColumns("Closing old .msg file");
            SciLogger.closeMsgFile();
            SciLogger.openNewMsgFile();
            writeToColumns("Opened new .msg file");
            writeToColumns("Closing old .log file");
            SciLogger.closeLogFile();
            SciLogger.openNewLogFile();
            writeToColumns("Opened new .log file");
            // Flags the finished .eng file for upload, even when the new file could not be opened,
            // which returns -1.
            SWModules.SV.UploadLastEngrFile = true;
            return engFileOpen ? 1 : -1;
        }
        //use this method to create new filenames for eng files
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void openNewEngFile()
        {
            if (engFileOpen)
                closeFile();
            timeNow = System.DateTime.Now;
            try
            {

                // The data directory is created on first use.
                if (!Directory.Exists(sdVol.RootDirectory + "/data/"))
                    Directory.CreateDirectory(sdVol.RootDirectory + "/data/");
                fileName.Clear();
                fileName.Append(sdVol.RootDirectory);
                fileName.Append("/data/");
                fileName.Append("cpf001");
                fileName.Append('.');
                // The profile number is padded to 3 digits: profile 6 gives 007. The date and time
                // parts are not zero-padded, so 5 and 05 cannot be told apart by position.
                fileName.Append((SWModules.SV.ProfileNum + 1).ToString("d3"));
                fileName.Append('.');
                fileName.Append(timeNow.Year.ToString()); //4 bytes
                fileName.Append("-");
                fileName.Append(timeNow.Month.ToString()); //2 bytes
                fileName.Append("-");
                fileName.Append(timeNow.Day.ToString()); //2 bytes
                fileName.Append("T"); //1 byte
                fileName.Append(timeNow.Hour.ToString()); //2 bytes
                fileName.Append("-");
                fileName.Append(timeNow.Minute.ToString()); //2 bytes
                fileName.Append("-");
                fileName.Append(timeNow.Second.ToString()); //2 bytes

                // fileNameBase holds the name without the .eng extension.
                fileNameBase.Clear();
                fileNameBase.Append(fileName);

                fileName.Append(".eng");

                // OpenOrCreate does not truncate, so if a file with the same name already exists,
                // the new header overwrites its start and leaves any older bytes after it.
                engrLogFile = new FileStream(fileName.ToString(), FileMode.OpenOrCreate, FileAccess.Write);
                engFileOpen = true;
                // The header is written after a one-second delay. Rows logged meanwhile wait for
                // the lock this method holds, so they follow the header.
                Thread.Sleep(1000);
                // The byte count written is columnNames.Length, which is in characters. That
                // matches the UTF-8 length only while every header name is ASCII.
                engrLogFile.Write(Encoding.UTF8.GetBytes(columnNames.ToString()), 0, columnNames.Length);
                SendConsoleLine(columnNames);
                Debug.Print(columnNames.ToString());
            }
            catch (Exception)
            {
                engFileOpen = false;
            }
        }

        #region singleton declaration approach no.2

        /// <summary>
        /// The static constructor stops the type from being marked beforefieldinit, so static
        /// fields are set up on first use of the type.
        /// </summary>
        static EngrLogger()
        {
            // Explicit static constructor to tell C# compiler not to mark type as beforefieldinit
        }

        #endregion singleton declaration approach no.2
    }
}
