/*
 * Builds a mission plan as static state: one descend entry, a list of ascend steps, a recovery
 * flag kept in SV and a park sample period. createStandardMission derives the ascent from a given
 * park depth. It also writes the profile limit, timeout and start time into SV. createMission
 * instead loads one of five fixed plans chosen by the Missions value, then forces the last ascend
 * row's park time to zero. documentMission writes the current settings and every table row to both
 * the science and engineering logs, so it must run after one of the two builders.
 */
using System;
using System.Text;
using Microsoft.SPOT;
using SWModules;

namespace HWModules
{
    public class Mission
    {
        /// <summary>
        /// Default park depth for createStandardMission; with 100 its ascend table gets 100 / 5 =
        /// 20 rows.
        /// </summary>
        public const int stdParkDepth = 100;
        public const int stdMaxPressure = 125;
        /// <summary>
        /// createStandardMission writes this value to SV.MaxProfiles. mission150m40mHold also uses
        /// it as the minutes of its 40 m hold, so changing it changes that hold too.
        /// </summary>
        public const int stdMaxProfiles = 10;
        /// <summary>
        /// stdMaxMissionDays, stdMaxMissionHours and stdMaxMissionMinutes are combined into
        /// SV.MissionTimeoutTS by createStandardMission, giving 1 day, 0 h, 0 min with these
        /// values.
        /// </summary>
        public const int stdMaxMissionDays = 1; // days
        public const int stdMaxMissionHours = 0;
        public const int stdMaxMissionMinutes = 0;
        /// <summary>
        /// Park sample period and park time defaults feed parkSamplePeriod and the descend entry's
        /// parkTime in createStandardMission.
        /// </summary>
        public const int stdParkSamplePeriodMinutes = 1;
        public const int stdParkTimeHours = 1;
        public const int stdParkTimeMinutes = 0;
 


        /// <summary>
        /// Has no local backing field: every read and write goes straight to SV.RecoveryMode, so
        /// setting it inside createMission also changes SV.
        /// </summary>
        public static bool recoveryMode { get { return SV.RecoveryMode; } set { SV.RecoveryMode = value; } }
        private static StringBuilder fileName = new StringBuilder(128);
        public static StringBuilder missionFileName = new StringBuilder(128);
        /// <summary>
        /// Shared scratch builder for log lines, used by createStandardMission and documentMission;
        /// each use clears it first.
        /// </summary>
        private static StringBuilder sbTemp = new StringBuilder(256);

        private static FullMission mission60mHoldAt6 = new FullMission();

        /// <summary>
        /// Each value selects one fixed plan in createMission's switch.
        /// </summary>
        public enum Missions
        {
            mission60mHold8 = 0,
            missionHoldAt5m = 1,
            mission60mNoHold = 2,
            mission150mNoHold = 3,
            mission150m40mHold = 4
        }

        /// <summary>
        /// Entries are written field by field right after the array is allocated, so only pressure,
        /// PV, parkTime and sampleList are ever set on each row.
        /// </summary>
        public static PressureTable[] descendTable;
        public static PressureTable[] ascendTable;
        /// <summary>
        /// Set to 1 minute by every createMission case and to parkSamplePeriodMinutes by
        /// createStandardMission.
        /// </summary>
        public static TimeSpan parkSamplePeriod;
        
        /// <summary>
        /// Parameters default to the std constants above. The descend table gets one row at
        /// parkDepth with PV -0.2 and the given park time, recovery mode is turned on, and the
        /// ascend table is filled with 5-unit steps. The profile limit, timeout and start time then
        /// go to SV and the engineering log.
        /// </summary>
        public static void createStandardMission(float parkDepth = stdParkDepth, int parkSamplePeriodMinutes = stdParkSamplePeriodMinutes, 
            int parkTimeHours = stdParkTimeHours, int parkTimeMinutes = stdParkTimeMinutes)
        {
            int i;
            int ascendTableElements;
            float currentTestPressure;
            
            descendTable = new PressureTable[1];
           
            recoveryMode = true;
            parkSamplePeriod = new TimeSpan(0, parkSamplePeriodMinutes, 0);
 
            descendTable[0].pressure = parkDepth;
            descendTable[0].PV = -.2f;
            descendTable[0].parkTime = new TimeSpan(parkTimeHours, parkTimeMinutes, 0);
            descendTable[0].sampleList = PTHSampleDaqList.ALL;

            
            // The int cast truncates before dividing: 100 gives 20 rows, 62.5 gives 62 / 5 = 12
            // rows, and any depth below 5 gives zero rows, so the ascend table is empty.
            ascendTableElements = ((int)parkDepth / 5);
            ascendTable = new PressureTable[ascendTableElements];

            // Pressures step down by 5 from parkDepth, so the last row is parkDepth - 5 * (rows -
            // 1). That is 5 for a depth of 100 and 7 for 62, so this ascent never reaches 0.
            currentTestPressure = parkDepth;
            for (i=0; i<ascendTable.Length; i++)
            {
                // Both branches apply the same 5-unit step, so rows at or below 20 are spaced like
                // the rest.
                if (currentTestPressure > 20)
                {
                    ascendTable[i].pressure = currentTestPressure;
                    currentTestPressure = currentTestPressure - 5;
                }
                else
                {
                    ascendTable[i].pressure = currentTestPressure;
                    currentTestPressure = currentTestPressure - 5;
                }
                ascendTable[i].PV = .1f;
                ascendTable[i].sampleList = PTHSampleDaqList.ALL;
                // Every row gets a zero park time, so this ascent has no holds.
                ascendTable[i].parkTime = new TimeSpan(0, 0, 0);
            }

            // The profile count and the timeout go into SV here; this happens only in
            // createStandardMission, not in createMission.
            SV.RecoveryMode = recoveryMode;
            SV.MaxProfiles = stdMaxProfiles;
            sbTemp.Clear();
            sbTemp.Append("Maximum number of profiles = ");
            sbTemp.Append(SV.MaxProfiles.ToString());
            EngrLogger.writeToColumns(sbTemp.ToString());

            // TimeSpan(days, hours, minutes, seconds) gives 1.00:00:00 with the defaults; the
            // start time is the moment this method runs.
            SV.MissionTimeoutTS = new TimeSpan(stdMaxMissionDays, stdMaxMissionHours, stdMaxMissionMinutes, 0);
            SV.MissionStartTime = DateTime.Now;
            sbTemp.Clear();
            sbTemp.Append("Mission Timeout = ");
            sbTemp.Append(SV.MissionTimeoutTS.ToString());
            sbTemp.Append("   Mission Start Time: ");
            sbTemp.Append(SV.MissionStartTime.ToString());
            EngrLogger.writeToColumns(sbTemp.ToString());
        }

        /// <summary>
        /// Rebuilds both tables, recoveryMode and parkSamplePeriod from one fixed plan, then
        /// applies the last-row park time check below.
        /// </summary>
        public static void createMission(Missions missionNum)
        {
           
            int i;
            float currentTestPressure=0;

           // There is no default branch. For a value outside the five cases, no table is rebuilt
           // and the final check works on whatever an earlier call left; if there is none,
           // ascendTable is null and the check throws.
           switch (missionNum)
            {
                case Missions.mission60mHold8:
                        descendTable = new PressureTable[1];
                        // 19 rows: eight from 60 down to 25 in steps of 5, then eleven from 20
                        // down to 0 in steps of 2, so the last row is exactly 0.
                        ascendTable = new PressureTable[19];

                        recoveryMode = true;
                        parkSamplePeriod = new TimeSpan(0, 1, 0);

                        descendTable[0].pressure = 60;
                        descendTable[0].PV = -.1f;
                        descendTable[0].parkTime = new TimeSpan(0, 5, 0);
                        descendTable[0].sampleList = PTHSampleDaqList.ALL;
                      

                        // above 20m use 5m dp; at and below 20m use 2m dp
                        currentTestPressure = 60;
                        for (i = 0; i < 19; i++)
                        {
                            if (currentTestPressure > 20)
                            {
                                ascendTable[i].pressure = currentTestPressure;
                                ascendTable[i].parkTime = new TimeSpan(0, 0, 0);
                                currentTestPressure = currentTestPressure - 5;
                            }
                            else
                            {
                                ascendTable[i].pressure = currentTestPressure;
                                // The equality test on a float is exact here because every value
                                // is a whole number reached by whole-number subtraction (20, 18,
                                // …, 8). This gives a 1-minute hold at row 14.
                                if (currentTestPressure == 8)
                                    ascendTable[i].parkTime = new TimeSpan(0, 1, 0);
                                else
                                    ascendTable[i].parkTime = new TimeSpan(0, 0, 0);
                                currentTestPressure = currentTestPressure - 2;
                            }
                            ascendTable[i].PV = .1f;
                            ascendTable[i].sampleList = PTHSampleDaqList.ALL;
                        }
                        break;

                case Missions.missionHoldAt5m:
                        descendTable = new PressureTable[1];
                        // Three fixed rows: 5 with a 3-minute hold, then 3, then 0. All use PV
                        // 0.05, half the 0.1 used by the looped plans.
                        ascendTable = new PressureTable[3];

                        // This is the only plan that turns recovery mode off, and the value is
                        // written through to SV.
                        recoveryMode = false;
                        parkSamplePeriod = new TimeSpan(0, 1, 0);

                        descendTable[0].pressure = 60;
                        descendTable[0].PV = -.05f;
                        descendTable[0].parkTime = new TimeSpan(0, 3, 0);
                        descendTable[0].sampleList = PTHSampleDaqList.ALL;


                        currentTestPressure = 60;
                            ascendTable[0].pressure = 5;
                            ascendTable[0].PV = .05f;
                            ascendTable[0].parkTime = new TimeSpan(0, 3, 0);
                            ascendTable[0].sampleList = PTHSampleDaqList.ALL;

                            ascendTable[1].pressure = 3;
                            ascendTable[1].PV = .05f;
                            ascendTable[1].parkTime = new TimeSpan(0, 0, 0);
                            ascendTable[1].sampleList = PTHSampleDaqList.ALL;  

                            ascendTable[2].pressure = 0;
                            ascendTable[2].PV = .05f;
                            ascendTable[2].parkTime = new TimeSpan(0, 0, 0);
                            ascendTable[2].sampleList = PTHSampleDaqList.ALL;  
                        
                        break;

                 // Same ascend pressures as mission60mHold8, but with no holds on the way up and a
                 // 2-minute park at 60.
                 case Missions.mission60mNoHold:
                        descendTable = new PressureTable[1];
                        ascendTable = new PressureTable[19];

                        recoveryMode = true;
                        parkSamplePeriod = new TimeSpan(0, 1, 0);

                        descendTable[0].pressure = 60;
                        descendTable[0].PV = -.1f;
                        descendTable[0].parkTime = new TimeSpan(0, 2, 0);
                        descendTable[0].sampleList = PTHSampleDaqList.ALL;


                        // above 20m use 5m dp; at and below 20m use 2m dp
                        currentTestPressure = 60;
                        for (i = 0; i < 19; i++)
                        {
                            if (currentTestPressure > 20)
                            {
                                ascendTable[i].pressure = currentTestPressure;
                                currentTestPressure = currentTestPressure - 5;
                            }
                            else
                            {
                                ascendTable[i].pressure = currentTestPressure;                                
                                currentTestPressure = currentTestPressure - 2;
                            }
                            ascendTable[i].PV = .1f;
                            ascendTable[i].sampleList = PTHSampleDaqList.ALL;
                            ascendTable[i].parkTime = new TimeSpan(0, 0, 0);
                        }
                        break;

                case Missions.mission150mNoHold:
                        descendTable = new PressureTable[1];
                        // 37 rows: 26 from 150 down to 25 in steps of 5, then 11 from 20 down to 0
                        // in steps of 2, ending exactly at 0.
                        ascendTable = new PressureTable[37];

                        recoveryMode = true;
                        parkSamplePeriod = new TimeSpan(0, 1, 0);

                        descendTable[0].pressure = 150;
                        descendTable[0].PV = -.2f;
                        descendTable[0].parkTime = new TimeSpan(0, 5, 0);
                        descendTable[0].sampleList = PTHSampleDaqList.ALL;

                        // above 20m use 5m dp; at and below 20m use 2m dp
                        currentTestPressure = 150;
                        for (i = 0; i < ascendTable.Length; i++)
                        {
                            if (currentTestPressure > 20)
                            {
                                ascendTable[i].pressure = currentTestPressure;
                                currentTestPressure = currentTestPressure - 5;
                            }
                            else
                            {
                                ascendTable[i].pressure = currentTestPressure;
                                currentTestPressure = currentTestPressure - 2;
                            }
                            ascendTable[i].PV = .1f;
                            ascendTable[i].sampleList = PTHSampleDaqList.ALL;
                            ascendTable[i].parkTime = new TimeSpan(0, 0, 0);
                        }
                        break;

               case Missions.mission150m40mHold:
                        descendTable = new PressureTable[1];
                        // Same 37-row pressure layout as mission150mNoHold, with a 15-minute park
                        // at 150.
                        ascendTable = new PressureTable[37];

                        recoveryMode = true;
                        parkSamplePeriod = new TimeSpan(0, 1, 0);

                        descendTable[0].pressure = 150;
                        descendTable[0].PV = -.1f;
                        descendTable[0].parkTime = new TimeSpan(0, 15, 0);
                        descendTable[0].sampleList = PTHSampleDaqList.ALL;

                        // above 20m use 5m dp; at and below 20m use 2m dp
                        currentTestPressure = 150;
                        for (i = 0; i < ascendTable.Length; i++)
                        {
                            if (currentTestPressure > 20)
                            {
                                ascendTable[i].pressure = currentTestPressure;
                                // 40 is reached at row 22 (150 - 5 × 22), and the test is exact.
                                // The hold there is TimeSpan(0, 10, 0), which is 10 minutes, taken
                                // from stdMaxProfiles.
                                if (currentTestPressure == 40)
                                    ascendTable[i].parkTime = new TimeSpan(0, Mission.stdMaxProfiles, 0);
                                else
                                    ascendTable[i].parkTime = new TimeSpan(0, 0, 0);
                                currentTestPressure = currentTestPressure - 5;
                            }
                            else
                            {
                                ascendTable[i].pressure = currentTestPressure;
                                ascendTable[i].parkTime = new TimeSpan(0, 0, 0);
                                currentTestPressure = currentTestPressure - 2;
                            }
                            ascendTable[i].PV = .1f;
                            ascendTable[i].sampleList = PTHSampleDaqList.ALL;
                        }
                        break;
            }

           
            // Forces the last ascend row's hold to zero and logs it if a plan left it nonzero. In
            // the five plans here the last row is already 0 with no hold, so nothing is logged for
            // them. An empty ascendTable would make the index out of range.
            if (ascendTable[ascendTable.Length - 1].parkTime != TimeSpan.Zero)
            {
                EngrLogger.writeToColumns("Forcing last park time entry in ascend table to zero");
                ascendTable[ascendTable.Length - 1].parkTime = TimeSpan.Zero;
            }

        }


        // log general mission information
        public static void documentMission()
        {
            int i;

            // Needs tables built by createStandardMission or createMission first; with none, the
            // loops throw on a null table. Each line goes to SciLogger and then EngrLogger from
            // the same sbTemp before it is cleared for the next line.
            sbTemp.Clear();
            sbTemp.Append("Recovery mode = ");
            sbTemp.Append(recoveryMode.ToString());
            SciLogger.writeToLog(sbTemp);
            EngrLogger.writeToColumns(sbTemp);

            sbTemp.Clear();
            sbTemp.Append("Park Sample Period = ");
            sbTemp.Append(parkSamplePeriod.ToString());
            SciLogger.writeToLog(sbTemp);
            EngrLogger.writeToColumns(sbTemp);

            for (i = 0; i < descendTable.Length; i++)
            {
                sbTemp.Clear();
                sbTemp.Append("Descend table ");
                sbTemp.Append(i.ToString());
                sbTemp.Append(" Pressure, PV, Park Time, sample list: ");
                sbTemp.Append(descendTable[i].pressure.ToString());
                sbTemp.Append(", ");
                // PV is fixed to three decimals, so -0.1 is logged as -0.100. Pressure uses the
                // default float text and park time uses TimeSpan form, e.g. 00:05:00.
                sbTemp.Append(descendTable[i].PV.ToString("f3"));
                sbTemp.Append(", ");
                sbTemp.Append(descendTable[i].parkTime.ToString());
                sbTemp.Append(", ");
                sbTemp.Append(descendTable[i].sampleList.ToString());
                SciLogger.writeToLog(sbTemp);
                EngrLogger.writeToColumns(sbTemp);
            }

            // One line per ascend row. For mission60mHold8, row 14 logs 8, 0.100, 00:01:00
            // followed by its sample list.
            for (i = 0; i < ascendTable.Length; i++)
            {
                sbTemp.Clear();
                sbTemp.Append("Ascend table ");
                sbTemp.Append(i.ToString());
                sbTemp.Append(" Pressure, PV, Park Time, sample list: ");
                sbTemp.Append(ascendTable[i].pressure.ToString());
                sbTemp.Append(", ");
                sbTemp.Append(ascendTable[i].PV.ToString("f3"));
                sbTemp.Append(", ");
                sbTemp.Append(ascendTable[i].parkTime.ToString());
                sbTemp.Append(", ");
                sbTemp.Append(ascendTable[i].sampleList.ToString());
                SciLogger.writeToLog(sbTemp);
                EngrLogger.writeToColumns(sbTemp);
            }
        }
    }


    /// <summary>
    /// Groups one mission's fields into one object. Mission keeps an instance of it, but nothing
    /// fills or reads it.
    /// </summary>
    [Serializable()]
    public class FullMission
    {
        /// <summary>
        /// Mirrors Mission's static fields, with samplePeriod standing for parkSamplePeriod.
        /// </summary>
        public bool recoveryMode;
        public TimeSpan samplePeriod;
        public PressureTable[] descendTable;
        public PressureTable[] ascendTable;
    }
}
