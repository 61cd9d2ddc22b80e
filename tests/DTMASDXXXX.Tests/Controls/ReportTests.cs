/*
 * Writes PDF reports with StepTestReport from results made by Records and saved to disk, then
 * opens each file with PdfSharp to check its page count and title. Single-test reports are built
 * from results that went through Save and Load, so the report sees only what the saved file keeps.
 * History reports are built from HistoryReportData, either loaded from a folder of saved signature
 * results or filled by hand. Every file goes into a temporary folder owned by the test instance,
 * which Dispose deletes after each test.
 */
using System;
using System.Drawing;
using System.IO;
using DeviceASDXXXX.Controls;
using System.Linq;
using System.Reflection;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Xunit;

namespace DTMASDXXXX.Tests.Controls
{
    /// <summary>The PDF report, written from saved results and read back.</summary>
    [Collection("Display settings")]
    public class ReportTests : IDisposable
    {
        /// <summary>
        /// A new GUID per instance gives each test its own folder.
        /// </summary>
        private readonly string _Dir = Path.Combine(Path.GetTempPath(), "report-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            // Deleting recursively removes the PDFs and saved results inside as well, and the
            // check keeps Dispose from throwing when nothing was written.
            if (Directory.Exists(_Dir)) Directory.Delete(_Dir, true);
        }

        /// <summary>
        /// Signature, leak and resolution results have their own builders; every other type is a
        /// ramp record under that type's name, with ramp conditions.
        /// </summary>
        private static StepTestResult Make(string type) => type switch
        {
            "Signature" => Records.Signature(0.03, "Increase rate 0.5 bar/min; Hold time 10 s"),
            LeakAnalysis.TestType => Records.Leak(1.40, 1.35, 1.30),
            ResolutionAnalysis.TestType => Records.Resolution(s => s >= 0.5, s => s >= 1),
            _ => Records.Ramp(type, "Ramp 1 %/s; Start 10 %; Target 90 %")
        };

        private void AssertPdf(string path, int pages, string title)
        {
            // Import mode opens the file for reading only, and the title comes from the document
            // info.
            using (PdfDocument read = PdfReader.Open(path, PdfDocumentOpenMode.Import))
                Assert.Equal((pages, title), (read.PageCount, read.Info.Title));
        }

        [Theory]
        [InlineData("Signature", 2)]
        [InlineData(LeakAnalysis.TestType, 2)]
        [InlineData(DebAnalysis.TestType, 1)]
        [InlineData(DriveSignalAnalysis.TestType, 1)]
        [InlineData(ResolutionAnalysis.TestType, 1)]
        [InlineData("PST", 1)]
        [InlineData("NormalStep", 1)]
        public void ReportIsWrittenFromSavedResults(string type, int pages)
        {
            // Each result is saved to its own folder and loaded back, so the current and compared
            // results reach the report only through their saved files.
            StepTestResult Saved(string folder)
            {
                StepTestResult r = Make(type);
                r.Verdict = "Good";
                return StepTestResult.Load(r.Save(Path.Combine(_Dir, folder)));
            }
            // Notes are given only to the cases expected to run to two pages, and the valve data
            // passes the effective area and stroke under their keys.
            var info = new StepTestReportInfo { TestName = type + " 1", Tag = "FV-101", DtmVersion = "1.0", Notes = pages == 2 ? "Packing retightened." : null,
                Valve = new ValveInformation { [ValveInformation.EffectiveAreaKey] = "490", [ValveInformation.StrokeKey] = "20" } };
            string pdf = Path.Combine(_Dir, type + ".pdf");
            using (var logo = new Bitmap(300, 100))
            using (var chart = new Bitmap(400, 120))
                new StepTestReport(Saved("current"), Saved("compared"), info, logo).Save(pdf, chart);
            AssertPdf(pdf, pages, "Valve Diagnostic Report - " + info.TestName);
        }

        [Fact]
        public void HistoryIsFilledFromTheSavedSignatureResultsAgainstTheBaseline()
        {
            string folder = Path.Combine(_Dir, "Signature");
            // Rows come out in date order, not save order: the baseline, then the day-10 result,
            // then the day-30 result. The day-10 result, saved with top 50, is the one not used.
            // Used counts the other two, and the period runs from the baseline to the day-30
            // result.
            string baseline = Records.Signature(0.03).Save(folder);
            Records.Signature(0.05, start: Records.Start.AddDays(30)).Save(folder);
            Records.Signature(0.1, start: Records.Start.AddDays(10), top: 50).Save(folder);
            HistoryReportData history = HistoryReportData.Load(StepTestResult.ListFiles(folder, "Signature"), baseline);
            Assert.Equal(new[] { "Average Friction (bar)", "Bench Set (Spring Range) (bar)", "Seat Load As Tested (bar)" }, history.Heads);
            Assert.Equal(new[] { "0.030|True|True", "0.100|False|False", "0.050|True|False" }, history.Rows.Select(r => r.Values[0] + "|" + r.IsUsed + "|" + r.IsBaseline));
            Assert.Equal((2, 1, "2025-03-06 14:30", "2025-03-06 14:30 ~ 2025-04-05 14:30"), (history.Used, history.Incomplete, history.Baseline, history.Period));
            string pdf = Path.Combine(_Dir, "history.pdf");
            // Null is passed for the chart and for the last argument, and the report is still
            // written as one page.
            new StepTestReport(history, null, null).SaveHistory(pdf, null, null);
            AssertPdf(pdf, 1, "Valve Diagnostic Report - Result History Trend - Valve Signature");
        }

        [Fact]
        public void HistoryReportContinuesItsTableOnTheNextPage()
        {
            var history = new HistoryReportData { Heads = new[] { "Friction (bar)", "Bench set (bar)", "Seat load (bar)" }, Summary = "Friction rose 20 % since the baseline." };
            // These rows are too many for one page, so the table continues and the report ends
            // with three pages. Rows 1, 6, 11 and every fifth after are unused, row 3 is
            // incomplete and row 0 is the baseline.
            for (int i = 0; i < 100; i++)
                history.Rows.Add(new HistoryReportRow { Date = Records.Start.AddDays(i), IsUsed = i % 5 != 1, IsComplete = i != 3, IsBaseline = i == 0, Values = new[] { "0.030", "1.00 ~ 2.00" }, Readings = 221 });
            // Nothing is saved through StepTestResult here, so the folder has to be made before
            // the PDF is written.
            Directory.CreateDirectory(_Dir);
            string pdf = Path.Combine(_Dir, "history.pdf");
            using (var chart = new Bitmap(300, 90))
                new StepTestReport(history, null, null).SaveHistory(pdf, chart, null);
            AssertPdf(pdf, 3, "Valve Diagnostic Report - Result History Trend - Valve Signature");
        }

        [Fact]
        public void SaveOperationWritesItsPdfWithTheLogosTheBuildShipsBesideTheDtmFolder()
        {
            // Where the save operations look: beside the folder of the business logic's assembly.
            string resources = Path.Combine(Directory.GetParent(Path.GetDirectoryName(typeof(global::DTMASDXXXX.BL.SavePSTImageOperation).Assembly.Location)).FullName,
                "ASD XXXX Series Smart Valve Positioner", "AppData", "Resources");
            string vsaLogo = Path.Combine(resources, "EvlaVik80.png"), dtmLogo = Path.Combine(resources, "E2A10102.ico");
            // The build must have copied both image files into that folder; without them the test
            // fails before any PDF is written.
            Assert.True(File.Exists(vsaLogo) && File.Exists(dtmLogo));
            Directory.CreateDirectory(_Dir);
            string pdf = Path.Combine(_Dir, "pst.pdf");
            // Inside this namespace BL.Bench resolves to DTMASDXXXX.Tests.BL.Bench, the same
            // helper the rule tests use.
            var save = new global::DTMASDXXXX.BL.SavePSTImageOperation(new SavePSTImageOperationDefinition(), new BL.Bench().Controller, BL.Bench.Log);
            // UpdatePDFFileData is not public, so it is found by name with NonPublic and Instance.
            // It takes the PDF path and then three image paths, so renaming it makes GetMethod
            // return null and changing its parameters makes Invoke throw.
            typeof(global::DTMASDXXXX.BL.SavePSTImageOperation).GetMethod("UpdatePDFFileData", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(save, new object[] { pdf, dtmLogo, vsaLogo, vsaLogo });
            using (PdfDocument read = PdfReader.Open(pdf, PdfDocumentOpenMode.Import))
                Assert.Equal(1, read.PageCount);
        }
    }
}
