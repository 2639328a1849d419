using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.IO.Ports;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using HWModules;
using Microsoft.SPOT.Hardware;
using Stubs;
using SWModules;
using Xunit;

namespace CPF.Tests
{
    /// <summary>
    /// The chips on the I2C bus and the instruments behind the I2C UART bridge, through their drivers.
    /// </summary>
    [Collection("float")]
    public sealed class I2CTests
    {
        /// <summary>Polls a sequence until it is no longer busy (0), as the state machine does.</summary>
        private static int Run(Func<int> sequence)
        {
            int result = 0;
            FloatFixture.WaitFor(() => (result = sequence()) != 0, 60);
            return result;
        }

        [Fact]
        public void EnergyMonitorReadsBusVoltageAndCurrent()
        {
            EnergyMonitorLTC2946.EM_VandI bus = EnergyMonitorBatteryBus.Instance.getVoltsAndMilliAmps();

            Assert.InRange(bus.voltage, Board.EnergyMonitor.BusVoltage - 0.03, Board.EnergyMonitor.BusVoltage + 0.03);
            Assert.InRange(bus.current, Board.EnergyMonitor.Current - 1, Board.EnergyMonitor.Current + 1);
            Assert.Equal(bus.voltage, SV.busVoltage);
        }

        /// <summary>ErrorHandler: a warning is logged at most its count of times; a critical error also
        /// calls its handler, which sets recovery mode.</summary>
        [Fact]
        public void UnderVoltageWarningsAreLimitedAndTheCriticalOneSetsRecovery()
        {
            double normal = Board.EnergyMonitor.BusVoltage;
            CPFStates state = SV.CurrentState;
            int mark = FloatFixture.EngMark();
            Board.EnergyMonitor.BusVoltage = 26.2;
            try
            {
                for (int i = 0; i < 5; i++)
                    EnergyMonitorBatteryBus.Instance.getVoltsAndMilliAmps();
                Assert.False(FloatFixture.EngRows(mark).Contains("Pump Under Voltage Error"));

                SV.RecoveryMode = false;
                SV.CurrentState = CPFStates.AtAnchor;
                EnergyMonitorPump.Instance.getVoltsAndMilliAmps();
            }
            finally
            {
                SV.CurrentState = state;
                Board.EnergyMonitor.BusVoltage = normal;
            }
            Assert.True(SV.RecoveryMode);
            Assert.Equal(3, Regex.Matches(FloatFixture.EngRows(mark), "Bat Bus Under Voltage Error").Count);
            Assert.Contains("Pump Under Voltage Error", FloatFixture.EngRows(mark));
        }

        /// <summary>Each reading is the conversion its own command started, not the one before.</summary>
        [Fact]
        public void BellowsPositionFollowsTheBellows()
        {
            double position = Board.Float.BellowsPosition;
            try
            {
                Board.Float.BellowsPosition = 120;
                Assert.Equal(120, BuoyancyEngine.Instance.getBellowsPositionStringPot(), 1);
                Board.Float.BellowsPosition = 200;
                Assert.Equal(200, BuoyancyEngine.Instance.getBellowsPositionStringPot(), 1);
            }
            finally
            {
                Board.Float.BellowsPosition = position;
                Board.Float.Pressure = 0;
            }
        }

        [Fact]
        public void BellowsReadingFailsOffTheBusAndKeepsTheLastPosition()
        {
            BuoyancyEngine engine = BuoyancyEngine.Instance;
            double last = engine.getBellowsPositionStringPot();
            MotherBoard.Instance.DisableI2CPort(6);
            try
            {
                Assert.Equal(last, engine.getBellowsPositionStringPot());
                Assert.Equal(last, engine.getBellowsPositionMTS());
            }
            finally
            {
                MotherBoard.Instance.EnableI2CPort(6);
            }

            // The command is taken, but the conversion outlasts the wait and the read goes unanswered.
            Board.BellowsAdc.ConversionMilliseconds = 400;
            int mark = FloatFixture.EngMark();
            try
            {
                Assert.Equal(last, engine.getBellowsPositionStringPot());
                Assert.Contains("Error executing 2485 Transaction = 0", FloatFixture.EngRows(mark));
            }
            finally
            {
                Board.BellowsAdc.ConversionMilliseconds = 150;
            }
        }

        /// <summary>getGPSPosition polls at most every 30 s; the test ages the last poll instead.</summary>
        [Fact]
        public void GpsWithoutAFixGivesUpAfterItsTries()
        {
            GPS1 gps = GPS1.Instance;
            FieldInfo lastPoll = typeof(gpsUBlox).GetField("gpsTryTime", BindingFlags.NonPublic | BindingFlags.Static);
            Action age = () => lastPoll.SetValue(null, DateTime.Now - TimeSpan.FromSeconds(31));
            int satellites = Board.Gps.Satellites;
            // A receiver started afresh has its fix on the second poll.
            gps.powerDown();
            Thread.Sleep(200);
            gps.powerUp();
            Thread.Sleep(200);
            try
            {
                age();
                Assert.Equal(-1, gps.getGPSPosition(2));
                age();
                Assert.True(gps.getGPSPosition(2) >= 4);

                // An unpowered receiver does not answer: the old fix must not count again, and the
                // try before that fix does not count against this request.
                gps.powerDown();
                age();
                Assert.Equal(-1, gps.getGPSPosition(2));
                Assert.Equal(0, gps.getGPSPosition(2));

                gps.powerUp();
                Board.Gps.Satellites = 2;
                age();
                Assert.Equal(-1, gps.getGPSPosition(2));
                Assert.Equal(-2, gps.getGPSPosition(2));
            }
            finally
            {
                Board.Gps.Satellites = satellites;
                gps.powerUp();
            }
        }

        /// <summary>Both sensors' configuration lines come in one burst each: every line reaches the
        /// driver, although ExarUart reuses one queue record.</summary>
        [Fact]
        public void MscInitializeProfileReadsBothSensorsConfigurations()
        {
            int mark = FloatFixture.EngMark();
            Assert.Equal(1, Run(MSC1.Instance.SequenceInitializeProfile));

            string[] config = FloatFixture.EngRows(mark).Split('\n').Where(r => r.Contains("[MSC] RX: H,")).Select(r => r.Split("RX: ")[1].Trim()).ToArray();
            Assert.Equal(new[] { "H,ISUS,SN 0317", "H,spectra 190-394 nm,fit " + Board.Msc.FitBegin + "-" + Board.Msc.FitEnd, "H,DuraFET,SN 1024", "H,k0 -1.392,k2 -0.00103" }, config);
            Assert.Equal(2, Board.Msc.Mode);
        }

        [Fact]
        public void UnpoweredMscFailsTheSample()
        {
            MSC1.Instance.powerDown();
            try
            {
                Assert.Equal(-1, Run(() => MSC1.Instance.SequenceSample(MSC.SampleMode.DuraFET)));
            }
            finally
            {
                MSC1.Instance.powerUp();
            }
        }

        [Fact]
        public void MscErrorsDownloadToEofAndTheNextSequenceStartsAtOnce()
        {
            Board.Msc.Errors.Add("E,0,0x0040,test record");

            Assert.Equal(1, Run(MSC1.Instance.SequenceDownloadErrors));
            Assert.Empty(Board.Msc.Errors);

            // No wait left over from the download: the upload is done well before its 3 s timeout.
            DateTime start = DateTime.Now;
            Assert.Equal(1, Run(() => MSC1.Instance.SequenceSendFitValues(221, 236)));
            Assert.True(DateTime.Now - start < TimeSpan.FromSeconds(2.5));
            Assert.Equal(221, Board.Msc.FitBegin);
            Assert.Equal(236, Board.Msc.FitEnd);
        }

        [Fact]
        public void ResetSequencersRestartsTheSpectraUpload()
        {
            // An upload abandoned while its wake goes unanswered.
            MSC1.Instance.powerDown();
            MSC1.Instance.SequenceSendSpectraValues(200, 260);
            MSC1.Instance.ResetSequencers();
            MSC1.Instance.powerUp();

            DateTime start = DateTime.Now;
            Assert.Equal(1, Run(() => MSC1.Instance.SequenceSendSpectraValues(205, 255)));
            Assert.True(DateTime.Now - start < TimeSpan.FromSeconds(2.5));
            Assert.Equal(205, Board.Msc.SpectraBegin);
            Assert.Equal(255, Board.Msc.SpectraEnd);
        }

        [Fact]
        public void BridgedPortOpenFailsWithoutThrowingOrHanging()
        {
            ExarUart noPort = new ExarUart("COM13 test", null, "COM13", 19200, Parity.None, 8, StopBits.One, 500, 20, false, 0);
            Assert.False(noPort.Open());

            // COM12's bridge chip does not answer: the FIFO drain in the bridge set-up must end.
            Board.AttachI2C(0x37, null);
            try
            {
                ExarUart noChip = new ExarUart("COM12 test", null, "COM12", 19200, Parity.None, 8, StopBits.One, 500, 20, false, 0);
                Assert.True(Task.Run(() => noChip.Open()).Wait(5000), "Open hangs");
            }
            finally
            {
                Board.AttachI2C(0x37, Board.Bridges[5]);
            }
        }

        [Fact]
        public void BridgedPortRunsAt38400AndCloses()
        {
            ExarUart port = new ExarUart("COM9 test", null, "COM9", 38400, Parity.None, 8, StopBits.One, 500, 20, false, 0);
            Assert.True(port.Open());
            Assert.InRange(Board.Bridges[2].Baud, 38400 * 0.95, 38400 * 1.05);
            // A read asks for more than has arrived: it takes what there is, here nothing.
            Assert.Equal(0, port.Read(new byte[16], 0, 16));
            Assert.Equal(0, port.BytesToRead);

            port.Close();
            Assert.False(port.IsOpen);
            port.Close();
        }
    }
}
