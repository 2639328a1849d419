using System;
using System.Text;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;
using GHI.Processor;
using GHI.IO.Storage;
using Microsoft.SPOT.IO;
using System.Runtime.CompilerServices;
using SWModules;

namespace HWModules
{
    /// <summary>
    /// This class wraps the existing EnergyMonitorLTC2946 class that reads the ltc2946.  It is specific to the
    /// energy monitor readings + sampling of the pump (seawater) battery voltage and current.  It could
    /// be expanded to read multiple energy monitor values to reflect different framework for the RHM controller
    /// ... perhaps for monitoring the logic battery power used by the controller.
    /// </summary>
    public sealed class EnergyMonitorPump
    {
        /// <summary>
        /// Sampling and holding of voltage and current readings for the pump
        /// </summary>
        private EnergyMonitorLTC2946 em = new EnergyMonitorLTC2946(new I2CDevice.Configuration(0x6f, 400),
                EnergyMonitorLTC2946.VoltageSource.Vdd, 0.025, 5.0, 0); // the address 0x6f is the ltc2946 address (scl/lo, sda/vcc); 
                                                                        // vdd/ adin pin are 0.025v per count (lsb in a 12bit register); 5ma is the scale for the sense voltage.

        /// <summary>
        /// Singleton initialization
        /// </summary>
        private EnergyMonitorPump()
        {
            // The handler's arguments are 3, a 10000-hour TimeSpan, a label and the Critical type,
            // with setRecoveryMode as the critical callback. The exact meaning of 3 and the
            // TimeSpan depends on ErrorHandler.
            underVoltageError = new ErrorHandler(3, underVoltageErrorTS, underVoltageLabel, ErrorHandler.ErrorType.Critical, new ErrorHandler.CriticalErrorHandler(ErrorHandler.setRecoveryMode));
        }
        /// <summary>
        /// The instance is created on first access to Nested, which happens through Instance. The
        /// CLR runs a static constructor only once, so only one EnergyMonitorPump is ever built.
        /// </summary>
        private class Nested
        {
            // Explicit static constructor to tell C# compiler not to mark type as beforefieldinit
            static Nested()
            { }

            /// <summary>
            /// This also builds the em field, which sets the I2C configuration at address 0x6f and
            /// 400 kHz.
            /// </summary>
            internal static readonly EnergyMonitorPump instance = new EnergyMonitorPump();
        }

        public static EnergyMonitorPump Instance
        {
            get
            {
                return Nested.instance;
            }
        }       

        /// <summary>
        /// A reading below 26.5 V logs the error. A failed read gives NaN, and NaN &lt; 26.5 is
        /// false, so a failed read never logs an under-voltage error.
        /// </summary>
        private const double busVoltageEndMissionThreshold = 26.5;

        /// <summary>
        /// Reads the pump battery voltage and current and logs an under voltage error when the voltage is low
        /// </summary>
        /// <returns>getVoltsAndMilliAmps A float-float pair (voltage, current from class em ltc2946) 
        /// that returns these two potential measurements</returns>
        public EnergyMonitorLTC2946.EM_VandI getVoltsAndMilliAmps()                                       
        {
            // emData is static and is overwritten on every call; the returned value is a copy.
            emData = em.getVandI(); // fundamentally make use of the energy monitor functions good for ltc2946 reading
            // No voltage check is made in the FirstSurfacing state.
            if(SV.CurrentState != CPFStates.FirstSurfacing) // Then a battery voltange is produced from an odd (masked) input selected when the batteries are
                                                         // not being used as a power component in Sea Power Module Framework (specified by document)
            {
                if (emData.voltage < busVoltageEndMissionThreshold)
                    underVoltageError.logError();
            } 

            return emData;
        }

        /// <summary>
        /// Struct holding volts and miliamps output variables.
        /// </summary>
        private static EnergyMonitorLTC2946.EM_VandI emData;
        /// <summary>
        /// 10000 hours, which is about 416.7 days.
        /// </summary>
        private static TimeSpan underVoltageErrorTS = new TimeSpan(10000, 0, 0);
        private static StringBuilder underVoltageLabel = new StringBuilder("Pump Under Voltage Error");
        private static ErrorHandler underVoltageError;
    }

}
