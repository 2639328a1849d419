using System;
using System.Threading;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;
using GHI.Processor;
using GHI.Utilities;
using System.Text;
using SWModules;

namespace HWModules
{
	public class gpsUBlox : I2CPortBase
	{
		private const byte dPoint = 46, comma = 44, nullByte = 0, //.  ,  0
										   north = 78, south = 83, //N  S
										   east = 69, west = 87; //E  W

        private MotherBoard motherboard = MotherBoard.Instance;
        public gpsUBlox(I2CDevice.Configuration config, int slotNum)
            : base(config, slotNum)
        {
            latestPosition.latSB = new StringBuilder(16);
            latestPosition.lonSB = new StringBuilder(16);
            latestPosition.numSats = -1;
            latestPosition.gpsTimeOfFix = new StringBuilder(16);
            latestPosition.gpsTTFF = new TimeSpan();
            latestPosition.rawMessage = new StringBuilder(256);
            latestSVStatus.rawMessage = new StringBuilder(512);
        }

		public void powerUp()
        {
	    	EngrLogger.writeToColumns("Powering up GPS");
			motherboard.EnableChannelPower(MotherBoard.ChannelNames.GPSChannel);
		}

		public void powerDown()
        {	            
	    	EngrLogger.writeToColumns("Powering down GPS");
			motherboard.DisableChannelPower(MotherBoard.ChannelNames.GPSChannel);
		}

        #region PUBX,04 - setGPSTime
        static DateTime pubx04DateTime;
		static StringBuilder pubx04ReturnSB = new StringBuilder(128);
		static byte[] pubx04ReturnBytes = new byte[128];
		static readonly byte[] commandPUBX04 = System.Text.Encoding.UTF8.GetBytes("$PUBX,04*37\r\n");
		static readonly byte[] bytesPUBX04 = System.Text.Encoding.UTF8.GetBytes("UBX,04");

		static TimeSpan GPSminusRTCTimeSpan = new TimeSpan();
		static TimeSpan GPSminusLocalTimeSpan = new TimeSpan();
		static TimeSpan RTCminusLocalTimeSpan = new TimeSpan();
		static TimeSpan nanTimeSpan = new TimeSpan(TimeSpan.MaxValue.Ticks);
        /// <summary>
        /// Up to three tries; the first reply that has the PUBX,04 prefix ends the loop, whatever
        /// its year.
        /// </summary>
        public void synchToGPSTime()
        {

            // MaxValue stands for "not measured", so a run with no usable reply leaves both
            // offsets marked as unset.
            GPSminusRTCTimeSpan = nanTimeSpan; //set to NaN so will know if not set in following loop
            GPSminusLocalTimeSpan = nanTimeSpan;
            for (int i = 0; i < 3; i++)
            {
                Array.Clear(pubx04ReturnBytes, 0, pubx04ReturnBytes.Length);
                pubx04ReturnSB.Clear();

                // The reply array is the shared I2C buffer, so the Array.Clear above clears the
                // buffer used for the previous reply.
                pubx04ReturnBytes = sendI2CCmd(commandPUBX04);
                
                if (Arrays.Contains(pubx04ReturnBytes, bytesPUBX04) >= 0)
                {
                    pubx04ReturnSB.Append(System.Text.Encoding.UTF8.GetChars(pubx04ReturnBytes));

                    // Fixed offsets into the reply, where index 0 is the first byte after the
                    // dropped bytes; hhmmss sits at 7..12 and ddmmyy at 17..22. A reply with a
                    // different layout gives wrong digits or an index exception.
                    int hr = (pubx04ReturnSB[7] - '0') * 10 + (pubx04ReturnSB[8] - '0');
                    int min = (pubx04ReturnSB[9] - '0') * 10 + (pubx04ReturnSB[10] - '0');
                    int sec = (pubx04ReturnSB[11] - '0') * 10 + (pubx04ReturnSB[12] - '0');

                    int dayOfMon = (pubx04ReturnSB[17] - '0') * 10 + (pubx04ReturnSB[18] - '0');
                    int mon = (pubx04ReturnSB[19] - '0') * 10 + (pubx04ReturnSB[20] - '0');
                    // Only two year digits are sent, so 2000 is added; for example "19" gives
                    // 2019.
                    int year = 2000 + (pubx04ReturnSB[21] - '0') * 10 + (pubx04ReturnSB[22] - '0');

                    // An earlier year is taken as the receiver having no valid date yet, so the
                    // RTC is used as the time source instead.
                    if (year >= 2018) //set local time and rtc to GPS time
                    {

                        pubx04DateTime = new DateTime(year, mon, dayOfMon, hr, min, sec);

                        // The offset is taken before SetLocalTime, because afterwards DateTime.Now
                        // already equals GPS time.
                        GPSminusLocalTimeSpan = pubx04DateTime - DateTime.Now;
                        Microsoft.SPOT.Hardware.Utility.SetLocalTime(pubx04DateTime);
						sbTemp.Clear();
						sbTemp.Append(DateTime.Now.ToString("yyyy-MMM-ddTHH:mm:ssZ"));
						sbTemp.Append('\t');
						sbTemp.Append("GPS minus Local Time = ");
						sbTemp.Append(GPSminusLocalTimeSpan.ToString());
						SciLogger.appendToMsgFooter(sbTemp);

                        // Read before SetDateTime for the same reason; after it the offset would
                        // be about zero.
                        GPSminusRTCTimeSpan = pubx04DateTime - RealTimeClock.GetDateTime();
                        RealTimeClock.SetDateTime(pubx04DateTime);
						sbTemp.Clear();
						sbTemp.Append(DateTime.Now.ToString("yyyy-MMM-ddTHH:mm:ssZ"));
						sbTemp.Append('\t');
						sbTemp.Append("GPS minus RTC Time = ");
						sbTemp.Append(GPSminusRTCTimeSpan.ToString());
						SciLogger.appendToMsgFooter(sbTemp);
                    }
                    else   // GPS year is incorrect
                    {
                        RTCminusLocalTimeSpan = RealTimeClock.GetDateTime() - DateTime.Now;
                        Microsoft.SPOT.Hardware.Utility.SetLocalTime(RealTimeClock.GetDateTime());
						sbTemp.Clear();
						sbTemp.Append(DateTime.Now.ToString("yyyy-MMM-ddTHH:mm:ssZ"));
						sbTemp.Append('\t');
						sbTemp.Append("RTC minus Local Time = ");
						sbTemp.Append(RTCminusLocalTimeSpan.ToString());
						SciLogger.appendToMsgFooter(sbTemp);
                    }
                    break;
                }
                // Runs only after a reply without the prefix, so local time falls back to the RTC
                // each time a try fails.
                Microsoft.SPOT.Hardware.Utility.SetLocalTime(RealTimeClock.GetDateTime());

                pubx04ReturnSB.Clear();
                pubx04ReturnSB.Append(System.Text.Encoding.UTF8.GetChars(pubx04ReturnBytes));

            }     //for i	
        }   //synchToGPSTime
        #endregion PUBX,04 - setGPSTime

        #region PUBX,00 Position
        static StringBuilder pubx00ReturnSB = new StringBuilder(128);
        static byte[] pubx00ReturnBytes = new byte[128];
        static readonly byte[] commandPUBX00 = Encoding.UTF8.GetBytes("$PUBX,00*33\r\n");
        static readonly byte[] bytesPUBX00 = Encoding.UTF8.GetBytes("UBX,00");
        public static byte[] latBytes = new byte[16];
        public static byte[] lonBytes = new byte[16];
        public static byte[] numSatsBytes = new byte[16];

        static byte[] fieldBytes = new byte[16];
        static byte[] decMinBytes = new byte[16];
        static byte[] degMinBytes = new byte[16];

        public static StringBuilder positionSB = new StringBuilder(64);

        static DateTime gpsTryTime = new DateTime(1900, 1, 1);
        static DateTime gpsFirstTryTime = new DateTime(1900, 1, 1);
        static TimeSpan gpsTryTimeSpan = new TimeSpan(0, 0, 30);
        static int gpsTryNum = 0;
        public struct GPSPosition
        {
            public System.Text.StringBuilder latSB, lonSB;
            public int numSats;
            public System.Text.StringBuilder gpsTimeOfFix;
            public System.TimeSpan gpsTTFF;
            public System.Text.StringBuilder rawMessage;
        }

        static GPSPosition gpsPosition = new GPSPosition();
        public GPSPosition latestPosition = new GPSPosition();

        /// <summary>
        /// Returns the satellite count when it is 4 or more, -1 after a poll with fewer, 0 while
        /// waiting, and -2 once the try count reaches maxNumTries, which also resets the count.
        /// </summary>
        public int getGPSPosition(int maxNumTries)
        {

            // Polls are at least 30 s apart; calls in between return right away without bus
            // traffic.
            if (DateTime.Now - gpsTryTime >= gpsTryTimeSpan)
            {
                // The first try's time starts the time-to-first-fix measurement that gpsTTFF
                // reports.
                if (gpsTryNum == 0)
                    gpsFirstTryTime = DateTime.Now;

				sbTemp.Clear();
				sbTemp.Append("Trying GPS get position try num: ");
				sbTemp.Append(gpsTryNum.ToString());
				sbTemp.Append(" of ");
				sbTemp.Append(maxNumTries.ToString());
				EngrLogger.writeToColumns(sbTemp);

                gpsPosition = getPUBX00Position();
                // At least 4 satellites are required; -1 from a parse failure also lands here.
                if (gpsPosition.numSats >= 4)
                {
                    latestPosition.gpsTTFF = (DateTime.Now - gpsFirstTryTime);
                    gpsTryNum = 0;
                    EngrLogger.writeToColumns("Succesful GPS getPosition");
                    return gpsPosition.numSats;
                }
                else   //num sats too low
                {
                    gpsTryTime = DateTime.Now;
                    gpsTryNum++;
                    return -1;
                }
            }
            else   //too early so wait
            {
                if (gpsTryNum >= maxNumTries)
                {
                    EngrLogger.writeToColumns("GPS get position exceeded max number of tries");
                    gpsTryNum = 0;
                    return -2;
                }
                else
                    return 0;

            }

        }   //getGPSPosition

        /// <summary>
        /// Tries PUBX,00 up to three times. If no reply has the prefix, numSats is -1 and the rest
        /// of latestPosition keeps the values of the last good parse.
        /// </summary>
        public GPSPosition getPUBX00Position()
        {
            latestPosition.numSats = -1;
            for (int i = 0; i < 3; i++)
            {
                pubx00ReturnBytes = sendI2CCmd(commandPUBX00);
                pubx00ReturnSB.Clear();
                pubx00ReturnSB.Append(System.Text.Encoding.UTF8.GetChars(pubx00ReturnBytes));
                if (Arrays.Contains(pubx00ReturnBytes, bytesPUBX00) >= 0)    //PUBX00 prefix found in message
                {
                    // Fills latestPosition directly, so the returned struct shares its
                    // StringBuilders with the public field.
                    parsePUBX00(pubx00ReturnBytes, ref latestPosition);
                    break;
                }
				sbTemp.Clear();
				sbTemp.Append("Try Number: ");
				sbTemp.Append(i.ToString());
				sbTemp.Append(";  Error getting GPS Position with PUBX,00");
                EngrLogger.writeToColumns(sbTemp);

            }   //for i

            sbTemp.Clear();
            sbTemp.Append("Got Position: lat = ");
            sbTemp.Append(latestPosition.latSB);
            sbTemp.Append("  lon = ");
            sbTemp.Append(latestPosition.lonSB);
            sbTemp.Append("   num sats = ");
            sbTemp.Append(latestPosition.numSats.ToString());
            EngrLogger.writeToColumns(sbTemp);
            return latestPosition;
        }   //getPUBX00Position
        #endregion PUBX,00 Position

        #region PUBX,03 Satellite status
        static StringBuilder pubx03ReturnSB = new StringBuilder(512);
        static byte[] pubx03ReturnBytes = new byte[512];
        static readonly byte[] commandPUBX03 = Encoding.UTF8.GetBytes("$PUBX,03*30\r\n");
        static readonly byte[] bytesPUBX03 = Encoding.UTF8.GetBytes("UBX,03");

        public struct SVStatus
        {
            public System.Text.StringBuilder rawMessage;
        }

        public SVStatus latestSVStatus = new SVStatus();
    
      
        public SVStatus getSatStatus()
        {
            // This clears the array that the next sendI2CCmd replaces, not the reply that gets
            // copied.
            Array.Clear(pubx03ReturnBytes, 0, pubx03ReturnBytes.Length);
            for (int i = 0; i < 3; i++)
            {
                pubx03ReturnBytes = sendI2CCmd(commandPUBX03);
                pubx03ReturnSB.Clear();
                pubx03ReturnSB.Append(System.Text.Encoding.UTF8.GetChars(pubx03ReturnBytes));
                if (Arrays.Contains(pubx03ReturnBytes, bytesPUBX03) >= 0)    //PUBX03 prefix found in message
                {
					sbTemp.Clear();
					sbTemp.Append("GPS Sat Status: ");
					sbTemp.Append(pubx03ReturnSB);
					EngrLogger.writeToColumns(sbTemp);
                    break;
                }
				sbTemp.Clear();
				sbTemp.Append("Try Number: ");
				sbTemp.Append(i.ToString());
				sbTemp.Append(";  Error getting GPS Sat Status with PUBX,03");
                EngrLogger.writeToColumns(sbTemp);

            }   //for i

            latestSVStatus.rawMessage.Clear();
            // Only the first 256 bytes are copied; the buffer is also 256 bytes, so the whole
            // reply fits.
            latestSVStatus.rawMessage.Append(System.Text.Encoding.UTF8.GetChars(pubx03ReturnBytes, 0, 256)); //append first 256 bytes
            return latestSVStatus;
        }   //getSatStatus
        #endregion PUBX,03 Satellite status

        private static StringBuilder sbTemp = new StringBuilder(128);

        #region parseGPSPUBX
        //Comp   NMEA  Description

        //UBX00  DM    Lat/Long Position Data

        /*
        Field Description                       Example Data Format Limits
        1 GPS UTC time in HHMMSS.SS format 161229.487    hhmmss.ss     000000.00-235959.99 (100 ns resolution) 6.2 Time of GPS fix determined by the UBX receiver.  

        2 Latitude 3722.46961270    ddmm.mmmmmm(deg.dec)/dddmm.mmmmmm(deg.dec)     0-9000000.000000 (1 ”Ás resolution) 11.6 Converted latitude in degrees                                                                                                   -538.07664840       

        3 Indicator for N/S latitude.  N         N char N or S 1.0 N = North 

        4 Longitude 12258.85663690  ddmm.mmmmmm(deg.dec)/dddmm.mmmmmm(deg.dec)     0-18000000.000000 (1 ”Ás resolution) 12.3 Converted longitude in degrees
        1758.09916650        

        5 Indicator for West / East longitude E         E char E or W 1.0 E = East.  

        6 Altitude above the GPS one ellipsoid (meters) 151.300     uint         223 85.9     

        7 Navigation status  G3  string Nav. M1 and Nav. M2 2 0 value refer to section 3.2   

        8 Horizontal accuracy estimate (m) 15.7  float      0 – 9999.9 (0.1 m)  19.9 This value is determined by the quality of the uncorrected GPS measurements.

        9 Vertical accuracy estimate (m)   2.9      float       0 - 9999.9 (0.1 m)  19.9 Vertical Positional 
                                                    Accuracy estimate is determined by the quality of the uncorrected GPS data (read only)

        10 Speed over ground (km/hr) 26.484  float 224 € 9999.999   9.4 

        11 Course over ground (deg) 178.7500000     float 224 € 360 17.2 In NMEA-GPGGA sentences this field is blank, because the Course Over Ground is reported in NMEA-GPRMC or NMEA-GPVTG sentences.      

        12 Vertical velocity (m/hr) 480450.0000  float       -999999.999 â€¦ 999999.999            224 18.4 

        13 Age of latest difference correction (send-out cycles elapsed) 4.0 float       0 - 99.0   

        11.9 

        14 HDOP 0.9 float       0.5 - 99.9       7.5 

        15 VDOP 1.6 float       0.5 - 99.9       7.5 

        16 TDOP 1.0 float       0.5 - 99.9       7.5 

        17 Number of satellites used in the solution     19   uint        0 - 99 6.0 

        18 DR used (0 or 1) 0   uint        0,1 1 This field is set to 0 or 1, which respectively indicates whether DR is being used for this position estimate.  

        20 Number of channels (14, etc.) 14  uint        0, 14, 42 4.0 
         
        */

        public void parsePUBX00(byte[] inBytes, ref GPSPosition position)
        {
            try
            {					
				// GPS time of fix
				Array.Clear(fieldBytes, 0, fieldBytes.Length);
				// The field index counts from 1 at the "$PUBX" field, so 2 is the UTC time, one
				// after the message id.
				SWModules.Utils.getField(inBytes, comma, 2, ref fieldBytes);
				position.gpsTimeOfFix.Clear();
				position.gpsTimeOfFix.Append(SafeEncoding.GetChars(fieldBytes));

				// lat and N/S, then lon and E/W
				Array.Clear(fieldBytes, 0, fieldBytes.Length);
				// Fields 3 and 4 are the latitude and N/S, joined with a space, for example
				// "3722.46961270 N".
				SWModules.Utils.getField(inBytes, comma, 3, ref fieldBytes);
				position.latSB.Clear();
				position.latSB.Append(SafeEncoding.GetChars(fieldBytes));
                position.latSB.Append(' ');
                Array.Clear(fieldBytes, 0, fieldBytes.Length);
				SWModules.Utils.getField(inBytes, comma, 4, ref fieldBytes);
				position.latSB.Append(SafeEncoding.GetChars(fieldBytes));

				Array.Clear(fieldBytes, 0, fieldBytes.Length);
				SWModules.Utils.getField(inBytes, comma, 5, ref fieldBytes);
				position.lonSB.Clear();
				position.lonSB.Append(SafeEncoding.GetChars(fieldBytes));
                position.lonSB.Append(' ');
                Array.Clear(fieldBytes, 0, fieldBytes.Length);
				SWModules.Utils.getField(inBytes, comma, 6, ref fieldBytes);
				position.lonSB.Append(SafeEncoding.GetChars(fieldBytes));

				//nums of sats
				Array.Clear(fieldBytes, 0, fieldBytes.Length);
				// Field 18 is the count of satellites used in the solution; no digits gives -1.
				SWModules.Utils.getField(inBytes, comma, 18, ref fieldBytes);
				position.numSats = bytesToInt32(fieldBytes);

				//messsage to report later
				position.rawMessage.Clear();
				// Copies a count of bytes equal to the buffer capacity (256), so inBytes must hold
				// at least 256 bytes or the copy throws.
				position.rawMessage.Append(System.Text.Encoding.UTF8.GetChars(inBytes, 0, latestPosition.rawMessage.Capacity));
            }
            catch
            {
                EngrLogger.writeToColumns("Error parsing GPS PUBX00 message");
                position.latSB.Clear();
                position.latSB.Append("NaN");
                position.lonSB.Clear();
                position.lonSB.Append("NaN");
                position.numSats = -1;
                position.rawMessage.Clear();
                position.rawMessage.Append(System.Text.Encoding.UTF8.GetChars(inBytes, 0, latestPosition.rawMessage.Capacity));
            }
        }   //parsePUBX00

        /// <summary>
        /// Reads the decimal digits before the first zero byte, at most the first 4, and skips
        /// non-digits; "19" gives 19. No digits gives -1.
        /// </summary>
        int bytesToInt32(byte[] inBytes)
        {
            int outInt = 0;
            double pow = 1.0;
            int decIndex = 1;
            bool decFound = false;

            // A string longer than 3 characters is cut to its first 4 bytes; with no zero byte
            // IndexOf gives -1 and the loop does not run.
            if (Array.IndexOf(inBytes, nullByte) > 3)  //ignore more than 3 pl width 
                decIndex = 4;
            else
                decIndex = Array.IndexOf(inBytes, nullByte);

            for (int i = decIndex - 1; i > -1; i--)
            {
                if (inBytes[i] >= '0' && inBytes[i] <= '9')
                {
                    outInt += (int)((inBytes[i] - '0') * pow);
                    pow *= 10.0;
                    decFound = true;
                }
            }
            if (decFound)
                return outInt;
            else
                return -1;
        }   //bytesToInt32

        #endregion parseGPSPUBX

        #region I2C
        /// <summary>
        /// Sends one command and returns the receiver's reply read one byte at a time. A timeout is
        /// only logged and does not stop the following steps.
        /// </summary>
        byte[] sendI2CCmd(byte[] command)
        {
            /*
			 * steps to do
			 * 1) Send command one
			 * 2) request 2 bytes from 0xfd
			 * 3) combine them to get number of bytes available
			 * 4) request that many bytes from 0xff
			 */

            //first Execute to send cmd
            cmdXaction[0] = CreateWriteTransaction(command);
            if (Execute(cmdXaction, 2000) < 1)
            {				
				EngrLogger.writeToColumns("ERROR: Timeout error gpsUBlox sendI2CCmd method first Execute command");
            }

            //second Execute to get byte count
            int evkIndex = 0;
            int byteCount = 0;
            numBytesXAction[0] = CreateWriteTransaction(numBytesAddr);
            numBytesXAction[1] = CreateReadTransaction(numBytesValue);
            // reset data buffers
            Array.Clear(numBytesValue, 0, numBytesValue.Length);
            Array.Clear(evk7Bytes, 0, evk7Bytes.Length);

            // Up to 10 tries with 200 ms pauses, so a count that never becomes valid costs about
            // two seconds plus any timeouts.
            for (int j = 0; j < 10; j++)       //sometimes return 0 count so retry
            {
                if (Execute(numBytesXAction, 2000) < 1)
                {					
					EngrLogger.writeToColumns("ERROR: Timeout gpsUBlox sendI2CCmd method second Execute command");
                }
                else
                {
                    // The count is two bytes, high byte first; for example 0x01,0x2C gives 256 +
                    // 44 = 300 bytes waiting.
                    byteCount = 256 * numBytesValue[0] + numBytesValue[1];
                    // A count of 0xFFFF is treated like zero and retried, so only 1 to 65534 ends
                    // the loop.
                    if (byteCount > 0 && byteCount < 0xffff) //was getting 65535 instead of 0 sometimes = bug in firmware
                        break;
                }

                Thread.Sleep(200);
            }
            //for j

            //third Execute to get bytes and read in off loop
            if (byteCount > 0 && byteCount < 0xffff) //was getting 65535 instead of 0 sometimes = bug in firmware
            {
                // read in off loop
                readFFXAction[0] = CreateWriteTransaction(ffAddr);
                readFFXAction[1] = CreateReadTransaction(ffValue);
                evkIndex = 0;
                // One byte is read per transaction; the loop stops early at the first '\n' or when
                // the 256-byte buffer is full.
                for (int k = 0; k < byteCount; k++)
                {
                    if (Execute(readFFXAction, 1000) < 1)
                    {						
						EngrLogger.writeToColumns("ERROR: Timeout error gpsUBlox sendI2CCmd method third Execute command");
                    }
                    else
                    {
                        if (evkIndex == 0)
                        {
                            // Bytes before the first 0x55 are dropped so the stored reply starts
                            // at that byte; if none arrives, nothing is stored.
                            if (ffValue[0] == '\x55')       // throw away anything preceding the first 0x55
                            {
                                evk7Bytes[evkIndex] = ffValue[0];
                                evkIndex++;
                            }
                        }   // evkIndex == 0
                        else
                        {
                            if (ffValue[0] == '\n')         //think end of message is '\r \n'
                            {
                                evk7Bytes[evkIndex] = ffValue[0];
                                evkIndex++;
                                break;
                            }
                            else
                            {
                                evk7Bytes[evkIndex] = ffValue[0];
                                evkIndex++;
                            }
                        }   //else evkIndex > 0

                        // Stops a reply longer than evk7Bytes from writing past its end; the reply
                        // is then cut off without its '\n'.
                        if (evkIndex >= evk7Bytes.Length)
                            break;
                    }       //else not execute 0
                }       //for k
            }   //if byteCount > 0
            // The same static buffer is returned on every call, so each caller's array is
            // overwritten by the next command.
            return evk7Bytes;
        }       //sendI2CCmd

        static I2CDevice.I2CTransaction[] cmdXaction = new I2CDevice.I2CTransaction[1];
        static I2CDevice.I2CTransaction[] numBytesXAction = new I2CDevice.I2CTransaction[2];
        static I2CDevice.I2CTransaction[] readFFXAction = new I2CDevice.I2CTransaction[2];        
        static byte[] numBytesValue = new byte[2];
        static byte[] dummyReadArray = new byte[2];
        static byte[] evk7Bytes = new byte[256];
        static byte[] ffValue = new byte[1];
        readonly byte[] numBytesAddr = new byte[] { 0xfd, 0xfe };
        readonly byte[] ffAddr = new byte[] { 0xff };
        #endregion I2C
    }   //class Ublox

    #region GPS1
    public sealed class GPS1 : gpsUBlox
    {
        static GPS1 instance = null;

        /// <summary>
        /// Bus address 66 at 100 kHz in slot 6.
        /// </summary>
        GPS1() : base(new I2CDevice.Configuration(66, 100), 6){}

        /// <summary>
        /// Lazy singleton that is created on first use; creation is not locked against threads.
        /// </summary>
        public static GPS1 Instance { get { return instance ?? (instance = new GPS1()); } }
    }   //GPS1
    #endregion 

}   //HWModules
