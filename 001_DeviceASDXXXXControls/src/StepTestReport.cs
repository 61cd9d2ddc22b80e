/*
 * Builds an A4 PDF report with PDFsharp, either for one test result set against up to two earlier
 * results, or for a history of saved results with trend graphs. For a single-test report, the
 * constructor first plans the layout on a throwaway page, choosing row heights, font sizes and the
 * graph height. Save then draws the sections top to bottom, advancing the shared cursor _Y;
 * EnsureSpace and the table loops open new pages when a block does not fit. Each page's XGraphics
 * stays open in _PageGraphics so that DrawFooters can write "Page i / total" on every page once
 * the total is known. Embedded images read from memory streams that are disposed only after the
 * document is written. SaveHistory draws the data passed to the history constructor.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace DeviceASDXXXX.Controls
{
    // A4 portrait report : a dark summary bar (report number / test / time), then
    // numbered sections - device, control valve, test conditions, the response
    // graph, results (CURRENT and COMPARED columns side by side), notes and the
    // approval block
    public class StepTestReport
    {
        #region Fields

        /// <summary>
        /// Header rule under the title and the section numbers in DrawHeading.
        /// </summary>
        private static readonly XColor Red = XColor.FromArgb(0xE6, 0x00, 0x12);
        /// <summary>
        /// Main dark tone, used for the summary bands, headings, table headers and body text.
        /// </summary>
        private static readonly XColor Charcoal = XColor.FromArgb(0x2F, 0x3B, 0x4C);
        // decorative marks - blue for the current result, grays for the compared
        private static readonly XColor CurrentBlue = XColor.FromArgb(0x1F, 0x5F, 0xBF);
        /// <summary>
        /// Compared values in the phase table, the first comparison in the item tables, and the
        /// title of the compared verdict box.
        /// </summary>
        private static readonly XColor PreviousGray = XColor.FromArgb(0x7A, 0x8C, 0xA8);
        /// <summary>
        /// Background of the label cells in info tables and of the title row of the approval block.
        /// </summary>
        private static readonly XColor LabelFill = XColor.FromArgb(0xF2, 0xF4, 0xF7);
        /// <summary>
        /// Shading for odd-indexed table rows, which gives alternating stripes starting from the
        /// second row.
        /// </summary>
        private static readonly XColor RowFill = XColor.FromArgb(0xF8, 0xFA, 0xFC);
        /// <summary>
        /// Grid lines, the footer rule and the faint "Name / Date" and "Signature" placeholders in
        /// the approval block.
        /// </summary>
        private static readonly XColor LineGray = XColor.FromArgb(0xD2, 0xD6, 0xDC);
        /// <summary>
        /// Secondary text such as notes, table labels, footers and the subtitle.
        /// </summary>
        private static readonly XColor TextGray = XColor.FromArgb(0x6E, 0x76, 0x80);
        // second (older) comparison of the Signature table
        private static readonly XColor Compared2Green = XColor.FromArgb(0x3A, 0x9A, 0x6A);
        /// <summary>
        /// Warning marker of diagnosis items and the border and tint of the caution box.
        /// </summary>
        private static readonly XColor WarningOrange = XColor.FromArgb(0xC2, 0x5A, 0x00);
        /// <summary>
        /// Fill of the history row marked as baseline; it takes the place of the alternating stripe
        /// for that row.
        /// </summary>
        private static readonly XColor BaselineFill = XColor.FromArgb(0xFF, 0xF4, 0xD6);

        // A4 portrait in points, with 42.5 pt margins (15 mm)
        private const double PageWidth = 595.28;
        private const double PageHeight = 841.89;   // A4 portrait
        private const double Margin = 42.5;
        /// <summary>
        /// 595.28 - 2 x 42.5 = 510.28 pt. Every table, image and band spans exactly this width, and
        /// the column widths below add up to 18 cm, which is about the same.
        /// </summary>
        private const double ContentWidth = PageWidth - 2 * Margin;
        /// <summary>
        /// The page header ends with its rule at 68 pt, so drawing resumes here after the logo,
        /// title and rule on every new page.
        /// </summary>
        private const double ContentTop = 92;
        /// <summary>
        /// 841.89 - 52 = 789.89 pt. The footer rule sits lower, at PageHeight - 38 = 803.89 pt, so
        /// content ending at this limit never runs into the footer.
        /// </summary>
        private const double ContentBottom = PageHeight - 52;
        // 1 cm in points
        private const double Cm = 28.3465;
        /// <summary>
        /// Font for every text that has no Hangul character.
        /// </summary>
        private const string FontName = "Segoe UI";
        /// <summary>
        /// Chosen by CreateFont when the text contains a Hangul syllable or jamo.
        /// </summary>
        private const string HangulFontName = "Malgun Gothic";

        /// <summary>
        /// Null only in the history report. The test-type properties check for null, so the header
        /// subtitle still works there.
        /// </summary>
        private readonly StepTestResult _Current;
        /// <summary>
        /// When null, the phase table has no compared columns and the comparison cells show "-".
        /// </summary>
        private readonly StepTestResult _Previous;      // test to compare (e.g. the last one saved)
        /// <summary>
        /// The constructor keeps this only when the current test is a Signature test, so every
        /// other test type gets at most one comparison.
        /// </summary>
        private readonly StepTestResult _Previous2;     // older comparison (third column) - Signature only
        /// <summary>
        /// Never null after construction, because both constructors substitute an empty info
        /// object.
        /// </summary>
        private readonly StepTestReportInfo _Info;
        /// <summary>
        /// Set by Save rather than the constructor. A null image makes DrawGraph skip the graph
        /// section.
        /// </summary>
        private Image _ChartImage;                   // saved as PNG for embedding
        /// <summary>
        /// Drawn in every page header at 33 pt height, with its width kept in proportion.
        /// </summary>
        private readonly Image _LogoImage;

        /// <summary>
        /// Non-null only while PlanLayout runs, so only the planning measurements use it.
        /// </summary>
        private XGraphics _MeasureGraphics;          // scratch drawing area for layout planning
        /// <summary>
        /// Created fresh by Save or SaveHistory and disposed in their finally blocks.
        /// </summary>
        private PdfDocument _Document;
        /// <summary>
        /// Replaced by NewPage. Drawing without an explicit graphics object always goes to the
        /// newest page.
        /// </summary>
        private XGraphics _Graphics;                 // current page
        /// <summary>
        /// Captured once per report object. All footers and the history report number therefore
        /// show the same time.
        /// </summary>
        private readonly DateTime _Generated = DateTime.Now;
        /// <summary>
        /// Pages stay open until the document is written, because footers need the final page count
        /// and are drawn on earlier pages afterwards.
        /// </summary>
        private readonly List<XGraphics> _PageGraphics = new List<XGraphics>();
        /// <summary>
        /// Kept alive because the embedded images are read from these streams when the document is
        /// saved.
        /// </summary>
        private readonly List<MemoryStream> _ImageStreams = new List<MemoryStream>();
        /// <summary>
        /// Vertical position in points from the top of the page. Each section adds the height it
        /// used, and NewPage resets it to ContentTop.
        /// </summary>
        private double _Y;                           // drawing cursor
        /// <summary>
        /// Counts headings across the whole report, so section numbers keep rising across pages and
        /// optional sections shift the numbers after them.
        /// </summary>
        private int _SectionNumber;

        // The result table grows with the number of steps and the long Signature
        // note takes more space. The layout is therefore planned before the first
        // page, and the three levels are tried from the loose one until
        // everything fits.
        private double _InfoRowHeight = 13;
        /// <summary>
        /// Height of one data row in the phase, item and history tables.
        /// </summary>
        private double _ResultRowHeight = 13;
        /// <summary>
        /// Height of one header line. The tables draw two of them, so the full header is twice this
        /// value.
        /// </summary>
        private double _ResultHeaderHeight = 21;
        /// <summary>
        /// Reduced only at the third planning level.
        /// </summary>
        private double _ResultFontSize = 9;
        /// <summary>
        /// Space above each heading. DrawHeading adds it, and the measurements repeat it as
        /// _HeadingTop + _HeadingHeight + 3.
        /// </summary>
        private double _HeadingTop = 6;
        private double _HeadingHeight = 16;
        private double _SignatureHeight = 29;
        /// <summary>
        /// Height of the PST verdict boxes. It only counts when the current test is a PST with a
        /// verdict.
        /// </summary>
        private double _VerdictHeight = 42;
        /// <summary>
        /// Default 0.3 x 510.28 = 153.08 pt. PlanLevels overwrites it for single-test reports, and
        /// GraphAspect reports it to the caller.
        /// </summary>
        private double _GraphHeight = 0.3 * ContentWidth;
        /// <summary>
        /// Font size and line height of the diagnosis hints under the Signature and leak results.
        /// </summary>
        private double _DiagnosisFontSize = 7.5;
        private double _DiagnosisLineHeight = 9.5;

        // Shown under the Signature results table
        public const string SignatureNote = "Evaluated at 10 ~ 90 % travel.     Friction = (rising - falling output pressure at the same travel) / 2.     Bench set (spring range) = pressure at 0 % / 100 % of the straight line through the middle pressure (rising + falling) / 2.     Spring rate = bench set span x area / stroke.     Seat load = |bench set at 0 % - seat pressure| - average friction (x area for N).     Zero / Full ranged travel = input where the middle travel line gives 0 % / 100 % (only with the input given by the DTM, firmware SW 2).";

        // added to the Signature note when the actuator area is known
        public const string SignatureForceNote = "Forces (N) = pressure x effective area of the actuator (Valve Specification; without it the circle area of the actuator diameter, a diaphragm has a smaller effective area).";

        #endregion

        #region Constructor

        /// <summary>
        /// Null for single-test reports. DrawHeader tests it to choose the history subtitle.
        /// </summary>
        private readonly HistoryReportData _History;    // saved results history

        // PDFsharp's fonts come from the program's resolver, set before the first report
        static StepTestReport()
        {
            // Runs once before the first report object or static member is used, so fonts resolve
            // before any XFont is created.
            ReportFontResolver.Install();
        }

        /// <summary>
        /// Two-column comparison: the older comparison is left out.
        /// </summary>
        public StepTestReport(StepTestResult current, StepTestResult previous, StepTestReportInfo info, Image logoImage)
            : this(current, previous, null, info, logoImage)
        {
        }

        public StepTestReport(StepTestResult current, StepTestResult previous, StepTestResult previous2, StepTestReportInfo info, Image logoImage)
        {
            _Current = current;
            _Previous = previous;
            // Other test types ignore a second comparison even when one is given.
            _Previous2 = current != null && current.TestType == "Signature" ? previous2 : null;
            // Later code reads _Info fields without null checks.
            _Info = info ?? new StepTestReportInfo();
            _LogoImage = logoImage;
            // The layout is fixed here, before Save. That way GraphAspect already gives the final
            // graph height, and the caller can render the chart image in that shape.
            PlanLayout();
        }

        // History report - the saved results with their trend graphs.
        public StepTestReport(HistoryReportData history, StepTestReportInfo info, Image logoImage)
        {
            // PlanLayout is not called, so the history report uses the loose default row heights
            // and font sizes.
            _History = history ?? new HistoryReportData();
            _Info = info ?? new StepTestReportInfo();
            _LogoImage = logoImage;
        }

        #endregion

        #region Public Methods

        // height / width of the graph image the report places
        public double GraphAspect
        {
            // DrawGraph stretches the chart to ContentWidth x _GraphHeight, so an image rendered
            // at this ratio is not distorted. With the default height the ratio is 0.3.
            get { return _GraphHeight / ContentWidth; }
        }

        // height / width of the trend graph images of the history report
        public static double HistoryGraphAspect
        {
            // Fixed ratio for the caller. DrawHistoryGraphs itself takes each image's own height /
            // width, so any ratio prints undistorted.
            get { return 0.3; }
        }

        // e.g. PST → PST-20250306-143025
        private string GetReportNumber()
        {
            // Signature reports get a fixed prefix. Other tests collect the capitals of their
            // type: "DynamicErrorBand" gives "DEB", "LeakTest" gives "LT", "PST" stays "PST".
            string prefix = IsSignature ? "VS" : string.Empty;
            // For Signature the loop runs over an empty string, so the fixed prefix stays as it
            // is.
            foreach (char c in IsSignature ? string.Empty : _Current.TestType ?? string.Empty)
            {
                if (char.IsUpper(c))
                {
                    prefix += c;
                }
            }
            // A type without capitals, or a missing type, falls back to "ST".
            if (prefix.Length == 0)
            {
                prefix = "ST";
            }
            // Invariant culture keeps the digits and separators the same on every locale.
            return prefix + "-" + _Current.StartTime.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// chartImage may be null, in which case the report has no graph section. The number of
        /// result rows decides how many pages are added.
        /// </summary>
        public void Save(string filePath, Image chartImage)
        {
            _ChartImage = chartImage;
            _Document = new PdfDocument();
            // The PDF metadata title repeats the test name shown in the summary band.
            _Document.Info.Title = "Valve Diagnostic Report - " + _Info.TestName;
            _Document.Info.Author = "ASD Positioner DTM";
            _Document.Info.Creator = "ASD Positioner DTM " + _Info.DtmVersion;

            // The finally block releases page graphics, the document and image streams even when
            // drawing or writing throws.
            try
            {
                // The first page needs its header before the summary band, and NewPage puts the
                // cursor at ContentTop.
                NewPage();
                DrawSummaryBand();
                DrawDeviceInformation();
                DrawValveInformation();
                DrawTestConditions();
                DrawVerdictBoxes();
                DrawGraph();

                // Signature and leak reports break here. PlanLevels sized the graph to fill the
                // rest of the first page, so the results start at the top of page two.
                if (IsTwoPages)
                {
                    NewPage();
                }
                DrawResults();
                DrawDiagnosis();
                DrawNotes();
                DrawApproval();
                // Drawn last so that every footer can show the final page total.
                DrawFooters();

                // Written while the page graphics and image streams are still open, because the
                // images are read from their streams at this point.
                _Document.Save(filePath);
            }
            finally
            {
                // Page graphics are disposed before the document.
                foreach (XGraphics graphics in _PageGraphics)
                {
                    graphics.Dispose();
                }
                _PageGraphics.Clear();
                _Document.Dispose();
                // Streams are released only now, after the document has been written.
                foreach (MemoryStream stream in _ImageStreams)
                {
                    stream.Dispose();
                }
                _ImageStreams.Clear();
            }
        }

        // History report - the trend graphs and the saved results table.
        public void SaveHistory(string filePath, Image frictionChart, Image pressureChart)
        {
            // Unlike Save, this path does not use a single chart. Either trend chart may be null
            // and is then skipped.
            _Document = new PdfDocument();
            _Document.Info.Title = "Valve Diagnostic Report - Result History Trend - " + _History.TestName;
            _Document.Info.Author = "ASD Positioner DTM";
            _Document.Info.Creator = "ASD Positioner DTM " + _Info.DtmVersion;

            try
            {
                // Same page flow as Save: header first, then the sections in order, then the
                // footers once the page count is known.
                NewPage();
                DrawHistoryBand();
                DrawDeviceInformation();
                DrawValveInformation();
                DrawHistorySummary();
                DrawHistoryGraphs(frictionChart, pressureChart);
                DrawHistoryTable();
                DrawApproval();
                DrawFooters();

                // Written before the finally block releases graphics and image streams.
                _Document.Save(filePath);
            }
            finally
            {
                foreach (XGraphics graphics in _PageGraphics)
                {
                    graphics.Dispose();
                }
                _PageGraphics.Clear();
                _Document.Dispose();
                foreach (MemoryStream stream in _ImageStreams)
                {
                    stream.Dispose();
                }
                _ImageStreams.Clear();
            }
        }

        #endregion

        #region Page layout

        // picks font sizes and row heights so that the graph is as large as
        // possible and the report fits the page - tighter levels are tried while
        // the page cannot hold a graph of the wanted height
        private void PlanLayout()
        {
            // A throwaway document gives an XGraphics for MeasureString. Text widths, and so
            // wrapped line counts, can be measured without touching the real report.
            using (PdfDocument document = new PdfDocument())
            using (XGraphics graphics = XGraphics.FromPdfPage(document.AddPage()))
            {
                _MeasureGraphics = graphics;
                try
                {
                    PlanLevels();
                }
                finally
                {
                    // Cleared so no code keeps using a graphics object whose page is disposed at
                    // the end of the using blocks.
                    _MeasureGraphics = null;
                }
            }
        }

        /// <summary>
        /// Only sets the sizing fields; draws nothing. The result shapes GraphAspect and every
        /// later Draw call.
        /// </summary>
        private void PlanLevels()
        {
            // the page height below the header, less a small reserve
            double available = ContentBottom - ContentTop - 4;

            // Two-page reports only need the first page to hold the sections above the graph. The
            // graph takes the rest: the 2 pt image offset, the 8 pt gap after it, a further 6 pt,
            // and at least 0.4 x 510.28 = 204.11 pt.
            if (IsTwoPages)
            {
                double headingHeight = _HeadingTop + _HeadingHeight + 3;
                _GraphHeight = Math.Max(0.4 * ContentWidth, available - MeasureBeforeGraph() - headingHeight - 2 - 8 - 6);
                return;
            }

            // Upper limit for the single-page graph: 204.11 pt.
            double fit = 0.4 * ContentWidth;
            // Free heights each level must reach to be accepted. 90 is also the smallest graph
            // allowed.
            double[] graphs = { 135, 115, 90 };
            for (int i = 0; i < graphs.Length; i++)
            {
                // level 2 - when the page is still full, shrink the rows
                if (i == 1)
                {
                    // Levels build on each other: the third level keeps the heading sizes and
                    // verdict height set here.
                    _InfoRowHeight = 11.5;
                    _ResultRowHeight = 11.5;
                    _ResultHeaderHeight = 16;
                    _HeadingTop = 4;
                    _HeadingHeight = 14;
                    _SignatureHeight = 22;
                    _VerdictHeight = 36;
                }
                // level 3 - smaller fonts as well
                else if (i == 2)
                {
                    _InfoRowHeight = 10.5;
                    _ResultRowHeight = 9.5;
                    _ResultFontSize = 7.5;
                    _ResultHeaderHeight = 14;
                    _SignatureHeight = 18;
                    _DiagnosisFontSize = 7;
                    _DiagnosisLineHeight = 8.8;
                }

                // Page height left for the graph with this level's sizes.
                double withoutGraph = available - MeasureWithoutGraph();
                // Clamped between 90 pt and 204.11 pt. Example: 160 pt free gives min(204.11, 160)
                // = 160, which passes the first level's 135, so the loose sizes stay. If even
                // level three leaves only 80 pt, the graph gets 90 pt and later sections move on
                // through EnsureSpace.
                _GraphHeight = Math.Max(graphs[graphs.Length - 1], Math.Min(fit, withoutGraph));
                // Stopping keeps the current level's sizes. Otherwise the next, tighter level is
                // tried.
                if (withoutGraph >= graphs[i])
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Adds up the same _Y steps the Draw methods make, except the graph height. Any spacing
        /// change in a Draw method needs the same change here, or the plan and the printed page
        /// will disagree.
        /// </summary>
        private double MeasureWithoutGraph()
        {
            double headingHeight = _HeadingTop + _HeadingHeight + 3;
            // Item tables have one row per current value. Phase tables have as many rows as the
            // longer of current and compared, matching DrawResults.
            int tableRows = IsValueTable ? GetTableValues(_Current).Count :
                Math.Max(_Current.GetPhaseValues().Count, (_Previous == null ? 0 : _Previous.GetPhaseValues().Count));

            // Graph heading, the 2 pt image offset and the 8 pt gap after the image, as in
            // DrawGraph.
            double height = MeasureBeforeGraph() + headingHeight + 2 + 8;
            // Results heading, the two-line header, the rows and the 16 pt taken by the one-line
            // note of the phase table.
            height += headingHeight + 2 * _ResultHeaderHeight + tableRows * _ResultRowHeight + 16;
            if (IsValueTable)
            {
                int noteLines = WrapText(_MeasureGraphics, GetSignatureNote(), CreateFont(7, XFontStyleEx.Regular), ContentWidth).Count;
                // Item tables have a wrapped note (2 pt before, 9.5 pt per line, 4 pt after)
                // instead of the 16 pt one-line note, so the 16 is taken back.
                height += 2 + noteLines * 9.5 + 4 - 16;
            }
            if (IsLeak)
            {
                int diagnosisLines = 0;
                XFont font = CreateFont(_DiagnosisFontSize, XFontStyleEx.Regular);
                foreach (DiagnosisItem item in GetDiagnosisItems())
                {
                    diagnosisLines += WrapText(_MeasureGraphics, item.Format(null), font, ContentWidth - 14).Count;
                }
                height += headingHeight + 2 + diagnosisLines * _DiagnosisLineHeight + GetCautionHeight(_MeasureGraphics);
            }
            // Approval block: title row 15, name row 16, the signature body and 6 pt after it.
            height += 15 + 16 + _SignatureHeight + 6;
            return height;
        }

        // Height of everything above the graph
        private double MeasureBeforeGraph()
        {
            // Same height DrawHeading uses: top space, heading text and 3 pt below the rule.
            double headingHeight = _HeadingTop + _HeadingHeight + 3;
            bool hasValveInfo = _Info.Valve != null && !_Info.Valve.IsEmpty;
            // Summary band height plus the 6 pt gap it leaves.
            double height = 21 + 6;                                  // summary band
            height += headingHeight + 4 * _InfoRowHeight;            // device information
            if (hasValveInfo)
            {
                // Two items per row, rounded up: 5 filled items give (5 + 1) / 2 = 3 rows.
                height += headingHeight + (GetFilledValveItems(_Info.Valve).Count + 1) / 2 * _InfoRowHeight;
            }
            // DrawTestConditions prints six rows for PST and four for every other test type.
            height += headingHeight + (IsPst ? 6 : 4) * _InfoRowHeight;   // test conditions
            if (IsPst && !string.IsNullOrEmpty(_Current.Verdict))
            {
                // Verdict boxes: 8 pt above, the box, 4 pt below, as in DrawVerdictBoxes.
                height += 8 + _VerdictHeight + 4;
            }
            return height;
        }

        // The test compared with the current one - the last one saved and, when
        // two past results exist, the one one step earlier (the Signature table
        // shows up to three columns)
        private List<StepTestResult> ComparedResults
        {
            get
            {
                // Built anew on each access. Nulls are dropped, so the list holds zero, one or two
                // results, and a lone second comparison would become the first column.
                List<StepTestResult> list = new List<StepTestResult>();
                foreach (StepTestResult result in new[] { _Previous, _Previous2 })
                {
                    if (result != null)
                    {
                        list.Add(result);
                    }
                }
                return list;
            }
        }

        // Start times of the compared tests, in the column order
        private static string GetComparedTimes(List<StepTestResult> results)
        {
            // "-" stands in the cell when nothing is compared.
            if (results.Count == 0)
            {
                return "-";
            }
            List<string> items = new List<string>();
            foreach (StepTestResult result in results)
            {
                // With two times the seconds are left out so both fit the cell.
                items.Add(result.StartTime.ToString(results.Count > 1 ? "yyyy-MM-dd HH:mm" : "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            }
            // The times are joined in column order, with a slash between them.
            return string.Join("  /  ", items.ToArray());
        }

        #endregion

        #region Page handling

        /// <summary>
        /// Every page is added as A4 and gets the full header before content. Its graphics are kept
        /// for the footer pass.
        /// </summary>
        private void NewPage()
        {
            PdfPage page = _Document.AddPage();
            page.Size = PdfSharp.PageSize.A4;

            _Graphics = XGraphics.FromPdfPage(page);
            _PageGraphics.Add(_Graphics);

            DrawHeader();
            _Y = ContentTop;
        }

        /// <summary>
        /// Only checks; it does not split. A block taller than a whole page still starts on a new
        /// page and then runs past ContentBottom.
        /// </summary>
        private void EnsureSpace(double height)
        {
            if (_Y + height > ContentBottom)
            {
                NewPage();
            }
        }

        /// <summary>
        /// Drawn on each new page at fixed positions above ContentTop.
        /// </summary>
        private void DrawHeader()
        {
            if (_LogoImage != null)
            {
                XImage image = ToXImage(_LogoImage);
                double height = 33;
                // Example: a 200 x 100 logo becomes 66 pt wide at 33 pt high.
                double width = height * _LogoImage.Width / _LogoImage.Height;
                _Graphics.DrawImage(image, Margin, 28, width, height);
            }

            DrawText("VALVE DIAGNOSTIC REPORT", 16, XFontStyleEx.Bold, Charcoal,
                new XRect(Margin, 26, ContentWidth, 22), XStringFormats.CenterRight);
            // The history check comes first because _Current is null there. Test types then pick
            // their names, and anything unmatched is called "Step Response Test".
            DrawText("ASD-XXXX Smart Valve Positioner  |  " +
                (_History != null ? "Result History Trend - " + _History.TestName :
                    IsPst ? "Partial Stroke Test" : IsSignature ? "Valve Signature" :
                    IsDeb ? "Dynamic Error Band" : IsLeak ? "Air Leak Test" :
                    IsDrive ? "Drive Signal Test" : IsResolution ? "Resolution / Dead Band Test" :
                    "Step Response Test"), 9, XFontStyleEx.Regular, TextGray,
                new XRect(Margin, 48, ContentWidth, 14), XStringFormats.CenterRight);

            // Red rule at 68 pt, the bottom of the header.
            _Graphics.DrawLine(new XPen(Red, 2.25), Margin, 68, PageWidth - Margin, 68);
        }

        /// <summary>
        /// Runs after all sections, over the stored page graphics. Page 1 therefore gets its footer
        /// after later pages were drawn.
        /// </summary>
        private void DrawFooters()
        {
            int total = _PageGraphics.Count;
            for (int i = 0; i < total; i++)
            {
                XGraphics graphics = _PageGraphics[i];
                // 803.89 pt: 14 pt below the last content line, leaving room for the 12 pt footer
                // text.
                double bottom = PageHeight - 38;

                graphics.DrawLine(new XPen(LineGray, 0.5), Margin, bottom, PageWidth - Margin, bottom);
                string footer = "EvlaVik Ltd.   ·   ASD Positioner DTM " + _Info.DtmVersion + "   ·   Generated " + _Generated.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
                DrawText(graphics, footer, 7.5, XFontStyleEx.Regular, TextGray,
                    new XRect(Margin + 4, bottom + 3, ContentWidth, 12), XStringFormats.CenterLeft);
                DrawText(graphics, string.Format(CultureInfo.InvariantCulture, "Page {0} / {1}", i + 1, total), 7.5, XFontStyleEx.Regular, TextGray,
                    new XRect(Margin, bottom + 3, ContentWidth - 4, 12), XStringFormats.CenterRight);
            }
        }

        #endregion

        #region Sections

        /// <summary>
        /// Three equal cells of 170.09 pt: report number left, test name centred, date right, each
        /// inset by 7 pt at the outer edges.
        /// </summary>
        private void DrawSummaryBand()
        {
            double height = 21;
            _Graphics.DrawRectangle(new XSolidBrush(Charcoal), Margin, _Y, ContentWidth, height);

            string time = _Current.StartTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            double width = ContentWidth / 3;
            DrawText("Report No.   " + GetReportNumber(), 9, XFontStyleEx.Bold, XColors.White,
                new XRect(Margin + 7, _Y, width, height), XStringFormats.CenterLeft);
            DrawText("Test   " + _Info.TestName, 9, XFontStyleEx.Bold, XColors.White,
                new XRect(Margin + width, _Y, width, height), XStringFormats.Center);
            DrawText("Test date   " + time, 9, XFontStyleEx.Bold, XColors.White,
                new XRect(Margin + 2 * width, _Y, width - 7, height), XStringFormats.CenterRight);

            // 27 pt in total, as counted in MeasureBeforeGraph.
            _Y += height + 6;
        }

        /// <summary>
        /// Always four rows, the count MeasureBeforeGraph assumes.
        /// </summary>
        private void DrawDeviceInformation()
        {
            DrawHeading("Device Information");
            DrawInfoTable(new[]
            {
                new[] { "Tag", _Info.Tag, "Device ID", _Info.DeviceId },
                new[] { "Long tag", _Info.LongTag, "Manufacturer", "EvlaVik Ltd." },
                new[] { "Descriptor", _Info.Descriptor, "Device", _Info.Device },
                new[] { "Revisions", _Info.Revisions, "DTM", "ASD Positioner DTM " + _Info.DtmVersion }
            });
        }

        /// <summary>
        /// Keeps the order of ValveInformation.Items and only items whose value is not empty. A
        /// null valve gives an empty list.
        /// </summary>
        private static List<ValveInformationItem> GetFilledValveItems(ValveInformation valve)
        {
            List<ValveInformationItem> items = new List<ValveInformationItem>();
            if (valve == null)
            {
                return items;
            }
            foreach (ValveInformationItem item in ValveInformation.Items)
            {
                if (!string.IsNullOrEmpty(valve[item.Key]))
                {
                    items.Add(item);
                }
            }
            return items;
        }

        // The report says maker / model for both parts
        private static string GetReportLabel(ValveInformationItem item)
        {
            // Four keys get maker/model wording. Every other key uses the shared display label.
            switch (item.Key)
            {
                case "ValveManufacturer": return "Valve maker";
                case "ValveModel": return "Valve model";
                case "ActuatorManufacturer": return "Actuator maker";
                case "ActuatorModel": return "Actuator model";
            }
            return ValveInformation.GetDisplayLabel(item);
        }

        /// <summary>
        /// The section is skipped when no valve data was entered. MeasureBeforeGraph makes the same
        /// test, so plan and print agree.
        /// </summary>
        private void DrawValveInformation()
        {
            ValveInformation valve = _Info.Valve;
            if (valve == null || valve.IsEmpty)
            {
                return;       // nothing entered - the section is left out of the report
            }

            List<ValveInformationItem> items = GetFilledValveItems(valve);
            List<string[]> rows = new List<string[]>();
            // Items are paired two per row. With an odd count the last row's right half is blank,
            // and DrawInfoTable prints "-" there.
            for (int i = 0; i < items.Count; i += 2)
            {
                ValveInformationItem second = i + 1 < items.Count ? items[i + 1] : null;
                rows.Add(new[] { GetReportLabel(items[i]), valve.GetDisplayText(items[i].Key), second == null ? string.Empty : GetReportLabel(second), second == null ? string.Empty : valve.GetDisplayText(second.Key) });
            }

            // Keeps the heading and its rows on one page, counting 13 pt per row whatever the
            // planned row height.
            EnsureSpace(30 + rows.Count * 13);

            DrawHeading("Control Valve Information");
            DrawInfoTable(rows.ToArray());
        }

        /// <summary>
        /// Besides the chosen test parameters, the table shows the sample count, average interval,
        /// comparison time and file names.
        /// </summary>
        private void DrawTestConditions()
        {
            DrawHeading("Test Conditions");

            int readings = _Current.Samples.Count;
            // Average interval over the gaps between readings: 101 readings over a Duration of 50
            // give 50 / 100 = 0.50 s. With one reading or none only the count is shown, which
            // avoids dividing by zero.
            string duration = readings > 1
                ? string.Format(CultureInfo.InvariantCulture, "{0}   (avg. {1:0.00} s)", readings, _Current.Duration / (readings - 1))
                : readings.ToString(CultureInfo.InvariantCulture);

            // PST conditions take six rows, matching the six planned rows.
            if (IsPst)
            {
                // the saved conditions hold the firmware PST app parameters
                string[] pstCond = GetPstParameters(_Current.Conditions);
                DrawInfoTable(new[]
                {
                    new[] { "Test", _Info.TestName, "Command set", pstCond[0] },
                    new[] { "Ramp rate", pstCond[1], "Response time", pstCond[2] },
                    new[] { "Start position", pstCond[3], "Target position", pstCond[4] },
                    new[] { "Result", GetVerdictText(_Current), "Compared result", GetVerdictText(_Previous) },
                    new[] { "Readings", duration, "Compared with", _Previous == null ? "-" : _Previous.StartTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) },
                    new[] { "Data file", GetFileName(_Current), "Compared file", GetFileName(_Previous) }
                });
                return;
            }

            // Signature conditions take four rows.
            if (IsSignature)
            {
                // the saved conditions hold the firmware Signature app parameters
                string[] signatureCond = GetConditionValues(_Current.Conditions, "Increase rate", "Hold time", "Stroke");
                DrawInfoTable(new[]
                {
                    new[] { "Test", _Info.TestName, "Increase rate", signatureCond[0] },
                    new[] { "Hold time", signatureCond[1], "Stroke", signatureCond[2] },
                    new[] { "Readings", duration, "Compared with", GetComparedTimes(ComparedResults) },
                    new[] { "Data file", GetFileName(_Current), "Compared file", _Previous2 == null ? GetFileName(_Previous) : GetFileName(_Previous).Replace(".csv", string.Empty) + " / " + GetFileName(_Previous2).Replace("Signature_", string.Empty).Replace(".csv", string.Empty) }
                });
                return;
            }

            // Remaining step tests: the sequence in mA, hold time per step and the comparison.
            DrawInfoTable(new[]
            {
                new[] { "Test", _Info.TestName, "Signal sequence", GetSequenceText(_Current) },
                new[] { "Hold time", FormatNumber(_Current.HoldTime, "0.#") + " s per step", "Loop current", "Fixed by DTM" },
                new[] { "Readings", duration, "Compared with", _Previous == null ? "-" : _Previous.StartTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) },
                new[] { "Data file", GetFileName(_Current), "Compared file", GetFileName(_Previous) }
            });
        }

        /// <summary>
        /// Only a PST with a verdict gets boxes, the same condition the planner used.
        /// </summary>
        private void DrawVerdictBoxes()
        {
            if (!IsPst || string.IsNullOrEmpty(_Current.Verdict))
            {
                return;
            }

            double height = _VerdictHeight;
            // The 10 pt covers the 8 pt gap above, so the box is not split from its spacing.
            EnsureSpace(height + 10);
            _Y += 8;

            // the comparison box is shown only when a previous PST result exists
            bool hasPrevious = _Previous != null && !string.IsNullOrEmpty(_Previous.Verdict);
            // Two boxes share the width with a 10 pt gap: (510.28 - 10) / 2 = 250.14 pt each.
            double boxWidth = hasPrevious ? (ContentWidth - 10) / 2 : ContentWidth;
            DrawVerdictBox(_Current, "PST RESULT", Margin, boxWidth, height, true);
            if (hasPrevious)
            {
                DrawVerdictBox(_Previous, "COMPARED   " + _Previous.StartTime.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
                    Margin + boxWidth + 10, boxWidth, height, false);
            }

            _Y += height + 4;
        }

        /// <summary>
        /// The colour depends only on whether the verdict reads "Good" in any case; any other
        /// verdict is red. Compared boxes use paler colours, a thinner border and a smaller
        /// verdict.
        /// </summary>
        private void DrawVerdictBox(StepTestResult result, string title, double x, double width, double height, bool isCurrent)
        {
            bool good = string.Equals(result.Verdict, "Good", StringComparison.OrdinalIgnoreCase);
            XColor color = good ? XColor.FromArgb(0x2E, 0x9E, 0x44) : XColor.FromArgb(0xE6, 0x00, 0x12);
            if (!isCurrent)
            {
                color = good ? XColor.FromArgb(0x7F, 0xC0, 0x8C) : XColor.FromArgb(0xEE, 0x7F, 0x88);
            }

            XRect rect = new XRect(x, _Y, width, height);
            // The fill is the border colour at alpha 24 of 255, a light tint.
            _Graphics.DrawRectangle(new XPen(color, isCurrent ? 2 : 1.25), new XSolidBrush(XColor.FromArgb(24, color.R, color.G, color.B)), rect);
            DrawText(title, 8, XFontStyleEx.Bold, isCurrent ? Charcoal : PreviousGray,
                new XRect(x + 10, _Y + 4, width - 20, 12), XStringFormats.CenterLeft);
            // Verdict in capitals: 20 pt for the current box, 16 pt for the compared one.
            DrawText(result.Verdict.ToUpperInvariant(), isCurrent ? 20 : 16, XFontStyleEx.Bold, color,
                new XRect(x + 10, _Y + 14, width - 20, height - 16), XStringFormats.CenterLeft);
        }

        private bool IsPst
        {
            // Type names are compared exactly, case included. A missing current result counts as
            // no type at all.
            get { return _Current != null && _Current.TestType == "PST"; }
        }

        private bool IsSignature
        {
            get { return _Current != null && _Current.TestType == "Signature"; }
        }

        private bool IsDeb
        {
            get { return _Current != null && _Current.TestType == "DynamicErrorBand"; }
        }

        /// <summary>
        /// These types print an item table through DrawSignatureResults. PST and plain step tests
        /// print the phase table.
        /// </summary>
        private bool IsValueTable
        {
            get { return IsSignature || IsDeb || IsLeak || IsDrive || IsResolution; }
        }

        private bool IsLeak
        {
            get { return _Current != null && _Current.TestType == "LeakTest"; }
        }

        // the Signature and the Air leak test move their table and diagnosis to a
        // second page, the graph keeps the first one
        private bool IsTwoPages
        {
            get { return IsSignature || IsLeak; }
        }

        private bool IsDrive
        {
            get { return _Current != null && _Current.TestType == "DriveSignal"; }
        }

        private bool IsResolution
        {
            get { return _Current != null && _Current.TestType == "ResolutionDeadband"; }
        }

        // the analyzed values as shown on screen, with the Display setting applied
        private List<SignatureValue> GetTableValues(StepTestResult result)
        {
            // GetAllTableValues gives all values. KeyIndicators narrows them by the result's test
            // type, and UnitSetting converts them for display.
            return UnitSetting.Convert(KeyIndicators.Filter(result == null ? null : result.TestType, GetAllTableValues(result)));
        }
        /// <summary>
        /// The analysis class follows the current test's type even when a compared result is
        /// passed, so all columns are analysed the same way.
        /// </summary>
        private List<SignatureValue> GetAllTableValues(StepTestResult result)
        {
            if (IsDeb)
            {
                return new DebAnalysis(result).GetValues();
            }
            if (IsDrive)
            {
                return new DriveSignalAnalysis(result).GetValues();
            }
            if (IsResolution)
            {
                return new ResolutionAnalysis(result).GetValues();
            }
            if (IsLeak)
            {
                return new LeakAnalysis(result).GetValues();
            }
            // Signature is the fallback. The stroke is NaN when no valve data was entered, like
            // ActuatorArea.
            return new SignatureAnalysis(result).GetValues(ActuatorArea, _Info.Valve == null ? double.NaN : _Info.Valve.StrokeMm);
        }

        private static string GetVerdictText(StepTestResult result)
        {
            // A missing result or an empty verdict shows "-".
            return result != null && !string.IsNullOrEmpty(result.Verdict) ? result.Verdict.ToUpperInvariant() : "-";
        }

        // the saved semicolon-separated conditions hold the firmware PST app parameters
        private static string[] GetPstParameters(string conditions)
        {
            return GetConditionValues(conditions, "Command set", "Ramp", "Response time", "Start", "Target");
        }

        /// <summary>
        /// Each ';' token whose start is a name plus a space gives that name's value. Example:
        /// "Ramp 5 %/s; Start 10 %" with names "Ramp" and "Start" gives "5 %/s" and "10 %". Names
        /// never found stay "-", and a later token for the same name overwrites an earlier one.
        /// </summary>
        private static string[] GetConditionValues(string conditions, params string[] names)
        {
            string[] values = new string[names.Length];
            for (int i = 0; i < values.Length; i++)
            {
                values[i] = "-";
            }
            if (string.IsNullOrEmpty(conditions))
            {
                return values;
            }

            foreach (string item in conditions.Split(';'))
            {
                string token = item.Trim();
                for (int i = 0; i < names.Length; i++)
                {
                    if (token.StartsWith(names[i] + " ", StringComparison.OrdinalIgnoreCase))
                    {
                        values[i] = token.Substring(names[i].Length).Trim();
                        break;
                    }
                }
            }
            return values;
        }

        /// <summary>
        /// No chart image means no heading and no graph, so section numbers after it shift down by
        /// one.
        /// </summary>
        private void DrawGraph()
        {
            if (_ChartImage == null)
            {
                return;
            }

            double height = _GraphHeight;
            // The 30 pt covers the heading, so the heading is never left alone at a page bottom.
            EnsureSpace(height + 30);
            DrawHeading("Response Graph");
            _Graphics.DrawImage(ToXImage(_ChartImage), Margin, _Y + 2, ContentWidth, height);
            _Y += height + 8;
        }

        /// <summary>
        /// Item-table test types go to DrawSignatureResults. The rest print one row per step, with
        /// current and compared set and end values.
        /// </summary>
        private void DrawResults()
        {
            if (IsValueTable)
            {
                DrawSignatureResults();
                return;
            }

            List<StepPhaseValues> current = _Current.GetPhaseValues();
            List<StepPhaseValues> previous = _Previous == null ? new List<StepPhaseValues>() : _Previous.GetPhaseValues();
            bool hasPrevious = _Previous != null;
            int rows = Math.Max(current.Count, previous.Count);

            // Both layouts add up to 18 cm, about ContentWidth. The seven-column form adds
            // compared SV, compared PV and the PV difference.
            double[] widths = hasPrevious
                ? new[] { 1, 4.4, 2.4, 2.4, 2.4, 2.4, 3 }
                : new double[] { 1, 7, 5, 5 };
            for (int i = 0; i < widths.Length; i++)
            {
                widths[i] *= Cm;
            }

            double rowHeight = _ResultRowHeight;
            double headerHeight = _ResultHeaderHeight;   // two lines

            // Keeps the heading, the two-line header and the first three rows together.
            EnsureSpace(30 + 2 * headerHeight + 3 * rowHeight);
            DrawHeading(IsPst ? "Results - End of Each Phase" : "Results - End of Hold");
            DrawResultsHeader(widths, hasPrevious, headerHeight);

            XFont font = CreateFont(_ResultFontSize, XFontStyleEx.Regular);
            XFont boldFont = CreateFont(_ResultFontSize, XFontStyleEx.Bold);

            for (int i = 0; i < rows; i++)
            {
                // On a page break the header is drawn again at the top of the new page.
                if (_Y + rowHeight > ContentBottom)
                {
                    NewPage();
                    DrawResultsHeader(widths, hasPrevious, headerHeight);
                }

                StepPhaseValues currentValue = i < current.Count ? current[i] : null;
                StepPhaseValues previousValue = i < previous.Count ? previous[i] : null;
                // The step name comes from the current result, or from the compared one when the
                // current has fewer rows.
                StepTestStep step = currentValue != null ? currentValue.Step :
                    (previousValue != null ? previousValue.Step : null);

                if (i % 2 == 1)
                {
                    _Graphics.DrawRectangle(new XSolidBrush(RowFill), Margin, _Y, ContentWidth, rowHeight);
                }

                List<string> cells = new List<string>
                {
                    (i + 1).ToString(CultureInfo.InvariantCulture),
                    GetStepName(step),
                    FormatNumber(currentValue == null ? double.NaN : DisplaySetting.Sv(currentValue.Sv), "0.0"),
                    FormatNumber(currentValue == null ? double.NaN : DisplaySetting.Pv(currentValue.Pv), "0.0")
                };
                if (hasPrevious)
                {
                    // NaN when either side is missing, printed as "-". Example: 52.3 current and
                    // 50.0 compared give +2.3.
                    double delta = (currentValue == null ? double.NaN : DisplaySetting.Pv(currentValue.Pv)) -
                        (previousValue == null ? double.NaN : DisplaySetting.Pv(previousValue.Pv));
                    cells.Add(FormatNumber(previousValue == null ? double.NaN : DisplaySetting.Sv(previousValue.Sv), "0.0"));
                    cells.Add(FormatNumber(previousValue == null ? double.NaN : DisplaySetting.Pv(previousValue.Pv), "0.0"));
                    // Positive differences get an explicit "+". Negative ones get their sign from
                    // formatting, and zero has none.
                    cells.Add(double.IsNaN(delta) ? "-" : (delta > 0 ? "+" : string.Empty) + FormatNumber(delta, "0.0"));
                }

                double x = Margin;
                for (int column = 0; column < cells.Count; column++)
                {
                    // Column 3 is current PV, 5 is compared PV and 6 is ΔPV. Current PV and the
                    // difference are bold.
                    bool isCurrent = (column == 3);     // CURRENT PV
                    bool isPrevious = hasPrevious && (column == 5);
                    bool isDelta = hasPrevious && (column == 6);
                    XColor color = isCurrent ? CurrentBlue : (isPrevious ? PreviousGray : Charcoal);

                    XRect cellRect = new XRect(x + 5, _Y, widths[column] - 10, rowHeight);
                    _Graphics.DrawString(cells[column], (isCurrent || isDelta) ? boldFont : font,
                        new XSolidBrush(color), cellRect, column == 1 ? XStringFormats.CenterLeft : XStringFormats.Center);
                    x += widths[column];
                }
                DrawVerticalLines(widths, _Y, rowHeight);

                _Y += rowHeight;
                _Graphics.DrawLine(new XPen(LineGray, 0.5), Margin, _Y, ContentWidth + Margin, _Y);
            }

            // The note matches the columns: the Δ explanation only when a comparison exists, and
            // PST wording replaces the general text.
            string note = hasPrevious
                ? "SV : set value given by the DTM.     PV : valve position at the end of the hold time.     Δ PV = current - compared."
                : "SV : set value given by the DTM.     PV : valve position at the end of the hold time.";
            if (IsPst)
            {
                note = "SV : ideal SV of the PST.     PV : valve position at the end of each phase.     Good : PV within ±2 % of the target before the response time ends." + (hasPrevious ? "     Δ PV = current - compared." : string.Empty);
            }
            string reverse = DisplaySetting.GetNote("reverse");
            if (reverse.Length > 0)
            {
                note += "     Display : " + reverse + ".";
            }
            // The font shrinks (down to 6.5 pt) so the note stays on one 11 pt line. The 16 pt
            // step below is the height the planner counted.
            DrawText(note, FitFontSize(note, 7.5, XFontStyleEx.Regular, ContentWidth), XFontStyleEx.Regular, TextGray,
                new XRect(Margin, _Y + 2, ContentWidth, 11), XStringFormats.CenterLeft);
            _Y += 16;
        }

        // Item tables - No. | Item | CURRENT (and up to two compared) | Deviation, with a note
        private void DrawSignatureResults()
        {
            List<SignatureValue> current = GetTableValues(_Current);
            List<StepTestResult> compared = ComparedResults;
            List<List<SignatureValue>> previous = new List<List<SignatureValue>>();
            foreach (StepTestResult result in compared)
            {
                previous.Add(GetTableValues(result));
            }

            bool isSignature = IsSignature;

            // No. | Item | [Unit | CURRENT | (COMPARED | DEVIATION) per comparison]
            double[] widths = isSignature
                ? (compared.Count == 2 ? new[] { 1, 4.4, 1.2, 2.4, 2.4, 2.1, 2.4, 2.1 }
                    : compared.Count == 1 ? new[] { 1, 6, 1.4, 3.2, 3.2, 3.2 }
                        : new double[] { 1, 8, 2, 7 })
                : (compared.Count == 2 ? new[] { 1, 4, 2.6, 2.6, 2.6, 2.6, 2.6 }
                    : compared.Count == 1 ? new[] { 1, 5.2, 3.8, 3.8, 4.2 }
                        : new double[] { 1, 9, 8 });
            for (int i = 0; i < widths.Length; i++)
            {
                widths[i] *= Cm;
            }

            double rowHeight = _ResultRowHeight;
            // Two header lines of _ResultHeaderHeight each, as counted in MeasureWithoutGraph.
            double headerHeight = 2 * _ResultHeaderHeight;    // two lines

            EnsureSpace(30 + headerHeight + 3 * rowHeight);
            DrawHeading(IsDeb ? "Results - Dynamic Error Band" : IsLeak ? "Results - Air Leak Test" :
                IsDrive ? "Results - Drive Signal Test" : IsResolution ? "Results - Resolution / Dead Band" :
                "Analyzed");

            List<XColor> backs = new List<XColor>();
            List<string> texts = new List<string>();
            List<string> subs = new List<string>();
            backs.Add(Charcoal); texts.Add("No."); subs.Add(string.Empty);
            backs.Add(Charcoal); texts.Add("Item"); subs.Add(string.Empty);
            if (isSignature)
            {
                backs.Add(Charcoal); texts.Add("Unit"); subs.Add(string.Empty);
            }
            backs.Add(CurrentBlue); texts.Add("CURRENT"); subs.Add(_Current.StartTime.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));
            // Index of the CURRENT column. Cell colours are worked out relative to it.
            int first = isSignature ? 3 : 2;
            for (int i = 0; i < compared.Count; i++)
            {
                string suffix = compared.Count > 1 ? " " + (i + 1).ToString(CultureInfo.InvariantCulture) : string.Empty;
                // First comparison gray, second green. Deviation columns stay charcoal.
                backs.Add(i == 0 ? PreviousGray : Compared2Green);
                backs.Add(Charcoal);
                // Leak and drive tests call the comparison a baseline. Numbers are added only when
                // there are two comparisons.
                texts.Add((IsLeak || IsDrive ? "BASELINE" : "COMPARED") + suffix); texts.Add("DEVIATION" + suffix);
                subs.Add(compared[i].StartTime.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)); subs.Add("Δ");
            }
            XColor[] backArray = backs.ToArray();
            string[] upper = texts.ToArray();
            string[] lower = subs.ToArray();

            double x = Margin;
            for (int column = 0; column < widths.Length; column++)
            {
                _Graphics.DrawRectangle(new XSolidBrush(backArray[column]), x, _Y, widths[column], headerHeight);
                // Columns without a second line centre one label over the full header height.
                if (string.IsNullOrEmpty(lower[column]))
                {
                    DrawText(upper[column], 8, XFontStyleEx.Bold, XColors.White,
                        new XRect(x, _Y, widths[column], headerHeight), XStringFormats.Center);
                }
                else
                {
                    DrawText(upper[column], 8, XFontStyleEx.Bold, XColors.White,
                        new XRect(x, _Y + 1, widths[column], headerHeight / 2), XStringFormats.Center);
                    DrawText(lower[column], 8, XFontStyleEx.Bold, XColors.White,
                        new XRect(x, _Y + headerHeight / 2 - 1, widths[column], headerHeight / 2), XStringFormats.Center);
                }
                x += widths[column];
            }
            _Y += headerHeight;

            XFont font = CreateFont(_ResultFontSize, XFontStyleEx.Regular);
            XFont boldFont = CreateFont(_ResultFontSize, XFontStyleEx.Bold);

            // Row breaks here start a new page without repeating the header.
            for (int i = 0; i < current.Count; i++)
            {
                if (_Y + rowHeight > ContentBottom)
                {
                    NewPage();
                }

                if (i % 2 == 1)
                {
                    _Graphics.DrawRectangle(new XSolidBrush(RowFill), Margin, _Y, ContentWidth, rowHeight);
                }

                // Signature rows show the label and keep the unit in its own column. Other tests
                // show the name.
                List<string> cells = new List<string> { (i + 1).ToString(CultureInfo.InvariantCulture), isSignature ? current[i].Label : current[i].Name };
                if (isSignature)
                {
                    cells.Add(current[i].Unit ?? string.Empty);
                }
                cells.Add(current[i].Format());
                for (int c = 0; c < compared.Count; c++)
                {
                    // Compared lists are read at the same index as the current one, so they must
                    // hold at least as many items, in the same order.
                    cells.Add(previous[c][i].Format());
                    cells.Add(current[i].FormatDeviation(previous[c][i]));
                }

                x = Margin;
                for (int column = 0; column < cells.Count; column++)
                {
                    // Relative to CURRENT: g = 0 is current, odd g is a compared value, even g
                    // above zero a deviation. With two Signature comparisons, columns 3 to 7 are
                    // current, compared 1 (gray), Δ, compared 2 (green), Δ.
                    int g = column - first;
                    bool isCurrent = (g == 0);
                    bool isPrevious = (g > 0 && g % 2 == 1);
                    bool isDelta = (g > 0 && g % 2 == 0);
                    XColor color = isCurrent ? CurrentBlue : (isPrevious ? (g == 1 ? PreviousGray : Compared2Green) : Charcoal);
                    _Graphics.DrawString(cells[column], (isCurrent || isDelta) ? boldFont : font,
                        new XSolidBrush(color), new XRect(x + 3, _Y, widths[column] - 6, rowHeight),
                        column == 1 ? XStringFormats.CenterLeft : XStringFormats.Center);
                    x += widths[column];
                }
                DrawVerticalLines(widths, _Y, rowHeight);

                _Y += rowHeight;
                _Graphics.DrawLine(new XPen(LineGray, 0.5), Margin, _Y, ContentWidth + Margin, _Y);
            }

            XFont noteFont = CreateFont(7, XFontStyleEx.Regular);
            _Y += 2;
            // Wrapped at 9.5 pt per line, the same line count and spacing the planner measured.
            foreach (string line in WrapText(_Graphics, GetSignatureNote(), noteFont, ContentWidth))
            {
                _Graphics.DrawString(line, noteFont, new XSolidBrush(TextGray), new XRect(Margin, _Y, ContentWidth, 9.5), XStringFormats.CenterLeft);
                _Y += 9.5;
            }
            _Y += 4;
        }

        /// <summary>
        /// Only Signature and leak tests print hints, and nothing is printed when the analysis
        /// returns no items.
        /// </summary>
        private void DrawDiagnosis()
        {
            if (!IsSignature && !IsLeak)
            {
                return;
            }

            List<DiagnosisItem> items = GetDiagnosisItems();
            if (items.Count == 0)
            {
                return;
            }

            XFont font = CreateFont(_DiagnosisFontSize, XFontStyleEx.Regular);
            // Keeps the heading with the first three hint lines.
            EnsureSpace(30 + 3 * _DiagnosisLineHeight);
            DrawHeading(IsLeak ? "Leak Judgement (Hints)" : "Automatic Check (Hints)");
            _Y += 2;
            foreach (DiagnosisItem item in items)
            {
                // Wrapped 14 pt narrower to leave room for the marker. Each item is then kept on
                // one page by its own EnsureSpace.
                List<string> wrapped = WrapText(_Graphics, item.Format(null), font, ContentWidth - 14);
                EnsureSpace(wrapped.Count * _DiagnosisLineHeight);
                // Warnings get an orange triangle, other hints a gray dot, on the item's first
                // line only.
                DrawText(item.IsWarning ? "▲" : "●", _DiagnosisFontSize, XFontStyleEx.Regular, item.IsWarning ? WarningOrange : TextGray,
                    new XRect(Margin + 1, _Y, 12, _DiagnosisLineHeight), XStringFormats.CenterLeft);
                foreach (string line in wrapped)
                {
                    _Graphics.DrawString(line, font, new XSolidBrush(item.IsWarning ? Charcoal : TextGray),
                        new XRect(Margin + 14, _Y, ContentWidth - 14, _DiagnosisLineHeight), XStringFormats.CenterLeft);
                    _Y += _DiagnosisLineHeight;
                }
            }

            // caution box
            string[] lines = WrapText(_Graphics, DiagnosisCaution, CreateFont(7.5, XFontStyleEx.Bold), ContentWidth - 12).ToArray();
            // 9.5 pt per line plus 3 pt inside padding above and below.
            double height = lines.Length * 9.5 + 6;
            EnsureSpace(height + 6);

            _Y += 3;
            // Orange border with a tint at alpha 0x24 of the same orange.
            _Graphics.DrawRectangle(new XPen(WarningOrange, 0.8),
                new XSolidBrush(XColor.FromArgb(0x24, WarningOrange.R, WarningOrange.G, WarningOrange.B)),
                Margin, _Y, ContentWidth, height);

            double lineY = _Y + 3;
            foreach (string line in lines)
            {
                DrawText(line, 7.5, XFontStyleEx.Bold, Charcoal,
                    new XRect(Margin + 6, lineY, ContentWidth - 12, 9.5), XStringFormats.CenterLeft);
                lineY += 9.5;
            }
            // GetCautionHeight adds the same 3 before, the box and 4 after.
            _Y += height + 4;
        }

        /// <summary>
        /// The leak analysis also returns a leak level, which the report does not use. Signature
        /// hints also take the valve data.
        /// </summary>
        private List<DiagnosisItem> GetDiagnosisItems()
        {
            if (IsLeak)
            {
                LeakDiagnosis.LeakLevel level;
                return LeakDiagnosis.Analyze(_Current, _Previous, out level);
            }
            return SignatureDiagnosis.Analyze(_Current, ComparedResults, _Info.Valve);
        }

        /// <summary>
        /// Must follow DrawDiagnosis's caution box spacing exactly, or the planned and printed
        /// heights differ.
        /// </summary>
        private double GetCautionHeight(XGraphics graphics)
        {
            string[] lines = WrapText(graphics, DiagnosisCaution, CreateFont(7.5, XFontStyleEx.Bold), ContentWidth - 12).ToArray();
            return 3 + lines.Length * 9.5 + 6 + 4;
        }

        // the actuator effective area the analysis needs - NaN when no valve
        // information was entered
        private double ActuatorArea
        {
            get { return _Info.Valve != null ? _Info.Valve.ActuatorAreaMm2 : double.NaN; }
        }

        /// <summary>
        /// One note per test type. Leak, drive, resolution and DEB return their fixed texts early.
        /// Signature adds the force note when an actuator area is known, a ranged-travel note when
        /// the input was not measured, and the display note.
        /// </summary>
        private string GetSignatureNote()
        {
            if (IsLeak)
            {
                return "Supply drop = supply at 0 % (no air flow) - supply while the position is held (shaded windows) : the air fed to make up a leak lowers the supply pressure. Output 2 / supply : output 2 is vented while the relay feeds output 1 strongly (large leak). Rising / falling = output 1 after a slow approach with rising / falling output pressure, middle = (rising + falling) / 2 cancels the friction. Output 1 change and top-ups are for reference : the positioner makes up the leak continuously.     Δ = current - baseline.";
            }
            if (IsDrive)
            {
                return "I/P pressure (pilot pressure of the relay) over the input while the valve moves slowly up and down. Input = commanded SV at the reading time - 0.3 s, evaluated from the start + 5 % to the end - 5 % of the ramp. Rising - falling = difference at the same input (relay dead band, I/P hysteresis). Change over the range = slope of the I/P line (a flow type relay keeps nearly the same I/P). Noise = standard deviation from that line (hunting). Fisher ValveLink shows the drive current of the I/P coil in % instead of the pressure : the values cannot be compared directly.     Δ = current - baseline.";
            }
            if (IsResolution)
            {
                return "Each step size : approach from below (center - approach distance -> center), 3 steps up, 1 step down (reversal), 2 more steps down. Error = settled PV (mean of the second half of the hold) - target. A step is followed when |error| <= step / 2 + 0.04 % (0.1 % step : 0.09 %, 0.25 % : 0.165 %, 0.5 % : 0.29 %, 1 % : 0.54 %, 2 % : 1.04 %). Resolution = smallest step size whose 3 steps up were all followed, dead band = smallest step size whose reversal step was followed (shown as largest size not followed ~ smallest size followed; \"-\" at the left = followed at every size). Steps smaller than the Dead Zone of the device are not corrected by the positioner. PV resolution of the device about 0.1 %.     Δ = current - compared.";
            }
            string note;
            SignatureAnalysis analysis;
            if (IsDeb)
            {
                string debNote = "Same items as Fisher ValveLink.   Input = commanded SV at the reading time - 0.3 s HART response delay.   Evaluated from the start + 5 % to the end - 5 % of the ramp (10 -> 90 % test : 15 ~ 85 %).   Dynamic Error = PV falling - PV rising at the same input (average / maximum / minimum).   Dynamic Linearity (Ind) = largest deviation of the middle curve (rising + falling) / 2 from its best fit line.   Zero / Full Ranged Travel = input of 0 / 100 % travel on the best fit line.";
                string reverseDeb = DisplaySetting.GetNote("reverse");
                // The reverse-display note is added only when the display setting returns one.
                return reverseDeb.Length > 0 ? debNote + "     Display : " + reverseDeb + "." : debNote;
            }

            note = SignatureNote;
            if (!double.IsNaN(ActuatorArea))
            {
                note += "     " + SignatureForceNote;
            }
            // Analysed here only to learn how the ranged-travel values were obtained, for the
            // note.
            analysis = new SignatureAnalysis(_Current);
            if (!analysis.HasMeasuredInput)
            {
                note += "     " + (analysis.IsRangedTravelFromSetting
                    ? "Zero / Full Ranged Travel : Shut Off / Full Open setting of the device at the test (the firmware TRACE 2 moves the valve, the real input is not measured)."
                    : "Zero / Full Ranged Travel : not known for this test (result saved before the Shut Off / Full Open setting was recorded, the firmware TRACE 2 does not give the real input).");
            }
            string reverse = DisplaySetting.GetNote("reverse");
            if (reverse.Length > 0)
            {
                note += "     Display : " + reverse + ".";
            }
            return note;
        }

        /// <summary>
        /// Greedy word wrap on single spaces. A word wider than the line stays whole on its own
        /// line. Runs of spaces become empty words, so the wide gaps in the notes survive within a
        /// line.
        /// </summary>
        private static List<string> WrapText(XGraphics graphics, string text, XFont font, double width)
        {
            List<string> lines = new List<string>();
            string current = string.Empty;
            foreach (string word in (text ?? string.Empty).Split(' '))
            {
                // Example: "a b c" in a width that holds "a b" gives "a b" and "c".
                string test = current.Length == 0 ? word : current + " " + word;
                // A line is closed only when adding the next word makes it too wide and it already
                // has text.
                if (current.Length > 0 && graphics.MeasureString(test, font).Width > width)
                {
                    lines.Add(current);
                    current = word;
                }
                else
                {
                    current = test;
                }
            }
            // Empty text still gives one empty line, so blank note paragraphs take up a line.
            if (current.Length > 0 || lines.Count == 0)
            {
                lines.Add(current);
            }
            return lines;
        }

        /// <summary>
        /// Height is one header line. The header takes twice that and advances _Y by 2 x height.
        /// The colours array must match the 7 or 4 widths.
        /// </summary>
        private void DrawResultsHeader(double[] widths, bool hasPrevious, double height)
        {
            double half = height / 2;
            double x = Margin;
            XColor[] colors = hasPrevious
                ? new[] { Charcoal, Charcoal, CurrentBlue, CurrentBlue, PreviousGray, PreviousGray, Charcoal }
                : new[] { Charcoal, Charcoal, CurrentBlue, CurrentBlue };

            for (int i = 0; i < widths.Length; i++)
            {
                // Column backgrounds first, so the labels and white separators are drawn over
                // them.
                _Graphics.DrawRectangle(new XSolidBrush(colors[i]), x, _Y, widths[i], 2 * height);
                x += widths[i];
            }

            XColor white = XColors.White;
            x = Margin;
            DrawText("No.", 8, XFontStyleEx.Bold, white,
                new XRect(x, _Y, widths[0], 2 * height), XStringFormats.Center);
            x += widths[0];
            DrawText("Step", 8, XFontStyleEx.Bold, white,
                new XRect(x, _Y, widths[1], 2 * height), XStringFormats.Center);
            x += widths[1];

            string time = _Current.StartTime.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
            // The group title spans the SV and PV columns and is one and a half lines tall, so it
            // sits above the SV / PV labels.
            DrawText("CURRENT   " + time, 8, XFontStyleEx.Bold, white,
                new XRect(x, _Y, widths[2] + widths[3], height + half), XStringFormats.Center);
            DrawText("SV (%)", 8, XFontStyleEx.Bold, white,
                new XRect(x, _Y + height, widths[2], height), XStringFormats.Center);
            DrawText("PV (%)", 8, XFontStyleEx.Bold, white,
                new XRect(x + widths[2], _Y + height, widths[3], height), XStringFormats.Center);
            XPen subPen = new XPen(XColors.White, 0.75);
            // Thin white lines under the group title and between SV and PV set the two sub-columns
            // apart.
            _Graphics.DrawLine(subPen, x, _Y + height + 2, x + widths[2] + widths[3], _Y + height + 2);
            _Graphics.DrawLine(subPen, x + widths[2], _Y + height + 2, x + widths[2], _Y + 2 * height);
            x += widths[2] + widths[3];

            if (hasPrevious)
            {
                string previousTime = _Previous.StartTime.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
                DrawText("COMPARED   " + previousTime, 8, XFontStyleEx.Bold, white,
                    new XRect(x, _Y, widths[4] + widths[5], height + half), XStringFormats.Center);
                DrawText("SV (%)", 8, XFontStyleEx.Bold, white,
                    new XRect(x, _Y + height, widths[4], height), XStringFormats.Center);
                DrawText("PV (%)", 8, XFontStyleEx.Bold, white,
                    new XRect(x + widths[4], _Y + height, widths[5], height), XStringFormats.Center);
                _Graphics.DrawLine(subPen, x, _Y + height + 2, x + widths[4] + widths[5], _Y + height + 2);
                _Graphics.DrawLine(subPen, x + widths[4], _Y + height + 2, x + widths[4], _Y + 2 * height);
                x += widths[4] + widths[5];

                // Two lines shifted 2 pt towards each other to centre them as a pair.
                DrawText("DEVIATION", 8, XFontStyleEx.Bold, white,
                    new XRect(x, _Y + 2, widths[6], height), XStringFormats.Center);
                DrawText("Δ PV (%)", 8, XFontStyleEx.Bold, white,
                    new XRect(x, _Y + height - 2, widths[6], height), XStringFormats.Center);
            }

            _Y += 2 * height;
        }

        /// <summary>
        /// Draws only the inner column borders: one fewer than the number of columns.
        /// </summary>
        private void DrawVerticalLines(double[] widths, double y, double height)
        {
            XPen pen = new XPen(LineGray, 0.5);
            double x = Margin;
            for (int i = 0; i < widths.Length - 1; i++)
            {
                x += widths[i];
                _Graphics.DrawLine(pen, x, y, x, y + height);
            }
        }

        /// <summary>
        /// Blank or whitespace-only notes leave the section out.
        /// </summary>
        private void DrawNotes()
        {
            if (string.IsNullOrEmpty(_Info.Notes) || _Info.Notes.Trim().Length == 0)
            {
                return;
            }

            // The font is chosen from the whole text, so one Hangul character makes every note
            // line use the Hangul font.
            XFont font = CreateFont(8.5, XFontStyleEx.Regular, _Info.Notes);
            List<string> lines = new List<string>();
            // Line breaks are kept as paragraphs after turning CRLF into LF. Each paragraph is
            // wrapped on its own.
            foreach (string paragraph in _Info.Notes.Replace("\r\n", "\n").Split('\n'))
            {
                lines.AddRange(WrapText(_Graphics, paragraph.TrimEnd(), font, ContentWidth - 8));
            }

            // Keeps the heading with up to three lines. Longer notes then break line by line.
            EnsureSpace(30 + Math.Min(lines.Count, 3) * 11);
            DrawHeading("Notes");
            _Y += 2;

            foreach (string line in lines)
            {
                EnsureSpace(11);
                _Graphics.DrawString(line, font, new XSolidBrush(Charcoal),
                    new XRect(Margin + 4, _Y, ContentWidth - 8, 11), XStringFormats.CenterLeft);
                _Y += 11;
            }
            _Y += 4;
        }

        /// <summary>
        /// Widths add up to 18 cm: Remarks twice as wide as each of the three sign-off columns. The
        /// default height is 15 + 16 + 29 = 60 pt.
        /// </summary>
        private void DrawApproval()
        {
            double titleHeight = 15;
            double nameHeight = 16;
            double bodyHeight = _SignatureHeight;
            double height = titleHeight + nameHeight + bodyHeight;

            // The 10 pt covers the 8 pt gap above, so the block is not split from it.
            EnsureSpace(height + 10);
            _Y += 8;

            double[] widths = { 2 * 3.6 * Cm, 3.6 * Cm, 3.6 * Cm, 3.6 * Cm };
            XPen pen = new XPen(LineGray, 0.5);

            _Graphics.DrawRectangle(new XSolidBrush(LabelFill), Margin, _Y, ContentWidth, titleHeight);
            _Graphics.DrawRectangle(pen, Margin, _Y, ContentWidth, height);
            _Graphics.DrawLine(pen, Margin, _Y + titleHeight, ContentWidth + Margin, _Y + titleHeight);

            string[] titles = { "Remarks", "Tested by", "Checked by", "Approved by" };
            double x = Margin;
            for (int i = 0; i < widths.Length; i++)
            {
                DrawText(titles[i], 8, XFontStyleEx.Bold, TextGray,
                    new XRect(x + 6, _Y, widths[i] - 12, titleHeight), i == 0 ? XStringFormats.CenterLeft : XStringFormats.Center);

                // The Remarks column is left as one open box. The other columns get a border, a
                // name row and a signature row.
                if (i > 0)
                {
                    _Graphics.DrawLine(pen, x, _Y, x, _Y + height);
                    _Graphics.DrawLine(pen, x, _Y + titleHeight + nameHeight, x + widths[i], _Y + titleHeight + nameHeight);
                    DrawText("Name  /  Date", 7, XFontStyleEx.Regular, LineGray,
                        new XRect(x + 6, _Y + titleHeight + 1, widths[i] - 12, 10), XStringFormats.TopLeft);
                    DrawText("Signature", 7, XFontStyleEx.Regular, LineGray,
                        new XRect(x + 6, _Y + titleHeight + nameHeight + 1, widths[i] - 12, 10), XStringFormats.TopLeft);
                }
                x += widths[i];
            }

            _Y += height + 6;
        }

        /// <summary>
        /// Uses _HeadingTop + _HeadingHeight + 3 in total. It does not check for page space:
        /// callers reserve it through EnsureSpace.
        /// </summary>
        private void DrawHeading(string title)
        {
            _SectionNumber++;
            string number = _SectionNumber.ToString(CultureInfo.InvariantCulture);

            _Y += _HeadingTop;
            XFont font = CreateFont(10.5, XFontStyleEx.Bold);
            _Graphics.DrawString(number, font, new XSolidBrush(Red), new XRect(Margin, _Y, 20, _HeadingHeight - 1), XStringFormats.CenterLeft);
            _Graphics.DrawString(title.ToUpperInvariant(), font, new XSolidBrush(Charcoal), new XRect(Margin + 20, _Y, ContentWidth - 20, _HeadingHeight - 1), XStringFormats.CenterLeft);
            // The rule is drawn at the bottom of the heading box, and the 3 pt after keeps the
            // first row off it.
            _Y += _HeadingHeight;
            _Graphics.DrawLine(new XPen(Charcoal, 0.75), Margin, _Y, PageWidth - Margin, _Y);
            _Y += 3;
        }

        // two-column grid - label / value pairs
        private void DrawInfoTable(string[][] rows)
        {
            // Label and value column pairs, 2.6 + 6.4 + 2.6 + 6.4 = 18 cm. Every row must give
            // four cells.
            double[] widths = { 2.6 * Cm, 6.4 * Cm, 2.6 * Cm, 6.4 * Cm };
            double rowHeight = _InfoRowHeight;

            // Reserves room for the whole table, so a table is never split across pages.
            EnsureSpace(rows.Length * rowHeight);

            XPen pen = new XPen(LineGray, 0.5);
            _Graphics.DrawLine(pen, Margin, _Y, ContentWidth + Margin, _Y);

            foreach (string[] row in rows)
            {
                double x = Margin;
                for (int cell = 0; cell < 4; cell++)
                {
                    bool isLabel = (cell % 2 == 0);
                    if (isLabel)
                    {
                        _Graphics.DrawRectangle(new XSolidBrush(LabelFill), x, _Y, widths[cell], rowHeight);
                    }

                    // Empty values print as "-". Labels start at 8 pt bold, values at 9 pt, both
                    // shrunk to fit the cell width.
                    string value = string.IsNullOrEmpty(row[cell]) ? "-" : row[cell];
                    XFontStyleEx style = isLabel ? XFontStyleEx.Bold : XFontStyleEx.Regular;
                    double size = FitFontSize(value, isLabel ? 8 : 9, style, widths[cell] - 8);
                    DrawText(value, size, style, isLabel ? TextGray : Charcoal,
                        new XRect(x + 5, _Y, widths[cell] - 8, rowHeight), XStringFormats.CenterLeft);
                    x += widths[cell];
                }

                _Y += rowHeight;
                _Graphics.DrawLine(pen, Margin, _Y, ContentWidth + Margin, _Y);
            }
        }

        /// <summary>
        /// The image is saved as PNG into a new stream that is kept open in _ImageStreams.
        /// </summary>
        private XImage ToXImage(Image image)
        {
            MemoryStream stream = new MemoryStream();
            image.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
            stream.Position = 0;
            _ImageStreams.Add(stream);     // the XImage keeps reading it until the document is saved
            return XImage.FromStream(stream);
        }

        // shrinks the font until the text fits the cell
        private double FitFontSize(string text, double size, XFontStyleEx style, double width)
        {
            // Steps of 0.5 pt down to a floor of 6.5 pt: a 9 pt start shrinks at most five times.
            // Text still too wide at 6.5 pt overflows the cell. It measures with the current
            // page's graphics.
            while (size > 6.5 && _Graphics.MeasureString(text, CreateFont(size, style, text)).Width > width)
            {
                size -= 0.5;
            }
            return size;
        }

        /// <summary>
        /// Draws on the newest page.
        /// </summary>
        private void DrawText(string text, double size, XFontStyleEx style, XColor color, XRect rect, XStringFormat format)
        {
            DrawText(_Graphics, text, size, style, color, rect, format);
        }

        /// <summary>
        /// Static form for drawing on a stored page, as the footer pass does. A null text is drawn
        /// as empty.
        /// </summary>
        private static void DrawText(XGraphics graphics, string text, double size, XFontStyleEx style, XColor color, XRect rect, XStringFormat format)
        {
            graphics.DrawString(text ?? string.Empty, CreateFont(size, style, text), new XSolidBrush(color), rect, format);
        }

        // Korean text needs a font that carries Hangul glyphs - PdfSharp embeds it
        private static XFont CreateFont(double size, XFontStyleEx style, string text)
        {
            // One character in the Hangul syllables, compatibility jamo or jamo blocks switches
            // the whole string to the Hangul font.
            if (!string.IsNullOrEmpty(text))
            {
                foreach (char c in text)
                {
                    if ((c >= 0xAC00 && c <= 0xD7A3) || (c >= 0x3130 && c <= 0x318F) || (c >= 0x1100 && c <= 0x11FF))
                    {
                        return new XFont(HangulFontName, size, style, new XPdfFontOptions(PdfSharp.Pdf.PdfFontEncoding.Unicode));
                    }
                }
            }
            return CreateFont(size, style);
        }

        /// <summary>
        /// Unicode encoding lets symbols such as Δ, →, ▲ and ● be embedded.
        /// </summary>
        private static XFont CreateFont(double size, XFontStyleEx style)
        {
            return new XFont(FontName, size, style, new XPdfFontOptions(PdfSharp.Pdf.PdfFontEncoding.Unicode));
        }

        /// <summary>
        /// Targets of non-ramp steps are turned from percent into 4–20 mA: 4 + To x 16 / 100, so 50
        /// % gives 12 mA. Up to nine values are listed. More than nine are shortened to first ...
        /// last with the step count.
        /// </summary>
        private static string GetSequenceText(StepTestResult result)
        {
            List<string> values = new List<string>();
            foreach (StepTestStep step in result.Steps)
            {
                if (!step.IsRamp)
                {
                    values.Add(FormatNumber(4 + step.To * 16 / 100, "0.##"));
                }
            }

            string sequence;
            if (values.Count == 0)
            {
                sequence = "-";
            }
            else if (values.Count <= 9)
            {
                sequence = string.Join("-", values.ToArray()) + " mA";
            }
            else
            {
                sequence = values[0] + " ... " + values[values.Count - 1] + " mA (" + values.Count.ToString(CultureInfo.InvariantCulture) + " steps)";
            }

            // Saved conditions are appended with their semicolons changed to commas.
            if (!string.IsNullOrEmpty(result.Conditions))
            {
                return sequence + ",  " + result.Conditions.Replace(";", ",");
            }
            return sequence;
        }

        /// <summary>
        /// Values pass through the display setting. A NaN start marks the initial step. A target
        /// not above the start, equal included, is called Closing.
        /// </summary>
        private static string GetStepName(StepTestStep step)
        {
            if (step == null)
            {
                return "-";
            }
            if (double.IsNaN(step.From))
            {
                return "Initial   (" + FormatNumber(DisplaySetting.Sv(step.To), "0") + " %)";
            }
            return (step.To > step.From ? "Opening   " : "Closing   ") + FormatNumber(DisplaySetting.Sv(step.From), "0") + " → " + FormatNumber(DisplaySetting.Sv(step.To), "0") + " %";
        }

        /// <summary>
        /// Only the file name, without folders. A missing result or path shows "-".
        /// </summary>
        private static string GetFileName(StepTestResult result)
        {
            return result != null && !string.IsNullOrEmpty(result.FilePath) ? Path.GetFileName(result.FilePath) : "-";
        }

        /// <summary>
        /// NaN and infinity print as "-", so missing values never appear as text like "NaN".
        /// </summary>
        private static string FormatNumber(double value, string format)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value) ? value.ToString(format, CultureInfo.InvariantCulture) : "-";
        }

        #endregion

        #region History report

        /// <summary>
        /// The history report number uses the generation time with a fixed "HT-" prefix, since
        /// there is no single test start time.
        /// </summary>
        private void DrawHistoryBand()
        {
            double height = 21;
            _Graphics.DrawRectangle(new XSolidBrush(Charcoal), Margin, _Y, ContentWidth, height);

            double width = ContentWidth / 3;
            DrawText("Report No.   HT-" + _Generated.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture), 9, XFontStyleEx.Bold, XColors.White,
                new XRect(Margin + 7, _Y, width, height), XStringFormats.CenterLeft);
            DrawText("History : " + _History.TestName, 9, XFontStyleEx.Bold, XColors.White,
                new XRect(Margin + width, _Y, width, height), XStringFormats.Center);
            DrawText("Period   " + (_History.Period ?? "-"), 9, XFontStyleEx.Bold, XColors.White,
                new XRect(Margin + 2 * width, _Y, width - 7, height), XStringFormats.CenterRight);

            _Y += height + 6;
        }

        /// <summary>
        /// Three fixed rows, then an optional free-text summary wrapped at 11 pt per line.
        /// </summary>
        private void DrawHistorySummary()
        {
            // Reserves room for the heading, four rows and part of the summary.
            EnsureSpace(30 + 4 * _InfoRowHeight + 30);
            DrawHeading("Baseline and Summary");
            DrawInfoTable(new[]
            {
                new[] { "Test", _History.TestName ?? "-", "Baseline test", _History.Baseline ?? "-" },
                new[] { "Results used", _History.Used.ToString(CultureInfo.InvariantCulture), "Latest test", _History.Latest ?? "-" },
                new[] { "Excluded by user", _History.Excluded.ToString(CultureInfo.InvariantCulture), "Not complete", _History.Incomplete.ToString(CultureInfo.InvariantCulture) }
            });

            if (string.IsNullOrEmpty(_History.Summary))
            {
                return;
            }

            XFont font = CreateFont(8, XFontStyleEx.Regular);
            _Y += 2;
            foreach (string line in WrapText(_Graphics, _History.Summary, font, ContentWidth))
            {
                _Graphics.DrawString(line, font, new XSolidBrush(Charcoal), new XRect(Margin, _Y, ContentWidth, 11), XStringFormats.CenterLeft);
                _Y += 11;
            }
            _Y += 4;
        }

        /// <summary>
        /// Each chart is scaled to the full width with its own aspect ratio: a 1000 x 300 image
        /// becomes 153.08 pt tall. The heading is drawn before the first non-null chart only, and
        /// not at all when both are null.
        /// </summary>
        private void DrawHistoryGraphs(Image frictionChart, Image pressureChart)
        {
            bool first = true;
            foreach (Image image in new[] { frictionChart, pressureChart })
            {
                if (image == null)
                {
                    continue;
                }
                double height = ContentWidth * image.Height / image.Width;
                EnsureSpace(height + (first ? 30 : 6));
                if (first)
                {
                    DrawHeading("Trend Graphs");
                    first = false;
                }
                _Graphics.DrawImage(ToXImage(image), Margin, _Y + 2, ContentWidth, height);
                _Y += height + 6;
            }
        }

        /// <summary>
        /// Fixed columns for No., Use, Date and Readings. The value columns share the rest, with
        /// the second value column 1.3 times as wide.
        /// </summary>
        private void DrawHistoryTable()
        {
            string[] heads = _History.Heads ?? new string[0];
            // No. / Use / Date / Readings keep fixed widths, the value columns share the rest
            double fixedWidth = (0.9 + 1.7 + 2.7 + 1.6) * Cm;
            // Example: three heads give 3.3 shares. (510.28 - 195.59) / 3.3 = 95.36 pt, and the
            // second column gets 123.97 pt. A single head takes all of the rest, and with no heads
            // nothing is shared.
            double shares = heads.Length + (heads.Length > 1 ? 0.3 : 0);
            double valueWidth = shares > 0 ? (ContentWidth - fixedWidth) / shares : 0;
            List<double> columns = new List<double> { 0.9 * Cm, 1.7 * Cm, 2.7 * Cm };
            for (int head = 0; head < heads.Length; head++)
            {
                columns.Add(head == 1 ? valueWidth * 1.3 : valueWidth);
            }
            columns.Add(1.6 * Cm);
            double[] widths = columns.ToArray();

            List<string> labels = new List<string> { "No.", "Use", "Date" };
            labels.AddRange(heads);
            labels.Add("Readings");
            string[] titles = labels.ToArray();

            double headerHeight = 2 * _ResultHeaderHeight;
            double rowHeight = _ResultRowHeight;

            EnsureSpace(30 + headerHeight + 3 * rowHeight);
            DrawHeading("Saved Results");
            DrawHistoryTableHeader(widths, titles, headerHeight);

            XFont font = CreateFont(_ResultFontSize, XFontStyleEx.Regular);
            XFont boldFont = CreateFont(_ResultFontSize, XFontStyleEx.Bold);

            for (int i = 0; i < _History.Rows.Count; i++)
            {
                if (_Y + rowHeight > ContentBottom)
                {
                    // The header is repeated at the top of each new page.
                    NewPage();
                    DrawHistoryTableHeader(widths, titles, headerHeight);
                }

                HistoryReportRow row = _History.Rows[i];
                // The baseline row gets its own fill instead of the alternating stripe.
                if (row.IsBaseline)
                {
                    _Graphics.DrawRectangle(new XSolidBrush(BaselineFill), Margin, _Y, ContentWidth, rowHeight);
                }
                else if (i % 2 == 1)
                {
                    _Graphics.DrawRectangle(new XSolidBrush(RowFill), Margin, _Y, ContentWidth, rowHeight);
                }

                // Incomplete wins over baseline, and baseline over used or excluded.
                string use = !row.IsComplete ? "Incomplete" : row.IsBaseline ? "Baseline" : row.IsUsed ? "Yes" : "Excluded";
                List<string> cells = new List<string>
                {
                    (i + 1).ToString(CultureInfo.InvariantCulture),
                    use,
                    row.Date.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)
                };
                for (int head = 0; head < heads.Length; head++)
                {
                    // Missing values, or rows with fewer values than heads, show "-".
                    cells.Add(row.Values != null && head < row.Values.Length ? row.Values[head] : "-");
                }
                cells.Add(row.Readings.ToString(CultureInfo.InvariantCulture));

                // Rows not used in the graphs are printed in gray.
                XColor color = row.IsUsed ? Charcoal : TextGray;
                double x = Margin;
                for (int column = 0; column < cells.Count; column++)
                {
                    // the first value of a used result stands out
                    bool isFirstValue = column == 3 && row.IsUsed;
                    // The Use column is at most 7.5 pt so "Incomplete" fits, and it is bold for
                    // the baseline row.
                    XFont cellFont = column == 1
                        ? CreateFont(Math.Min(7.5, _ResultFontSize), row.IsBaseline ? XFontStyleEx.Bold : XFontStyleEx.Regular)
                        : (row.IsBaseline || isFirstValue ? boldFont : font);
                    // Null cells print as "-". The first value of a used row is drawn in the
                    // current-result blue.
                    _Graphics.DrawString(cells[column] ?? "-", cellFont, new XSolidBrush(isFirstValue ? CurrentBlue : color),
                        new XRect(x + 2, _Y, widths[column] - 4, rowHeight), XStringFormats.Center);
                    x += widths[column];
                }
                DrawVerticalLines(widths, _Y, rowHeight);

                _Y += rowHeight;
                _Graphics.DrawLine(new XPen(LineGray, 0.5), Margin, _Y, PageWidth - Margin, _Y);
            }

            string note = "Use : Yes = drawn in the graphs.   Baseline = reference result (dashed lines in the graphs).   Excluded = left out by the user (e.g. abnormal test conditions).   Incomplete = the test did not finish or the values could not be calculated.   Δ = result - baseline.";
            XFont noteFont = CreateFont(7, XFontStyleEx.Regular);
            _Y += 2;
            foreach (string line in WrapText(_Graphics, note, noteFont, ContentWidth))
            {
                _Graphics.DrawString(line, noteFont, new XSolidBrush(TextGray), new XRect(Margin, _Y, ContentWidth, 9.5), XStringFormats.CenterLeft);
                _Y += 9.5;
            }
            _Y += 4;
        }

        /// <summary>
        /// Each title is wrapped to its column and the lines are centred vertically: two 9.5 pt
        /// lines in the default 42 pt header start (42 - 19) / 2 = 11.5 pt down.
        /// </summary>
        private void DrawHistoryTableHeader(double[] widths, string[] heads, double headerHeight)
        {
            _Graphics.DrawRectangle(new XSolidBrush(Charcoal), Margin, _Y, ContentWidth, headerHeight);
            XFont font = CreateFont(7.5, XFontStyleEx.Bold);
            double x = Margin;
            for (int column = 0; column < widths.Length; column++)
            {
                List<string> lines = WrapText(_Graphics, heads[column], font, widths[column] - 4);
                double lineY = _Y + (headerHeight - lines.Count * 9.5) / 2;
                foreach (string line in lines)
                {
                    _Graphics.DrawString(line, font, XBrushes.White, new XRect(x + 2, lineY, widths[column] - 4, 9.5), XStringFormats.Center);
                    lineY += 9.5;
                }
                x += widths[column];
            }
            _Y += headerHeight;
        }

        #endregion

        #region Constants

        /// <summary>
        /// Wrapped with the same font and width in DrawDiagnosis and GetCautionHeight, so the
        /// planned and printed box heights match.
        /// </summary>
        private const string DiagnosisCaution = "(!) CAUTION : These hints are estimated automatically from the measured values and are for reference only. The final judgement must be made by a qualified engineer.";

        #endregion
    }
}
