/*
 * Covers saving and loading StepTestResult as CSV, listing files by test type and time stamp,
 * phase values, the single-recording lock in StepTestSession, moving an old StepTest folder into
 * the diagnostics folder, and storing ValveInformation with unit conversion. Every test gets its
 * own temporary directory, which Dispose deletes after resetting SI units. File names carry the
 * stamp of Records.Start, so expected names are fixed.
 */
using System;
using System.IO;
using System.Linq;
using DeviceASDXXXX.Controls;
using Xunit;

namespace DTMASDXXXX.Tests.Controls
{
    /// <summary>Saved step test results, the recording lock and the valve specification sheet.</summary>
    [Collection("Display settings")]
    public class StepTestTests : IDisposable
    {
        /// <summary>
        /// A new GUID per instance, and so per test, keeps the directories of different tests
        /// apart.
        /// </summary>
        private readonly string _Dir = Path.Combine(Path.GetTempPath(), "steptest-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            UnitSetting.SetSi();
            if (Directory.Exists(_Dir)) Directory.Delete(_Dir, true);
        }

        /// <summary>
        /// Steps become plain tuples so two results can be compared by value.
        /// </summary>
        private static (double, double, double, bool)[] Steps(StepTestResult r) => r.Steps.Select(s => (s.Time, s.From, s.To, s.IsRamp)).ToArray();

        [Fact]
        public void ResultIsSavedAndLoadedBack()
        {
            StepTestResult r = Records.Signature(0.1, "Increase rate 0.5 bar/min, Hold time 10 s");
            r.Verdict = "Good";
            r.VerdictDetail = "within 2 %, 3 s";
            r.PlannedDuration = 120;
            r.Samples[0].Supply = 5.1234;
            string path = r.Save(_Dir);
            // The file name is the test type plus the start time as yyyyMMdd_HHmmss.
            Assert.Equal("Signature_20250306_143025.csv", Path.GetFileName(path));
            StepTestResult l = StepTestResult.Load(path);
            Assert.Equal(("Signature", Records.Start, 10.0, "DEV1", path), (l.TestType, l.StartTime, l.HoldTime, l.DeviceId, l.FilePath));
            // The commas in the conditions and the verdict detail come back as semicolons.
            Assert.Equal(("Increase rate 0.5 bar/min; Hold time 10 s", "Good", "within 2 %; 3 s", 120.0), (l.Conditions, l.Verdict, l.VerdictDetail, l.PlannedDuration));
            Assert.Equal(Steps(r), Steps(l));
            // Sv and Pressure come back rounded to three decimals, so the originals are rounded
            // before comparing.
            Assert.Equal(r.Samples.Select(s => (s.Time, Math.Round(s.Sv, 3), Math.Round(s.Pressure, 3), s.Out2)), l.Samples.Select(s => (s.Time, s.Sv, s.Pressure, s.Out2)));
            // A supply of 5.1234 reads back as 5.123, and a sample with no supply set reads back
            // as NaN.
            Assert.Equal((5.123, double.NaN), (l.Samples[0].Supply, l.Samples[1].Supply));
        }

        [Fact]
        public void LoadShiftsTimesToTheFirstStepAndSkipsWhatItCannotRead()
        {
            string path = Records.Signature(0.1).Save(_Dir);
            Assert.Contains("Time_s,Target_%,SV_%,PV_%,Out1_bar", File.ReadAllLines(path));
            // Hand-written content: a step with an empty From, a ramp step marked R, a step with
            // too few fields, one good sample, one with an unreadable time and one too short.
            File.WriteAllLines(path, new[] { "# title", "# Step,5,,0", "# Step,6,0,50,R", "# Step,7", "Time_s,Target_%,SV_%,PV_%,Out1_bar", "5.2,0,1,2,1.5", "x,1,2,3", "6,1" });
            StepTestResult l = StepTestResult.Load(path);
            // Times shift so the first step is at 0, so 5 and 6 become 0 and 1; an empty From
            // reads as NaN, and the step line with too few fields is dropped.
            Assert.Equal(new[] { (0.0, double.NaN, 0.0, false), (1.0, 0.0, 50.0, true) }, Steps(l));
            StepTestSample s = l.Samples.Single();
            // The sample at 5.2 s moves to 0.2 s, and with no Supply column its supply is NaN.
            Assert.Equal((0.2, 1.0, 2.0, 1.5, double.NaN), (Math.Round(s.Time, 6), s.Sv, s.Pv, s.Pressure, s.Supply));
            File.WriteAllText(path, "# Test,PST\nTime_s,Target_%,SV_%,PV_%\n");
            // A file with no readings, or a missing file, loads as null.
            Assert.Null(StepTestResult.Load(path));
            Assert.Null(StepTestResult.Load(Path.Combine(_Dir, "missing.csv")));
        }

        [Fact]
        public void SavedFilesAreListedNewestFirstWithTheirTimes()
        {
            // Files are saved out of day order, and a PSTX file shares the prefix, to show
            // newest-first sorting and an exact type match.
            foreach (int day in new[] { 0, 2, 1 }) new StepTestResult("PST", Records.Start.AddDays(day), 5, "DEV1").Save(_Dir);
            new StepTestResult("PSTX", Records.Start, 5, "DEV1").Save(_Dir);
            string[] files = StepTestResult.ListFiles(_Dir, "PST").ToArray();
            Assert.Equal(new[] { "PST_20250308_143025.csv", "PST_20250307_143025.csv", "PST_20250306_143025.csv" }, files.Select(Path.GetFileName));
            // GetFileTime reads the stamp back and matches the type without regard to case; a
            // different type or a short stamp gives null.
            Assert.Equal(Records.Start, StepTestResult.GetFileTime(files[2], "pst"));
            Assert.Null(StepTestResult.GetFileTime(files[2], "Signature"));
            Assert.Null(StepTestResult.GetFileTime("PST_2025.csv", "PST"));
            // A missing directory gives an empty list.
            Assert.Empty(StepTestResult.ListFiles(Path.Combine(_Dir, "none"), "PST"));
        }

        [Fact]
        public void PhaseValuesAreTheLastReadingOfEachHold()
        {
            // The three holds are closed, open and closed again, and each takes its last reading.
            Assert.Equal(new[] { (5.0, 0.0), (95.0, 100.0), (5.0, 0.0) }, Records.Signature(0.1).GetPhaseValues().Select(p => (p.Sv, p.Pv)));
        }

        [Fact]
        public void OnlyOneRecordingRunsAndStopHandlersWaitForItsEnd()
        {
            // With nothing recording, a stop handler runs at once.
            StepTestSession session = StepTestSession.Get(null);
            int stopped = 0;
            session.RequestStop(() => stopped++);
            Assert.Equal(1, stopped);
            Assert.True(session.TryBegin());
            // A second TryBegin fails while a recording runs.
            Assert.False(session.TryBegin());
            // During a recording the handler waits, so stopped stays 1 until End runs it.
            session.RequestStop(() => stopped++);
            Assert.Equal((true, 1), (session.StopRequested, stopped));
            session.End();
            Assert.Equal((false, false, 2), (session.IsRunning, session.StopRequested, stopped));
            // After End, a RequestStop with no handler leaves no stop pending.
            session.RequestStop();
            Assert.False(session.StopRequested);
        }

        [Fact]
        public void OldStepTestFolderIsMovedIntoTheDiagnosticsFolder()
        {
            string device = "move-" + Guid.NewGuid().ToString("N");
            // Builds the old per-device StepTest folder holding a result, a valve sheet and an
            // unrelated file.
            string old = LogFolder.GetDeviceDirectory(device, "StepTest", out _, out _);
            foreach (string name in new[] { "Signature_20250306_143025.csv", ValveInformation.FileName, "notes.txt" }) File.WriteAllText(Path.Combine(old, name), name);
            // Asking for the diagnostics directory does the move: results go into a subfolder per
            // test type, the valve sheet goes to the root, and other files stay behind.
            string diagnostics = StepTestResult.GetDiagnosticsDirectory(device);
            try
            {
                Assert.True(File.Exists(Path.Combine(diagnostics, "Signature", "Signature_20250306_143025.csv")));
                Assert.True(File.Exists(Path.Combine(diagnostics, ValveInformation.FileName)));
                Assert.Equal(new[] { "notes.txt" }, Directory.GetFiles(old).Select(Path.GetFileName));
            }
            finally
            {
                // Deletes the whole device folder, the parent of diagnostics.
                Directory.Delete(Path.GetDirectoryName(diagnostics), true);
            }
        }

        [Fact]
        public void ValveInformationIsSavedAndLoadedBack()
        {
            var valve = new ValveInformation { ["ValveModel"] = " 667 ", ["Packing"] = "PTFE\nV-ring", [ValveInformation.StrokeKey] = "20", ["Custom"] = "x" };
            valve.Save(_Dir);
            // Appends a line whose value contains "=" and a commented-out Stroke line.
            File.AppendAllText(Path.Combine(_Dir, ValveInformation.FileName), "Flow=a=b\n#Stroke=99\n");
            ValveInformation l = ValveInformation.Load(_Dir);
            // Values are trimmed, the line break becomes a space, the line splits at the first "="
            // only, and the "#" line is ignored so Stroke stays 20. Custom reads back as empty.
            Assert.Equal(("667", "PTFE V-ring", "20", "a=b", ""), (l["ValveModel"], l["Packing"], l[ValveInformation.StrokeKey], l["Flow"], l["Custom"]));
            Assert.True(ValveInformation.Load(Path.Combine(_Dir, "none")).IsEmpty);
            valve.Save(null);
            valve[ValveInformation.StrokeKey] = "30";
            // Save(null) stores a snapshot, so changing the object afterwards does not change what
            // Load(null) returns.
            Assert.Equal("20", ValveInformation.Load(null)[ValveInformation.StrokeKey]);
        }

        [Fact]
        public void ActuatorAreaComesFromTheEffectiveAreaElseTheDiameter()
        {
            var valve = new ValveInformation { [ValveInformation.ActuatorDiameterKey] = "approx. 250 mm", [ValveInformation.StrokeKey] = "-" };
            // The number is taken out of "approx. 250 mm" to give the area π × 250² / 4; a stroke
            // of "-" gives NaN.
            Assert.Equal(Math.PI * 250 * 250 / 4, valve.ActuatorAreaMm2, 6);
            Assert.True(double.IsNaN(valve.StrokeMm));
            valve[ValveInformation.EffectiveAreaKey] = "490,5";
            // An effective area, even with a decimal comma, takes precedence: 490.5 × 100 = 49050
            // mm².
            Assert.Equal((true, 49050.0), (valve.HasEffectiveArea, Math.Round(valve.ActuatorAreaMm2, 6)));
        }

        [Fact]
        public void ValveSizesAreShownAndEnteredInTheDisplayUnits()
        {
            UnitSetting.SetUs();
            // 254 mm shows as 10 in and 645.16 mm² as 100 in²; text that is not a number passes
            // through unchanged.
            Assert.Equal("10", ValveInformation.ToDisplayText(ValveItemKind.Length, "254"));
            Assert.Equal("100", ValveInformation.ToDisplayText(ValveItemKind.Area, "645.16"));
            Assert.Equal("n/a", ValveInformation.ToDisplayText(ValveItemKind.Length, "n/a"));
            Assert.Equal(("254", "645.16"), (ValveInformation.ToSavedText(ValveItemKind.Length, "10", 1), ValveInformation.ToSavedText(ValveItemKind.Area, "100", 1)));
            Assert.Equal("Rated travel (in)", ValveInformation.GetDisplayLabel(ValveInformation.Items.Single(i => i.Key == ValveInformation.StrokeKey)));
            var valve = new ValveInformation { [ValveInformation.StrokeKey] = "25.4", ["FailPosition"] = "25.4" };
            // Only length items convert, so the stroke shows as 1 in while FailPosition stays as
            // typed.
            Assert.Equal(("1", "25.4"), (valve.GetDisplayText(ValveInformation.StrokeKey), valve.GetDisplayText("FailPosition")));
        }
    }
}
