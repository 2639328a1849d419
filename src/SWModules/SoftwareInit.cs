using System;
using System.Text;
using System.Threading;
using HWModules;

namespace SWModules
{
    /// <summary>
    /// The start task: brings up the logger, the message queue, the console, the instruments and the
    /// mission in that order, then starts the state machine that runs the dive.
    /// </summary>
    public static class SoftwareInit
    {
        private static Timer energyMonitorTimer;
        private static readonly StringBuilder energyMonitorHeader = new StringBuilder("Energy Monitor");

        public static void init()
        {
            // The logger comes first: every driver below logs through it.
            EngrLogger.init(StateMachine.StateSB);

            MessageQueue.Instance.Start();

            // The mission exists before the console takes commands that change it.
            Mission.createStandardMission();
            Mission.documentMission();

            BTConsole.Instance.powerUp();
            BTConsole.Instance.init();
            EngrLogger.SendConsoleLine += BTConsole.Instance.SendLine;
            EngrLogger.writeToColumns("Console started");

            MotherBoard motherboard = MotherBoard.Instance;
            motherboard.EnableChannelPower(MotherBoard.ChannelNames.CTDChannel);
            CTD1.Instance.init();

            motherboard.EnableChannelPower(MotherBoard.ChannelNames.PumpMotorControllerElexChannel);
            BuoyancyEngine.Instance.init();

            motherboard.EnableChannelPower(MotherBoard.ChannelNames.OptodeChannel);
            Optode1.Instance.init();

            motherboard.EnableChannelPower(MotherBoard.ChannelNames.FLBBChannel);
            FLBB1.Instance.init();

            MSC1.Instance.powerUp();
            while (MSC1.Instance.SequenceInitializeProfile() == 0)
                Thread.Sleep(100);

            Radiometer1.Instance.powerUp();
            GPS1.Instance.powerUp();
            IridiumModem1.Instance.init();

            // The header takes the lines the instruments appended during their init.
            SciLogger.writeMsgHeader();

            energyMonitorTimer = new Timer(sampleEnergyMonitors, null, TimeSpan.Zero, missionConfig.EMBatteryBusSamplePeriod);

            CTD1.Instance.startSBE41CommandModeTimer();
            StateMachine.Start();
        }

        private static void sampleEnergyMonitors(object state)
        {
            EnergyMonitorLTC2946.EM_VandI bus = EnergyMonitorBatteryBus.Instance.getVoltsAndMilliAmps();
            EnergyMonitorLTC2946.EM_VandI pump = EnergyMonitorPump.Instance.getVoltsAndMilliAmps();

            EngrLogger.writeToColumns(EngrLogger.ColumnNums.dateTime, DateTime.Now,
                EngrLogger.ColumnNums.state, SV.CurrentState,
                EngrLogger.ColumnNums.comment, energyMonitorHeader,
                EngrLogger.ColumnNums.batteryBusVolts, bus.voltage,
                EngrLogger.ColumnNums.batteryBusAmps, bus.current);
            EngrLogger.writeToColumns("Pump volts = " + pump.voltage.ToString("f3") + "  Pump mA = " + pump.current.ToString("f1"));
        }
    }
}
