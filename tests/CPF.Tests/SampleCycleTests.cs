/*
 * Drives SciLogger's sample cycle through FloatFixture against the simulated board: each test sets
 * float conditions or channel power, asks for one sample row for a bit mask of instruments, then
 * checks the row against the stub instruments' model values and against the .eng lines logged
 * after a mark. Whatever a test changes on the board or in SV is put back in a finally block,
 * because the "float" xUnit collection runs these tests one after another on the same shared
 * state.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using HWModules;
using Stubs;
using SWModules;
using Xunit;

namespace CPF.Tests
{
    /// <summary>
    /// SciLogger's sample cycle: each instrument polled, each reply posted, one .msg row per cycle.
    /// </summary>
    [Collection("float")]
    public sealed class SampleCycleTests
    {
        /// <summary>
        /// Turns an instrument into its mask bit, so an enum value of 2 gives 4; callers OR these
        /// bits together to choose which instruments SampleRow polls.
        /// </summary>
        private static int Bit(SciLogger.Instrument instrument)
        {
            return 1 << (int)instrument;
        }

        /// <summary>Field n of the last "[MSC] Data:" line of the given kind in the .eng rows.</summary>
        private static string MscField(string rows, string tag, int n)
        {
            // Takes the last matching line, keeps the text after the marker and returns its n-th
            // comma field, trimmed; LINQ's Last throws if no such line was logged.
            return rows.Split('\n').Last(r => r.Contains("[MSC] Data: ") && r.Contains("," + tag)).Split("[MSC] Data: ")[1].Split(',')[n].Trim();
        }

        [Fact]
        public void AllInstrumentsFillOneRowWithWhatTheySent()
        {
            // The bellows position is saved here and restored in finally, so later tests start
            // from the same place.
            double bellows = Board.Float.BellowsPosition;
            Board.Float.BellowsPosition = FloatModel.NeutralPosition;
            Board.Float.Pressure = 12;
            try
            {
                // The row is only taken once SV's pressure has followed the board to 12, so field
                // 2 can be checked exactly.
                Assert.True(FloatFixture.WaitFor(() => Math.Abs(SV.Pressure - 12) < 0.01, 10));
                // The mark is taken before the cycle, so EngRows returns only what this cycle
                // logged.
                int mark = FloatFixture.EngMark();
                string[] row = FloatFixture.SampleRow(PTHSampleDaqList.ALL);
                string rows = FloatFixture.EngRows(mark);

                Assert.Equal(17, row.Length);
                Assert.Equal("12.00", row[2]);
                Assert.Equal(Sbe41Ctd.TemperatureAt(12), double.Parse(row[3]), 0.001);
                Assert.Equal(Sbe41Ctd.SalinityAt(12), double.Parse(row[4]), 0.01);
                Assert.Equal(Sbe41Ctd.TemperatureAt(12), double.Parse(row[5]), 0.01);
                Assert.Equal(Optode4330.PhaseAt(12), double.Parse(row[6]), 0.01);
                // The pH and APF fields must be the very text the MSC logged, taken from field 14
                // and field 20 of those lines.
                Assert.Equal(MscField(rows, "pH", 14), row[8]);
                Assert.Equal(MscField(rows, "APF", 20), row[9]);
                Assert.Equal(new[] { Flbb.FluorescenceAt(12), Flbb.BackscatterAt(12), Flbb.ThermistorAt(12) }, row.Skip(10).Take(3).Select(int.Parse));
                // The last four of the 17 fields must each parse to a value from 1 to 200.
                Assert.All(row.Skip(13), v => Assert.InRange(double.Parse(v), 1, 200));
                // MSC1 took the CTD values of this cycle with it.
                Assert.Equal(12.0, Board.Msc.Pressure, 2);
                Assert.DoesNotContain("Missed", rows);
            }
            finally
            {
                Board.Float.Pressure = 0;
                Board.Float.BellowsPosition = bellows;
            }
        }

        [Fact]
        public void SilentInstrumentLeavesNaNAndLogsTheMiss()
        {
            // The optode is powered off before the cycle and powered on again in finally, even if
            // SampleRow throws.
            MotherBoard.Instance.DisableChannelPower(MotherBoard.ChannelNames.OptodeChannel);
            int mark = FloatFixture.EngMark();
            string[] row;
            try
            {
                row = FloatFixture.SampleRow(Bit(SciLogger.Instrument.Ctd) | Bit(SciLogger.Instrument.Optode));
            }
            finally
            {
                MotherBoard.Instance.EnableChannelPower(MotherBoard.ChannelNames.OptodeChannel);
            }
            Assert.NotEqual("NaN", row[2]);
            // Fields 5 to 7 stay NaN when the optode never answers.
            Assert.Equal(new[] { "NaN", "NaN", "NaN" }, row.Skip(5).Take(3));
            Assert.Contains("ERROR: Missed Optode message", FloatFixture.EngRows(mark));
        }

        [Fact]
        public void PhAndNitrateRunOnlyWhenSelected()
        {
            int mark = FloatFixture.EngMark();
            string[] row = FloatFixture.SampleRow(Bit(SciLogger.Instrument.Ctd));

            Assert.NotEqual("NaN", row[2]);
            Assert.Equal(new[] { "NaN", "NaN" }, new[] { row[8], row[9] });
            Assert.DoesNotContain("[MSC]", FloatFixture.EngRows(mark));
            // Neither follow-up flag may stay set when only the CTD was chosen.
            Assert.False(SciLogger.waitForCTDThenGetPH || SciLogger.waitForCTDThenGetNO3);

            // A pH sample that comes after the row, as a late MSC reply does, writes no second row.
            string msg = EngrLogger.fileNameBase + ".msg";
            // Each row in the .msg file holds one "Anchor pt:", so this counts the rows written so
            // far.
            int rows = Regex.Matches(FloatFixture.ReadShared(msg), "Anchor pt:").Count;
            CPFStates state = SV.CurrentState;
            SV.CurrentState = CPFStates.AtAnchor;
            mark = FloatFixture.EngMark();
            try
            {
                // The result of this wait is not asserted; the request is simply retried until
                // SequenceSample returns nonzero.
                FloatFixture.WaitFor(() => MSC1.Instance.SequenceSample(MSC.SampleMode.DuraFET) != 0, 60);
                Assert.True(FloatFixture.WaitFor(() => FloatFixture.EngRows(mark).Contains("[MSC] Post: "), 10));
            }
            finally
            {
                SV.CurrentState = state;
            }
            Assert.Equal(rows, Regex.Matches(FloatFixture.ReadShared(msg), "Anchor pt:").Count);
        }

        /// <summary>The printout closes the .msg file and reopens it for the rows that follow.</summary>
        [Fact]
        public void PrintedMsgFileKeepsItsTextAndTakesLaterRows()
        {
            string msg = EngrLogger.fileNameBase + ".msg";
            string before = FloatFixture.ReadShared(msg);

            SciLogger.printLastMsgFile();
            SciLogger.writeMsgComment(new StringBuilder("after the printout"));

            string after = FloatFixture.ReadShared(msg);
            Assert.StartsWith(before, after);
            // Comment rows appear as "$ " plus the text, ending in CR LF.
            Assert.EndsWith("$ after the printout\r\n", after);
        }
    }
}
