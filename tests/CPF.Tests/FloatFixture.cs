using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using HWModules;
using SWModules;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("CPF.Tests.MissionLast", "CPF.Tests")]

namespace CPF.Tests
{
    /// <summary>
    /// The firmware is made of static singletons: one process is one float. It boots once, through
    /// SoftwareInit on a fresh SD card, and every test collection shares it.
    /// </summary>
    public sealed class FloatFixture
    {
        private static readonly StringBuilder engRows = new StringBuilder();
        private static readonly Lazy<bool> booted = new Lazy<bool>(delegate
        {
            // The console's echo of every log row is left out of the test output.
            Console.SetOut(TextWriter.Null);
            Console.SetError(TextWriter.Null);
            if (Directory.Exists("SD"))
                Directory.Delete("SD", true);
            SoftwareInit.init();
            // Every .eng row also goes to the console: the tests keep a copy, as the .eng file is
            // written in blocks.
            EngrLogger.SendConsoleLine += delegate(StringBuilder row) { lock (engRows) engRows.Append(row.ToString()); };
            return true;
        });

        public FloatFixture()
        {
            Assert.True(booted.Value);
        }

        /// <summary>The .eng rows logged since the mark (a length of EngRows).</summary>
        public static string EngRows(int mark = 0)
        {
            lock (engRows)
                return engRows.ToString(mark, engRows.Length - mark);
        }

        public static int EngMark()
        {
            lock (engRows)
                return engRows.Length;
        }

        public static string ReadShared(string path)
        {
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (StreamReader reader = new StreamReader(stream))
                return reader.ReadToEnd();
        }

        /// <summary>Polls the condition until it holds or the time runs out.</summary>
        public static bool WaitFor(Func<bool> condition, int seconds)
        {
            DateTime deadline = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > deadline)
                    return false;
                Thread.Sleep(200);
            }
            return true;
        }

        /// <summary>
        /// Runs one SciLogger sample cycle of the given instruments (a bit per SciLogger.Instrument)
        /// as the state machine does: in a sampling state (AtAnchor, which the state machine leaves
        /// alone), polling MSC1 while SV.SamplePHandN3 is set, ending the cycle if a row is still
        /// missing. Returns the .msg row, split at its tabs.
        /// </summary>
        public static string[] SampleRow(int instruments)
        {
            string msg = EngrLogger.fileNameBase + ".msg";
            int start = ReadShared(msg).Length;
            Func<string> rows = () => ReadShared(msg).Substring(start);
            CPFStates state = SV.CurrentState;
            SV.CurrentState = CPFStates.AtAnchor;
            try
            {
                SciLogger.startNewSampleCycle(instruments);
                bool phOrNO3 = (instruments & (1 << (int)SciLogger.Instrument.Ph | 1 << (int)SciLogger.Instrument.NO3)) != 0;
                WaitFor(delegate
                {
                    if (SV.SamplePHandN3 && MSC1.Instance.SequencePHandN3Samples() != 0)
                        SV.SamplePHandN3 = false;
                    return rows().Contains("Anchor pt:");
                }, phOrNO3 ? 60 : 8);
                if (!rows().Contains("Anchor pt:"))
                    SciLogger.endSampleCycle();
            }
            finally
            {
                SV.CurrentState = state;
                SciLogger.endSampleCycle();
                SV.SamplePHandN3 = false;
                if ((instruments & (1 << (int)SciLogger.Instrument.Flbb)) != 0)
                    FLBB1.Instance.sendStopCmd();
            }
            return System.Text.RegularExpressions.Regex.Match(rows(), "Anchor pt:[^\r\n]*").Value.Split('\t');
        }

        /// <summary>Types a console command on the Bluetooth terminal, waits until it has been
        /// processed and returns the .eng rows logged since.</summary>
        public static string Type(string command)
        {
            int mark = EngMark();
            Stubs.Board.Terminal.Type(command);
            Assert.True(WaitFor(() => EngRows(mark).Contains("Processing Console Command: " + command), 10), command + " not processed");
            Thread.Sleep(300);
            return EngRows(mark);
        }
    }

    [CollectionDefinition("float")]
    public sealed class FloatCollection : ICollectionFixture<FloatFixture>
    {
    }

    /// <summary>The mission runs the float's one dive and ends it, so its collection goes last.</summary>
    [CollectionDefinition("mission")]
    public sealed class MissionCollection : ICollectionFixture<FloatFixture>
    {
    }

    public sealed class MissionLast : ITestCollectionOrderer
    {
        public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> testCollections)
        {
            return testCollections.OrderBy(c => c.DisplayName.Contains("mission") ? 1 : 0);
        }
    }

    /// <summary>Runs a class's tests in the order of their names.</summary>
    public sealed class ByName : ITestCaseOrderer
    {
        public IEnumerable<TTestCase> OrderTestCases<TTestCase>(IEnumerable<TTestCase> testCases) where TTestCase : ITestCase
        {
            return testCases.OrderBy(c => c.TestMethod.Method.Name, StringComparer.Ordinal);
        }
    }
}
