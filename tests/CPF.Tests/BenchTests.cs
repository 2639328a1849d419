/*
 * Drives bench and maintenance jobs through the board and module singletons and checks the results
 * in three places: module state, stub pin and channel levels, and the engineering log rows written
 * after a mark taken with FloatFixture.EngMark. Stub inputs such as the bellows position, a fault
 * pin or the USB stick are set directly on Board. Tests that change shared state put it back
 * afterwards, in a finally block or at the end. That matters because every test in the "float"
 * collection runs, one at a time, against the same static tables, channels and pins.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using HWModules;
using Stubs;
using SWModules;
using Xunit;

namespace CPF.Tests
{
    /// <summary>
    /// Bench and maintenance jobs the dive does not call: the mission tables, the buoyancy engine,
    /// the motherboard and the USB stick.
    /// </summary>
    [Collection("float")]
    public sealed class BenchTests
    {
        /// <summary>
        /// Renders a table row as pressure and park time in whole minutes, e.g. pressure 60 with a
        /// 5 minute park gives "60 5", so whole tables can be compared as string arrays.
        /// </summary>
        private static string Row(PressureTable row)
        {
            return row.pressure + " " + row.parkTime.TotalMinutes;
        }

        [Fact]
        public void MissionTablesAreBuiltAndDocumented()
        {
            // Each createMission call replaces the shared descend and ascend tables; the finally
            // rebuilds the standard mission with its default arguments, so later tests do not
            // inherit the last table built here.
            try
            {
                Mission.createMission(Mission.Missions.mission60mHold8);
                Assert.Equal("60 5", Row(Mission.descendTable[0]));
                Assert.Equal(19, Mission.ascendTable.Length);
                // Spot-checks five of the nineteen ascend rows by index: the 1 minute hold at 8
                // sits at index 14, and the surface row 0 0 is at index 18, the last one.
                Assert.Equal(new[] { "60 0", "25 0", "20 0", "8 1", "0 0" }, new[] { 0, 7, 8, 14, 18 }.Select(i => Row(Mission.ascendTable[i])));

                Mission.createMission(Mission.Missions.missionHoldAt5m);
                Assert.Equal(new[] { "5 3", "3 0", "0 0" }, Mission.ascendTable.Select(Row));
                // The 5 m hold mission is expected to leave recovery mode off, while the 60 m
                // no-hold mission below turns it on.
                Assert.False(SV.RecoveryMode);

                Mission.createMission(Mission.Missions.mission60mNoHold);
                Assert.Equal("60 2", Row(Mission.descendTable[0]));
                Assert.True(Mission.ascendTable.All(r => r.parkTime == TimeSpan.Zero));
                Assert.True(SV.RecoveryMode);

                Mission.createMission(Mission.Missions.mission150mNoHold);
                // Indexes 0, 26 and 36 are expected to hold the 150 start row, the 20 row and the
                // surface row, none of them with a park time.
                Assert.Equal(new[] { "150 0", "20 0", "0 0" }, new[] { 0, 26, 36 }.Select(i => Row(Mission.ascendTable[i])));

                Mission.createMission(Mission.Missions.mission150m40mHold);
                Assert.Equal("150 15", Row(Mission.descendTable[0]));
                Assert.Equal(new[] { "40 10" }, Mission.ascendTable.Where(r => r.parkTime != TimeSpan.Zero).Select(Row));

                // As the asserts read the arguments: park at 50 for 30 minutes, with a 2 minute
                // park sample period; the ascent then steps down by 5 from 50 to 5.
                Mission.createStandardMission(50, 2, 0, 30);
                Assert.Equal(new[] { "50 30" }, Mission.descendTable.Select(Row));
                Assert.Equal(new[] { 50f, 45, 40, 35, 30, 25, 20, 15, 10, 5 }, Mission.ascendTable.Select(r => r.pressure));
                Assert.Equal(TimeSpan.FromMinutes(2), Mission.parkSamplePeriod);

                // Only rows written after this mark count, so earlier missions cannot satisfy the
                // check. Each expected line must appear both there and in the shared .log file,
                // where it must end in CRLF.
                int mark = FloatFixture.EngMark();
                Mission.documentMission();
                string[] lines = { "Park Sample Period = 00:02:00", "Descend table 0 Pressure, PV, Park Time, sample list: 50, -0.200, 00:30:00, 63",
                                   "Ascend table 9 Pressure, PV, Park Time, sample list: 5, 0.100, 00:00:00, 63" };
                string log = FloatFixture.ReadShared(EngrLogger.fileNameBase + ".log");
                Assert.All(lines, l => Assert.Contains(l, FloatFixture.EngRows(mark)));
                Assert.All(lines, l => Assert.Contains(l + "\r\n", log));
            }
            finally
            {
                Mission.createStandardMission();
            }
        }

        [Fact]
        public void BellowsComesBackInsideItsLimitsAndIsExercised()
        {
            BuoyancyEngine engine = BuoyancyEngine.Instance;
            double pot = engine.getBellowsPositionStringPot();
            // The MTS position is expected to follow from the string pot as (pot / 100 − 0.1) ×
            // 52.104…, to one decimal place; e.g. a pot reading of 50 gives 0.4 × 52.104 ≈ 20.84.
            Assert.Equal((pot / 100 - 0.1) * 52.104166666666664, engine.getBellowsPositionMTS(), 1);

            Board.Float.BellowsPosition = 270;
            // The position 270 is past the upper bound, so moveBellowsInsideLimits is polled until
            // it returns 1; the position must then lie between 86 and 249.
            Assert.True(FloatFixture.WaitFor(() => engine.moveBellowsInsideLimits() == 1, 20));
            Assert.InRange(Board.Float.BellowsPosition, 86, 249);
            // The move is expected to leave the valve open, so it is closed here and the close is
            // checked before the next case.
            Assert.True(engine.isValveOpen());
            engine.stopMotorAndCloseValve();
            Assert.False(engine.isValveOpen());

            // Past a limit with the pump still running outward, the bellows is turned back.
            Board.Float.BellowsPosition = 260;
            engine.decreaseBuoyancy(30000);
            Assert.True(FloatFixture.WaitFor(() => engine.moveBellowsInsideLimits() == 1, 20));
            // The same check from below the lower bound of 86, with the pump driven the other way.
            Board.Float.BellowsPosition = 80;
            engine.increaseBuoyancy(30000);
            Assert.True(FloatFixture.WaitFor(() => engine.moveBellowsInsideLimits() == 1, 20));
            Assert.InRange(Board.Float.BellowsPosition, 86, 249);
            engine.stopMotorAndCloseValve();

            // Ten readings on the way out, ten on the way back.
            Board.Float.BellowsPosition = 150;
            int mark = FloatFixture.EngMark();
            Assert.Equal(1, engine.exerciseBellows());
            string[] rows = FloatFixture.EngRows(mark).Split('\n');
            // Rows are tab separated: the phase is recognised by its state text, and the seventh
            // field holds the position reading.
            double[] outward = rows.Where(r => r.Contains("\tIncreasing bellows position\t")).Select(r => double.Parse(r.Split('\t')[6])).ToArray();
            double[] back = rows.Where(r => r.Contains("\tDecreasing bellows position\t")).Select(r => double.Parse(r.Split('\t')[6])).ToArray();
            Assert.Equal(10, outward.Length);
            Assert.Equal(10, back.Length);
            // The two ends of each phase must differ by more than 100, so the bellows must really
            // have travelled out and back.
            Assert.True(outward.Last() > outward.First() + 100 && back.Last() < back.First() - 100);
            engine.stopMotorAndCloseValve();
            // Puts the pot reading back and zeroes the pressure so later tests start from the
            // usual position.
            Board.Float.BellowsPosition = pot;
            Board.Float.Pressure = 0;
        }

        [Fact]
        public void MotherboardSwitchesPowerRailsPortsAndLed()
        {
            MotherBoard board = MotherBoard.Instance;
            board.EnableChannelPower(9);
            // Each switch is checked both through the module's own query and on the stub's channel
            // state, so a call that only changed the module's bookkeeping would fail.
            Assert.True(board.QueryChannelPower(9) && Board.ChannelPowered(9));
            board.DisableChannelPower(9);
            Assert.False(board.QueryChannelPower(9) || Board.ChannelPowered(9));

            board.Enable12V();
            board.Enable5V();
            board.EnablePump();
            board.EnableI2CPort(5);
            // Pin levels are read from the stub rather than from MotherBoard, so the asserts see
            // what reached the hardware.
            Assert.True(Board.Level(Board.V12RunPin) && Board.Level(Board.V5RunPin) && Board.Level(Board.PumpEnablePin) && Board.SlotEnabled(5));
            board.Disable12V();
            board.Disable5V();
            board.DisablePump();
            board.DisableI2CPort(5);
            Assert.False(Board.Level(Board.V12RunPin) || Board.Level(Board.V5RunPin) || Board.Level(Board.PumpEnablePin) || Board.SlotEnabled(5));

            // The LED is compared with its own prior level, so the test holds whichever state
            // earlier tests left it in.
            bool led = Board.Level(Board.DebugLedPin);
            board.ToggleDebugLED();
            Assert.NotEqual(led, Board.Level(Board.DebugLedPin));
        }

        [Fact]
        public void FaultLinesAndButtonsAreHandled()
        {
            MotherBoard board = MotherBoard.Instance;
            int mark = FloatFixture.EngMark();
            try
            {
                // A pulse on channel 5's fault line must produce the FAULTED log row and then
                // power the channel off; the finally powers it back on.
                Board.Pulse(Board.FaultPins[5]);
                Assert.True(FloatFixture.WaitFor(() => FloatFixture.EngRows(mark).Contains("CHANNEL 05 FAULTED"), 5));
                Assert.True(FloatFixture.WaitFor(() => !board.QueryChannelPower(5), 5));

                // Cleared first so that only this pulse can set the flag.
                board.Ldr0Pushed = false;
                Board.Pulse(Board.Ldr0Pin);
                Assert.True(FloatFixture.WaitFor(() => board.Ldr0Pushed, 5));
                Assert.Contains("LDR0 Button Pushed", FloatFixture.EngRows(mark));

                // A pump fault that stays is reported once: the faulted pump unit is disabled.
                board.EnablePump();
                // Unlike the pulses above, the pump fault input is held low. After the enable pin
                // drops, the half-second sleep leaves time for any repeated report before the
                // matches are counted.
                Board.SetInput(Board.PumpFaultPin, false);
                Assert.True(FloatFixture.WaitFor(() => !Board.Level(Board.PumpEnablePin), 5));
                Thread.Sleep(500);
                Assert.Single(Regex.Matches(FloatFixture.EngRows(mark), "Pump Unit Faulted"));
            }
            finally
            {
                // Releases the pump fault input and restores channel 5, so later tests find the
                // fault line idle and the channel powered.
                Board.SetInput(Board.PumpFaultPin, true);
                board.EnableChannelPower(5);
            }
        }

        /// <summary>A command handler on the modem's port. It parses no replies, so its commands go
        /// unanswered.</summary>
        private sealed class UnansweredCommands : CommandHandler
        {
            public UnansweredCommands()
                : base(IridiumModem1.Instance.IOPort)
            {
            }

            protected override void defineCommandResponses()
            {
            }
        }

        [Fact]
        public void UnansweredCommandIsResentEachRetryPeriodThenGivenUp()
        {
            // Two retries at 500 ms mean three sends: the first at 0, resends near 500 and 1000,
            // and the give-up only after about 1500, which the elapsed-time assert checks.
            CommandHandler.CommandResponse at = new CommandHandler.CommandResponse
            {
                command = Encoding.ASCII.GetBytes("AT\r"),
                response = Encoding.ASCII.GetBytes("OK"),
                maxRetries = 2,
                retryPeriod = TimeSpan.FromMilliseconds(500)
            };
            UnansweredCommands handler = new UnansweredCommands();
            MotherBoard.Instance.EnableChannelPower(MotherBoard.ChannelNames.IridiumChannel);
            int mark = FloatFixture.EngMark();
            DateTime start = DateTime.Now;
            int result;
            try
            {
                // The loop ends on the first non-zero result of sendCommand; the result is
                // expected to be −1 once the retries run out.
                while ((result = handler.sendCommand(at, true)) == 0)
                    Thread.Sleep(50);
                // Gives the echo of the last resend time to reach the log before the channel is
                // powered off.
                Thread.Sleep(300);
            }
            finally
            {
                MotherBoard.Instance.DisableChannelPower(MotherBoard.ChannelNames.IridiumChannel);
            }
            Assert.Equal(-1, result);
            Assert.True(DateTime.Now - start > TimeSpan.FromMilliseconds(1500));
            // The modem echoed the first send and both resends.
            Assert.Equal(3, Regex.Matches(FloatFixture.EngRows(mark), "A3LA Message\t+AT \r\n").Count);
        }

        [Fact]
        public void UsbStickIsMountedAndFormatted()
        {
            USBStorage usb = USBStorage.Instance;
            Board.ConnectUsbStick(false);

            // Connecting the stick is expected to make USBStorage signal evt within 5 s and to
            // create a USB folder in the working directory.
            Assert.True(usb.evt.WaitOne(5000));
            Assert.True(Directory.Exists("USB"));
        }
    }
}
