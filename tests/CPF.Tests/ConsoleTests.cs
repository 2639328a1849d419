/*
 * Checks the start-up files and the operator console. Most facts type a command through
 * FloatFixture.Type or the stub terminal, then check module state, the terminal's received text or
 * the log rows Type returns. Facts that change mission values or flags save them first and restore
 * them in finally, because the other tests in the "float" collection share that static state. The
 * last fact runs the built program as a separate process in a temporary folder and checks that it
 * exits cleanly.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using HWModules;
using Stubs;
using SWModules;
using Xunit;

namespace CPF.Tests
{
    /// <summary>
    /// The start and the operator's console: commands typed on the Bluetooth terminal, as
    /// SoftwareInit joins BTConsole to its port and to the logger.
    /// </summary>
    [Collection("float")]
    public sealed class ConsoleTests
    {
        [Fact]
        public void BootWritesTheEngMsgAndLogFilesWithTheirHeaders()
        {
            string[] files = Directory.GetFiles("SD/data").Select(Path.GetFileName).OrderBy(f => f).ToArray();
            string name = Path.GetFileName(EngrLogger.fileNameBase.ToString());
            // Exactly three files are expected, sorted by name, all sharing one base name: a
            // timestamp-like suffix with hyphens in every separator.
            Assert.Equal(new[] { name + ".eng", name + ".log", name + ".msg" }, files);
            Assert.Matches(@"^cpf001\.001\.\d{4}-\d+-\d+T\d+-\d+-\d+$", name);

            // Each file must open with its own header: tab-separated column names in .eng, the
            // FLBB setup line in .msg and the mission documentation in .log.
            Assert.StartsWith("$\tDate\tTime\tState\tComment\tPressure", FloatFixture.ReadShared(EngrLogger.fileName.ToString()));
            Assert.StartsWith("$ FLBB setup: Pkt = 1 Ave = 1\r\n$ Comment\tDate Time\tpres (dBar)", FloatFixture.ReadShared(EngrLogger.fileNameBase + ".msg"));
            Assert.StartsWith("Recovery mode = True\r\nPark Sample Period = 00:01:00\r\nDescend table 0", FloatFixture.ReadShared(EngrLogger.fileNameBase + ".log"));
        }

        [Fact]
        public void ValueCommandsChangeTheMissionOrLogWhyNot()
        {
            int maxProfiles = SV.MaxProfiles;
            PressureTable park = Mission.descendTable[0];
            TimeSpan timeout = SV.MissionTimeoutTS;
            try
            {
                // The lower-case $maxprofiles is expected to work, so command names are matched
                // regardless of case.
                FloatFixture.Type("$maxprofiles,7");
                FloatFixture.Type("$PARKTIME,2");
                FloatFixture.Type("$PARKPRESSURE,12.5");
                FloatFixture.Type("$MISSIONTIMEOUT,5");
                Assert.Equal(7, SV.MaxProfiles);
                Assert.Equal(TimeSpan.FromMinutes(2), Mission.descendTable[0].parkTime);
                Assert.Equal(12.5f, Mission.descendTable[0].pressure);
                // MISSIONTIMEOUT takes hours: the argument 5 must give five hours.
                Assert.Equal(TimeSpan.FromHours(5), SV.MissionTimeoutTS);

                Assert.Contains("MaxProfiles value out of range", FloatFixture.Type("$MAXPROFILES,200"));
                Assert.Contains("ParkPressure value out of range", FloatFixture.Type("$PARKPRESSURE,4"));
                // A non-numeric argument must be reported as a parse error and must not go on to
                // the range check.
                string rows = FloatFixture.Type("$MISSIONTIMEOUT,abc");
                Assert.Contains("Error parsing console command argument: $MISSIONTIMEOUT,ab", rows);
                Assert.DoesNotContain("MissionTimeout value out of range", rows);
                // The rejected commands above must leave the values set before them unchanged.
                Assert.Equal(7, SV.MaxProfiles);
                Assert.Equal(12.5f, Mission.descendTable[0].pressure);

                FloatFixture.Type("$UPENGR,2");
                Assert.True(SV.UploadEngrFile);
                Assert.Equal(2, BTConsole.uploadEngrFileNum);
            }
            finally
            {
                // Puts back the values saved at the start, even after a failed assert.
                SV.MaxProfiles = maxProfiles;
                Mission.descendTable[0] = park;
                SV.MissionTimeoutTS = timeout;
                SV.UploadEngrFile = false;
            }
        }

        [Fact]
        public void GetDirListsTheFilesOnTheCard()
        {
            FloatFixture.Type("$GETDIR");

            string name = Path.GetFileName(EngrLogger.fileNameBase.ToString());
            // The ids follow the listing: .msg is expected as 0 and .eng as 2, and sbFileNames
            // must hold the .eng name at index 2. On failure the terminal's text is shown.
            Assert.True(Board.Terminal.WaitFor("File ID = 0 File Name = " + name + ".msg", TimeSpan.FromSeconds(5)), Board.Terminal.ReceivedText);
            Assert.Contains("File ID = 2 File Name = " + name + ".eng", Board.Terminal.ReceivedText);
            Assert.True(BTConsole.DirectoryValid);
            Assert.EndsWith(name + ".eng", EngrLogger.sbFileNames[2].ToString());
        }

        [Fact]
        public void RecoveryAndWatchdogCommands()
        {
            // Recovery mode is turned back on in finally, so it ends true even when an assert
            // fails; the check after the block confirms it.
            try
            {
                Assert.Contains("Recovery mode set false", FloatFixture.Type("$RECOVERYFALSE"));
                Assert.False(SV.RecoveryMode);
                Assert.False(Mission.recoveryMode);
            }
            finally
            {
                Assert.Contains("Recovery mode set true", FloatFixture.Type("$RECOVERYTRUE"));
            }
            Assert.True(SV.RecoveryMode);

            // The watchdog is left running after this test.
            Assert.Contains("Starting Watchdog", FloatFixture.Type("$STARTDOG"));
            Assert.True(GHI.Processor.Watchdog.Enabled);
        }

        [Fact]
        public void UnknownCommandIsAnsweredAndAnUnterminatedOneLogged()
        {
            Board.Terminal.Type("$NOSUCH");

            Assert.True(Board.Terminal.WaitFor("Invalid command, try again\r\n", TimeSpan.FromSeconds(10)), Board.Terminal.ReceivedText);

            // A command without its CR, in an array that has no zero byte after it, is only logged.
            int mark = FloatFixture.EngMark();
            BTConsole.Instance.processConsoleCommand(System.Text.Encoding.UTF8.GetBytes("$GO\n"));
            Assert.Contains("Received non-CR terminated Console Command: $GO\r\n", FloatFixture.EngRows(mark));
            // The command was only logged, so the surface go flag must stay false.
            Assert.False(SV.SurfaceOpsGo);
        }

        /// <summary>The program as the README starts it: it boots and ends on $EXIT.</summary>
        [Fact]
        public void ProgramEndsOnExit()
        {
            // A folder named after this test process keeps the child's SD/data apart from the
            // files the tests themselves use.
            string folder = Path.Combine(Path.GetTempPath(), "cpf-exit-" + Environment.ProcessId);
            Directory.CreateDirectory(folder);
            ProcessStartInfo start = new ProcessStartInfo("dotnet", "\"" + typeof(CPF.Program).Assembly.Location + "\"")
            {
                WorkingDirectory = folder,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using (Process program = Process.Start(start))
            {
                // Standard error is drained into an empty handler, so a full pipe cannot block the
                // child.
                program.ErrorDataReceived += delegate { };
                program.BeginErrorReadLine();
                string line;
                // Output is read until the first line containing "Pump volts =", or until the
                // output ends, before $EXIT is sent.
                while ((line = program.StandardOutput.ReadLine()) != null && !line.Contains("Pump volts ="))
                {
                }
                program.StandardInput.WriteLine("$EXIT");
                program.StandardInput.Flush();
                Assert.True(program.WaitForExit(60000), "still running");
                Assert.Equal(0, program.ExitCode);
            }
            // Exactly one .msg file is expected, ending with its header's last column name, so no
            // data row follows the header.
            string msg = Directory.GetFiles(Path.Combine(folder, "SD/data"), "*.msg").Single();
            Assert.EndsWith("Bus Cur (mA)\r\n", File.ReadAllText(msg));
            // Runs only after every assert has passed, so a failed run leaves its folder behind.
            Directory.Delete(folder, true);
        }
    }
}
