using System;
using Microsoft.SPOT;


namespace HWModules
{
    public static class missionConfig
    {

        public const string platformName = "cpf001";

        // limits for SO operations and descend/ascend
        public const double bellowsLowerLimit = 85;
        public const double bellowsUpperLimit = 250;
        static double lowerDescendBellowsLimit = 88;
        static public double LowerDescendBellowsLimit
        {
            get
            {
                return lowerDescendBellowsLimit;
            }
        }
        /// <summary>
        /// The getter returns the readonly field declared below it; static initialisers run in text
        /// order, but this getter is only called after the class is initialised, so it never sees
        /// the field's default value.
        /// </summary>
        static public double UpperDescendBellowsLimit
        {
            get
            {
                return upperDescendBellowsLimit;
            }
        }
        public static readonly double upperDescendBellowsLimit = 247;

        public static readonly TimeSpan smCyclePeriod = new TimeSpan(0, 0,0,1, 0);
        /// <summary>
        /// One tick is 100 ns, so dividing Ticks by 10000 gives milliseconds: the 1 s cycle becomes
        /// 1000.
        /// </summary>
        public static readonly int smCyclePeriodMilliseconds = (int)(smCyclePeriod.Ticks / 10000);

        // SO and RM behaviors
        public const double SOSetBellowsPosition = 155; // move set to SOSetBellowsPosition
        public const int SOSetBellowsJV = 200000;  
        public const double RMSetBellowsPosition = 155; // set to RMSetBellowsPosition
        public const int ABRetractFastJV = 200000; // speed of fastest ballast bellows move
        public const int ABRetractSlowJV = 200000; // slow retract speed

        public const double ABPressureThreshold = .3;  // CP gets ejected when VSF is greater than ASF minus this value
        /// <summary>
        /// Units match the mission table pressures; anchoring counts only pressures above
        /// anchorPressureMinimum.
        /// </summary>
        public const double surfacePressure = .35;
        public static bool CPMode = true;

        // Deanchoring related parameters
        public const double deanchorVelocityThreshold = .007;  // ejection velocity is less than this value, motor speed will be increased
        public const int deanchorJV = 200000; // descend motor speed during de-anchor
        public const double deanchorVelocityLimit = .02; // max descend velocity in m/s

        // Anchoring related parameters
        public const int anchorPressureCountThreshold = 3;  // ASF is greater than VSF for this many loops
        public const double anchorPressureMinimum = 4;  // count active only when pressure is above this value
        public const double anchorVelocityLimit = .025;    // descend velocity while in anchor
        public const double exitAnchorPressureThreshold = 5;

        // for wet technology
        public const double approachVel = .01; // velocity during approach

        // for CP removal 
        public const int cpPressureCutoff = 1; // pressure measured in seafloorTest program
        public const int cpRunPumpTime = 2; // seconds

        // for all instruments
        public static int verbosityLevel = 4;

        // sample period for temperature/pressure/salinity samples
        public static readonly TimeSpan PTHSamplePeriod = new TimeSpan(0, 0, 60);
        public static readonly TimeSpan EMBatteryBusSamplePeriod = new TimeSpan(0, 0, 60);


        // SBE41 sample period - inactive when in Seafloor mode
        public const int SBE41SamplePeriod = 3000;
        public const int SBE41CPSamplePeriod = 1000; // 1Hz sampling when in CP mode
    }
}
