/*
 * Handles the viewing side of the step-response chart. It builds the ChartDirector chart from the
 * current result and up to three compared saved results, and the user pans by dragging, zooms with
 * the wheel, resets with a double click and sets the height with a resize bar. Mouse handlers only
 * change the axis ranges and call RequestRedraw, which merges redraws through a one-shot timer.
 * Reading the device id sets the result directory, which fills the compare lists. Their selections
 * load the compared results and, for baseline tests, are remembered per device and test type for
 * the session. SaveReport first reads identification items from the device, then writes a PDF of
 * the shown chart or of the history.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ChartDirector;
using uDPI.Common;
using uDPI.DataTypes;

namespace DeviceASDXXXX.Controls
{
    /// <summary>
    /// Drawing and view (zoom, pan, height), compare list, device id and folders, valve information, PDF report.
    /// </summary>
    public partial class StepResponseChart : uDPI.Controls.Control
    {
        private List<StepTestResult> ShownResults
        {
            // Order is the current result, then the three compared ones. Empty slots are dropped,
            // so with only a current result the list has one entry.
            get { return new[] { _Current, _Previous, _Previous2, _Previous3 }.Where(r => r != null).ToList(); }
        }

        private string BaselineSessionKey
        {
            // Device "A1" with test type "FullStroke" gives "A1|FullStroke", so each device keeps
            // its own baseline per test.
            get { return _DeviceId + "|" + _TestType; }
        }

        private static void RegisterLegend(string name, int color, double width)
        {
            // Keys are unique by text and the list is static, shared by every instance. A width of
            // 0.4 becomes 1 and 2.6 becomes 3, so a key is at least one pixel wide.
            if (!string.IsNullOrEmpty(name) && !_LegendKeys.Exists(k => k.Text == name))
                _LegendKeys.Add(new LegendKey { Text = name, Color = color, Width = (int)Math.Max(1d, Math.Round(width)) });
        }

        private void RedrawChart()
        {
            if (_Viewer == null) return;
            // Auto view refits the axes to the data on every redraw; after a pan or zoom the
            // user's ranges are kept.
            if (_IsAutoView) UpdateAutoXRange();
            // Clearing first means the legend lists only keys added to _LegendKeys after this
            // point, not those left from an earlier draw.
            _LegendKeys.Clear();
            XYChart chart = BuildChartLines(_ChartWidth, _ChartHeight, _XMin, _XMax, _YMin, _YMax, 1d);
            LegendBox legend = chart.addLegend(80, 12, false, "Arial", 8);
            legend.setBackground(Chart.Transparent);
            foreach (LegendKey key in _LegendKeys) legend.addKey(key.Text, key.Color, key.Width);
            _Viewer.Chart = chart;
        }

        private void RequestRedraw()
        {
            // The timer is made once; its tick stops it before drawing, so it acts as a one-shot.
            if (_RedrawTimer == null)
            {
                _RedrawTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(RedrawIntervalMilliseconds) };
                _RedrawTimer.Tick += (s, e) => { _RedrawTimer.Stop(); RedrawChart(); };
            }
            // A request while the timer runs does not restart it, so a burst of mouse moves gives
            // one redraw per interval instead of one per event.
            if (!_RedrawTimer.IsEnabled) _RedrawTimer.Start();
        }

        private void ResetView()
        {
            _IsAutoView = true;
            UpdateAutoXRange();
        }

        /// <summary>
        /// Axes from the data: travel or input for the x-y tests, else the time of the longest shown result; pressures for the pressure tests.
        /// </summary>
        private void UpdateAutoXRange()
        {
            // Drive tests take x from the input range. Signature and Deb tests span -5 to 105. The
            // rest start at 0 and end at the longest shown sample time, at least 1, so with no
            // samples the range is 0 to 1.
            if (IsDrive) GetDriveInputRange(out _XMin, out _XMax);
            else if (IsSignature || IsDeb) { _XMin = -5d; _XMax = 105d; }
            else { _XMin = 0d; _XMax = Math.Max(1d, ShownResults.SelectMany(r => r.Samples).Select(s => s.Time).DefaultIfEmpty(0d).Max()); }
            // Signature, leak and drive tests take y from GetIpRange; the others use the fixed
            // defaults.
            if (IsSignature || IsLeak || IsDrive) GetIpRange(out _YMin, out _YMax);
            else { _YMin = DefaultYMin; _YMax = DefaultYMax; }
        }

        private void OnViewerMouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            // Only the left button starts a drag. The ranges at press time are the base that every
            // move is measured from, so the view does not drift.
            _IsDragging = e.Button == System.Windows.Forms.MouseButtons.Left;
            _DragStartPoint = e.Location;
            _DragXMin = _XMin; _DragXMax = _XMax; _DragYMin = _YMin; _DragYMax = _YMax;
        }

        /// <summary>
        /// Dragging moves both axes by the mouse travel over the plot area.
        /// </summary>
        private void OnViewerMouseMove(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            XYChart chart = _Viewer.Chart as XYChart;
            if (!_IsDragging || chart == null) return;
            PlotArea plot = chart.getPlotArea();
            // Pixels become axis units through the range per plot pixel. A 40 pixel move over a
            // 400 pixel plot showing 0 to 100 gives dx 10 and a new range of -10 to 90, so the
            // data follows the mouse. Math.Max keeps a collapsed plot from dividing by zero.
            double dx = (e.X - _DragStartPoint.X) * (_DragXMax - _DragXMin) / Math.Max(1, plot.getRightX() - plot.getLeftX());
            double dy = (e.Y - _DragStartPoint.Y) * (_DragYMax - _DragYMin) / Math.Max(1, plot.getBottomY() - plot.getTopY());
            _IsAutoView = false;
            _XMin = _DragXMin - dx; _XMax = _DragXMax - dx;
            // Screen y grows downward, so dy is added. Dragging 30 pixels down over a 300 pixel
            // plot showing 0 to 10 gives 1 to 11.
            _YMin = _DragYMin + dy; _YMax = _DragYMax + dy;
            RequestRedraw();
        }

        private void OnViewerMouseUp(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            _IsDragging = false;
        }

        /// <summary>
        /// Wheel up zooms in on both axes by 20 % around their middle, wheel down out.
        /// </summary>
        private void OnViewerMouseWheel(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            // Zoom keeps the midpoint: 0 to 100 becomes 10 to 90 on wheel up and -12.5 to 112.5 on
            // wheel down.
            double factor = e.Delta > 0 ? 0.8d : 1.25d;
            double xMid = (_XMin + _XMax) / 2d, yMid = (_YMin + _YMax) / 2d;
            _IsAutoView = false;
            _XMin = xMid - (xMid - _XMin) * factor; _XMax = xMid + (_XMax - xMid) * factor;
            _YMin = yMid - (yMid - _YMin) * factor; _YMax = yMid + (_YMax - yMid) * factor;
            RequestRedraw();
        }

        private void OnViewerMouseEnter(object sender, EventArgs e)
        {
            // Focusing on entry lets the hosted viewer take wheel events without a click first.
            _Viewer.Focus();
        }

        private void OnViewerDoubleClick(object sender, EventArgs e)
        {
            ResetView();
            // Draws at once instead of through the timer, so the reset shows immediately.
            RedrawChart();
        }

        private void OnResizeBarMouseMove(object sender, MouseEventArgs e)
        {
            FrameworkElement bar = sender as FrameworkElement;
            if (bar == null || !bar.IsMouseCaptured) return;
            // The new height is the start height plus the mouse travel since the press, never
            // below MinChartHeight. It is remembered per test type in _UserHeights.
            int height = (int)Math.Max(MinChartHeight, _ResizeStartHeight + e.GetPosition(this).Y - _ResizeStartY);
            _UserHeights[_TestType] = height;
            _ChartHeight = height;
            _Host.Height = height;
            _Viewer.Height = height;
            RequestRedraw();
        }

        private void OnResizeBarMouseUp(object sender, MouseButtonEventArgs e)
        {
            FrameworkElement bar = sender as FrameworkElement;
            if (bar != null) bar.ReleaseMouseCapture();
        }

        private static ScrollViewer FindHorizontalScrollViewer(DependencyObject element)
        {
            // Starts at the parent, so the element itself is not tested. Returns the nearest
            // ancestor ScrollViewer whose horizontal bar is not disabled, or null.
            for (DependencyObject parent = element == null ? null : VisualTreeHelper.GetParent(element); parent != null; parent = VisualTreeHelper.GetParent(parent))
            {
                ScrollViewer viewer = parent as ScrollViewer;
                if (viewer != null && viewer.HorizontalScrollBarVisibility != ScrollBarVisibility.Disabled) return viewer;
            }
            return null;
        }

        /// <summary>
        /// Fills the compare lists with the saved results other than the current one and selects the given file in the first.
        /// </summary>
        private void RefreshCompareList(string selectedFile)
        {
            // Nothing happens until the device directory is known.
            if (_CompareComboBox == null || string.IsNullOrEmpty(_Directory)) return;
            List<string> files;
            // A listing failure is logged and the lists keep their old items.
            try { files = StepTestResult.ListFiles(_Directory, _TestType); }
            catch (Exception ex) { if (_Log != null) _Log.Warning("StepResponseChart :: RefreshCompareList : " + ex.Message); return; }
            string current = _Current == null ? null : _Current.FilePath;
            files = files.Where(f => !string.Equals(f, current, StringComparison.OrdinalIgnoreCase)).ToList();
            // The flag makes OnCompareSelectionChanged ignore the selection events fired while
            // items are cleared and refilled; LoadCompared then runs once at the end.
            _IsUpdatingCompareList = true;
            try
            {
                foreach (ComboBox box in new[] { _CompareComboBox, _CompareComboBox2, _CompareComboBox3 }.Where(b => b != null))
                {
                    // The first list takes the requested file; the others keep what they had
                    // selected before being refilled.
                    string selected = box == _CompareComboBox ? selectedFile : SelectedFile(box);
                    box.Items.Clear();
                    box.Items.Add(new ComboBoxItem { Content = GetString("steptest_compare_none_label", "(none)") });
                    foreach (string file in files)
                    {
                        DateTime? time = StepTestResult.GetFileTime(file, _TestType);
                        // Entries show the file's test time when it can be read, else the file
                        // name. The full path goes in Tag for SelectedFile.
                        box.Items.Add(new ComboBoxItem { Content = time.HasValue ? time.Value.ToString("yyyy-MM-dd HH:mm:ss") : Path.GetFileName(file), Tag = file, ToolTip = file });
                    }
                    // Item 0 is "(none)", so the file at index i sits at i + 1. An absent file
                    // gives FindIndex -1, hence index 0.
                    box.SelectedIndex = Math.Max(0, files.FindIndex(f => string.Equals(f, selected, StringComparison.OrdinalIgnoreCase)) + 1);
                }
            }
            finally { _IsUpdatingCompareList = false; }
            LoadCompared();
        }

        private static string SelectedFile(ComboBox box)
        {
            ComboBoxItem item = box == null ? null : box.SelectedItem as ComboBoxItem;
            return item == null ? null : item.Tag as string;
        }

        private static StepTestResult LoadFile(string file)
        {
            // "(none)" has no Tag, so it loads nothing and clears that slot.
            return file == null ? null : StepTestResult.Load(file);
        }

        private void LoadCompared()
        {
            _Previous = LoadFile(SelectedFile(_CompareComboBox));
            _Previous2 = LoadFile(SelectedFile(_CompareComboBox2));
            _Previous3 = LoadFile(SelectedFile(_CompareComboBox3));
        }

        private void OnCompareSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_IsUpdatingCompareList) return;
            LoadCompared();
            // Only the first list is the baseline. It is stored under BaselineSessionKey so
            // SetDeviceId selects it again.
            if (UsesBaseline && _DeviceId != null && sender == _CompareComboBox) _SessionBaselines[BaselineSessionKey] = SelectedFile(_CompareComboBox);
            UpdateTables();
            RedrawChart();
        }

        private void ReadDeviceId()
        {
            if (Controller == null) return;
            Controller.ReadAsync(new OperationContext { OperationMode = OperationMode.Normal }, new DpiList<ReadSpecifier>(new ReadSpecifier("Device_Id")), results =>
            {
                ReadResult id = results.Find(r => r.Name == "Device_Id");
                // The result is posted to the dispatcher so the id and lists are set on the
                // control's thread; a bad or empty read leaves the id unset.
                if (id != null && !id.IsStatusBad() && id.GetValue() != null)
                    Dispatcher.BeginInvoke(new Action(() => SetDeviceId(id.GetValue().ToString())));
            });
        }

        private void SetDeviceId(string deviceId)
        {
            _DeviceId = deviceId;
            // The directory must be set before the lists refresh, since RefreshCompareList returns
            // while it is empty.
            _Directory = StepTestResult.GetDirectory(deviceId, _TestType);
            string baseline;
            RefreshCompareList(UsesBaseline && _SessionBaselines.TryGetValue(BaselineSessionKey, out baseline) ? baseline : null);
            RefreshResultList(null);
        }

        private void OpenFolder()
        {
            if (!string.IsNullOrEmpty(_Directory) && Directory.Exists(_Directory)) System.Diagnostics.Process.Start(_Directory);
        }

        private string GetValveInformationDirectory()
        {
            return _DeviceId == null ? null : StepTestResult.GetDiagnosticsDirectory(_DeviceId);
        }

        private ValveInformation LoadValveInformation()
        {
            return ValveInformation.Load(GetValveInformationDirectory());
        }

        private void EditValveInformation()
        {
            if (UsesTabs) SelectTab(TabValve);
        }

        /// <summary>
        /// "FullStroke" gives "Full Stroke test".
        /// </summary>
        private string GetEnglishTestName()
        {
            // A space goes only where a lowercase letter meets an uppercase one, so "IPCheck"
            // gives "IPCheck test" and a null type gives " test".
            return Regex.Replace(_TestType ?? string.Empty, "(?<=[a-z])(?=[A-Z])", " ") + " test";
        }

        /// <summary>
        /// Reads the device's identification, then writes the PDF of the shown result and the compared ones where the user picks.
        /// </summary>
        private void SaveReport()
        {
            if (_Current == null || Controller == null) return;
            // The read runs first and the dialog opens in its callback on the dispatcher, so the
            // report holds the values just read.
            Controller.ReadAsync(new OperationContext { OperationMode = OperationMode.Normal }, new DpiList<ReadSpecifier>(ReportItems.Select(i => new ReadSpecifier(i))),
                results => Dispatcher.BeginInvoke(new Action(() => SaveReport(results))));
        }

        private void SaveReport(DpiList<ReadResult> results)
        {
            Func<string, string> value = name =>
            {
                ReadResult r = results == null ? null : results.Find(x => x.Name == name);
                // Missing, bad or null readings become empty strings, so a failed read still gives
                // a report.
                return r == null || r.IsStatusBad() || r.GetValue() == null ? string.Empty : r.GetValue().ToString();
            };
            // A history report is named with the current time and a single report with the
            // result's start time, both as yyyyMMdd_HHmmss after the test type.
            Microsoft.Win32.SaveFileDialog dialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "PDF (*.pdf)|*.pdf",
                InitialDirectory = _Directory,
                FileName = _TestType + (_IsHistory ? "History_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") : "_" + _Current.StartTime.ToString("yyyyMMdd_HHmmss")) + ".pdf"
            };
            if (dialog.ShowDialog() != true) return;
            // Every report item after the first four is joined with " / " into Revisions.
            StepTestReportInfo info = new StepTestReportInfo
            {
                TestName = GetEnglishTestName(),
                Tag = value("Tag"),
                LongTag = value("LongTag"),
                Descriptor = value("Descriptor"),
                DeviceId = _DeviceId ?? value("Device_Id"),
                Revisions = string.Join(" / ", ReportItems.Skip(4).Select(value).ToArray()),
                Valve = LoadValveInformation(),
                Notes = GetReportNotes()
            };
            try
            {
                // The history report: every saved result against the baseline chosen in the first compare list.
                if (_IsHistory) new StepTestReport(HistoryReportData.Load(StepTestResult.ListFiles(_Directory, _TestType), SelectedFile(_CompareComboBox)), info, null).SaveHistory(dialog.FileName, null, null);
                else using (System.Drawing.Image chart = System.Drawing.Image.FromStream(new MemoryStream(_Viewer.Chart.makeChart(Chart.PNG))))
                {
                    // The image is rendered from the viewer's current chart, so the PDF shows the
                    // present zoom and pan; it is disposed after saving.
                    new StepTestReport(_Current, _Previous, _Previous2, info, null).Save(dialog.FileName, chart);
                }
                SetStatus(GetString("steptest_report_saved_label", "Report saved") + " : " + dialog.FileName, false);
            }
            catch (Exception ex)
            {
                // Any failure while writing is shown as an error status instead of being thrown.
                SetStatus(ex.Message, true);
            }
        }
    }
}
