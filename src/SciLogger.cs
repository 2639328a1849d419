/*
 * Collects one tab-separated row per sample cycle from several instruments and writes it to a .msg
 * file, along with header, CP data, footer and GPS lines; free-form lines go to a .log file.
 * startNewSampleCycle resets each instrument's columns to NaN placeholders, sets get and wait
 * flags from a bitmask and sends sample commands. Instrument handlers then call postSample, which
 * fills a column and writes the row once every requested instrument has reported. endSampleCycle
 * writes whatever is still pending and clears all flags. openNewMsgFile must run first, because it
 * resolves the instrument singletons and creates the file queue.
 */
using System;
using System.Text;
using System.Threading;
using System.IO;
using System.IO.Ports;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;
using SWModules;
using static HWModules.gpsUBlox;

namespace HWModules
{
	// This static class implements a science data logger. It's main purpose is to log data at a fixed rate when 
	// CPEngineMode is Science and no profiles are being run. It also logs other data as requested.

	public static class SciLogger
	{
		/// <summary>
		/// Each value is a bit position in the list passed to startNewSampleCycle: Ctd is bit 0
		/// (mask 1) and Radiometer is bit 5 (mask 32).
		/// </summary>
		public enum Instrument
		{
			Ctd = 0,
			Optode = 1,
			Ph = 2,
			NO3 = 3,
			Flbb = 4,
			Radiometer = 5
		}

		const byte tab = 0x09;
		private static CTD1 ctd1 = null;
		private static FLBB1 flbb1 = null;
		private static MSC1 msc1 = null;
		private static Optode1 optode1 = null;
		private static Radiometer1 radiometer1 = null;

		private static StringBuilder msgFileName = new StringBuilder(64);
		private static StringBuilder logFileName = new StringBuilder(64);
		/// <summary>
		/// Written after the header; a row from writeSample fills these 17 columns in order: label,
		/// timestamp, three CTD, three optode, pH, NO3, three FLBB and four OCR values.
		/// </summary>
		private static byte[] colNames = System.Text.Encoding.UTF8.GetBytes(
			"$ Comment\tDate Time\tpres (dBar)\ttemp (degC)\tsal (ppt)\tTopt (degC)\tTPhase (deg)\tRPhase (deg)\tpH (V)\tNO3 (V)\tFSig (counts)\tBbSig (counts)\tTSig (counts)\tOCR Ch1 (uW/cm2/nm)\tOCR Ch2\tOCR Ch3\tOCR Ch4\r\n");			
		/// <summary>
		/// Scratch buffer shared by almost every method; each one clears it before use, so its
		/// content holds only until the next such call.
		/// </summary>
		static StringBuilder sbTemp = new StringBuilder(2000);
		static readonly byte[] CRLF = new byte[] {0x0D, 0x0A};

		static FileQueue _fileQ;
		/// <summary>
		/// One record, refilled by EnqueueFileForXfer for every file name.
		/// </summary>
		static QRecord _qRecord = new QRecord(128, null);
		/// <summary>
		/// Text written at close until updateLatLon supplies a position.
		/// </summary>
		private static StringBuilder gpsPositionSB = new StringBuilder("Lon Lat numSats gpsFixTime TTFF:\t no fix");

		static FileStream msgFile;
		static FileStream logFile;
		static bool msgFileOpen = false;
		static bool logFileOpen = false;

		static StringBuilder msgFileFooter = new StringBuilder(1024);
		static StringBuilder msgFileHeader = new StringBuilder(1024);
		static StringBuilder cpData = new StringBuilder(2048);

		/// <summary>
		/// Columns of the current row; they hold NaN placeholders from startNewSampleCycle until
		/// postSample replaces them.
		/// </summary>
		static StringBuilder ctdSB = new StringBuilder(32);
		static StringBuilder optodeSB = new StringBuilder(64);
		static StringBuilder phSB = new StringBuilder(16);
		static StringBuilder no3SB = new StringBuilder(16);
		static StringBuilder flbbSB = new StringBuilder(16);
		static StringBuilder ocrSB = new StringBuilder(16);

		/// <summary>
		/// got flags mark readings received this cycle, get flags mark instruments still awaited,
		/// and the waitFor flags hold pH and NO3 back until the first CTD reading arrives.
		/// </summary>
		static bool gotCTD = false;
		static bool gotOptode = false;
		static bool gotPH = false;
		static bool gotNO3 = false;
		static bool gotFLBB = false;
		static bool gotRadiometer = false;

		public static bool getCTD = false;
		public static bool getOptode = false;
		public static bool getPH = false;
		public static bool waitForCTDThenGetPH = false;
		public static bool getNO3 = false;
		public static bool waitForCTDThenGetNO3 = false;
		public static bool getFLBB = false;
		public static bool getRadiometer = false;

		/// <summary>
		/// Counts of cycles in which a requested instrument never reported; they are never reset
		/// here and are only logged.
		/// </summary>
		static int missedCTD = 0;
		static int missedOptode = 0;
		static int missedPH = 0;
		static int missedNO3 = 0;
		static int missedFLBB = 0;
		static int missedOCR = 0;

		public static bool sampleInProgress = false;
		static StringBuilder sampleStartTimeStamp = new StringBuilder(32);

		/// <summary>
		/// Latest CTD values from setCTDValues, passed to msc1 when pH or NO3 sampling is released;
		/// MaxValue and the year-2000 time stand until the first call.
		/// </summary>
		static float postedCTDPressure = float.MaxValue;
		static float postedCTDTemperature = float.MaxValue;
		static float postedCTDSalinity = float.MaxValue;
		static DateTime postedCTDTimestamp = new DateTime(2000, 1, 1);
		
		public static StringBuilder CurrentState { get; set; }

		static StringBuilder returnSB = new StringBuilder(32);

		/// <summary>
		/// The first call resolves the instrument singletons and creates _fileQ, which sampling and
		/// EnqueueFileForXfer depend on. An already open file is closed first, which writes its GPS
		/// line and footer. If the stream cannot be opened, the error is logged and msgFileOpen
		/// stays false.
		/// </summary>
		public static void openNewMsgFile()
		{
			object[] parms = {"Opening new msg file"};
			EngrLogger.writeToColumns(parms);

			if (ctd1 == null)
			{
				ctd1 = CTD1.Instance;
				flbb1 = FLBB1.Instance;
				msc1 = MSC1.Instance;
				optode1 = Optode1.Instance;
				radiometer1 = Radiometer1.Instance;
				_fileQ = new FileQueue();
			}

			if (msgFileOpen)
			{
				closeMsgFile();
				msgFileOpen = false;
			}

			// Reset buffers
			msgFileFooter.Clear();
			// The footer and CP buffers restart for each file with their section headings, and
			// lines added later by appendToMsgFooter and appendCPData follow them.
			msgFileFooter.Append("$ Profile details\r\n");
			msgFileFooter.Append("$ Date Time\tComment\tPres (dBar)\tBel Pos (mm)\tBus Volt\tBus Cur (mA)\r\n");

			cpData.Clear();
			cpData.Append("$ CP Data\r\n");

			msgFileName.Clear();
			// The .msg and .log files share EngrLogger.fileNameBase and differ only in extension.
			msgFileName.Append(EngrLogger.fileNameBase);
			msgFileName.Append(".msg");
			try 
			{ 
				msgFile = new FileStream(msgFileName.ToString(), FileMode.OpenOrCreate, FileAccess.Write); 
				msgFileOpen = true;
			}
			catch
			{
				parms = new object[] {"Error opening .msg File"};
				EngrLogger.writeToColumns(parms);
			}
		}

		/// <summary>
		/// Writes the GPS line between line breaks, then the buffered footer, then closes; does
		/// nothing when no file is open.
		/// </summary>
		public static void closeMsgFile()
		{
			if (msgFileOpen)
			{
				// Write out GPS position
				msgFile.Write(CRLF, 0, CRLF.Length);
				msgFile.Write(System.Text.Encoding.UTF8.GetBytes(gpsPositionSB.ToString()), 0, gpsPositionSB.Length);
				msgFile.Write(CRLF, 0, CRLF.Length);

				// Write footer to msg file
				writeMsgFooter();

				EngrLogger.writeToColumns(new object[] {"Closing .msg File"});
				msgFile.Close();
				msgFileOpen = false;
			}
		}

		/// <summary>
		/// Works like openNewMsgFile: an open log is closed first, and a failed open is logged and
		/// leaves logFileOpen false.
		/// </summary>
		public static void openNewLogFile()
		{
			object[] parms = {"Opening new log file"};
			EngrLogger.writeToColumns(parms);

			if (logFileOpen)
			{
				closeLogFile();
				logFileOpen = false;
			}

			logFileName.Clear();
			logFileName.Append(EngrLogger.fileNameBase);
			logFileName.Append(".log");
			try 
			{ 
				logFile = new FileStream(logFileName.ToString(), FileMode.OpenOrCreate, FileAccess.Write);
				logFileOpen = true;
			}
			catch
			{
				parms = new object[] {"Error opening .log File"};
				EngrLogger.writeToColumns(parms);
			}
		}

		public static void closeLogFile()
		{
			if (logFileOpen)
			{
				EngrLogger.writeToColumns(new object[] {"Closing .log File"});
				logFile.Close();
				logFileOpen = false;
			}
		}

		/// <summary>
		/// The line is echoed to the engineering log and buffered with a CRLF; it reaches the file
		/// only when closeMsgFile runs.
		/// </summary>
		public static void appendToMsgFooter(StringBuilder newLine)
		{
			sbTemp.Clear();
			sbTemp.Append("Append to msg footer: ");
			sbTemp.Append(newLine);
			EngrLogger.writeToColumns(new object[] {sbTemp});

			msgFileFooter.Append(newLine);
			msgFileFooter.Append("\r\n");
		}

		/// <summary>
		/// Called only from closeMsgFile, so msgFile is open when it runs.
		/// </summary>
		private static void writeMsgFooter()
		{
			EngrLogger.writeToColumns(new object[] {"Writing Footer to msg File"});
			msgFile.Write(System.Text.Encoding.UTF8.GetBytes(msgFileFooter.ToString()), 0, msgFileFooter.Length);
			msgFile.Flush();
		}

		/// <summary>
		/// Header lines get the "$ " prefix used for comment lines and stay in memory until
		/// writeMsgHeader.
		/// </summary>
		public static void appendToMsgHeader(StringBuilder newLine)
		{
			sbTemp.Clear();
			sbTemp.Append("Append to msg header: ");
			sbTemp.Append(newLine);
			EngrLogger.writeToColumns(new object[] {sbTemp});

			msgFileHeader.Append("$ ");
			msgFileHeader.Append(newLine);
			msgFileHeader.Append("\r\n");
		}

		/// <summary>
		/// Needs an open msgFile. Call it before any sample row so that the header and column names
		/// come before the data.
		/// </summary>
		public static void writeMsgHeader()
		{
			EngrLogger.writeToColumns(new object[] {"Writing Header to msg File"});
			msgFile.Write(SafeEncoding.UTF8.GetBytes(msgFileHeader.ToString()), 0, msgFileHeader.Length);
			msgFile.Write(colNames, 0, colNames.Length);
			msgFile.Flush();
		}

		/// <summary>
		/// The decoded bytes are buffered in cpData for writeCPData and echoed to the engineering
		/// log.
		/// </summary>
		public static void appendCPData(Byte[] inBytes)
		{
			sbTemp.Clear();
			sbTemp.Append(SafeEncoding.GetChars(inBytes));
			cpData.Append(sbTemp);
			sbTemp.Clear();
			sbTemp.Append("Appending CP Data: ");
			sbTemp.Append(SafeEncoding.GetChars(inBytes));
			EngrLogger.writeToColumns(new object[] {sbTemp});
		}

		public static void writeCPData()
		{
			EngrLogger.writeToColumns(new object[] {"Writing CP data to msg File"});
			// The closing marker is appended before the write, so the written block always ends
			// with it.
			appendCPData(System.Text.Encoding.UTF8.GetBytes("$ End of CP data\r\n"));
			msgFile.Write(System.Text.Encoding.UTF8.GetBytes(cpData.ToString()), 0, cpData.Length);
			msgFile.Flush();
		}

		/// <summary>
		/// Tests bit 2^instr of the list. Example: list 5 (binary 101) with Ph (2) gives mask 4,
		/// and 4 &amp; 5 = 4, so the result is true; with Optode (1) the mask is 2, and 2 &amp; 5 =
		/// 0, so the result is false.
		/// </summary>
		static bool sampleMe(Instrument instr, int instrList)
		{
			// Return true if instrument value in list
			if ((((int) Math.Pow(2.0, (int) instr)) & instrList) > 0) return true;
			else return false;	// not on the list
		}

		/// <summary>
		/// Acts only at the surface, at park, while ascending or at anchor; in any other state
		/// nothing is reset, requested or sent.
		/// </summary>
		public static void startNewSampleCycle(int instrumentList)
		{
			if (SV.CurrentState == CPFStates.AtSurface || SV.CurrentState == CPFStates.AtPark || 
				SV.CurrentState == CPFStates.Ascending || SV.CurrentState == CPFStates.AtAnchor)
			{
				object[] parms = {"Starting New SciLogger Sample Cycle"};
				EngrLogger.writeToColumns(parms);

				// Reset data buffers
				ctdSB.Clear();
				// Each placeholder holds as many NaN values as the instrument has columns, so a
				// missing instrument keeps the row width intact.
				ctdSB.Append("NaN\tNaN\tNaN");
				gotCTD = false;

				optodeSB.Clear();
				optodeSB.Append("NaN\tNaN\tNaN");
				gotOptode = false;
				
				phSB.Clear();
				phSB.Append("NaN");
				gotPH = false;
				
				no3SB.Clear();
				no3SB.Append("NaN");
				gotNO3 = false;

				flbbSB.Clear();
				flbbSB.Append("NaN\tNaN\tNaN");
				gotFLBB = false;

				ocrSB.Clear();
				ocrSB.Append("NaN\tNaN\tNaN\tNaN");
				gotRadiometer = false;

				sampleStartTimeStamp.Clear();
				// The row carries this start time, however late its readings arrive.
				sampleStartTimeStamp.Append(DateTime.Now.ToString("yyyy-MMM-ddTHH:mm:ssZ"));

				if (sampleMe(Instrument.Ctd, instrumentList))
				{
					getCTD = true;
					// In CP mode only the getCTD flag is set and no command goes out; otherwise
					// the CTD gets a CRLF, a one-second pause and then the PTS request.
					if (!SV.InCPMode)
					{
						ctd1.sendCRLF();
						Thread.Sleep(1000);
						ctd1.sendPTS();
						parms = new object[] {"Sci Logger sample CTD pts"};
						EngrLogger.writeToColumns(parms);
					}
				}
				else getCTD = false;

				if (sampleMe(Instrument.Optode, instrumentList))
				{
					getOptode = true;
					optode1.doSample();
					parms = new object[] {"Sci Logger sample Optode"};
					EngrLogger.writeToColumns(parms);
				}
				else getOptode = false;
				
				// Either bit sets both wait flags, so a cycle asking for pH or NO3 waits for both
				// readings. Neither is requested here; postSample releases them when the CTD
				// reading arrives.
				if (sampleMe(Instrument.Ph, instrumentList) || sampleMe(Instrument.NO3, instrumentList))
				{
					waitForCTDThenGetPH = true;
					waitForCTDThenGetNO3 = true;
					parms = new object[] {"Sci Logger set wait for CTD then sample pH and NO3 true"};
					EngrLogger.writeToColumns(parms);
				}
				else
				{
					getPH = false;
					getNO3 = false;
					waitForCTDThenGetPH = false;
					waitForCTDThenGetNO3 = false;
				}

				if (sampleMe(Instrument.Flbb, instrumentList))
				{
					getFLBB = true;
					flbb1.sendRunCmd();
					parms = new object[] {"Sci Logger sample FLBB"};
					EngrLogger.writeToColumns(parms);
				}
				else getFLBB = false;

				if (sampleMe(Instrument.Radiometer, instrumentList))
				{
					getRadiometer = true;
					radiometer1.sendPollSample();
					parms = new object[] {"Sci Logger sample Radiometer"};
					EngrLogger.writeToColumns(parms);
				}
				else getRadiometer = false;
				
				// A list with no known bits leaves sampleInProgress false, so endSampleCycle
				// writes no row.
				if (getCTD || getFLBB || waitForCTDThenGetPH || getRadiometer || getOptode || waitForCTDThenGetNO3) 
					sampleInProgress = true;
			}
		}

		/// <summary>
		/// A row still pending is written with whatever arrived and NaN elsewhere, which also logs
		/// the missed instruments. All flags are then cleared, so a post that arrives late finds
		/// writeIt false and writes nothing.
		/// </summary>
		public static void endSampleCycle()
		{
			object[] parms = {"Ending SciLogger Sample Cycle"};
			EngrLogger.writeToColumns(parms);

			if (sampleInProgress) writeSample();
			gotCTD = false;
			gotOptode = false;
			gotPH = false;
			gotNO3 = false;
			gotFLBB = false;
			gotRadiometer = false;

			getCTD = false;
			getOptode = false;
			getPH = false;
			getNO3 = false;
			waitForCTDThenGetPH = false;
			waitForCTDThenGetNO3 = false;
			getFLBB = false;
			getRadiometer = false;
			sampleInProgress = false;
		}

		/// <summary>
		/// Unlike startNewSampleCycle, this also accepts Descending. The state picks the row label;
		/// in other states nothing is written and sampleInProgress keeps its value.
		/// </summary>
		public static void writeSample()
		{
			sbTemp.Clear();

			if (SV.CurrentState == CPFStates.AtSurface || SV.CurrentState == CPFStates.AtPark || 
				SV.CurrentState == CPFStates.Descending || SV.CurrentState == CPFStates.Ascending || 
				SV.CurrentState == CPFStates.AtAnchor)
			{
				object[] parms = {"Writing sample to msg file"};
				EngrLogger.writeToColumns(parms);

				if (SV.CurrentState == CPFStates.AtAnchor) sbTemp.Append("Anchor pt: ");
				else if (SV.CurrentState == CPFStates.AtPark) sbTemp.Append("Park pt: ");
				else if (SV.CurrentState == CPFStates.AtSurface) sbTemp.Append("Surface pt: ");
				else if (SV.CurrentState == CPFStates.Ascending) sbTemp.Append("Ascend pt: ");
				else if (SV.CurrentState == CPFStates.Descending) sbTemp.Append("Decend pt: ");
				sbTemp.Append('\t');
				sbTemp.Append(sampleStartTimeStamp);
				sbTemp.Append('\t');
				sbTemp.Append(ctdSB);
				sbTemp.Append('\t');
				sbTemp.Append(optodeSB);
				sbTemp.Append('\t');
				sbTemp.Append(phSB);
				sbTemp.Append('\t');
				sbTemp.Append(no3SB);
				sbTemp.Append('\t');
				sbTemp.Append(flbbSB);
				sbTemp.Append('\t');
				sbTemp.Append(ocrSB);
				// The row goes to the engineering log before the CRLF is added.
				parms = new object[] {sbTemp};
				EngrLogger.writeToColumns(parms);
				sbTemp.Append("\r\n");

				msgFile.Write(System.Text.Encoding.UTF8.GetBytes(sbTemp.ToString()), 0, sbTemp.Length);
				msgFile.Flush();
				
				// A get flag still set here means that instrument never reported, because
				// postSample clears each flag when its reading arrives.
				if (getCTD)
				{
					if (!gotCTD)
					{
						missedCTD++;
						sbTemp.Clear();
						sbTemp.Append("ERROR: Missed CTD message ");
						sbTemp.Append(missedCTD);
						parms = new object[]{sbTemp};
						EngrLogger.writeToColumns(parms);
					}
				}

				if (getOptode)
				{
					if (!gotOptode)
					{
						missedOptode++;
						sbTemp.Clear();
						sbTemp.Append("ERROR: Missed Optode message ");
						sbTemp.Append(missedOptode);
						parms = new object[]{sbTemp};
						EngrLogger.writeToColumns(parms);
					}
				}

				if (getPH)
				{
					if (!gotPH)
					{
						missedPH++;
						sbTemp.Clear();
						sbTemp.Append("ERROR: Missed PH message ");
						sbTemp.Append(missedPH);
						parms = new object[]{sbTemp};
						EngrLogger.writeToColumns(parms);
					}
				}

				if (getNO3)
				{
					if (!gotNO3)
					{
						missedNO3++;
						sbTemp.Clear();
						sbTemp.Append("ERROR: Missed NO3 message ");
						sbTemp.Append(missedNO3);
						parms = new object[]{sbTemp};
						EngrLogger.writeToColumns(parms);
					}
				}

				if (getFLBB)
				{
					if (!gotFLBB)
					{
						missedFLBB++;
						sbTemp.Clear();
						sbTemp.Append("ERROR: Missed FLBB message ");
						sbTemp.Append(missedFLBB);
						parms = new object[]{sbTemp};
						EngrLogger.writeToColumns(parms);
					}
				}

				if (getRadiometer)
				{
					if (!gotRadiometer)
					{
						missedOCR++;
						sbTemp.Clear();
						sbTemp.Append("ERROR: Missed OCR message ");
						sbTemp.Append(missedOCR);
						parms = new object[]{sbTemp};
						EngrLogger.writeToColumns(parms);
					}
				}
				
				// Clearing this stops endSampleCycle from writing the same row again.
				sampleInProgress = false;
			}
		}

		/// <summary>
		/// Only stores values and leaves ctdSB alone. postSample passes on whatever was stored
		/// last, so call this before posting the CTD sample if msc1 should get the matching
		/// reading.
		/// </summary>
		public static void setCTDValues(SBE41CTD.PTSRecord ptsRecord)
		{
			postedCTDPressure = ptsRecord.pressure;
			postedCTDTemperature = ptsRecord.temperature;
			postedCTDSalinity = ptsRecord.salinity;
			postedCTDTimestamp = ptsRecord.timeStamp;
		}


		/// <summary>
		/// Stores one instrument's text in its column, then checks whether any requested instrument
		/// is still outstanding.
		/// </summary>
		public static void postSample(Instrument sample, StringBuilder sampleSB)
		{
			// Only a post that comes while a requested instrument is outstanding can write the row:
			// a late sample, or one with no cycle, writes none.
			Boolean writeIt = getCTD || getFLBB || getNO3 || getRadiometer || getOptode || getPH;
			switch (sample)
			{
				// Only the first CTD reading in a cycle is kept. It releases any waiting pH and
				// NO3 request and gives msc1 the posted CTD values, with the timestamp converted
				// to POSIX time.
				case Instrument.Ctd:
					if (!gotCTD)
					{
						if (waitForCTDThenGetNO3)
						{
							getNO3 = true;
							SV.SamplePHandN3 = true;	// Gives msc1 collect data to use for pH and NO3 sampling...
							waitForCTDThenGetNO3 = false;
						}
						if (waitForCTDThenGetPH)
						{
							getPH = true;
							SV.SamplePHandN3 = true;	// Gives msc1 collect data to use for pH and NO3 sampling...
							waitForCTDThenGetPH = false;
						}
						if (getPH || getNO3) msc1.SetCTDValues(Utils.dateTimeToPosixTime(postedCTDTimestamp), 
							postedCTDTemperature, postedCTDSalinity, postedCTDPressure);
						ctdSB.Clear();
						ctdSB.Append(sampleSB);
						gotCTD = true;
					}
					break;
				// Fields 3, 5 and 6 are parsed in separate try blocks. A field that fails leaves
				// empty text between tabs, so the columns stay aligned; gotFLBB is set only when
				// the first field parses.
				case Instrument.Flbb:
					flbbSB.Clear();
					sbTemp.Clear();
					sbTemp.Append(sampleSB);
					try
					{
						returnSB.Clear();
						Utils.getField(sampleSB, ',', 3, ref returnSB);
						flbbSB.Append(returnSB);		// FLBB Thermistor counts
						gotFLBB = true;
						getFLBB = false;
					}
					catch
					{
						object[] parms = {"Error parsing flbb Topt"};
						EngrLogger.writeToColumns(parms);						
					}
					flbbSB.Append('\t');
					try
					{				
						returnSB.Clear();
						Utils.getField(sampleSB, ',', 5, ref returnSB);
						flbbSB.Append(returnSB);		// FLBB Backscatter counts
					}
					catch
					{
						object[] parms = {"Error parsing flbb TCPhase"};
						EngrLogger.writeToColumns(parms);						
					}
					flbbSB.Append('\t');
					try
					{
						returnSB.Clear();
						Utils.getField(sampleSB, ',', 6, ref returnSB);
						flbbSB.Append(returnSB);		// FLBB Fluorescence counts
					}
					catch
					{
						object[] parms = {"Error parsing flbb TCPhase"};
						EngrLogger.writeToColumns(parms);						
					}
						
					break;
				// NO3 and pH text is stored as received without parsing, and a later post replaces
				// an earlier one.
				case Instrument.NO3:
					no3SB.Clear();
					no3SB.Append(sampleSB);
					gotNO3 = true;
					break;
				// Channels are fields 1 to 4; gotRadiometer depends only on field 1.
				case Instrument.Radiometer:
					ocrSB.Clear();
					sbTemp.Clear();
					sbTemp.Append(sampleSB);
					try
					{
						returnSB.Clear();
						Utils.getField(sampleSB, ',', 1, ref returnSB);
						ocrSB.Append(returnSB);		// OCR Ch 1
						gotRadiometer = true;
					}
					catch 
					{
						object [] parms = {"Error parsing ocr Ch1"};
						EngrLogger.writeToColumns(parms);
					}
					ocrSB.Append('\t');
					try
					{
						returnSB.Clear();
						Utils.getField(sampleSB, ',', 2, ref returnSB);
						ocrSB.Append(returnSB);		// OCR Ch2
					}
					catch 
					{
						object [] parms = {"Error parsing ocr Ch2"};
						EngrLogger.writeToColumns(parms);
					}
					ocrSB.Append('\t');
					try
					{
						returnSB.Clear();
						Utils.getField(sampleSB, ',', 3, ref returnSB);
						ocrSB.Append(returnSB);		// OCR Ch3
					}
					catch 
					{
						object [] parms = {"Error parsing ocr Ch3"};
						EngrLogger.writeToColumns(parms);
					}
					ocrSB.Append('\t');
					try
					{
						returnSB.Clear();
						Utils.getField(sampleSB, ',', 4, ref returnSB);
						ocrSB.Append(returnSB);		// OCR Ch4
					}
					catch 
					{
						object [] parms = {"Error parsing ocr Ch4"};
						EngrLogger.writeToColumns(parms);
					}

					break;

				// Fields 3, 5 and 7 fill the optode columns; gotOptode depends only on field 3.
				case Instrument.Optode:
					optodeSB.Clear();
					sbTemp.Clear();
					sbTemp.Append(sampleSB);
					try
					{
						returnSB.Clear();
						Utils.getField(sampleSB, ',', 3, ref returnSB);
						optodeSB.Append(returnSB);
						gotOptode = true;
						getOptode = false;
					}
					catch
					{
						object[] parms = {"Error parsing optode Topt"};
						EngrLogger.writeToColumns(parms);						
					}
					optodeSB.Append('\t');
					try
					{				
						returnSB.Clear();
						Utils.getField(sampleSB, ',', 5, ref returnSB);
						optodeSB.Append(returnSB);
					}
					catch
					{
						object[] parms = {"Error parsing optode TCPhase"};
						EngrLogger.writeToColumns(parms);						
					}
					optodeSB.Append('\t');
					try
					{
						returnSB.Clear();
						Utils.getField(sampleSB, ',', 7, ref returnSB);
						optodeSB.Append(returnSB);
					}
					catch
					{
						object[] parms = {"Error parsing optode C2RPhase"};
						EngrLogger.writeToColumns(parms);						
					}
						
					break;

				case Instrument.Ph:
					phSB.Clear();
					phSB.Append(sampleSB);
					gotPH = true;
					break;
				default:
					// Reached only by an integer cast outside the enum's values.
					throw new Exception("Unknown sample type sent");
			}
			
			
			// Each outstanding instrument that has reported is cleared, and any one still missing
			// blocks the write. Example: with list 13 (CTD, pH, NO3), the CTD post releases getPH
			// and getNO3 and clears getCTD, but the write is blocked; the pH post still leaves NO3
			// unmet; the NO3 post clears the last flag and writes the row.
			if (getCTD)
			{
				if (gotCTD) getCTD = false;
				else writeIt = false;
			}
			if (getFLBB)
			{
				if (gotFLBB) getFLBB = false;
				else writeIt = false;
			}
			if (getNO3)
			{
				if (gotNO3) getNO3 = false;	
				else writeIt = false;
			}
			if (getRadiometer)
			{
				if (gotRadiometer) getRadiometer = false;
				else writeIt = false;
			}
			if (getOptode)
			{
				if (gotOptode) getOptode = false;
				else writeIt = false;
			}
			if (getPH)
			{
				if (gotPH) getPH = false;
				else writeIt = false;
			}
				
			// Last sample?
			if (writeIt) writeSample();
		}

		/// <summary>
		/// Writes a "$ "-prefixed line at once; needs an open msg file.
		/// </summary>
		public static void writeMsgComment(StringBuilder inComment)
		{
			sbTemp.Clear();
			sbTemp.Append("$ ");
			sbTemp.Append(inComment);
			sbTemp.Append("\r\n");
			msgFile.Write(System.Text.Encoding.UTF8.GetBytes(sbTemp.ToString()), 0, sbTemp.Length);
			msgFile.Flush();
		}

		/// <summary>
		/// Needs an open log file; each line is flushed as it is written.
		/// </summary>
		public static void writeToLog(StringBuilder inLine)
		{
			sbTemp.Clear();
			sbTemp.Append(inLine);
			sbTemp.Append("\r\n");
			logFile.Write(System.Text.Encoding.UTF8.GetBytes(sbTemp.ToString()), 0, sbTemp.Length);
			logFile.Flush();	// Important for not regular shutdowns
		}

		/// <summary>
		/// An open file is closed first, which writes the GPS line and footer into it. It is then
		/// printed and reopened in Append mode, so later writes follow the footer. A closed file is
		/// read back under the last name used.
		/// </summary>
		public static void printLastMsgFile()
		{
			if (msgFileOpen)
			{
				closeMsgFile();
				msgFileOpen = false;
				StreamReader sr = new StreamReader(msgFileName.ToString());
				string line;
				while ((line = sr.ReadLine()) != null) Debug.Print(line);
				sr.Close();
				msgFile = new FileStream(msgFileName.ToString(), FileMode.Append, FileAccess.Write);
				msgFileOpen = true;
			}
			else
			{
				StreamReader sr = new StreamReader(msgFileName.ToString());
				string line;
				while ((line = sr.ReadLine()) != null) Debug.Print(line);
				sr.Close();
			}
		}


		/// <summary>
		/// The name is UTF-8 encoded into the shared record, Update is called, and the record is
		/// queued.
		/// </summary>
		public static void EnqueueFileForXfer(string name)
		{
			_qRecord.byteArray = System.Text.Encoding.UTF8.GetBytes(name);
			_qRecord.Update();
			_fileQ.Enqueue(_qRecord);
			sbTemp.Clear().Append("Enqueueing File for Transfer: ").Append(name);
			EngrLogger.writeToColumns(new object[] { sbTemp });
		}

		public static QRecord DequeueLastFileClosed  // this blocks
		{
			get
			{
				return _fileQ.Dequeue();
			}
		}


		/// <summary>
		/// Each search starts just after the previous hit and stops early when none is found.
		/// Example: n = 3 with ',' in "a,b,c" finds two commas, then -1, so the result is false. An
		/// n of 0 or less returns true.
		/// </summary>
		private static bool numberOfCharsInByteArray(int n, char testChar, Byte[] byteArray)
		{
			// Routine to return true if there are n characters in byteArray
			// else return false
			Int32 charCount = 0;
			Int32 charLocation = -1;
			for (Int32 x = 0; x < n; x++)
			{
				charLocation = Array.IndexOf(byteArray, (Byte) testChar, charLocation + 1 );
				if (charLocation < 0) break;
				charCount++;
			}
			if (charCount >= n ) return true;
			else return false;
		}

		/// <summary>
		/// Replaces the GPS line, ending it with a tab. It is written only by closeMsgFile, so the
		/// file gets the last update before closing.
		/// </summary>
		public static void updateLatLon(GPSPosition position)
		{
			gpsPositionSB.Clear();
			gpsPositionSB.Append("Lon Lat numSats gpsFixTime TTFF:\t");
			gpsPositionSB.Append(position.lonSB);
			gpsPositionSB.Append('\t');
			gpsPositionSB.Append(position.latSB);
			gpsPositionSB.Append('\t');
			gpsPositionSB.Append(position.numSats);
			gpsPositionSB.Append('\t');
			gpsPositionSB.Append(position.gpsTimeOfFix);
			gpsPositionSB.Append('\t');
			gpsPositionSB.Append(position.gpsTTFF);
			gpsPositionSB.Append('\t');
		}
	}
}
