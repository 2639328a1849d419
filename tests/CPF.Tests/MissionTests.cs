using System;
using System.IO;
using System.Linq;
using HWModules;
using SWModules;
using Xunit;

namespace CPF.Tests
{
    /// <summary>
    /// The dive as the operator starts it: a short profile through every state of the state machine,
    /// then the end rules. They run in the order of their names, on the float's one mission.
    /// </summary>
    [Collection("mission")]
    [TestCaseOrderer("CPF.Tests.ByName", "CPF.Tests")]
    public sealed class MissionTests
    {
        /// <summary>The .eng rows of one file, split into their tab-separated columns.</summary>
        private static string[][] Rows(string engText)
        {
            return engText.Split("\r\n").Where(r => r.StartsWith("$\t") && !r.StartsWith("$\tDate")).Select(r => r.Split('\t')).ToArray();
        }

        /// <summary>One surface step: GPS fix into the .msg footer, status SBD, the operator's commands
        /// from shore, and the closed engineering file uploaded.</summary>
        [Fact]
        public void Mission0_SurfaceStepFixesReportsTakesCommandsAndUploads()
        {
            Stubs.Board.Gps.PollsToFirstFix = 1;
            string eng = EngrLogger.fileName.ToString();
            string msg = EngrLogger.fileNameBase + ".msg";
            int sent = Stubs.Board.Iridium.SentMO.Length;
            Stubs.Board.Iridium.QueueMT("$MAXPROFILES,3;$PARKTIME,5");
            FloatFixture.Type("$GETDIR");
            FloatFixture.Type("$UPENGR,1");
            string asked = EngrLogger.sbFileNames[1].ToString();
            try
            {
                StateMachine.SurfaceTasks(true);

                Assert.Matches(@"Lon Lat numSats gpsFixTime TTFF:\t\d+\.\d+ [EW]\t\d+\.\d+ [NS]\t\d+\t[\d.]+\t00:00:0\d\.\d+", FloatFixture.ReadShared(msg));
                Assert.Equal(sent + 1, Stubs.Board.Iridium.SentMO.Length);
                Assert.StartsWith("cpf001 profile 0 lat ", Stubs.Board.Iridium.SentMO.Last());
                Assert.True(FloatFixture.WaitFor(() => SV.MaxProfiles == 3, 5));
                Assert.Equal(TimeSpan.FromMinutes(5), Mission.descendTable[0].parkTime);
                // The file asked for by $UPENGR, then the engineering file just closed.
                Assert.EndsWith(".log", asked);
                Assert.Equal(File.ReadAllBytes(asked).Concat(new byte[] { 13, 10 }), Stubs.Board.Iridium.EarlierCalls.Last());
                Assert.Equal(File.ReadAllBytes(eng).Concat(new byte[] { 13, 10 }), Stubs.Board.Iridium.CallData);
                Assert.False(SV.UploadEngrFile || SV.UploadLastEngrFile);
            }
            finally
            {
                Mission.createStandardMission();
            }
        }

        [Fact]
        public void Mission1_ShortProfileDivesParksAscendsAndSurfaces()
        {
            string eng = EngrLogger.fileName.ToString();
            string msg = EngrLogger.fileNameBase + ".msg";
            int mark = FloatFixture.EngMark();
            FloatFixture.Type("$PARKPRESSURE,10");
            FloatFixture.Type("$PARKTIME,1");
            FloatFixture.Type("$MAXPROFILES,1");
            // As while the float boots: no CTD pressure yet when $GO comes; the descent waits for one.
            SV.Pressure = double.NaN;
            FloatFixture.Type("$GO");

            Assert.True(FloatFixture.WaitFor(() => FloatFixture.EngRows(mark).Contains("Enqueueing File for Transfer"), 420), "no surfacing, state " + SV.CurrentState);
            Assert.Equal(1, SV.ProfileNum);
            string next = Path.GetFileName(EngrLogger.fileNameBase.ToString());
            Assert.StartsWith("cpf001.002.", next);
            Assert.Equal(3, Directory.GetFiles("SD/data", next + ".*").Length);

            string[][] rows = Rows(FloatFixture.ReadShared(eng));
            string[] header = FloatFixture.ReadShared(eng).Split("\r\n").First(r => r.StartsWith("$\tDate")).Split('\t');
            int sp = Array.IndexOf(header, "PID SP"), ucps = Array.IndexOf(header, "PID uCPS"), raw = Array.IndexOf(header, "Raw Press");
            string[] states = rows.Select(r => r[3]).Where((s, i) => i == 0 || s != rows[i - 1][3]).ToArray();
            Assert.Equal(new[] { "FirstSurfacing", "Descending", "AtPark", "Ascending", "SURFACING", "AtSurface" }, states);

            // The velocity PID drives the pump toward the table's set points.
            string[][] pid = rows.Where(r => r[4] == "Vel PID Values").ToArray();
            Assert.Contains(pid, r => r[3] == "Descending" && double.Parse(r[sp]) == -0.2 && double.Parse(r[ucps]) != 0);
            Assert.Contains(pid, r => r[3] == "Ascending" && double.Parse(r[sp]) == 0.1 && double.Parse(r[ucps]) != 0);
            Assert.True(rows.Where(r => r.Length > raw && r[4] == "SBE41 Message").Max(r => double.Parse(r[raw])) >= 10);

            // Park and ascent samples, then the GPS line and the footer of the closed .msg file.
            string msgText = FloatFixture.ReadShared(msg);
            Assert.Contains("Park pt: ", msgText);
            Assert.Matches(@"(Ascend|Surface) pt: \t\S+\t\d\.\d\d\t", msgText);
            Assert.Matches(@"Lon Lat numSats gpsFixTime TTFF:\t\d+\.\d+ [EW]\t\d+\.\d+ [NS]\t\d+\t", msgText);
            Assert.Contains("$ Profile details", msgText);
        }

        [Fact]
        public void Mission2_AfterTheLastProfileRecoveryKeepsReportingFromTheSurface()
        {
            int sent = Stubs.Board.Iridium.SentMO.Length;
            Assert.True(FloatFixture.WaitFor(() => Stubs.Board.Iridium.SentMO.Length > sent, 120), "no report after the last profile");
            Assert.Equal(CPFStates.AtSurface, SV.CurrentState);
            Assert.Equal(1, SV.ProfileNum);
        }

        [Fact]
        public void Mission3_TimeoutDuringADiveEndsIt()
        {
            FloatFixture.Type("$MAXPROFILES,3");
            Assert.True(FloatFixture.WaitFor(() => SV.CurrentState == CPFStates.Descending, 120), "no second descent");

            int mark = FloatFixture.EngMark();
            SV.MissionTimeoutTS = DateTime.Now - SV.MissionStartTime;
            Assert.True(FloatFixture.WaitFor(() => SV.CurrentState == CPFStates.AtSurface, 180), "no surfacing after the timeout");
            Assert.Contains("Mission timed out", FloatFixture.EngRows(mark));
            Assert.DoesNotContain("\tAtPark\t", FloatFixture.EngRows(mark));

            // Timed out, in recovery: it stays at the surface.
            int sent = Stubs.Board.Iridium.SentMO.Length;
            Assert.True(FloatFixture.WaitFor(() => Stubs.Board.Iridium.SentMO.Length > sent + 1, 180), "no reports after the timeout");
            Assert.Equal(CPFStates.AtSurface, SV.CurrentState);
        }

        [Fact]
        public void Mission4_RecoveryOffEndsTheMission()
        {
            string msg = EngrLogger.fileNameBase + ".msg";
            FloatFixture.Type("$RECOVERYFALSE");
            Assert.True(FloatFixture.WaitFor(() => SV.CurrentState == CPFStates.TerminatingMission, 180), "still " + SV.CurrentState);
            StateMachine.WaitForMissionEnd();
            Assert.Contains("Mission complete, recovery mode off: terminating", FloatFixture.EngRows());
            Assert.Contains("$ Profile details", FloatFixture.ReadShared(msg));
            Assert.False(Stubs.Board.ValveOpen);
        }
    }
}
