/*
 * Draws the step-response chart layers with ChartDirector and fills the per-step metrics grid
 * beneath the chart. BuildChartLines sets up the plot area and axes, then picks a layout from the
 * mode flags. Signature, DEB and drive charts plot one reading against another through
 * SignatureAnalysis, DebAnalysis or DriveSignalAnalysis. The other modes plot command and position
 * against time, and leak tests add pressure traces on a second y axis. Each layout draws any
 * compared runs (_Previous, further earlier runs or GetExtraCompared entries) before the current
 * run. Each line helper ends in a line layer whose data set has an empty name, and records its
 * legend entry through RegisterLegend; UpdateTables rebuilds _MetricsGrid from the phase values of
 * the current and compared runs.
 */
using System;
using System.Windows;
using System.Windows.Media;
using ChartDirector;
using System.Windows.Controls;
using System.Collections.Generic;
using System.Globalization;

namespace DeviceASDXXXX.Controls
{
    public partial class StepResponseChart : uDPI.Controls.Control
    {
        /// <summary>
        /// Builds a new chart of width by height. scale multiplies every margin, font size, line
        /// width and symbol size. A scale above 1 also changes the frame and plot-border colors and
        /// uses "Position (%)" instead of "%" as the generic y title. When several mode flags are
        /// set, IsSignature takes precedence for both the axis titles and the lines drawn.
        /// </summary>
        private XYChart BuildChartLines(int width, int height, double xMin, double xMax, double yMin, double yMax, double scale)
        {
            // Example at scale 2: the plot starts at x 110 and y 60, and a non-leak chart keeps 50
            // free on the right and 90 at the bottom.
            int left = (int)(55d * scale), top = (int)(30d * scale);
            // Leak charts keep 75 instead of 25 on the right, where AddLeakPressureLines labels
            // the second y axis. Math.Max keeps the plot at least 1 pixel wide and high when the
            // control is smaller than its margins.
            int w = Math.Max(1, width - left - (int)((IsLeak ? 75 : 25) * scale));
            int h = Math.Max(1, height - top - (int)(45d * scale));
            XYChart c = new XYChart(width, height, 0xffffff, scale > 1d ? 0xffffff : 0x888888, 0);
            c.setPlotArea(left, top, w, h, 0xffffff, -1, scale > 1d ? 0xBBBBBB : -1, 0xDDDDDD, 0xDDDDDD);
            // Clips layers to the plot area, so points outside the fixed axis ranges do not spill
            // into the margins.
            c.setClipping(0);
            // The caller fixes the axis ranges instead of letting them auto-scale, so every
            // compared run shares one scale.
            c.yAxis().setLinearScale(yMin, yMax);
            c.yAxis().setTitle(IsSignature ? "Output pressure 1 (" + UnitSetting.PressureUnit + ")" :
                IsDeb ? "Input SV (%)" : IsDrive ? "I/P pressure (" + UnitSetting.PressureUnit + ")" :
                scale > 1d ? "Position (%)" : "%", "Arial Bold", 9d * scale);
            c.yAxis().setLabelStyle("Arial", 8d * scale);
            c.xAxis().setLinearScale(xMin, xMax);
            c.xAxis().setTitle(IsSignature || IsDeb ? "Travel (%)" : IsDrive ? "Input, time table (%)" : "Time (s)", "Arial Bold", 9d * scale);
            c.xAxis().setLabelStyle("Arial", 8d * scale);
            // Modes that plot one reading against another return here, so the time-based layers
            // below are never added to them.
            if (IsSignature || IsDeb || IsDrive) {
                if (IsSignature) AddSignatureLines(c, scale);
                else if (IsDrive) AddDriveLines(c, scale);
                else AddDebLines(c, xMin, xMax, scale);
                // The hint appears only at scale 1 or below, and only while there is no current
                // run or it has no samples.
                if (scale <= 1d && (_Current == null || _Current.Samples.Count == 0))
                    c.addText(left + 10, top + 10, "Start the test to draw the response", "Arial", 9d, 0x888888);
                return c;
            }
            // The compared run's command and PV lines are dashed and drawn without symbols. The
            // start time in the label tells the runs apart in the legend.
            if (_Previous != null) {
                string label = " (" + _Previous.StartTime.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + ")";
                AddCommandLine(c, _Previous, c.dashLineColor(PreviousSvColor, Chart.DashLine), "Previous SV" + label, scale);
                AddLine(c, _Previous, 0x7A8CA8, c.dashLineColor(0x7A8CA8, Chart.DashLine), "Previous PV" + label, 2d * scale, 0);
            }
            // Each extra compared run brings its own color, dash style, name and time suffix.
            foreach (ExtraCompared e in GetExtraCompared())
                AddLine(c, e.Result, e.RisingColor, c.dashLineColor(e.RisingColor, e.DashStyle), e.Name + " PV" + e.Time, 2d * scale, 0);
            if (_Current != null) {
                // Dotted vertical marks sit at every non-ramp step time; ramp steps get no mark.
                // The mark width never drops below 1.
                for (int i = 0; i < _Current.Steps.Count; i++)
                    if (!_Current.Steps[i].IsRamp) c.xAxis().addMark(_Current.Steps[i].Time, c.dashLineColor(StepMarkColor, Chart.DotLine)).setLineWidth((int)Math.Max(1d, scale));
                // For the PST test type the command trace is labeled as the ideal SV.
                AddCommandLine(c, _Current, CurrentSvColor, _TestType == PstTestType ? "Ideal SV %" : "SV (command) %", scale);
                // The current PV is the only time trace that asks for reading symbols (5 × scale).
                // AddReadingLine still decides whether they are drawn.
                AddLine(c, _Current, RisingColor, RisingColor, "PV %", 2d * scale, (int)(5d * scale));
            }
            // Leak pressures are added on the second y axis after the position traces.
            if (IsLeak) AddLeakPressureLines(c, scale);
            if (scale <= 1d && (_Current == null || _Current.Samples.Count == 0))
                c.addText(left + 10, top + 10, "Start the test to draw the response", "Arial", 9d, 0x888888);
            return c;
        }

        /// <summary>
        /// Signature mode plots PV travel against output pressure as separate rising and falling
        /// curves from SignatureAnalysis. It draws up to three earlier runs and then the current
        /// one. Earlier runs use dashed or dotted lines without symbols. The third earlier run
        /// takes its label suffix from FormatCompareTime instead of the inline timestamp.
        /// </summary>
        private void AddSignatureLines(XYChart chart, double scale)
        {
            if (_Previous != null) {
                string l = " (" + _Previous.StartTime.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + ")";
                SignatureAnalysis p = new SignatureAnalysis(_Previous);
                AddPressureLine(chart, p.Rising, 0x7A8CA8, chart.dashLineColor(0x7A8CA8, 1285), "Previous rising" + l, 2d * scale, 0);
                AddPressureLine(chart, p.Falling, PreviousFallingColor, chart.dashLineColor(PreviousFallingColor, 1285), "Previous falling" + l, 2d * scale, 0);
            }
            if (_Previous2 != null) {
                string l = " (" + _Previous2.StartTime.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + ")";
                SignatureAnalysis p = new SignatureAnalysis(_Previous2);
                AddPressureLine(chart, p.Rising, Previous2RisingColor, chart.dashLineColor(Previous2RisingColor, 84214277), "Previous 2 rising" + l, 2d * scale, 0);
                AddPressureLine(chart, p.Falling, 0xB07ACC, chart.dashLineColor(0xB07ACC, 84214277), "Previous 2 falling" + l, 2d * scale, 0);
            }
            if (_Previous3 != null) {
                SignatureAnalysis p = new SignatureAnalysis(_Previous3);
                string l = FormatCompareTime(_Previous3);
                AddPressureLine(chart, p.Rising, Previous3RisingColor, chart.dashLineColor(Previous3RisingColor, Chart.DotLine), "Previous 3 rising" + l, 2d * scale, 0);
                AddPressureLine(chart, p.Falling, Previous3FallingColor, chart.dashLineColor(Previous3FallingColor, Chart.DotLine), "Previous 3 falling" + l, 2d * scale, 0);
            }
            if (_Current != null) {
                SignatureAnalysis c = new SignatureAnalysis(_Current);
                AddPressureLine(chart, c.Rising, RisingColor, RisingColor, "Pressure rising", 2d * scale, (int)(4d * scale));
                AddPressureLine(chart, c.Falling, FallingColor, FallingColor, "Pressure falling", 2d * scale, (int)(4d * scale));
            }
        }

        /// <summary>
        /// DEB mode first draws a diagonal from (xMin, xMin) to (xMax, xMax), marking where PV
        /// equals SV. It then draws rising and falling SV/PV curves from DebAnalysis for the
        /// compared runs and the current run.
        /// </summary>
        private void AddDebLines(XYChart chart, double xMin, double xMax, double scale)
        {
            LineLayer i = chart.addLineLayer2();
            i.setLineWidth((int)Math.Max(1d, scale));
            i.setXData(new double[] { xMin, xMax });
            i.addDataSet(new double[] { xMin, xMax }, IdealLineColor, "");
            RegisterLegend("PV = SV", IdealLineColor, 1d);
            if (_Previous != null) {
                string l = " (" + _Previous.StartTime.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + ")";
                DebAnalysis d = new DebAnalysis(_Previous);
                AddSvPvLine(chart, d.Rising, 0x7A8CA8, chart.dashLineColor(0x7A8CA8, 1285), "Previous rising" + l, 2d * scale, 0);
                AddSvPvLine(chart, d.Falling, PreviousFallingColor, chart.dashLineColor(PreviousFallingColor, 1285), "Previous falling" + l, 2d * scale, 0);
            }
            foreach (ExtraCompared e2 in GetExtraCompared()) {
                DebAnalysis d = new DebAnalysis(e2.Result);
                AddSvPvLine(chart, d.Rising, e2.RisingColor, chart.dashLineColor(e2.RisingColor, e2.DashStyle), e2.Name + " rising" + e2.Time, 2d * scale, 0);
                AddSvPvLine(chart, d.Falling, e2.FallingColor, chart.dashLineColor(e2.FallingColor, e2.DashStyle), e2.Name + " falling" + e2.Time, 2d * scale, 0);
            }
            if (_Current != null) {
                DebAnalysis d = new DebAnalysis(_Current);
                AddSvPvLine(chart, d.Rising, RisingColor, RisingColor, "PV rising", 2d * scale, (int)(4d * scale));
                AddSvPvLine(chart, d.Falling, FallingColor, FallingColor, "PV falling", 2d * scale, (int)(4d * scale));
            }
        }

        /// <summary>
        /// Drive mode plots I/P pressure against input SV, split into rising and falling curves by
        /// DriveSignalAnalysis. The _Previous run is labeled as the baseline.
        /// </summary>
        private void AddDriveLines(XYChart chart, double scale)
        {
            if (_Previous != null) {
                string l = " (" + _Previous.StartTime.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + ")";
                DriveSignalAnalysis d = new DriveSignalAnalysis(_Previous);
                AddInputIpLine(chart, d.Rising, 0x7A8CA8, chart.dashLineColor(0x7A8CA8, 1285), "Baseline rising" + l, 2d * scale, 0);
                AddInputIpLine(chart, d.Falling, PreviousFallingColor, chart.dashLineColor(PreviousFallingColor, 1285), "Baseline falling" + l, 2d * scale, 0);
            }
            foreach (ExtraCompared e2 in GetExtraCompared()) {
                DriveSignalAnalysis d = new DriveSignalAnalysis(e2.Result);
                AddInputIpLine(chart, d.Rising, e2.RisingColor, chart.dashLineColor(e2.RisingColor, e2.DashStyle), e2.Name + " rising" + e2.Time, 2d * scale, 0);
                AddInputIpLine(chart, d.Falling, e2.FallingColor, chart.dashLineColor(e2.FallingColor, e2.DashStyle), e2.Name + " falling" + e2.Time, 2d * scale, 0);
            }
            if (_Current != null) {
                DriveSignalAnalysis d = new DriveSignalAnalysis(_Current);
                AddInputIpLine(chart, d.Rising, RisingColor, RisingColor, "I/P rising", 2d * scale, (int)(4d * scale));
                AddInputIpLine(chart, d.Falling, FallingColor, FallingColor, "I/P falling", 2d * scale, (int)(4d * scale));
            }
        }

        /// <summary>
        /// Input goes on the horizontal axis and I/P pressure, converted from bar to the display
        /// unit, on the vertical. An empty list adds nothing, not even a legend entry.
        /// </summary>
        private static void AddInputIpLine(XYChart chart, List<StepTestSample> samples, int legendColor, int lineColor, string name, double lineWidth, int symbolSize)
        {
            if (samples.Count == 0) return;
            double[] xs = new double[samples.Count], ys = new double[samples.Count];
            for (int i = 0; i < samples.Count; i++) {
                xs[i] = DisplaySetting.Sv(samples[i].Sv);
                ys[i] = UnitSetting.FromBar(samples[i].Ip);
            }
            AddReadingLine(chart, xs, ys, legendColor, lineColor, name, lineWidth, symbolSize);
        }

        /// <summary>
        /// Finds the drive-mode horizontal range from the Start and End inputs of every shown
        /// result. It pads them by 5, snaps outward to multiples of 5 and clamps to -10..110.
        /// Example: inputs from 12 to 88 give floor(7 / 5) × 5 = 5 and ceil(93 / 5) × 5 = 95. With
        /// no non-NaN values, or when all values are equal, min &gt;= max and the range falls back
        /// to 0..100.
        /// </summary>
        private void GetDriveInputRange(out double xMin, out double xMax)
        {
            double min = double.MaxValue, max = double.MinValue;
            foreach (StepTestResult r in ShownResults) {
                if (r == null) continue;
                DriveSignalAnalysis d = new DriveSignalAnalysis(r);
                foreach (double v in new double[] { d.Start, d.End }) {
                    if (double.IsNaN(v)) continue;
                    double x = DisplaySetting.Sv(v);
                    min = Math.Min(min, x);
                    max = Math.Max(max, x);
                }
            }
            if (min >= max) { xMin = 0d; xMax = 100d; return; }
            xMin = Math.Max(-10d, Math.Floor((min - 5d) / 5d) * 5d);
            xMax = Math.Min(110d, Math.Ceiling((max + 5d) / 5d) * 5d);
        }
        
        /// <summary>
        /// Finds the vertical range for I/P charts. The top is the highest supply reading if
        /// positive, else the highest I/P reading plus 10 %, else 4. It is rounded up to a tenth
        /// and multiplied by PressureFactor, and yMin is always 0. Example: 5.43 gives ceil(54.3) /
        /// 10 = 5.5. The 1e-9 stops a value that is already a whole tenth, such as 5.4, from
        /// stepping up to 5.5 through floating-point error in 5.4 × 10.
        /// </summary>
        private void GetIpRange(out double yMin, out double yMax)
        {
            double supply = double.MinValue, ip = double.MinValue;
            foreach (StepTestResult r in ShownResults) {
                if (r == null) continue;
                foreach (StepTestSample s in r.Samples) {
                    if (!double.IsNaN(s.Supply)) supply = Math.Max(supply, s.Supply);
                    if (!double.IsNaN(s.Ip)) ip = Math.Max(ip, s.Ip);
                }
            }
            double top = supply > 0d ? supply : ip > 0d ? ip * 1.1d : 4d;
            yMin = 0d;
            yMax = Math.Ceiling(top * 10d - 1e-9) / 10d * UnitSetting.PressureFactor;
        }

        /// <summary>
        /// Leak mode plots pressures over time on the second y axis. The baseline output 1, I/P and
        /// supply lines are dashed. Each extra compared run adds only its output 1 line.
        /// </summary>
        private void AddLeakPressureLines(XYChart chart, double scale)
        {
            chart.yAxis2().setTitle("Pressure (" + UnitSetting.PressureUnit + ")", "Arial Bold", 9d * scale);
            chart.yAxis2().setLabelStyle("Arial", 8d * scale);
            if (_Previous != null) {
                AddPressureOverTime(chart, _Previous, s => s.Pressure, chart.dashLineColor(Out1Color, 1285),
                    "Baseline output 1 (" + _Previous.StartTime.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + ")", scale, 2d);
                AddPressureOverTime(chart, _Previous, s => s.Ip, chart.dashLineColor(0xB07ACC, 1285), "Baseline I/P", scale, 1.5d);
                AddPressureOverTime(chart, _Previous, s => s.Supply, chart.dashLineColor(SupplyColor, 1285), "Baseline supply", scale, 1.5d);
            }
            foreach (ExtraCompared e2 in GetExtraCompared())
                AddPressureOverTime(chart, e2.Result, s => s.Pressure, chart.dashLineColor(e2.RisingColor, e2.DashStyle), e2.Name + " output 1" + e2.Time, scale, 2d);
            if (_Current != null) {
                LeakAnalysis leak = new LeakAnalysis(_Current);
                // Shades each leak window on the time axis, from the window start to the time of
                // its last sample. An empty window ends at its own start, so its zone has no
                // width.
                for (int i = 0; i < leak.Windows.Count; i++) {
                    List<StepTestSample> window = leak.Windows[i];
                    double end = window.Count > 0 ? window[window.Count - 1].Time : leak.WindowStarts[i];
                    chart.xAxis().addZone(leak.WindowStarts[i], end, LeakWindowColor);
                }
                AddPressureOverTime(chart, _Current, s => s.Pressure, Out1Color, "Output 1 " + UnitSetting.PressureUnit, scale, 3d);
                // Output 2 is drawn only when at least one raw reading exceeds 0.05, so a run
                // without that output adds no line and no legend entry.
                if (_Current.Samples.Exists(s => !double.IsNaN(s.Out2) && s.Out2 > 0.05d))
                    AddPressureOverTime(chart, _Current, s => s.Out2, Out2Color, "Output 2 " + UnitSetting.PressureUnit, scale, 1.5d);
                AddPressureOverTime(chart, _Current, s => s.Ip, 0xB07ACC, "I/P " + UnitSetting.PressureUnit, scale, 1.5d);
                AddPressureOverTime(chart, _Current, s => s.Supply, SupplyColor, "Supply " + UnitSetting.PressureUnit, scale, 1.5d);
            }
        }

        /// <summary>
        /// Plots one sample field over time on the second y axis. A field that is NaN in every
        /// sample is skipped entirely, while single NaN readings become Chart.NoValue gaps. The
        /// width is rounded after scaling, so 1.5 × 1 rounds to 2, while the legend receives the
        /// unrounded 1.5.
        /// </summary>
        private static void AddPressureOverTime(XYChart chart, StepTestResult result, Func<StepTestSample, double> value, int color, string name, double scale, double lineWidth)
        {
            if (!result.Samples.Exists(s => !double.IsNaN(value(s)))) return;
            double[] xs = new double[result.Samples.Count], ys = new double[result.Samples.Count];
            for (int i = 0; i < result.Samples.Count; i++) {
                xs[i] = result.Samples[i].Time;
                double v = value(result.Samples[i]);
                ys[i] = double.IsNaN(v) ? Chart.NoValue : UnitSetting.FromBar(v);
            }
            LineLayer layer = chart.addLineLayer2();
            layer.setUseYAxis2();
            layer.setLineWidth((int)Math.Max(1d, Math.Round(lineWidth * scale)));
            layer.setXData(xs);
            layer.addDataSet(ys, color, "");
            RegisterLegend(name, color, lineWidth * scale);
        }

        /// <summary>
        /// The arrays are passed to AddReadingLine in swapped order, so PV lands on the horizontal
        /// axis and SV on the vertical. This matches the Travel x title and Input SV y title set in
        /// BuildChartLines.
        /// </summary>
        private static void AddSvPvLine(XYChart chart, List<StepTestSample> samples, int legendColor, int lineColor, string name, double lineWidth, int symbolSize)
        {
            if (samples.Count == 0) return;
            double[] xs = new double[samples.Count], ys = new double[samples.Count];
            for (int i = 0; i < samples.Count; i++) {
                xs[i] = DisplaySetting.Sv(samples[i].Sv);
                ys[i] = DisplaySetting.Pv(samples[i].Pv);
            }
            AddReadingLine(chart, ys, xs, legendColor, lineColor, name, lineWidth, symbolSize);
        }

        /// <summary>
        /// Same swap as AddSvPvLine: PV travel becomes the horizontal value, and pressure converted
        /// from bar becomes the vertical one.
        /// </summary>
        private static void AddPressureLine(XYChart chart, List<StepTestSample> samples, int legendColor, int lineColor, string name, double lineWidth, int symbolSize)
        {
            if (samples.Count == 0) return;
            double[] xs = new double[samples.Count], ys = new double[samples.Count];
            for (int i = 0; i < samples.Count; i++) {
                xs[i] = UnitSetting.FromBar(samples[i].Pressure);
                ys[i] = DisplaySetting.Pv(samples[i].Pv);
            }
            AddReadingLine(chart, ys, xs, legendColor, lineColor, name, lineWidth, symbolSize);
        }

        /// <summary>
        /// Shared drawing step for reading-against-reading and PV-over-time traces. A point with
        /// NaN or Chart.NoValue in either coordinate keeps the previous x (0 for the first point)
        /// and gets y = Chart.NoValue. The line then breaks there instead of running to a bogus
        /// coordinate.
        /// </summary>
        private static void AddReadingLine(XYChart chart, double[] xs, double[] ys, int legendColor, int lineColor, string name, double lineWidth, int symbolSize)
        {
            double[] cleanXs = new double[xs.Length], cleanYs = new double[ys.Length];
            for (int i = 0; i < xs.Length; i++) {
                bool valid = IsValid(xs[i], ys[i]);
                cleanXs[i] = valid ? xs[i] : (i > 0 ? cleanXs[i - 1] : 0d);
                cleanYs[i] = valid ? ys[i] : Chart.NoValue;
            }
            LineLayer layer = chart.addLineLayer2();
            layer.setLineWidth((int)Math.Max(1d, Math.Round(lineWidth)));
            layer.setXData(cleanXs);
            layer.addDataSet(cleanYs, lineColor, "");
            RegisterLegend(name, lineColor, lineWidth);
            // Symbols are added only for a positive symbolSize and while _ShowReadingPoints is
            // set. They use legendColor for fill and edge, while the line uses lineColor, which
            // may be a dash color.
            if (symbolSize > 0 && _ShowReadingPoints)
                chart.addScatterLayer(cleanXs, cleanYs, "", Chart.CircleSymbol, symbolSize, legendColor, legendColor);
        }

        /// <summary>
        /// A point is valid only if neither coordinate is NaN or Chart.NoValue.
        /// </summary>
        private static bool IsValid(double x, double y) { return !double.IsNaN(x) && !double.IsNaN(y) && x != Chart.NoValue && y != Chart.NoValue; }

        /// <summary>
        /// Builds the SV command as a staircase from the step list. Each non-ramp step first
        /// repeats the held value at its time, then jumps to step.To. A ramp step, and the step
        /// right after a ramp, add only the new value, so the line slopes from the previous point.
        /// Example: a first sample at 0 s with SV 10 and steps at 5 s to 50 and 20 s to 20 give
        /// (0,10) (5,10) (5,50) (20,50) (20,20), then (end,20).
        /// </summary>
        private static void AddCommandLine(XYChart chart, StepTestResult result, int lineColor, string name, double scale)
        {
            if (result.Steps.Count == 0) return;
            List<double> xs = new List<double>(), ys = new List<double>();
            // The starting SV comes from the first sample only if that sample is no later than the
            // first step. Otherwise it stays NaN and no hold point comes before the first step.
            double sv = result.Samples.Count > 0 && result.Samples[0].Time <= result.Steps[0].Time ? DisplaySetting.Sv(result.Samples[0].Sv) : double.NaN;
            // The leading point at time 0 is added only when the first step starts after 0.
            if (!double.IsNaN(sv) && result.Steps[0].Time > 0d) {
                xs.Add(0d); ys.Add(sv);
            }
            bool ramping = false;
            for (int i = 0; i < result.Steps.Count; i++) {
                StepTestStep step = result.Steps[i];
                if (!double.IsNaN(sv) && !step.IsRamp && !ramping) {
                    xs.Add(step.Time); ys.Add(sv);
                }
                ramping = step.IsRamp;
                sv = DisplaySetting.Sv(step.To);
                xs.Add(step.Time); ys.Add(sv);
            }
            // The last value is held until the latest of the recorded duration, the last step time
            // and, when set, the planned duration.
            double end = Math.Max(result.Duration, result.Steps[result.Steps.Count - 1].Time);
            if (!double.IsNaN(result.PlannedDuration)) end = Math.Max(end, result.PlannedDuration);
            xs.Add(end); ys.Add(sv);
            LineLayer layer = chart.addLineLayer2();
            layer.setLineWidth((int)Math.Max(1d, Math.Round(scale)));
            layer.setXData(xs.ToArray());
            layer.addDataSet(ys.ToArray(), lineColor, "");
            RegisterLegend(name, lineColor, scale);
        }

        /// <summary>
        /// Plots PV over time for a whole result. NaN positions become Chart.NoValue here, and
        /// AddReadingLine then blanks any other invalid point.
        /// </summary>
        private static void AddLine(XYChart chart, StepTestResult result, int legendColor, int lineColor, string name, double lineWidth, int symbolSize)
        {
            if (result.Samples.Count == 0) return;
            double[] xs = new double[result.Samples.Count], ys = new double[result.Samples.Count];
            for (int i = 0; i < result.Samples.Count; i++) {
                xs[i] = result.Samples[i].Time;
                double v = DisplaySetting.Pv(result.Samples[i].Pv);
                ys[i] = double.IsNaN(v) ? Chart.NoValue : v;
            }
            AddReadingLine(chart, xs, ys, legendColor, lineColor, name, lineWidth, symbolSize);
        }

        /// <summary>
        /// Rebuilds the metrics grid from scratch on every call, and does nothing while
        /// _MetricsGrid is null.
        /// </summary>
        private void UpdateTables()
        {
            if (_MetricsGrid == null) return;
            UpdateTabPages();
            // Value-table modes use the signature table and return before the step grid and the
            // verdict. The key-values note is shown only outside signature mode and while details
            // are hidden.
            if (IsValueTable) {
                UpdateSignatureTable();
                if (!KeyIndicators.ShowDetail && _TableNote != null && !IsSignature) {
                    _TableNote.Text = GetString("steptest_key_values_note", "Key values only. Check \"Show all values\" for every value and the explanation of the table.");
                    _TableNote.Visibility = Visibility.Visible;
                }
                return;
            }
            bool compared = _Previous != null;
            List<StepPhaseValues> currentPhases = _Current == null ? new List<StepPhaseValues>() : _Current.GetPhaseValues();
            List<StepPhaseValues> previousPhases = compared ? _Previous.GetPhaseValues() : new List<StepPhaseValues>();
            // At least one body row is kept, so an empty test still shows a numbered row; two more
            // rows hold the header.
            int rows = Math.Max(1, Math.Max(currentPhases.Count, previousPhases.Count));
            // Columns are No., step, current SV and current PV; when compared, they also include
            // compared SV, compared PV and the deviation.
            double[] cols = compared ? new double[] { 40d, 170d, 80d, 80d, 80d, 80d, 100d } : new double[] { 40d, 220d, 120d, 120d };
            ClearGrid(_MetricsGrid);
            foreach (double col in cols) _MetricsGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(col) });
            AddRows(_MetricsGrid, rows + 2);

            string currentLabel = "CURRENT".PadRight(0) + "   " + (_Current == null || _Current.Samples.Count == 0 ? "-" : _Current.StartTime.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));
            AddHeaderCell(0, 0, 2, 1, "No.", ReportCharcoal);
            AddHeaderCell(0, 1, 2, 1, GetString("steptest_step_label", "Step"), ReportCharcoal);
            AddHeaderCell(0, 2, 1, 2, currentLabel, ReportCurrentBlue);
            AddHeaderCell(1, 2, 1, 1, "SV (%)", ReportCurrentBlue);
            AddHeaderCell(1, 3, 1, 1, "PV (%)", ReportCurrentBlue);
            if (compared) {
                string previousLabel = "COMPARED".PadRight(0) + "   " + _Previous.StartTime.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
                AddHeaderCell(0, 4, 1, 2, previousLabel, ReportPreviousGray);
                AddHeaderCell(1, 4, 1, 1, "SV (%)", ReportPreviousGray);
                AddHeaderCell(1, 5, 1, 1, "PV (%)", ReportPreviousGray);
                AddHeaderCell(0, 6, 2, 1, "DEVIATION\nΔ PV (%)", ReportCharcoal);
            }

            // Phases are paired by index, not by step. When one run has fewer phases its values
            // are NaN, and the step name comes from whichever side exists.
            for (int i = 0; i < rows; i++) {
                StepPhaseValues ours = i < currentPhases.Count ? currentPhases[i] : null;
                StepPhaseValues theirs = i < previousPhases.Count ? previousPhases[i] : null;
                StepTestStep step = ours != null ? ours.Step : (theirs != null ? theirs.Step : null);
                int row = i + 2;
                // Odd-indexed rows get the alternate fill.
                System.Windows.Media.Brush fill = i % 2 == 1 ? ReportRowFill : System.Windows.Media.Brushes.White;
                double pv = ours == null ? double.NaN : DisplaySetting.Pv(ours.Pv);
                AddBodyCell(row, 0, (i + 1).ToString(CultureInfo.InvariantCulture), fill, ReportTextBrush, false, TextAlignment.Center);
                AddBodyCell(row, 1, step == null ? "-" : GetStepName(step), fill, ReportTextBrush, false, TextAlignment.Left);
                AddBodyCell(row, 2, FormatValue(ours == null ? double.NaN : DisplaySetting.Sv(ours.Sv), "0.0"), fill, ReportTextBrush, false, TextAlignment.Center);
                AddBodyCell(row, 3, FormatValue(pv, "0.0"), fill, ReportCurrentBlue, true, TextAlignment.Center);
                if (compared) {
                    double previousPv = theirs == null ? double.NaN : DisplaySetting.Pv(theirs.Pv);
                    // The deviation is current minus compared, so NaN on either side gives a "-"
                    // cell. A positive result gets an explicit plus sign: 52.3 - 50.1 shows as
                    // "+2.2".
                    double delta = pv - previousPv;
                    AddBodyCell(row, 4, FormatValue(theirs == null ? double.NaN : DisplaySetting.Sv(theirs.Sv), "0.0"), fill, ReportTextBrush, false, TextAlignment.Center);
                    AddBodyCell(row, 5, FormatValue(previousPv, "0.0"), fill, ReportPreviousGray, false, TextAlignment.Center);
                    AddBodyCell(row, 6, double.IsNaN(delta) ? "-" : (delta > 0d ? "+" : string.Empty) + FormatValue(delta, "0.0"), fill, ReportTextBrush, true, TextAlignment.Center);
                }
            }
            // The verdict is refreshed only on this step-grid path, never for value tables.
            UpdateVerdict();
            if (_TableNote != null) {
                _TableNote.Text = compared ? GetString("steptest_table_note_compare", "SV : set value given by the DTM.   PV : valve position at the end of the hold time.   Δ PV = current - compared.") : GetString("steptest_table_note", "SV : set value given by the DTM.   PV : valve position at the end of the hold time.");
                // The PST note replaces the standard note, adding the deviation sentence only when
                // a run is compared.
                if (_TestType == PstTestType)
                    _TableNote.Text = GetString("pst_table_note", "SV : ideal SV of the PST.   PV : valve position at the end of each phase.   Good : PV within ±2 % of the target before the response time ends.") + (compared ? "   Δ PV = current - compared." : string.Empty);
                AppendDisplayNote();
                _TableNote.Visibility = Visibility.Visible;
            }
        }
    }
}
