/*
 * Builds the results part of the step response chart: the value table with one "No., item,
 * current" block plus a value/deviation column pair per compared test, the interpretation note
 * under it, the automatic diagnosis panel and the verdict boxes. UpdateSignatureTable is the entry
 * point. It gathers up to three compared results and turns each result into a list of
 * SignatureValue rows through GetTableValues. It then takes one of two paths. When UsesTabs is
 * true, the table is built by UpdateAnalyzedTable and the note comes from GetAnalyzedNote.
 * Otherwise the table is built here in _MetricsGrid and the note is chosen by test type. GetString
 * supplies every visible text, with the English default as fallback; AppendDisplayNote adds the
 * display-setting remark to the note.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Color = System.Windows.Media.Color;
using Grid = System.Windows.Controls.Grid;

namespace DeviceASDXXXX.Controls
{
    public partial class StepResponseChart : uDPI.Controls.Control
    {
        //-----------------------------------------------------------------------
        // Properties (private property) / プロパティ(private)
        //-----------------------------------------------------------------------
    #region Properties (private property) / プロパティ(private)

        private bool UsesTabs
        {
            // When this is true, UpdateSignatureTable hands the table to UpdateAnalyzedTable and
            // returns before any of the _MetricsGrid, verdict or per-type note code below runs.
            get { return IsValueTable; }
        }

    #endregion Properties / プロパティ

        //テスト結果タブの「検証・診断値」表の更新(Signature Test・Leak Test)
        private void UpdateSignatureTable()
        {
            // Compared results are taken in the order _Previous, _Previous2, _Previous3 and null
            // ones are skipped, so list positions close up. For example, with _Previous2 null,
            // _Previous3 becomes index 1 and gets the second compared column and Compared2Brush.
            List<StepTestResult> compared = new List<StepTestResult>();
            foreach (StepTestResult result in new StepTestResult[] { _Previous, _Previous2, _Previous3 })
            {
                if (result != null) compared.Add(result);
            }
            // The actuator area is looked up only for signature tests; for every other type it
            // stays NaN. A NaN area also suppresses the force note at the end of the default note.
            double area = IsSignature ? LoadValveInformation().ActuatorAreaMm2 : double.NaN;
            // Current and compared values pass through the same filter and unit conversion, so
            // rows match by index. The row loop below reads comparedValues[index][row] for each
            // current row, so each compared list must have at least as many entries as the current
            // list.
            List<SignatureValue> currentValues = GetTableValues(_Current, area);
            List<List<SignatureValue>> comparedValues = new List<List<SignatureValue>>();
            foreach (StepTestResult result in compared)
            {
                comparedValues.Add(GetTableValues(result, area));
            }
            // Tab layout: the note is fully rebuilt by GetAnalyzedNote and formatted here.
            // Diagnosis is shown only for signature and leak tests and is collapsed for the rest.
            // UpdateVerdict is not called on this path.
            if (UsesTabs)
            {
                UpdateAnalyzedTable(currentValues, compared, comparedValues);
                if (_TableNote != null)
                {
                    _TableNote.Text = GetAnalyzedNote(compared.Count > 0, area);
                    // The fixed width of 760 keeps the long note wrapping inside the table area
                    // instead of widening the layout.
                    _TableNote.MaxWidth = 760;
                    _TableNote.TextWrapping = System.Windows.TextWrapping.Wrap;
                    _TableNote.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                    _TableNote.Margin = new System.Windows.Thickness(0, 10, 0, 0);
                    _TableNote.Visibility = System.Windows.Visibility.Visible;
                }
                if (IsSignature || IsLeak)
                {
                    UpdateDiagnosis(compared);
                }
                else
                {
                    if (_DiagnosisPanel != null) _DiagnosisPanel.Visibility = System.Windows.Visibility.Collapsed;
                }
                return;
            }

            // There is one width per column: No., item and current, then a value and deviation
            // pair for each compared result. With two compared results, the seven widths exactly
            // cover 3 + 2 × 2 columns.
            double[] widths;
            if (compared.Count >= 2)
            {
                widths = new double[] { 40, 200, 120, 115, 105, 115, 105 };
            }
            else if (compared.Count == 1)
            {
                widths = new double[] { 40, 220, 130, 130, 130 };
            }
            else
            {
                widths = new double[] { 40, 220, 140 };
            }
            // The grid is reused on every refresh, so its children, rows and columns are cleared
            // first; without this, new cells would pile on top of the old ones.
            ClearGrid(_MetricsGrid);
            foreach (double width in widths)
            {
                _MetricsGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition() { Width = new System.Windows.GridLength(width) }); //0 "No.", 1 item, 現行値, [比較値, 差]
            }
            // This adds Auto columns for any compared results beyond the fixed widths. With three
            // compared results, 3 + 2 × 3 = 9 columns are needed and widths has 7, so columns 7
            // and 8 become Auto.
            for (int column = widths.Length; column < 3 + (2 * compared.Count); column++)
            {
                _MetricsGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition() { Width = System.Windows.GridLength.Auto });
            }
            // Row 0 is the header, and rows 1 to N hold the values, which is why the data loop
            // uses row + 1.
            AddRows(_MetricsGrid, currentValues.Count + 1); //ヘッダ + データ行

            // The current column header shows "-" instead of a start time when there is no current
            // result or it has no samples yet.
            string currentHeader = "CURRENT" + "\n" + (_Current == null || _Current.Samples.Count == 0 ? "-" : _Current.StartTime.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));
            AddHeaderCell(0, 0, 1, 1, "No.", ReportCharcoal);
            AddHeaderCell(0, 1, 1, 1, GetString("signature_item_label", "Item"), ReportCharcoal);
            AddHeaderCell(0, 2, 1, 1, currentHeader, ReportCurrentBlue);
            for (int index = 0; index < compared.Count; index++)
            {
                // Compared and deviation headers are numbered only when more than one compared
                // result is shown. A single comparison shows plain "COMPARED" or "BASELINE".
                string numbered = compared.Count > 1 ? " " + (index + 1).ToString(CultureInfo.InvariantCulture) : string.Empty; //2・3件のとき列見出しに試験回番号を付ける
                // Compared result i uses column 3 + 2i for its value and 4 + 2i for its deviation.
                // For example, i = 1 gives columns 5 and 6.
                AddHeaderCell(0, 3 + (2 * index), 1, 1, (UsesBaseline ? "BASELINE" : "COMPARED") + numbered + "\n" + compared[index].StartTime.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture), GetComparedBrush(index));
                AddHeaderCell(0, 4 + (2 * index), 1, 1, "DEVIATION" + numbered + "\nΔ", ReportCharcoal);
            }

            for (int row = 0; row < currentValues.Count; row++)
            {
                int gridRow = row + 1;
                // Rows alternate fill: even data rows (0, 2, …) are white and odd ones get
                // ReportRowFill.
                Brush rowFill = row % 2 == 1 ? ReportRowFill : System.Windows.Media.Brushes.White;
                AddBodyCell(gridRow, 0, (row + 1).ToString(CultureInfo.InvariantCulture), rowFill, ReportTextBrush, false, System.Windows.TextAlignment.Center);
                AddBodyCell(gridRow, 1, currentValues[row].Name, rowFill, ReportTextBrush, false, System.Windows.TextAlignment.Left);
                AddBodyCell(gridRow, 2, currentValues[row].Format(), rowFill, ReportCurrentBlue, true, System.Windows.TextAlignment.Center);
                for (int index = 0; index < compared.Count; index++)
                {
                    AddBodyCell(gridRow, 3 + (2 * index), comparedValues[index][row].Format(), rowFill, GetComparedBrush(index), false, System.Windows.TextAlignment.Center);
                    // Each deviation cell is worked out by the current row's SignatureValue
                    // against the matching compared value. The note explains it as Δ = current -
                    // compared.
                    AddBodyCell(gridRow, 4 + (2 * index), currentValues[row].FormatDeviation(comparedValues[index][row]), rowFill, ReportTextBrush, true, System.Windows.TextAlignment.Center);
                }
            }

            // The verdict boxes are refreshed only on the grid path, before the type-specific note
            // and diagnosis.
            UpdateVerdict();

            // The checks below pick the note by test type, in the order resolution, drive, leak,
            // DEB, then the default signature note. Resolution and drive return without calling
            // UpdateDiagnosis.
            if (IsResolution)
            {
                if (_TableNote != null)
                {
                    _TableNote.Text = GetString("resolution_table_note", "Each step size : approach from below (center - approach distance -> center), 3 steps up, 1 step down (reversal), 2 more steps down. Error = settled PV (mean of the second half of the hold) - target. A step is followed when |error| <= step / 2 + 0.04 % (0.1 % step : 0.09 %, 0.25 % : 0.165 %, 0.5 % : 0.29 %, 1 % : 0.54 %, 2 % : 1.04 %). Resolution = smallest step size whose 3 steps up were all followed, dead band = smallest step size whose reversal step was followed (shown as largest size not followed ~ smallest size followed; \"-\" at the left = followed at every size). Steps smaller than the Dead Zone of the device are not corrected by the positioner. PV resolution of the device about 0.1 %.") +
                        (compared.Count > 0 ? "   Δ = current - compared." : string.Empty);
                    _TableNote.Visibility = System.Windows.Visibility.Visible;
                }
                return;
            }

            if (IsDrive)
            {
                if (_TableNote != null)
                {
                    _TableNote.Text = GetString("drive_table_note", "I/P pressure (pilot pressure of the relay) over the input while the valve moves slowly up and down. Input = commanded SV at the reading time - 0.3 s, evaluated from the start + 5 % to the end - 5 % of the ramp. Rising - falling = difference at the same input (relay dead band, I/P hysteresis). Change over the range = slope of the I/P line (a flow type relay keeps nearly the same I/P). Noise = standard deviation from that line (hunting). Fisher ValveLink shows the drive current of the I/P coil in % instead of the pressure : the values cannot be compared directly.") +
                        (compared.Count > 0 ? "   Δ = current - baseline." : string.Empty);
                    _TableNote.Visibility = System.Windows.Visibility.Visible;
                }
                return;
            }

            // Leak tests get the leak note without the display-setting remark, and then the
            // diagnosis panel, which for leak uses the leak judgement badge.
            if (IsLeak)
            {
                if (_TableNote != null)
                {
                    _TableNote.Text = GetString("leak_table_note", "Supply drop = supply at 0 % (no air flow) - supply while the position is held (shaded windows) : the air fed to make up a leak lowers the supply pressure. Output 2 / supply : output 2 is vented while the relay feeds output 1 strongly (large leak). Rising / falling = output 1 after a slow approach with rising / falling output pressure, middle = (rising + falling) / 2 cancels the friction. Output 1 change and top-ups are for reference : the positioner makes up the leak continuously.") +
                        (compared.Count > 0 ? "   Δ = current - baseline." : string.Empty);
                    _TableNote.Visibility = System.Windows.Visibility.Visible;
                }
                UpdateDiagnosis(compared);
                return;
            }

            // DEB tests get their note plus the display-setting remark, and return without
            // refreshing the diagnosis panel.
            if (IsDeb)
            {
                if (_TableNote != null)
                {
                    _TableNote.Text = GetString("deb_table_note", "Same items as Fisher ValveLink.   Input = commanded SV at the reading time - 0.3 s HART response delay.   Evaluated from the start + 5 % to the end - 5 % of the ramp (10 -> 90 % test : 15 ~ 85 %).   Dynamic Error = PV falling - PV rising at the same input (average / maximum / minimum).   Dynamic Linearity (Ind) = largest deviation of the middle curve (rising + falling) / 2 from its best fit line.   Zero / Full Ranged Travel = input of 0 / 100 % travel on the best fit line.") +
                        (compared.Count > 0 ? "   Δ = current - compared." : string.Empty);
                    AppendDisplayNote();
                    _TableNote.Visibility = System.Windows.Visibility.Visible;
                }
                return;
            }

            //表下の解釈ガイド
            if (_TableNote != null)
            {
                _TableNote.Text = GetString("signature_table_note", "Evaluated at 10 ~ 90 % travel.     Friction = (rising - falling output pressure at the same travel) / 2.     Bench set (spring range) = pressure at 0 % / 100 % of the straight line through the middle pressure (rising + falling) / 2.     Spring rate = bench set span x area / stroke.     Seat load = |bench set at 0 % - seat pressure| - average friction (x area for N).     Zero / Full ranged travel = input where the middle travel line gives 0 % / 100 % (only with the input given by the DTM, firmware SW 2).") +
                    (compared.Count > 0 ? "   Δ = current - compared." : string.Empty) +
                    (double.IsNaN(area) ? string.Empty : "   " + GetString("signature_force_note", "Forces (N) = pressure x effective area of the actuator (Valve Specification; without it the circle area of the actuator diameter, a diaphragm has a smaller effective area)."));
                // AppendDisplayNote reads and extends _TableNote.Text, so it must run after the
                // note text has been assigned.
                AppendDisplayNote();
                _TableNote.Visibility = System.Windows.Visibility.Visible;
            }

            //自動診断
            UpdateDiagnosis(compared);
        }

        /// <summary>
        /// Builds the tab-layout note as a string, with the same per-type texts as the grid path.
        /// The Δ wording here follows UsesBaseline rather than the fixed wording per type. For
        /// signature tests it also adds a line about ranged travel, and for signature and DEB tests
        /// the display-setting remark.
        /// </summary>
        private string GetAnalyzedNote(bool hasCompared, double area)
        {
            string collect = hasCompared ? (UsesBaseline ? "   Δ = current - baseline." : "   Δ = current - compared.") : string.Empty;
            string note;
            if (IsResolution)
            {
                note = GetString("resolution_table_note", "Each step size : approach from below (center - approach distance -> center), 3 steps up, 1 step down (reversal), 2 more steps down. Error = settled PV (mean of the second half of the hold) - target. A step is followed when |error| <= step / 2 + 0.04 % (0.1 % step : 0.09 %, 0.25 % : 0.165 %, 0.5 % : 0.29 %, 1 % : 0.54 %, 2 % : 1.04 %). Resolution = smallest step size whose 3 steps up were all followed, dead band = smallest step size whose reversal step was followed (shown as largest size not followed ~ smallest size followed; \"-\" at the left = followed at every size). Steps smaller than the Dead Zone of the device are not corrected by the positioner. PV resolution of the device about 0.1 %.") + collect;
            }
            else if (IsDrive)
            {
                note = GetString("drive_table_note", "I/P pressure (pilot pressure of the relay) over the input while the valve moves slowly up and down. Input = commanded SV at the reading time - 0.3 s, evaluated from the start + 5 % to the end - 5 % of the ramp. Rising - falling = difference at the same input (relay dead band, I/P hysteresis). Change over the range = slope of the I/P line (a flow type relay keeps nearly the same I/P). Noise = standard deviation from that line (hunting). Fisher ValveLink shows the drive current of the I/P coil in % instead of the pressure : the values cannot be compared directly.") + collect;
            }
            else if (IsLeak)
            {
                note = GetString("leak_table_note", "Supply drop = supply at 0 % (no air flow) - supply while the position is held (shaded windows) : the air fed to make up a leak lowers the supply pressure. Output 2 / supply : output 2 is vented while the relay feeds output 1 strongly (large leak). Rising / falling = output 1 after a slow approach with rising / falling output pressure, middle = (rising + falling) / 2 cancels the friction. Output 1 change and top-ups are for reference : the positioner makes up the leak continuously.") + collect;
            }
            else if (IsDeb)
            {
                note = GetString("deb_table_note", "Same items as Fisher ValveLink.   Input = commanded SV at the reading time - 0.3 s HART response delay.   Evaluated from the start + 5 % to the end - 5 % of the ramp (10 -> 90 % test : 15 ~ 85 %).   Dynamic Error = PV falling - PV rising at the same input (average / maximum / minimum).   Dynamic Linearity (Ind) = largest deviation of the middle curve (rising + falling) / 2 from its best fit line.   Zero / Full Ranged Travel = input of 0 / 100 % travel on the best fit line.") + collect;
            }
            else
            {
                note = GetString("signature_table_note", "Evaluated at 10 ~ 90 % travel.     Friction = (rising - falling output pressure at the same travel) / 2.     Bench set (spring range) = pressure at 0 % / 100 % of the straight line through the middle pressure (rising + falling) / 2.     Spring rate = bench set span x area / stroke.     Seat load = |bench set at 0 % - seat pressure| - average friction (x area for N).     Zero / Full ranged travel = input where the middle travel line gives 0 % / 100 % (only with the input given by the DTM, firmware SW 2).") + collect + (double.IsNaN(area) ? string.Empty : "   " + GetString("signature_force_note", "Forces (N) = pressure x effective area of the actuator (Valve Specification; without it the circle area of the actuator diameter, a diaphragm has a smaller effective area)."));
                // A SignatureAnalysis of the current test is built only when it has samples.
                // Without samples, no ranged travel line is added.
                SignatureAnalysis display = _Current != null && _Current.Samples.Count > 0 ? new SignatureAnalysis(_Current) : null;
                // The extra line appears only when the input was not measured. It then says
                // whether Zero / Full Ranged Travel came from the device's Shut Off / Full Open
                // setting or is unknown.
                if (display != null && !display.HasMeasuredInput)
                {
                    note += "\n" + (display.IsRangedTravelFromSetting
                        ? GetString("signature_ranged_setting_note", "Zero / Full Ranged Travel : Shut Off / Full Open setting of the device at the test (the firmware TRACE 2 moves the valve, the real input is not measured).")
                        : GetString("signature_ranged_note", "Zero / Full Ranged Travel : not known for this test (result saved before the Shut Off / Full Open setting was recorded, the firmware TRACE 2 does not give the real input)."));
                }
            }
            // AppendDisplayNote works only on _TableNote.Text, so the note is written there,
            // extended and read back. The caller then assigns the same text again.
            if (IsSignature || IsDeb)
            {
                _TableNote.Text = note;
                AppendDisplayNote();
                note = _TableNote.Text;
            }
            return note;
        }

        /// <summary>
        /// All values for the test type are computed first, then reduced by KeyIndicators.Filter
        /// for _TestType, and then converted by UnitSetting.Convert. Current and compared results
        /// share this path, so their rows stay aligned.
        /// </summary>
        private List<SignatureValue> GetTableValues(StepTestResult result, double actuatorArea)
        {
            return UnitSetting.Convert(KeyIndicators.Filter(_TestType, GetAllTableValues(result, actuatorArea))); //採否は試験タイプ依存
        }

        private List<SignatureValue> GetAllTableValues(StepTestResult result, double actuatorArea)
        {
            // The first matching flag wins, in the order DEB, drive, resolution, leak. Anything
            // else is analysed as a signature test with the actuator area and the stroke from
            // LoadValveInformation.
            if (IsDeb) return new DebAnalysis(result).GetValues();
            if (IsDrive) return new DriveSignalAnalysis(result).GetValues();
            if (IsResolution) return new ResolutionAnalysis(result).GetValues();
            return IsLeak ? new LeakAnalysis(result).GetValues() : new SignatureAnalysis(result).GetValues(actuatorArea, LoadValveInformation().StrokeMm);
        }

        /// <summary>
        /// Index 0 uses ReportPreviousGray, index 1 uses Compared2Brush, and every higher index
        /// uses Compared3Brush.
        /// </summary>
        private static Brush GetComparedBrush(int compareIndex)
        {
            switch (compareIndex)
            {
                case 0:
                    return ReportPreviousGray;
                case 1:
                    return Compared2Brush;
                default:
                    return Compared3Brush;
            }
        }

        //自動診断(現行試験と比較試験の値から規則で判定)
        private void UpdateDiagnosis(List<StepTestResult> compared)
        {
            // Without a diagnosis panel nothing is done. Otherwise the panel is cleared first so
            // each call rebuilds it from scratch.
            if (_DiagnosisPanel == null) return;
            _DiagnosisPanel.Children.Clear();
            LeakDiagnosis.LeakLevel level = LeakDiagnosis.LeakLevel.Unknown;
            List<DiagnosisItem> items = new List<DiagnosisItem>();
            // Analysis runs only when no test is running and the current result has samples;
            // otherwise items stays empty and the panel is collapsed. Leak diagnosis uses only the
            // first compared result and reports a level; signature diagnosis gets all compared
            // results and the valve information.
            if (!_TestRunning && _Current != null && _Current.Samples.Count > 0)
            {
                items = IsLeak ? LeakDiagnosis.Analyze(_Current, compared.Count > 0 ? compared[0] : null, out level) : SignatureDiagnosis.Analyze(_Current, compared, LoadValveInformation());
            }
            if (items.Count == 0)
            {
                _DiagnosisPanel.Visibility = System.Windows.Visibility.Collapsed;
                return;
            }

            // The default badge counts warning items: orange with "{0} point(s) to check" when
            // there is at least one, green with "No point to check" when there is none.
            int warningCount = 0;
            foreach (DiagnosisItem item in items) warningCount += item.IsWarning ? 1 : 0;
            Color badgeColor = warningCount > 0 ? Color.FromRgb(230, 126, 0) : Color.FromRgb(46, 158, 68);
            string badgeText = warningCount > 0
                ? string.Format(GetString("sigdiag_count_label", "{0} point(s) to check"), warningCount)
                : GetString("sigdiag_none_label", "No point to check");
            // For leak tests the badge follows the leak level instead of the count: red for Leak,
            // green for NoLeak, and orange for anything else. SmallLeak and Unknown get different
            // texts.
            if (IsLeak) //判定別にバッジの色と文言を変える
            {
                badgeColor = level == LeakDiagnosis.LeakLevel.Leak ? Color.FromRgb(211, 47, 47) : level == LeakDiagnosis.LeakLevel.NoLeak ? Color.FromRgb(46, 158, 68) : Color.FromRgb(230, 126, 0);
                badgeText = level == LeakDiagnosis.LeakLevel.Leak ? GetString("leakdiag_badge_leak", "Leak") : level == LeakDiagnosis.LeakLevel.SmallLeak ? GetString("leakdiag_badge_small", "Small leak suspected") : level == LeakDiagnosis.LeakLevel.NoLeak ? GetString("leakdiag_badge_ok", "No leak") : GetString("leakdiag_badge_unknown", "Not judged");
            }
            // The text width follows the chart width minus 60 but never drops below 400. For
            // example, a width of 1000 gives 940, and a width of 300 gives 400.
            double textMax = Math.Max(400, _ChartWidth - 60);

            System.Windows.Controls.StackPanel panel = new System.Windows.Controls.StackPanel();
            System.Windows.Controls.StackPanel headerRow = new System.Windows.Controls.StackPanel() { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new System.Windows.Thickness(0, 0, 0, 6) };
            // The panel title is upper-cased with the current culture and sits next to the rounded
            // badge.
            headerRow.Children.Add(new System.Windows.Controls.TextBlock() { Text = (IsLeak ? GetString("leakdiag_title_label", "Leak judgement (hints)") : GetString("sigdiag_title_label", "Automatic check (hints)")).ToUpper(CultureInfo.CurrentCulture), FontSize = 13, FontWeight = System.Windows.FontWeights.Bold, Foreground = ReportCharcoal, VerticalAlignment = System.Windows.VerticalAlignment.Center });
            headerRow.Children.Add(new System.Windows.Controls.Border() { Background = new SolidColorBrush(badgeColor), CornerRadius = new System.Windows.CornerRadius(9), Padding = new System.Windows.Thickness(9, 1, 9, 2), Margin = new System.Windows.Thickness(10, 0, 0, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center, Child = new System.Windows.Controls.TextBlock() { Text = badgeText, Foreground = System.Windows.Media.Brushes.White, FontWeight = System.Windows.FontWeights.Bold, FontSize = 11 } });
            panel.Children.Add(headerRow);
            // Each item gets a row: a ▲ in the warning brush for warnings, or a grey ● for
            // information, followed by its wrapped text. Warning text is semi-bold and dark; other
            // text is grey.
            foreach (DiagnosisItem item in items)
            {
                System.Windows.Controls.StackPanel row = new System.Windows.Controls.StackPanel() { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new System.Windows.Thickness(0, 2, 0, 2) };
                row.Children.Add(new System.Windows.Controls.TextBlock() { Text = item.IsWarning ? "▲" : "●", Foreground = item.IsWarning ? DiagnosisWarningBrush : System.Windows.Media.Brushes.Gray, Width = 20, FontSize = 13 });
                row.Children.Add(new System.Windows.Controls.TextBlock() { Text = item.Format(GetString), FontSize = 12.5, FontWeight = item.IsWarning ? System.Windows.FontWeights.SemiBold : System.Windows.FontWeights.Normal, Foreground = item.IsWarning ? ReportTextBrush : System.Windows.Media.Brushes.Gray, TextWrapping = System.Windows.TextWrapping.Wrap, MaxWidth = textMax });
                panel.Children.Add(row);
            }
            //警告(自動解釈による参考であり最終判定は有資格者が行うこと)
            Color cautionColor = Color.FromRgb(194, 90, 0);
            // The caution box is always added after the items, whenever the panel is shown.
            System.Windows.Controls.StackPanel cautionRow = new System.Windows.Controls.StackPanel() { Orientation = System.Windows.Controls.Orientation.Horizontal };
            //注意マーク: 丸に「!」
            cautionRow.Children.Add(new System.Windows.Controls.Border() { Width = 20, Height = 20, CornerRadius = new System.Windows.CornerRadius(10), Background = new SolidColorBrush(cautionColor), Margin = new System.Windows.Thickness(0, 0, 8, 0), VerticalAlignment = System.Windows.VerticalAlignment.Top, Child = new System.Windows.Controls.TextBlock() { Text = "!", Foreground = System.Windows.Media.Brushes.White, FontWeight = System.Windows.FontWeights.Bold, FontSize = 13, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center } });
            // The width is 8 less than the item text width, which matches the right margin of the
            // round "!" mark.
            cautionRow.Children.Add(new System.Windows.Controls.TextBlock() { Text = GetString("sigdiag_caution_label", "CAUTION : These hints are estimated automatically from the measured values and are for reference only. The final judgement must be made by a qualified engineer."), FontSize = 12, FontWeight = System.Windows.FontWeights.Bold, Foreground = new SolidColorBrush(cautionColor), TextWrapping = System.Windows.TextWrapping.Wrap, MaxWidth = textMax - 8, VerticalAlignment = System.Windows.VerticalAlignment.Center });
            panel.Children.Add(new System.Windows.Controls.Border() { BorderBrush = new SolidColorBrush(cautionColor), BorderThickness = new System.Windows.Thickness(1), Background = new SolidColorBrush(Color.FromRgb(255, 244, 224)), CornerRadius = new System.Windows.CornerRadius(3), Padding = new System.Windows.Thickness(8, 6, 10, 6), Margin = new System.Windows.Thickness(0, 8, 0, 0), Child = cautionRow });
            // The outer frame uses the badge colour for its border and the same colour at alpha 24
            // as a light tint behind the content.
            _DiagnosisPanel.Children.Add(new System.Windows.Controls.Border() { BorderBrush = new SolidColorBrush(badgeColor), BorderThickness = new System.Windows.Thickness(3), Background = new SolidColorBrush(Color.FromArgb(24, badgeColor.R, badgeColor.G, badgeColor.B)), CornerRadius = new System.Windows.CornerRadius(4), Padding = new System.Windows.Thickness(16, 10, 16, 12), HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Child = panel });
            _DiagnosisPanel.Visibility = System.Windows.Visibility.Visible;
        }

        /// <summary>
        /// Shows verdict boxes for the current result and _Previous only. _Previous2 and _Previous3
        /// are not shown here. The panel is collapsed when neither has verdict text.
        /// </summary>
        private void UpdateVerdict()
        {
            if (_VerdictPanel == null) return;
            _VerdictPanel.Children.Clear();
            //現行試験と比較した試験の判定を左右に並べる
            bool hasCurrent = _Current != null && !string.IsNullOrEmpty(_Current.Verdict);
            bool hasPrevious = _Previous != null && !string.IsNullOrEmpty(_Previous.Verdict);
            if (!hasCurrent && !hasPrevious)
            {
                _VerdictPanel.Visibility = System.Windows.Visibility.Collapsed;
                return;
            }
            // Both boxes are added left to right, current first. The compared box title carries
            // the compared test's start time.
            if (hasCurrent) _VerdictPanel.Children.Add(CreateVerdictBox(GetString("pst_result_label", "PST result"), _Current, true));
            if (hasPrevious) _VerdictPanel.Children.Add(CreateVerdictBox(GetString("pst_compared_result_label", "Compared") + "   " + _Previous.StartTime.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture), _Previous, false));
            _VerdictPanel.Visibility = System.Windows.Visibility.Visible;
        }

        /// <summary>
        /// Builds one verdict box. The result must have a non-empty Verdict; UpdateVerdict checks
        /// this before calling. Only "Good", in any letter case, is green; every other verdict is
        /// red. Compared boxes use paler colours, thinner borders and smaller text.
        /// </summary>
        private static System.Windows.Controls.Border CreateVerdictBox(string title, StepTestResult result, bool isCurrent)
        {
            bool isGood = string.Equals(result.Verdict, "Good", StringComparison.OrdinalIgnoreCase);
            Color color = isGood ? Color.FromRgb(46, 158, 68) : Color.FromRgb(230, 0, 18);
            if (!isCurrent) color = isGood ? Color.FromRgb(127, 192, 140) : Color.FromRgb(238, 127, 136); //当該試験を比較した試験の枠は淡色

            System.Windows.Controls.StackPanel inner = new System.Windows.Controls.StackPanel();
            inner.Children.Add(new System.Windows.Controls.TextBlock() { Text = title.ToUpperInvariant(), FontSize = isCurrent ? 13 : 11, FontWeight = System.Windows.FontWeights.Bold, Foreground = isCurrent ? ReportCharcoal : ReportPreviousGray });
            inner.Children.Add(new System.Windows.Controls.TextBlock() { Text = result.Verdict.ToUpperInvariant(), FontSize = isCurrent ? 34 : 22, FontWeight = System.Windows.FontWeights.Bold, Foreground = new SolidColorBrush(color), Margin = new System.Windows.Thickness(0, 0, 0, 2) });
            // The detail line is added only when present. Semicolons in it are shown as commas.
            if (!string.IsNullOrEmpty(result.VerdictDetail))
            {
                inner.Children.Add(new System.Windows.Controls.TextBlock() { Text = result.VerdictDetail.Replace(";", ","), FontSize = isCurrent ? 12 : 11, Foreground = System.Windows.Media.Brushes.Gray, TextWrapping = System.Windows.TextWrapping.Wrap, MaxWidth = 420 });
            }
            return new System.Windows.Controls.Border()
            {
                BorderBrush = new SolidColorBrush(color),
                BorderThickness = new System.Windows.Thickness(isCurrent ? 3 : 2),
                Background = new SolidColorBrush(Color.FromArgb(24, color.R, color.G, color.B)),
                CornerRadius = new System.Windows.CornerRadius(4),
                Padding = new System.Windows.Thickness(16, 8, 16, 10),
                Margin = new System.Windows.Thickness(0, 0, 12, 0), //並んだ判定の枠どうしの間隔
                VerticalAlignment = System.Windows.VerticalAlignment.Top,
                MinWidth = isCurrent ? 220 : 180,
                Child = inner
            };
        }

        //表示設定の変更時: チャートの再描画と表の値の再表示
        private void OnDisplaySettingChanged()
        {
            // The auto X range is updated before the redraw, inside the same InvokeOnUi call, so
            // the chart is drawn with the new range after the tables are refreshed.
            InvokeOnUi(() =>
            {
                if (_IsAutoView) UpdateAutoXRange();
                UpdateTables();
                RedrawChart();
            });
        }

        //表示設定の注釈を表の注釈に付け加える
        private void AppendDisplayNote()
        {
            // The display setting's note receives the localised word for "reverse". Nothing is
            // appended when that note is empty or there is no note TextBlock.
            string displayNote = DisplaySetting.GetNote(GetString("display_reverse_label", "reverse"));
            if (_TableNote != null && !string.IsNullOrEmpty(displayNote)) _TableNote.Text += "   " + displayNote;
        }

        /// <summary>
        /// Header cells have white bold centred text on the given fill, with white right and bottom
        /// borders that separate adjacent headers.
        /// </summary>
        private void AddHeaderCell(int row, int column, int rowSpan, int columnSpan, string text, Brush fill)
        {
            System.Windows.Controls.Border border = new System.Windows.Controls.Border()
            {
                Background = fill,
                BorderBrush = System.Windows.Media.Brushes.White,
                BorderThickness = new System.Windows.Thickness(0, 0, 1, 1),
                Padding = new System.Windows.Thickness(4, 3, 4, 3),
                Child = new System.Windows.Controls.TextBlock() { Text = text, Foreground = System.Windows.Media.Brushes.White, FontWeight = System.Windows.FontWeights.Bold, TextAlignment = System.Windows.TextAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center }
            };
            System.Windows.Controls.Grid.SetRow(border, row);
            System.Windows.Controls.Grid.SetColumn(border, column);
            // Every caller in this file passes a span of 1.
            System.Windows.Controls.Grid.SetRowSpan(border, rowSpan);
            System.Windows.Controls.Grid.SetColumnSpan(border, columnSpan);
            _MetricsGrid.Children.Add(border);
        }

        /// <summary>
        /// Body cells draw only their right and bottom borders in ReportLineBrush, so neighbouring
        /// cells do not double the line.
        /// </summary>
        private void AddBodyCell(int row, int column, string text, Brush fill, Brush foreground, bool isBold, System.Windows.TextAlignment alignment)
        {
            System.Windows.Controls.Border border = new System.Windows.Controls.Border()
            {
                Background = fill,
                BorderBrush = ReportLineBrush,
                BorderThickness = new System.Windows.Thickness(0, 0, 1, 1),
                Padding = new System.Windows.Thickness(6, 2, 6, 2),
                Child = new System.Windows.Controls.TextBlock() { Text = text, Foreground = foreground, FontWeight = isBold ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal, TextAlignment = alignment }
            };
            System.Windows.Controls.Grid.SetRow(border, row);
            System.Windows.Controls.Grid.SetColumn(border, column);
            _MetricsGrid.Children.Add(border);
        }

        /// <summary>
        /// Builds the label of a step. A NaN start marks the initial step, which shows only its
        /// target. Otherwise "Opening" is used when the target is above the start and "Closing"
        /// otherwise, including equal values. For example, From 20 and To 50 become "Opening   20 →
        /// 50 %" when DisplaySetting.Sv leaves the values unchanged.
        /// </summary>
        private string GetStepName(StepTestStep step)
        {
            if (double.IsNaN(step.From)) return GetString("steptest_initial_label", "Initial") + "   (" + FormatValue(DisplaySetting.Sv(step.To), "0") + " %)";
            string direction = step.To > step.From ? GetString("steptest_opening_label", "Opening") : GetString("steptest_closing_label", "Closing");
            return direction + "   " + FormatValue(DisplaySetting.Sv(step.From), "0") + " → " + FormatValue(DisplaySetting.Sv(step.To), "0") + " %";
        }

        // Helper method (private) / ヘルパーメソッド(private)
        //-----------------------------------------------------------------------
    #region Helper method (private) / ヘルパーメソッド(private)

        private static void ClearGrid(Grid grid)
        {
            // Children, rows and columns are all cleared, leaving the grid empty for a full
            // rebuild.
            grid.Children.Clear();
            grid.RowDefinitions.Clear();
            grid.ColumnDefinitions.Clear();
        }

        private static void AddRows(Grid grid, int count)
        {
            for (int index = 0; index < count; index++)
            {
                // Auto height lets each row grow to fit wrapped header text, such as the two-line
                // current and compared headers.
                grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition() { Height = System.Windows.GridLength.Auto });
            }
        }

        private static string FormatValue(double value, string format)
        {
            // NaN and infinities show as "-". Other values use the invariant culture, so the
            // decimal mark is always a point. With format "0", 49.6 shows as "50".
            if (double.IsNaN(value) || double.IsInfinity(value)) return "-";
            return value.ToString(format, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Looks up a localised string. The default text is returned when the key is empty, when
        /// there is no controller or resource provider, when the lookup gives null or empty, or
        /// when it returns the key itself, which is treated as not found.
        /// </summary>
        private string GetString(string key, string defaultText)
        {
            if (string.IsNullOrEmpty(key)) return defaultText;
            string value = null;
            if (Controller != null && Controller.ResourceProvider != null)
            {
                value = Controller.ResourceProvider.GetString(key);
            }
            if (!string.IsNullOrEmpty(value) && value != key)
            {
                return value;
            }
            return defaultText;
        }

    #endregion Helper method / ヘルパーメソッド
    }
}
