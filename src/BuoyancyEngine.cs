using System;
using System.IO.Ports;
using System.Threading;
using System.Text;
using Microsoft.SPOT.Hardware;
using GHI.Processor;
using Microsoft.SPOT.IO;
using GHI.IO.Storage;
using GHI.IO;

namespace HWModules
{
    public sealed class BuoyancyEngine
    {
        /// <summary>
        /// 1024 counts per revolution, times 2 for quadrature and times 4 for X4 decoding, gives
        /// 8192 counts per motor revolution.
        /// </summary>
        public const int COUNTSperREV = 8192; //1024counts/rev *2 (QD) * 4 (X4)
        private const double sensorLength = 250.1;

        //Dual Lead par se
        private const double currentErrorGain = 29.07; //SetPResponseGain
        /// <summary>
        /// These gains weight the error from two samples back and the commanded speeds from one and
        /// two samples back in DualLeadDepthController's difference equation. Changing one without
        /// the others shifts the controller's poles and zeros.
        /// </summary>
        private const double prevErrorGain = -56.78;
        private const double prevPrevErrorGain = 27.71;
        private const double prevPumpSpeedGain = 1.238;
        private const double prevPrevPumpSpeedGain = -0.3829;

        /// <summary>
        /// Both depth controller outputs are clamped to ±50 rev/s. At 8192 counts per revolution
        /// that is ±409600 counts/s sent to the pump.
        /// </summary>
        private const double pumpSpeedUpperLimit = 50; // max platform motor revs/second
        private const double pumpSpeedLowerLimit = -50; // max platform motor revs/second

        /// <summary>
        /// ReferenceGovernor moves the governed pressure set point by at most 1.2 per call in
        /// either direction.
        /// </summary>
        private const double maxSetPointIncrement = 1.2;
        private const double maxSetPointDecrement = -1.2;

        private MotherBoard mb;
        private ADC2485 bellowsPositionADC;
        private ElmoTwitter pumpMotor;

        private static BuoyancyEngine instance;
        public static StringBuilder sbTemp = new StringBuilder(128);

        public bool motorStopped = false;
        public bool increasingBuoyancy = false;
        public bool decreasingBuoyancy = false;
        /// <summary>
        /// Taken by stopMotor and around the PID's pump command, so a stop and a jog never
        /// interleave and the direction flags follow the last command sent to the drive.
        /// </summary>
        public readonly object pumpLock = new object();
        public static bool valveOpen;//Determined by adi sensor

        /// <summary>
        /// Jog speeds are in encoder counts per second. 30000 counts/s is about 3.7 rev/s.
        /// </summary>
        private static int exerciseBellowsJV = 30000; //Move at ~15 mm/s Empirical values from 7/29/15: 15000 -> 8 mm/s; 30000 -> 15 mm/s; 45000 -> 25 mm/s
        private static int moveBellowsInsideLimitsJV = 100000;

        //Depth controller history
        private static double currentPressureError = double.NaN;
        private static double prevPressureError = 0;
        private static double prevPrevPressureError = 0;
        private static double nextPumpSpeedCmd = double.NaN;
        private static double prevPumpSpeedCmd = 0;
        private static double prevPrevPumpSpeedCmd = 0;
        private static double governedPressureSetPoint = double.NaN;

        // neutral buoyancy point
        // 0.75L at 2A
        // ~0C water temp
        // 25.0V bus voltage
        // 2400kPa platform pressure
        public static double IB { get; private set; }
        public static double OB { get; private set; }

        /// <summary>
        /// These are the platform velocity PID's parameters and its state, kept between calls. The
        /// p1..p5 initialisers assume h = 3: den = 100 + 60 + 18 = 178, so p1 ≈ 0.562 and p2 ≈
        /// 0.101. calcPIDConstants replaces them.
        /// </summary>
        public struct PlatVel
        {
            public const double K = 80;
            public const double Ti = 50e3;
            public const double Td = 10;
            public const double Tf = 10;
            public const double Tt = 100;
            public const double B = 1;
            public const double uLow = -50;
            public const double uHigh = 50;

            /// <summary>
            /// h is the sample period. PIDPlatformVelocity overwrites it from SV.CtdSamplePeriod on
            /// every call, but p1..p5 are only recomputed in calcPIDConstants.
            /// </summary>
            public static double h = 3;
            public static double den = Tf * Tf + 2 * h * Tf + 2 * h * h;
            public static double p1 = Tf * Tf / den;
            public static double p2 = 2 * h * h / den;
            public static double p3 = (K * h) / Ti;
            public static double p4 = K * Td / h;
            public static double p5 = h / Tt;
            public static double I = 0;
            public static double y1 = 0;
            public static double y2 = 0;
            public static double v = 0;
            public static double u = 0;
            public static int uCPS = 0;
        }

        public struct PIDLogValues
        {
            public double setPoint;
            public double PV;
            public double y1;
            public double y2;
            public double I;
            public double v;
            public double u;
            public double uCPS;
            public double h;
        }

        private static PIDLogValues BCPIDLogValues;

        /// <summary>
        /// The constructor is private. Use Instance, then call init() before any motor or valve
        /// command.
        /// </summary>
        private BuoyancyEngine()
        {
            //serial ports opened by NativeUART
            //opens the IO port

            mb = MotherBoard.Instance;

            bellowsPositionADC = new ADC2485(new I2CDevice.Configuration(38, 100), 6);
            pumpMotor = new ElmoTwitter("PumpMotor", "COM2", 115200, Parity.None, 8, StopBits.One, 5000, 20, false, 59, 59);
        }

        public static BuoyancyEngine Instance      //singleton
        {
            get
            {
                // Lazy creation with no lock. Two threads reaching this at the same time could
                // each build an engine with its own port.
                instance = instance ?? new BuoyancyEngine();
                return instance;
            }
        }

        public void init()
        {
            IB = 0.750;
            OB = 2.0;
            pumpMotor.init();
            // On startup the pump is stopped before the valve is closed.
            stopMotor();
            closeMV();
        }

        public double bellowsPosition { get; private set; }             //reports the length of the inner bellows in mm

        public double getBellowsPositionMTS()
        {
            //This newer model reads an analog value from the MTS

            int rawValue = 0;
            double convertedReading = double.NaN;
            double voltage = double.NaN;


            rawValue = bellowsPositionADC.readValue();                         //get the value from the MTS analog results

            if (rawValue != Int32.MaxValue)
            {
                // Flipping the sign bit turns the ADC's offset-binary code into a two's complement
                // value. A raw code of 0x80000000 becomes 0, which is mid-scale.
                rawValue = rawValue ^ Int32.MinValue;                                //convert to 2's complement for true value
                convertedReading = (float)rawValue;                             //convert to decimal float
                // At mid-scale the voltage is 2.5 V, giving (2.5 − 0.1) × 52.104 ≈ 125.0 mm.
                voltage = 2.5 + 5 * convertedReading / Math.Pow(2, 31);
                bellowsPosition = (voltage - 0.1) * 52.104166666666664;
            }

            if (missionConfig.verbosityLevel > 5)
                EngrLogger.writeToColumns(EngrLogger.ColumnNums.dateTime, DateTime.Now, EngrLogger.ColumnNums.state,
                    SWModules.SV.CurrentState, EngrLogger.ColumnNums.comment, "Bellows Position", EngrLogger.ColumnNums.bellowsPosition,
                    bellowsPosition);

            return bellowsPosition;
        }

        public double getBellowsPositionStringPot()
        {
            //continuously reads the current linear potentiometer position, scales it, and sends it back as the current bellows position

            int rawValue = 0;
            double convertedReading = double.NaN;
            double voltage = double.NaN;

            rawValue = bellowsPositionADC.readValue();                         //get the value from the float linear potentiometer results

            if (rawValue != Int32.MaxValue)
            {
                rawValue = rawValue ^ Int32.MinValue;                                //convert to 2's complement for true value
                convertedReading = (float)rawValue;                             //convert to decimal float
                // Here mid-scale gives 0 V, so the position is (0 + 2.5) × 100 = 250 mm. Full
                // negative scale gives 0 mm.
                voltage = 5.0 * convertedReading / Math.Pow(2, 31);
                bellowsPosition = (voltage + 2.5) * 100.0;
                if (missionConfig.verbosityLevel > 5)
                    EngrLogger.writeToColumns(EngrLogger.ColumnNums.dateTime, DateTime.Now, EngrLogger.ColumnNums.state,
                        SWModules.SV.CurrentState, EngrLogger.ColumnNums.comment, "Bellows Position", EngrLogger.ColumnNums.bellowsPosition,
                        bellowsPosition);
            }
            // SV.BellowsPosition is updated even when the conversion is skipped, so it then holds
            // the previous reading.
            SWModules.SV.BellowsPosition = bellowsPosition;
            return bellowsPosition;
        }

        public void processMessage(SWModules.QRecord qRecord)
        {
            //unlikely to be used anytime soon. BP doesn't respond to any I2C messages specific to the buoyancy system
        }

        public void stopMotor()
        {
            lock (pumpLock)
            {
                //stop the pump motor
                pumpMotor.stopMotor();

                // Both direction flags are cleared here, because moveBellowsInsideLimits uses them to
                // decide whether to issue a new jog.
                increasingBuoyancy = false;
                decreasingBuoyancy = false;
                motorStopped = true;
            }
        }

        public int exerciseBellows()
        {
            //exercise bellows to avoid possible sticking in the inner bellows seal
            double bellowsPosition = double.NaN;

            sbTemp.Clear();
            sbTemp.Append("Increasing bellows position");
            // The routine blocks for about 41 s in total: 1 s here, then 10 × 2 s in each
            // direction, plus the valve waits.
            Thread.Sleep(1000);
            decreaseBuoyancy(exerciseBellowsJV);
            for(int i=0; i<10; i++) 
            {
                bellowsPosition = getBellowsPositionStringPot();
                EngrLogger.writeToColumns(EngrLogger.ColumnNums.dateTime, DateTime.Now, EngrLogger.ColumnNums.state, 
                    SWModules.SV.CurrentState, EngrLogger.ColumnNums.comment, sbTemp, EngrLogger.ColumnNums.bellowsPosition, 
                    bellowsPosition);
                Thread.Sleep(2000);
            }
            // This is the raw motor stop. It leaves the direction flags set until the final
            // stopMotor.
            pumpMotor.stopMotor();
            Thread.Sleep(200);

            sbTemp.Clear();
            sbTemp.Append("Decreasing bellows position");
            increaseBuoyancy(exerciseBellowsJV);
            for(int i=0; i<10; i++)
            {
                bellowsPosition = getBellowsPositionStringPot();
                EngrLogger.writeToColumns(EngrLogger.ColumnNums.dateTime, DateTime.Now, EngrLogger.ColumnNums.state, 
                    SWModules.SV.CurrentState, EngrLogger.ColumnNums.comment, sbTemp, EngrLogger.ColumnNums.bellowsPosition, 
                    bellowsPosition);
                Thread.Sleep(2000);
            }
            stopMotor();
            return 1;
        }

        public int moveBellowsInsideLimits()
        {
            //moves the inner bellows to the center of its range

            bellowsPosition = getBellowsPositionStringPot();

            // The accepted window is 86 to 86 + 163 = 249 mm. Outside it a single jog is issued
            // and 0 is returned, so callers must keep calling until the method returns 1.
            if (bellowsPosition > 86.0 + 163.0)                                 //if inner bellows drifted above limit, decrease buoyancy
            {
                sbTemp.Clear();
                sbTemp.Append("Inner bellows exceeds upper limit, decreasing bellows position");
                EngrLogger.writeToColumns(new object[]{sbTemp});
                // A new jog is skipped while the pump already runs this way. This stops
                // repeated calls from re-sending the same direction.
                if (!increasingBuoyancy)
                    increaseBuoyancy(moveBellowsInsideLimitsJV);
                return 0;
            }
            else if (bellowsPosition < 86.0)                                    //if the inner bellows has drifted away below its limit, decrease buoyancy
            {
                sbTemp.Clear();
                sbTemp.Append("Inner bellows below lower limit, increasing bellows position");
                EngrLogger.writeToColumns(new object[]{sbTemp});
                if (!decreasingBuoyancy)
                    decreaseBuoyancy(moveBellowsInsideLimitsJV);
                return 0;
            }
            else                                                                //Inner bellows is within range 
            {
                // Inside the window the motor is stopped on every call and 1 is returned.
                stopMotor();
                sbTemp.Clear();
                sbTemp.Append("Bellows inside limits");
                EngrLogger.writeToColumns(new object[]{sbTemp});
                sbTemp.Clear();   
                return 1;
            }
        }

        public bool increaseBuoyancy(int jogVelocityCPS)
        {
            // No command is sent at the lower limit. False is returned and the flags are left
            // unchanged.
            if (!SWModules.SV.BellowsAtLowerLimit)
            {
                if (!isValveOpen())//30-5-13-see if this is the reason for not opening the valve - yes
                {
                    openMV();
                    // The valve gets 1.5 s to open before the pump is commanded.
                    System.Threading.Thread.Sleep(1500);
                }
                // The sign of the argument is ignored. Increasing buoyancy is always sent as a
                // positive jog velocity.
                pumpMotor.sendJV(Math.Abs(jogVelocityCPS));
                motorStopped = false;
                increasingBuoyancy = true;
                decreasingBuoyancy = false;
                return true;
            }
            else
            {
                EngrLogger.writeToColumns("ERROR: Elmo.increasingBuoyancy: Bellows at lower limit");
                return false;
            }
        }

        public bool decreaseBuoyancy(int jogVelocityCPS)
        {
            if (!SWModules.SV.BellowsAtUpperLimit)
            {
                if (!isValveOpen())
                {
                    openMV();
                    System.Threading.Thread.Sleep(1500);
                }
                // Decreasing buoyancy is always sent as a negative jog velocity, whatever the sign
                // of the argument.
                pumpMotor.sendJV(-1 * Math.Abs(jogVelocityCPS));
                motorStopped = false;
                decreasingBuoyancy = true;
                increasingBuoyancy = false;
                return true;
            }
            else
            {
                EngrLogger.writeToColumns("ERROR: Elmo.decreaseBuoyancy: Bellows at uppper limit");
                return false;
            }
        }

        public bool isValveOpen()
        {
            // The motherboard's opened-status line reads false when the valve is open, so the
            // result is inverted.
            return (!mb.getMVOpenedStatus());
        }

        public void openMV()
        {
            EngrLogger.writeToColumns("Starting valve open");
            mb.openMV();
            // valveOpen records the last command issued, not a sensor reading.
            valveOpen = true;
        }

        public void closeMV()
        {
            EngrLogger.writeToColumns("Starting valve close");
            mb.closeMV();
            valveOpen = false;
        }

        public int stopMotorAndCloseValve()
        {
            stopMotor();
            // The 500 ms wait lets the pump stop before the valve closes.
            Thread.Sleep(500);
            closeMV();
            return 0;
        }

        public int getMotorStatus()
        {
            // This only sends "SR;". ElmoTwitter discards any reply, and the return value is
            // always 1.
            pumpMotor.sendSR();
            return 1;
        }

        #region PIDPlatformVelocityFunctions
        public void resetPVPID()
        {
            PlatVel.I = 0;
            PlatVel.y1 = 0;
            PlatVel.y2 = 0;
            PlatVel.v = 0;
            PlatVel.u = 0;
            PlatVel.uCPS = 0;
        }

        /// <summary>
        /// With h = 3000: den = 100 + 60000 + 18,000,000 = 18,060,100, p1 ≈ 5.5e-6, p2 ≈ 0.9967, p3
        /// = 80 × 3000 / 50000 = 4.8, p4 ≈ 0.267, p5 = 30. The controller state is then reset.
        /// </summary>
        public void calcPIDConstants()
        {

            PlatVel.h = 3000.0;

            PlatVel.den = PlatVel.Tf * PlatVel.Tf + 2 * PlatVel.h * PlatVel.Tf + 2 * PlatVel.h * PlatVel.h;
            PlatVel.p1 = PlatVel.Tf * PlatVel.Tf / PlatVel.den;
            PlatVel.p2 = 2 * PlatVel.h * PlatVel.h / PlatVel.den;
            PlatVel.p3 = (PlatVel.K * PlatVel.h) / PlatVel.Ti;
            PlatVel.p4 = PlatVel.K * PlatVel.Td / PlatVel.h;
            PlatVel.p5 = PlatVel.h / PlatVel.Tt;

            resetPVPID();

            sbTemp.Clear();
            sbTemp.Append("Calculated new PID Constant, h = ");
            sbTemp.Append(PlatVel.h.ToString());

            EngrLogger.writeToColumns(sbTemp);
        }

        public PIDLogValues PIDPlatformVelocity(double velocitySetPoint, double currentPlatVel)
        {
            //Implementation with programmatic human readible variables. Computes about once every 45ms (As expected).
            PlatVel.h = SWModules.SV.CtdSamplePeriod;


            //y(t) = P1*y- + P2*x[/x]
            //y(t)-1 = P1*y- + P2*x- [CurrentPlatformVelocity-PrevProductOfCoefs="Y Fancy" thing]
            PlatVel.y2 = PlatVel.p1 * PlatVel.y2 + PlatVel.p2 * (currentPlatVel - PlatVel.y1);  
            // y2 is the filtered derivative and y1 is the filtered velocity, so y1 must be updated
            // after y2.
            PlatVel.y1 = PlatVel.y1 + PlatVel.y2;   //y1 holds the "Y Fancy" so PlatVel.y1+PlatVel.y2 gives the un-"fancy" Platform Velocity              

            //kP*(w[current Platform Velocity]-y)+((2B-1)*Wo - W0fancy[y2] - Platformvelo) + I
            //2B-1*setpoint = 0; (1*0.001)
            PlatVel.v = PlatVel.K * (PlatVel.B * velocitySetPoint - PlatVel.y1) - PlatVel.p4 * PlatVel.y2 + PlatVel.I;  

            //Input to the finner bag [takes out control effort vs. pump ability to provide that much - saturation limit]
            if (PlatVel.v < PlatVel.uLow)
                PlatVel.u = PlatVel.uLow;
            else if (PlatVel.v > PlatVel.uHigh)
                PlatVel.u = PlatVel.uHigh;
            else
                PlatVel.u = PlatVel.v;

            //Integral Term Computation
            PlatVel.I = PlatVel.I + PlatVel.p3 * (velocitySetPoint - PlatVel.y1) + PlatVel.p5 * (PlatVel.u - PlatVel.v);

            // For example, u = 1.5 rev/s gives 12288 counts/s. The cast truncates toward zero.
            PlatVel.uCPS = (int)(PlatVel.u * COUNTSperREV); //convert rev/s to CPS

            // A zero command goes through increaseBuoyancy, so it opens the valve and sends JV=0.
            if (PlatVel.uCPS >= 0)
            {
                //positive CPS are for inflating buoyancy
                increaseBuoyancy(PlatVel.uCPS);
            }
            else
            {
                //negative CPS are for deflating buoyancy
                decreaseBuoyancy(PlatVel.uCPS);
            }

            BCPIDLogValues.I = PlatVel.I;
            BCPIDLogValues.PV = currentPlatVel;
            BCPIDLogValues.setPoint = velocitySetPoint;
            BCPIDLogValues.u = PlatVel.u;
            BCPIDLogValues.uCPS = PlatVel.uCPS;
            BCPIDLogValues.v = PlatVel.v;
            BCPIDLogValues.y1 = PlatVel.y1;
            BCPIDLogValues.y2 = PlatVel.y2;
            BCPIDLogValues.h = PlatVel.h;

            return BCPIDLogValues;
        }
        #endregion

        #region Depth Controller Functions

        public void InitializeReferenceGovernor(double desiredPressureSetPoint, double currentPlatformPressure)
        {
            // The governor starts from the current pressure, so the first output moves at most 1.2
            // away from it. The desired set point argument is not used here.
            governedPressureSetPoint = currentPlatformPressure;
        }

        public double ReferenceGovernor(double desiredPressureSetPoint, double currentPlatformPressure)
        {
            //subtract current set point from desired to find error in set point and determine if it is too large
            double setPointError = (desiredPressureSetPoint - governedPressureSetPoint);

            if (setPointError > maxSetPointIncrement)//check if it is above max allowable increment
            {
                setPointError = maxSetPointIncrement;
            }
            else if (setPointError < maxSetPointDecrement)//check if it is below max allowable decrement
            {
                setPointError = maxSetPointDecrement;
            }

            governedPressureSetPoint += setPointError; //add the error back to the set point to correct it if necessary

            // The set point snaps to the target once it is within one step. For example, with
            // desired 100 and governed 95 the outputs are 96.2, 97.4, 98.6, then 100.
            if (Math.Abs(desiredPressureSetPoint - governedPressureSetPoint) <= maxSetPointIncrement) //if we're close enough, just quit paying attention to this step because it's accurate enough
            {
                governedPressureSetPoint = desiredPressureSetPoint;
            }

            return governedPressureSetPoint; //This Value is the new governedPressureSetpoint that is assigned to SV.DesiredPressure when called
        }

        /// <summary>
        /// This is a second-order difference equation with an output clamp. The history is static,
        /// so every caller shares one controller state.
        /// </summary>
        public int DualLeadDepthController(double governedPressureSP, double currentPlatformPressure) //To be used instead of the current controller currentlly
        {
            //ref Dual_Lead_Controller_Design

            currentPressureError = governedPressureSP - currentPlatformPressure; //My presumption is that this value is supposed to be negative when we have too much buoyancy, and therefore have pressures too high since motor speed is positive

            //implement the controller instead of cascading the outer loop.
            nextPumpSpeedCmd = (currentErrorGain  * currentPressureError +
                                         prevErrorGain  * prevPressureError +
                                         prevPrevErrorGain  * prevPrevPressureError +
                                         prevPumpSpeedGain * prevPumpSpeedCmd +
                                         prevPrevPumpSpeedGain * prevPrevPumpSpeedCmd);

            //pump motor limits revs/second
            if (nextPumpSpeedCmd > pumpSpeedUpperLimit)
            {
                nextPumpSpeedCmd = pumpSpeedUpperLimit;
            }
            else if (nextPumpSpeedCmd < pumpSpeedLowerLimit)
            {
                nextPumpSpeedCmd = pumpSpeedLowerLimit;
            }

            //Set Error Values to compute next iteration
            prevPrevPumpSpeedCmd = prevPumpSpeedCmd;
            // The older values must be shifted before the newer ones overwrite them.
            prevPrevPressureError = prevPressureError;
            prevPumpSpeedCmd = nextPumpSpeedCmd;
            prevPressureError = currentPressureError;

            EngrLogger.writeToColumns(new object[] { "TARGET: " + governedPressureSP.ToString() + "; CURRENT DEPTH = " + currentPlatformPressure.ToString() + "; ERROR: " + currentPressureError.ToString() + "; CMD = " + nextPumpSpeedCmd.ToString() + " [revs/sec];" });


            /* 
             * The pump motor takes revs/second as the commanded speed.  The dual lead controller commands the pump in revs/second...just like the buoyancy
             * controller.
             */

            nextPumpSpeedCmd *= COUNTSperREV; //convert Dual Lead rev/sec into counts/sec which is what the Elmo pump motor uses.

            // For example, 10 rev/s becomes 81920 counts/s. The cast truncates the fraction.
            return (int)nextPumpSpeedCmd;
        }

        #endregion //Depth Controller Functions
    }
}
