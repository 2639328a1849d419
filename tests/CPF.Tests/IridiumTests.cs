using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using HWModules;
using Stubs;
using Xunit;

namespace CPF.Tests
{
    /// <summary>
    /// The Iridium A3LA-R modem (COM3) through the NAL_A3LAR driver: the status SBD with an MT message
    /// waiting, the RUDICS upload, and the failure paths they rest on.
    /// </summary>
    [Collection("float")]
    public sealed class IridiumTests
    {
        private static readonly IridiumModem1 modem = IridiumModem1.Instance;

        /// <summary>Polls waitForResponse as the state machine does, until 1 or -1.</summary>
        private static int Wait(NAL_A3LAR.commands command)
        {
            int result;
            while ((result = modem.waitForResponse(command)) == 0 || result == -2)
                Thread.Sleep(100);
            return result;
        }

        /// <summary>A RUDICS call that sends the file, escapes after the guard time and hangs up.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int Upload(string path)
        {
            IridiumPosixSession session = new IridiumPosixSession(modem);
            int connected = session.Connect(null);
            if (connected == 0)
            {
                session.SendFile(path);
                session.Disconnect();
                Thread.Sleep(1200);
                Assert.Equal(1, Wait(NAL_A3LAR.commands.escapeSeq));
                Assert.Equal(1, Wait(NAL_A3LAR.commands.ath0));
            }
            return connected;
        }

        [Fact]
        public void NoCarrierGivesTheRepliesBackToTheDriver()
        {
            MotherBoard.Instance.EnableChannelPower(MotherBoard.ChannelNames.IridiumChannel);
            Board.Iridium.Signal = 0;
            try
            {
                Assert.Equal(-2, new IridiumPosixSession(modem).Connect(null));
                // A number given to Connect is the one dialled.
                Assert.Equal(-2, new IridiumPosixSession(modem).Connect(Encoding.ASCII.GetBytes("00881600005392")));
                Assert.Equal("00881600005392", Board.Iridium.DialledNumber);
                Board.Iridium.Signal = 4;
                Assert.Equal(1, Wait(NAL_A3LAR.commands.csq));
            }
            finally
            {
                Board.Iridium.Signal = 4;
                MotherBoard.Instance.DisableChannelPower(MotherBoard.ChannelNames.IridiumChannel);
            }
        }

        [Fact]
        public void FinishedSessionLeavesALaterCallAlone()
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, "rows\r\n");
            MotherBoard.Instance.EnableChannelPower(MotherBoard.ChannelNames.IridiumChannel);
            try
            {
                Assert.Equal(0, Upload(path));
                // The first session's finalizer runs while the second call is being set up.
                Thread collector = new Thread(delegate()
                {
                    Thread.Sleep(300);
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                });
                collector.Start();
                Assert.Equal(0, Upload(path));
                collector.Join();
            }
            finally
            {
                MotherBoard.Instance.DisableChannelPower(MotherBoard.ChannelNames.IridiumChannel);
                File.Delete(path);
            }
        }

        /// <summary>An SBDIX that fails (MO status 32, no network) matches none of the success replies:
        /// the wait resends it and gives up after the fourth send. Each send waits 40 s for its reply;
        /// the test ages the wait instead of sleeping it out.</summary>
        [Fact]
        public void FailedSbdixGivesUpAfterFourSends()
        {
            FieldInfo waitStart = typeof(NAL_A3LAR).GetField("wfrStartTime", BindingFlags.NonPublic | BindingFlags.Static);
            MotherBoard.Instance.EnableChannelPower(MotherBoard.ChannelNames.IridiumChannel);
            Board.Iridium.Signal = 0;
            int result, timeouts = 0;
            try
            {
                while ((result = modem.waitForResponse(NAL_A3LAR.commands.sbdix)) == 0 || result == -2)
                {
                    if (result == -2)
                        timeouts++;
                    Thread.Sleep(1500);
                    waitStart.SetValue(null, DateTime.Now - TimeSpan.FromSeconds(41));
                }
            }
            finally
            {
                Board.Iridium.Signal = 4;
                MotherBoard.Instance.DisableChannelPower(MotherBoard.ChannelNames.IridiumChannel);
            }
            Assert.Equal(new[] { -1, 3 }, new[] { result, timeouts });
            Assert.Equal(-1, NAL_A3LAR.sbdixMOStatus);
        }

        [Fact]
        public void FakeMTSBDRunsItsCommands()
        {
            PressureTable park = Mission.descendTable[0];
            try
            {
                FloatFixture.Type("$FAKEMTSBD");
                Assert.Equal(TimeSpan.FromMinutes(5), Mission.descendTable[0].parkTime);
                Assert.Equal(30f, Mission.descendTable[0].pressure);
            }
            finally
            {
                Mission.descendTable[0] = park;
            }
        }
    }
}
