using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using HWModules;
using Microsoft.SPOT.Hardware;
using Stubs;
using SWModules;
using Xunit;

namespace CPF.Tests
{
    /// <summary>
    /// The instruments on the native serial ports, through their drivers: the CTD (COM1), the pump
    /// drive (COM2), the Bluetooth console (COM4), the FLBB (COM5) and the optode (COM6).
    /// </summary>
    [Collection("float")]
    public sealed class SerialTests
    {
        [Fact]
        public void CtdPollKeepsPressureCurrent()
        {
            double surface = Board.Float.Pressure;
            Board.Float.Pressure = 30;
            try
            {
                Assert.True(FloatFixture.WaitFor(() => Math.Abs(SV.Pressure - Board.Float.Pressure) < 0.5, 10), "pressure " + SV.Pressure);
                // The prompt line that answers each poll's LF CR must not become the pressure, and
                // one poll cycle takes 3 s.
                List<DateTime> polls = new List<DateTime>();
                DateTime end = DateTime.Now.AddSeconds(4);
                while (DateTime.Now < end)
                {
                    Assert.InRange(SV.Pressure, Board.Float.Pressure - 1, Board.Float.Pressure + 1);
                    if (!polls.Contains(SV.PressureTimeStamp))
                        polls.Add(SV.PressureTimeStamp);
                    Thread.Sleep(100);
                }
                Assert.InRange(polls.Count, 2, 4);

                // While profiling, each reading can raise the profile's maximum, the first one too.
                CPFStates state = SV.CurrentState;
                SBE41CTD.maxPressureThisProfile = double.NaN;
                SV.CurrentState = CPFStates.OceanProfileDescend;
                try
                {
                    Assert.True(FloatFixture.WaitFor(() => SBE41CTD.maxPressureThisProfile > Board.Float.Pressure - 1, 10));
                }
                finally
                {
                    SV.CurrentState = state;
                }
            }
            finally
            {
                Board.Float.Pressure = surface;
            }
        }

        [Fact]
        public void PumpRunsTheBellowsUntilStopped()
        {
            double before = Board.Float.BellowsPosition;
            try
            {
                BuoyancyEngine.Instance.increaseBuoyancy(30000);
                Thread.Sleep(1000);
                BuoyancyEngine.Instance.stopMotorAndCloseValve();
                double stopped = Board.Float.BellowsPosition;
                Thread.Sleep(500);

                // 30000 counts/s is about 15 mm/s; more buoyancy draws the bellows in.
                Assert.InRange(before - stopped, 8, 25);
                Assert.Equal(stopped, Board.Float.BellowsPosition);
            }
            finally
            {
                Board.Float.BellowsPosition = before;
            }
        }

        private static int Wait(SBE41CTD.commands command)
        {
            int result;
            while ((result = CTD1.Instance.waitForResponse(command)) == 0)
                Thread.Sleep(100);
            return result;
        }

        [Fact]
        public void CtdContinuousProfileBinsReachTheMsgFile()
        {
            string msg = EngrLogger.fileNameBase + ".msg";
            Assert.Equal(1, Wait(SBE41CTD.commands.startProfile));
            Thread.Sleep(3500);
            Assert.Equal(1, Wait(SBE41CTD.commands.stopProfile));
            CPFStates state = SV.CurrentState;
            SV.CurrentState = CPFStates.OceanProfilePointSample;
            try
            {
                Assert.Equal(1, Wait(SBE41CTD.commands.binaverage));
                Assert.Equal(1, Wait(SBE41CTD.commands.dah));
                Assert.True(FloatFixture.WaitFor(() => FloatFixture.ReadShared(msg).Contains("$ End of CP data"), 5));
            }
            finally
            {
                SV.CurrentState = state;
            }
            // The sample and bin counts, then the binned data in hex.
            Assert.Matches(@"\$ CP Data\r\nsamples = \d+ +nbins = \d+\r\n[0-9A-F]{8,}\r", FloatFixture.ReadShared(msg));
        }

        /// <summary>NativeUART frames what arrives, however it is cut, and the queue hands every line on.</summary>
        [Fact]
        public void ConsoleLinesArriveWholeHoweverTheyAreCut()
        {
            int mark = FloatFixture.EngMark();
            Board.Terminal.Keys("$SIMP,3\r\n");
            Board.Terminal.Type("$SIMP,4\r\n$SIMP,5");
            Assert.True(FloatFixture.WaitFor(() => FloatFixture.EngRows(mark).Contains("Command: $SIMP,5"), 10));

            string[] commands = FloatFixture.EngRows(mark).Split('\n').Where(r => r.Contains("Processing Console Command: ")).ToArray();
            Assert.Equal(new[] { "$SIMP,3", "$SIMP,4", "$SIMP,5" }, commands.Select(r => r.Split("Command: ")[1].Trim()));
        }

        [Fact]
        public void UnpoweredCtdFailsTheWait()
        {
            // Each send waits 40 s for its reply; the test ages the wait instead of sleeping it out.
            FieldInfo waitStart = typeof(SBE41CTD).GetField("wfrStartTime", BindingFlags.NonPublic | BindingFlags.Static);
            MotherBoard.Instance.DisableChannelPower(MotherBoard.ChannelNames.CTDChannel);
            int result;
            try
            {
                while ((result = CTD1.Instance.waitForResponse(SBE41CTD.commands.dc)) == 0)
                {
                    Thread.Sleep(200);
                    waitStart.SetValue(null, Utility.GetMachineTime() - TimeSpan.FromSeconds(41));
                }
            }
            finally
            {
                MotherBoard.Instance.EnableChannelPower(MotherBoard.ChannelNames.CTDChannel);
            }
            Assert.Equal(-1, result);
        }
    }
}
