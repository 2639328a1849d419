using System;

namespace SWModules
{
    /// <summary>
    /// State variables shared by the tasks, the state machine and the instrument drivers. They are
    /// plain static fields; the values written from one thread and polled from another are marked
    /// volatile so that a polling loop sees the change.
    /// </summary>
    public static class SV
    {
        /// <summary>
        /// The state of the mission. Every queued record is stamped with it (QRecord.Update).
        /// </summary>
        public static volatile CPFStates CurrentState = CPFStates.FirstSurfacing;

        /// <summary>
        /// Latest CTD pressure in dbar. NaN means that no pressure has been read yet.
        /// </summary>
        public static double Pressure = double.NaN;
        public static DateTime PressureTimeStamp;

        /// <summary>
        /// Seconds between CTD samples; 1.0 selects the CP (continuous profile) filter.
        /// </summary>
        public static double CtdSamplePeriod = 3.0;

        /// <summary>
        /// When set, each CTD pressure runs the platform velocity PID toward PVSetPoint.
        /// </summary>
        public static volatile bool RunPVPID;
        public static double PVSetPoint;

        /// <summary>
        /// Bellows position in mm, from the last ADC reading.
        /// </summary>
        public static double BellowsPosition;
        public static volatile bool BellowsAtLowerLimit;
        public static volatile bool BellowsAtUpperLimit;

        public static volatile bool InCPMode;

        /// <summary>
        /// Set by SciLogger when a CTD sample arrived and pH or NO3 was requested; the state
        /// machine then runs the MSC pH and NO3 sequence.
        /// </summary>
        public static volatile bool SamplePHandN3;

        public static int ProfileNum;

        public static volatile bool UploadLastEngrFile;
        public static volatile bool UploadEngrFile;

        public static int MaxProfiles;
        public static TimeSpan MissionTimeoutTS;
        public static volatile bool MissionTimedOut;
        public static DateTime MissionStartTime;

        /// <summary>
        /// Set by the console's GO command to release the surface operations.
        /// </summary>
        public static volatile bool SurfaceOpsGo;

        public static volatile bool RecoveryMode;

        /// <summary>
        /// Battery bus voltage from the last energy monitor reading.
        /// </summary>
        public static double busVoltage;
    }
}
