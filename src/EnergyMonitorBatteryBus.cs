using System;
using System.Text;
using GHI.IO;
using Microsoft.SPOT.Hardware;
using SWModules;

namespace HWModules
{
    public sealed class EnergyMonitorBatteryBus //Handles communication and abstracts away time consuming tasks both of which involve the Energy Monitor
    {
        //Pre-Mission
        private const double busVoltageEndMissionThreshold = 26.5; //the voltage below which instrument with halt expensive operations such as moving the buoyancy engine

        private static ErrorHandler underVoltageError;
        /// <summary>
        /// This span is 10000 hours. Together with the count of 3 it limits how often the
        /// under-voltage error is raised.
        /// </summary>
        private static TimeSpan underVoltageErrorTS = new System.TimeSpan(10000, 0, 0);
        private static StringBuilder underVoltageLabel = new StringBuilder("Bat Bus Under Voltage Error");

        private EnergyMonitorLTC2946 em = new EnergyMonitorLTC2946(new I2CDevice.Configuration(0x6f, 400), EnergyMonitorLTC2946.VoltageSource.Vdd, 0.025, 0.5, 0);
        private static EnergyMonitorLTC2946.EM_VandI emData;

        private EnergyMonitorBatteryBus()
        {
            // The error handler allows 3 occurrences within the time span, using the recovery mode
            // handler.
            underVoltageError = new ErrorHandler(3, underVoltageErrorTS, underVoltageLabel, ErrorHandler.ErrorType.WarningLimitedCountAndTime, ErrorHandler.setRecoveryMode);
        }

        #region Singleton
        /// <summary>
        /// The nested class defers building the singleton until Instance is first read.
        /// </summary>
        private class Nested
        {
            internal static readonly EnergyMonitorBatteryBus instance = new EnergyMonitorBatteryBus();
        }

        public static EnergyMonitorBatteryBus Instance
        {
            get
            {
                return Nested.instance;
            }
        }
        #endregion Singleton

        #region Communication
        public EnergyMonitorLTC2946.EM_VandI getVoltsAndMilliAmps() //outside that will perform the communication and return results
        {
            emData = em.getVandI();

            //UPDATE pre-mission logic
            if (SV.CurrentState != CPFStates.SURFACING)
            {
                if (emData.voltage < busVoltageEndMissionThreshold)
                    underVoltageError.logError();
            }
            SV.busVoltage = emData.voltage;

            return emData;
        }
        #endregion Communication
    }
}
