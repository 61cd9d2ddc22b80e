/*
 * Shows a valve test live while it is acquired and after it ends: a ChartDirector WinForms chart
 * viewer hosted in WPF, with compare selectors, command buttons, a result table and a status line.
 * Acquisition code calls BeginTest, then AddStep, AddSteps or AddSample any number of times, then
 * EndTest. Each of these copies its input on the calling thread and applies it through InvokeOnUi,
 * so _Current and the visuals change only on the dispatcher thread. Initialize derives the test
 * type from the definition name before building the layout, because that type decides which
 * compare boxes, checkboxes and baseline rules exist. Window size changes and the drag bar below
 * the chart size the viewer, and a height the user set for the test type wins over the fitted one.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ChartDirector;
using uDPI.Configuration;
using uDPI.Controls;
using drawing = System.Drawing;
using wcontrols = System.Windows.Controls;
using wmedia = System.Windows.Media;
using wpfMessageBox = System.Windows.MessageBox;

namespace DeviceASDXXXX.Controls
{
    public partial class StepResponseChart : uDPI.Controls.Control
    {
        /// <summary>
        /// The constructor registers this code with ChartDirector before any chart of this control
        /// is drawn.
        /// </summary>
        private const string ChartLicenseKey = "YOUR-CHARTDIRECTOR-LICENSE-CODE";

        // Plot area inside the chart.
        private const int PlotLeft = 55;
        private const int PlotTop = 30;
        private const int PlotRightMargin = 25;
        private const int PlotBottomMargin = 45;

        /// <summary>
        /// Lower bounds applied in ResizeToWindow: a window leaving only 300 px of width still gets
        /// a 500 px wide chart.
        /// </summary>
        private const int MinChartWidth = 500;
        private const int MinChartHeight = 220;
        private const int MaxChartHeight = 3000;

        /// <summary>
        /// Static, so the "Show readings" choice is shared by every instance of this control and
        /// survives rebuilding it; each new checkbox starts from the current value.
        /// </summary>
        private static bool _ShowReadingPoints;

        // Height drag with the bar below the chart.
        private double _ResizeStartY;
        /// <summary>
        /// Set in OnResizeBarMouseDown: the mouse Y in this control's coordinates and the chart
        /// height at the start of the drag.
        /// </summary>
        private int _ResizeStartHeight;

        // Space kept free below and right of the chart when it follows the window size.
        private const int WindowBottomReserve = 90;
        /// <summary>
        /// Subtracted in ResizeToWindow, together with the host's X offset, from the width
        /// available to the chart.
        /// </summary>
        private const int WindowRightReserve = 25;

        /// <summary>
        /// Default vertical range held in _YMin and _YMax until the view changes.
        /// </summary>
        private const double DefaultYMin = -5d;
        private const double DefaultYMax = 110d;
        private const double MinXRange = 1d;
        private const double MinYRange = 2d;

        /// <summary>
        /// Colours are ChartDirector 0xRRGGBB integers.
        /// </summary>
        private const int CurrentPvColor = 0x1F5FBF;
        private const int CurrentSvColor = 0xE03030;
        private const int PreviousPvColor = 0x7A8CA8;
        private const int PreviousSvColor = 0xE8A0A0;
        private const int StepMarkColor = 0xB0B0B0;

        private Button _ReportButton;

        private WinChartViewer _Viewer;
        private WindowsFormsHostExtended _Host;
        private ComboBox _CompareComboBox;
        private Grid _MetricsGrid;
        private TextBlock _TableNote;
        private StackPanel _VerdictPanel;

        /// <summary>
        /// Public test type names compared with _TestType, which Initialize derives from the
        /// definition name.
        /// </summary>
        public const string PstTestType = "PST";
        public const string SignatureTestType = "Signature";

        private bool IsSignature
        {
            get { return _TestType == SignatureTestType; }
        }

        private bool IsDeb
        {
            get { return _TestType == "DynamicErrorBand"; }
        }

        private bool IsLeak
        {
            get { return _TestType == "LeakTest"; }
        }

        private bool IsDrive
        {
            get { return _TestType == "DriveSignal"; }
        }

        private bool IsResolution
        {
            get { return _TestType == "ResolutionDeadband"; }
        }

        /// <summary>
        /// True for any of the five test types checked above; with StandaloneFeatures.Enabled it
        /// decides whether a third compare box is built.
        /// </summary>
        private bool IsValueTable
        {
            get { return IsSignature || IsDeb || IsLeak || IsDrive || IsResolution; }
        }

        /// <summary>
        /// For these types the first compare box is labelled as the baseline with its text left
        /// aligned, and EndTest keeps the session baseline as the compare selection instead of the
        /// previous result.
        /// </summary>
        private bool UsesBaseline
        {
            get { return IsLeak || IsDrive || _IsHistory; }
        }

        private bool HasThreeCompares
        {
            get { return StandaloneFeatures.Enabled && IsValueTable; }
        }

        /// <summary>
        /// Stays "FullStroke" when Initialize gets no ChartControlDefinition.
        /// </summary>
        private string _TestType = "FullStroke";
        /// <summary>
        /// True only for the signature history chart; Initialize then also sets _TestType to the
        /// signature type, so every IsSignature branch applies to it too.
        /// </summary>
        private bool _IsHistory;
        private string _TestName = string.Empty;
        /// <summary>
        /// Used as the first viewer size when the definition gives no positive value;
        /// ResizeToWindow replaces both once the window is known.
        /// </summary>
        private int _ChartWidth = 840;
        private int _ChartHeight = 320;
        private bool _IsAutoView = true;
        private double _YMin = DefaultYMin;
        private double _YMax = DefaultYMax;

        // Drawing colours.
        private const int RisingColor = 0x1F5FBF;
        private const int FallingColor = 0xE07020;
        private const int PreviousRisingColor = 0x7A8CA8;
        private const int PreviousFallingColor = 0xE8B890;

        private const int Previous2RisingColor = 0x3A9A6A;
        private const int Previous2FallingColor = 0xB07ACC;

        private const int Previous3RisingColor = 0x8B5A2B;
        private const int Previous3FallingColor = 0xD4A017;

        private const int IdealLineColor = 0x2E9E44;

        // Checkbox : also show the extra values of the DTM (table and PDF report).
        private CheckBox _AllValuesCheckBox;

        private const int LeakWindowColor = 0xEEE8F8;
        private const int Out1Color = 0x148F8F;
        private const int IpColor = 0xB07ACC;
        private const int SupplyColor = 0x888888;
        private const int Out2Color = 0xC8A000;

        private StackPanel _ResultsPanel;
        private TextBlock _StatusText;
        private Window _Window;
        private bool _IsUpdatingCompareList;
        private WrapPanel _CompareBar;

        private string _DeviceId;
        private string _Directory;

        /// <summary>
        /// _Current is the test drawn: a fresh result built in BeginTest that collects steps and
        /// samples, replaced by the finished result given to EndTest. EndTest uses _Previous's
        /// FilePath as the compare selection when no session baseline applies.
        /// </summary>
        private StepTestResult _Current;
        private StepTestResult _Previous;
        private StepTestResult _Previous2;
        private ComboBox _CompareComboBox2;
        private StepTestResult _Previous3;
        private ComboBox _CompareComboBox3;
        private StackPanel _DiagnosisPanel;

        /// <summary>
        /// _TestRunning is true from BeginTest to EndTest; _TestNotice holds the text of
        /// ShowMessage, cleared by BeginTest and shown by AddSample in front of each progress line.
        /// </summary>
        private bool _TestRunning;
        private double _PlannedDuration;
        private string _TestNotice;

        // Shown time range (X axis of the time charts).
        private double _XMin = 0;
        private double _XMax = 0;

        // Drag panning.
        private bool _IsDragging = false;
        private System.Drawing.Point _DragStartPoint;
        private double _DragXMin;
        private double _DragXMax;
        private double _DragYMin;
        private double _DragYMax;

        /// <summary>
        /// Dispose stops _RedrawTimer; AddStep, AddSteps and AddSample call RequestRedraw rather
        /// than RedrawChart.
        /// </summary>
        private const int RedrawIntervalMilliseconds = 150;
        private System.Windows.Threading.DispatcherTimer _RedrawTimer;

        // Tabs.
        private const int TabInputs = 0;
        /// <summary>
        /// Indexes of the tab pages; with tabs, ResizeToWindow only resizes while TabGraph is
        /// selected.
        /// </summary>
        private const int TabGraph = 1;
        private const int TabAnalyzed = 2;
        private const int TabValve = 3;
        private const int TabNotes = 4;
        private readonly List<Border> _TabHeaders = new List<Border>();
        private readonly List<FrameworkElement> _TabPages = new List<FrameworkElement>();
        private int _SelectedTab;
        private StackPanel _InputsHost;
        private UIElement _MovedInputs;
        private Grid _InputsInfoGrid;
        private ValveInformationEditor _ValveEditor;
        private wcontrols.TextBox _NotesBox;
        private TextBlock _NotesInfo;
        private string _NotesFile;
        private bool _NotesChanged;

        // Result to show : the final result of the last test OR a previously saved one.
        private ComboBox _ResultComboBox;
        private bool _IsUpdatingResultList;
        private bool _IsSavedResultShown;

        // Repeat : run a number of successive tests without pressing the run button again
        // for each one.
        private CheckBox _ReadSvCheckBox;
        private ComboBox _RepeatComboBox;
        private int _RepeatTotal = 1;
        private TextBlock _RepeatStatusText;
        private Button _RepeatStopButton;
        private string _RepeatEventName;
        private bool _RepeatActive;
        private bool _RepeatStopAfterRun;
        private bool _RepeatAwaitingStart;
        private int _RepeatIndex;
        private readonly List<StepTestResult> _RepeatResults = new List<StepTestResult>();
        private List<StepTestResult> _LastRepeatResults;
        private int _LastRepeatTotal;
        private System.Windows.Threading.DispatcherTimer _RepeatTimer;
        private int _RepeatWaitCount;
        private Button _RepeatShowButton;
        private Window _RepeatWindow;
        private StackPanel _HeaderButtons;
        private Grid _HeaderGrid;

        public StepResponseChart()
        {
            // Done in the constructor so the license is set before Initialize builds and draws the
            // chart.
            Chart.setLicenseCode(ChartLicenseKey);
        }

        #region Configuration values

        /// <summary>
        /// Reads the size and test type from the definition, builds the controls, draws an empty
        /// view and subscribes to load and setting events.
        /// </summary>
        public override void Initialize()
        {
            base.Initialize();

            // Definition may be another type or null; the default size and type then stay and
            // BuildLayout gets null, giving an empty title.
            ChartControlDefinition chartDefinition = Definition as ChartControlDefinition;

            if (chartDefinition != null)
            {
                // A zero or negative width or height keeps the field default.
                if (chartDefinition.Width > 0)
                    _ChartWidth = chartDefinition.Width;

                if (chartDefinition.Height > 0)
                    _ChartHeight = chartDefinition.Height;

                // E.g. "SignatureHistoryChart" gives "SignatureHistory", which sets _IsHistory and
                // then becomes "Signature"; this must happen before BuildLayout, which reads
                // IsSignature, UsesBaseline and HasThreeCompares.
                _TestType = GetTestType(chartDefinition.Name);
                // The history chart shows the saved valve signature results against a baseline.
                _IsHistory = _TestType == SignatureTestType + "History";
                if (_IsHistory) _TestType = SignatureTestType;
            }

            BuildLayout(chartDefinition);
            ResetView();
            UpdateTables();
            RedrawChart();

            // The static DisplaySetting and UnitSetting events hold this control until Dispose
            // removes these handlers.
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
            DisplaySetting.Changed += OnDisplaySettingChanged;
            UnitSetting.Changed += OnUnitSettingChanged;

            ReadDeviceId();
        }

        protected override void Dispose(bool disposable)
        {
            // Removes the load, setting and viewer handlers attached in Initialize and BuildLayout
            // before the viewer is released.
            if (disposable)
            {
                DisplaySetting.Changed -= OnDisplaySettingChanged;
                UnitSetting.Changed -= OnUnitSettingChanged;
                Loaded -= OnLoaded;
                Unloaded -= OnUnloaded;
                // Drops the window's SizeChanged handler so the window no longer calls back into
                // this control.
                DetachWindow();

                // Saves pending notes before the control is torn down.
                SaveNotesIfChanged();

                if (_RedrawTimer != null) _RedrawTimer.Stop();

                DisposeMovedInputs();

                // Handlers are removed before Dispose, and the field is set to null so later code
                // sees no viewer.
                if (_Viewer != null)
                {
                    _Viewer.MouseDown -= OnViewerMouseDown;
                    _Viewer.MouseMove -= OnViewerMouseMove;
                    _Viewer.MouseUp -= OnViewerMouseUp;
                    _Viewer.MouseWheel -= OnViewerMouseWheel;
                    _Viewer.MouseEnter -= OnViewerMouseEnter;
                    _Viewer.DoubleClick -= OnViewerDoubleClick;
                    _Viewer.Dispose();
                    _Viewer = null;
                }
            }

            base.Dispose(disposable);
        }

        #endregion

        #region Public API

        // Called at the start of an acquisition.
        public void BeginTest(StepTestResult result, double plannedDuration)
        {
            InvokeOnUi(delegate()
            {
                _Current = new StepTestResult(result.TestType, result.StartTime, result.HoldTime, result.DeviceId);
                _Current.Conditions = result.Conditions;
                _Current.PlannedDuration = result.PlannedDuration;
                // The plannedDuration argument is kept separately from the result's own
                // PlannedDuration.
                _PlannedDuration = plannedDuration;
                _TestNotice = null;
                _TestRunning = true;

                // The report stays disabled while the test runs; EndTest enables it again.
                if (_ReportButton != null) _ReportButton.IsEnabled = false;

                ResetView();
                UpdateTables();

                // With tabs the live test replaces any saved result shown and the graph tab comes
                // to the front.
                if (UsesTabs)
                {
                    _IsSavedResultShown = false;
                    SelectTab(TabGraph);
                }

                OnRepeatBegin();

                UpdateResultSelection();
                // The status shows the running text plus the repeat suffix until samples arrive
                // and AddSample replaces it.
                SetStatus(GetString("steptest_running_label", "Test is running...") + RepeatStatusSuffix(), false);
                RedrawChart();
            });
        }

        /// <summary>
        /// Copies the step on the caller's thread so later changes to the caller's object never
        /// reach the chart; only Time, From, To and IsRamp are copied.
        /// </summary>
        public void AddStep(StepTestStep step)
        {
            StepTestStep copy = new StepTestStep();

            copy.Time = step.Time;
            copy.From = step.From;
            copy.To = step.To;
            copy.IsRamp = step.IsRamp;

            InvokeOnUi(delegate()
            {
                // Steps arriving before BeginTest, with no current result, are dropped.
                if (_Current != null)
                {
                    _Current.Steps.Add(copy);
                    RequestRedraw();
                }
            });
        }

        /// <summary>
        /// Adds several steps at once : one redraw instead of one per step.
        /// </summary>
        public void AddSteps(IEnumerable<StepTestStep> steps)
        {
            // The sequence is enumerated and copied on the calling thread, then added in one block
            // with a single redraw request.
            List<StepTestStep> copies = new List<StepTestStep>();

            foreach (StepTestStep step in steps)
            {
                StepTestStep copy = new StepTestStep();

                copy.Time = step.Time;
                copy.From = step.From;
                copy.To = step.To;
                copy.IsRamp = step.IsRamp;

                copies.Add(copy);
            }

            InvokeOnUi(delegate()
            {
                if (_Current != null)
                {
                    _Current.Steps.AddRange(copies);
                    RequestRedraw();
                }
            });
        }

        /// <summary>
        /// Informational text is ignored while the device's test session runs, so it never
        /// overwrites progress; with no Device it is always shown.
        /// </summary>
        public void ShowInfo(string text)
        {
            InvokeOnUi(delegate()
            {
                StepTestSession session = (Device == null) ? null : StepTestSession.Get(Device);

                if ((session == null) || (!session.IsRunning))
                    SetStatus(text, false);
            });
        }

        /// <summary>
        /// The notice stays in front of every progress line AddSample writes until the next
        /// BeginTest clears it.
        /// </summary>
        public void ShowMessage(string text, bool isWarning)
        {
            InvokeOnUi(delegate()
            {
                _TestNotice = text;
                SetStatus(text, isWarning);
            });
        }

        // Called for each acquired sample.
        public void AddSample(StepTestSample sample)
        {
            // Copied field by field on the caller's thread before being queued to the UI thread.
            StepTestSample copy = new StepTestSample();

            copy.Time = sample.Time;
            copy.Target = sample.Target;
            copy.Sv = sample.Sv;
            copy.Pv = sample.Pv;
            copy.Pressure = sample.Pressure;
            copy.Supply = sample.Supply;
            copy.Out2 = sample.Out2;
            copy.Ip = sample.Ip;

            InvokeOnUi(delegate()
            {
                // Samples arriving before BeginTest are dropped.
                if (_Current == null)
                    return;

                _Current.Samples.Add(copy);

                // Real average time between acquisitions.
                int count = _Current.Samples.Count;
                // The sample's time divided by the number of intervals between readings: at 12.0 s
                // with 25 readings the average is 12 / 24 = 0.5 s; with a single reading it is NaN
                // and formatted by FormatValue.
                double averageInterval = (count > 1) ? (copy.Time / (count - 1)) : double.NaN;

                // The elapsed time uses the invariant culture, so its decimal separator is "."
                // whatever the display language.
                string progress = string.Format(GetString("steptest_progress_label", "Test is running : {0} s, {1} readings ({2} s / reading)"),
                                                copy.Time.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture),
                                                count,
                                                FormatValue(averageInterval, "0.00"));

                // With a notice, the status keeps the notice first and is shown in warning style;
                // without one it is the plain progress text.
                SetStatus(string.IsNullOrEmpty(_TestNotice) ? progress : _TestNotice + "   " + progress,
                          !string.IsNullOrEmpty(_TestNotice));

                RequestRedraw();
            });
        }

        // Called once the test is over.
        public void EndTest(StepTestResult result, string savedPath, string message, bool isWarning)
        {
            // Marks the test finished, takes the final result, refreshes the saved lists or shows
            // the message, then hands over to the repeat logic.
            InvokeOnUi(delegate()
            {
                _TestRunning = false;

                UpdateResultSelection();

                if (_ReportButton != null) _ReportButton.IsEnabled = true;

                // With a null result the live result built from samples stays as _Current.
                if (result != null)
                {
                    _Current = result;

                    // The result's device id is adopted only when none is known yet.
                    if ((!string.IsNullOrEmpty(result.DeviceId)) && (_DeviceId == null))
                        SetDeviceId(result.DeviceId);
                }

                // A saved path means a file was written: both lists are refreshed with it;
                // otherwise the message, or an empty text, is shown.
                if (!string.IsNullOrEmpty(savedPath))
                {
                    // Baseline test (leak, drive signal) : the comparison stays on the
                    // test chosen as baseline, the new test never becomes it.
                    string baselinePath;

                    // Falls back to the previous compare file when the type uses no baseline, no
                    // device is known or the session has no baseline entry.
                    if ((!UsesBaseline) || (_DeviceId == null) ||
                        (!_SessionBaselines.TryGetValue(BaselineSessionKey, out baselinePath)))
                    {
                        baselinePath = (_Previous == null) ? null : _Previous.FilePath;
                    }

                    RefreshCompareList(baselinePath);
                    RefreshResultList(savedPath);
                    SetStatus(GetString("steptest_saved_label", "Saved") + " : " + savedPath, false);
                }
                else
                {
                    SetStatus(message ?? string.Empty, isWarning);
                }

                UpdateTables();
                RedrawChart();

                // Runs after tables and chart are updated, so repeat handling sees the final
                // display of this run.
                OnRepeatEnd(result, savedPath);
            });
        }

        #endregion

        #region Test name and layout

        // Derived from the control name : a trailing "Chart" is removed
        // (StepTestChart -> StepTest).
        public static string GetTestType(string controlName)
        {
            // E.g. null or empty gives "StepTest", "LeakTestChart" gives "LeakTest", and "Chart"
            // alone or "LeakTest" stay unchanged.
            if (string.IsNullOrEmpty(controlName))
                return "StepTest";

            // Ordinal comparison is case sensitive, so "LeakTestchart" is returned unchanged.
            if (!controlName.EndsWith("Chart", StringComparison.Ordinal) || controlName.Length <= "Chart".Length)
                return controlName;

            return controlName.Substring(0, controlName.Length - "Chart".Length);
        }

        private void InvokeOnUi(Action action)
        {
            // On the UI thread the action runs at once; from other threads it is queued without
            // waiting, so the caller returns before it runs.
            if (Dispatcher.CheckAccess())
            {
                action();
                return;
            }

            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, action);
        }

        /// <summary>
        /// Builds the control tree top to bottom: title, compare bar, chart host, height bar,
        /// results and status; with tabs the title is left out and BuildTabs rearranges the parts.
        /// </summary>
        private void BuildLayout(ChartControlDefinition chartDefinition)
        {
            StackPanel root = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };

            // Looks up the label as a string key, falling back to the label itself.
            string title = (chartDefinition == null) ? string.Empty : GetString(chartDefinition.Label, chartDefinition.Label);
            _TestName = title;

            TextBlock titleBlock = new TextBlock
            {
                Text = title,
                FontWeight = System.Windows.FontWeights.Bold,
                Foreground = wmedia.Brushes.White,
                Background = new SolidColorBrush(wmedia.Color.FromRgb(17, 158, 218)),
                Padding = new Thickness(5, 3, 5, 3)
            };

            if (!UsesTabs)
                root.Children.Add(titleBlock);

            // Compare selection and commands.
            WrapPanel compareBar = new WrapPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 4, 0, 4),
                MaxWidth = _ChartWidth
            };
            // Kept so ResizeToWindow can set MaxWidth, making the bar wrap at the chart width.
            _CompareBar = compareBar;

            compareBar.Children.Add(CreateLabel(UsesBaseline ? GetString("history_baseline_label", "Baseline test")
                                                             : GetString("steptest_compare_label", "Compare with"), 0));

            _CompareComboBox = new ComboBox
            {
                MinWidth = 230,
                FontSize = 14,
                Padding = new Thickness(6, 3, 6, 3),
                VerticalContentAlignment = VerticalAlignment.Center,
                HorizontalContentAlignment = UsesBaseline ? HorizontalAlignment.Left : HorizontalAlignment.Center,
                ToolTip = GetString("steptest_compare_help", "Saved result drawn as dashed lines")
            };
            _CompareComboBox.SelectionChanged += OnCompareSelectionChanged;
            compareBar.Children.Add(_CompareComboBox);

            // Signature charts always get a second compare box; other value table types get it
            // only when three compares are enabled.
            if (IsSignature || HasThreeCompares)
            {
                compareBar.Children.Add(CreateLabel(GetString("steptest_compare2_label", "and"), 6));

                _CompareComboBox2 = new ComboBox
                {
                    MinWidth = 230,
                    FontSize = 14,
                    Padding = new Thickness(6, 3, 6, 3),
                    VerticalContentAlignment = VerticalAlignment.Center,
                    HorizontalContentAlignment = HorizontalAlignment.Center,
                    ToolTip = GetString("steptest_compare2_help", "Second saved result drawn as dash dot lines")
                };
                _CompareComboBox2.SelectionChanged += OnCompareSelectionChanged;
                compareBar.Children.Add(_CompareComboBox2);
            }

            // The third box exists only when three compares are enabled; it shares the selection
            // handler of the other two.
            if (HasThreeCompares)
            {
                compareBar.Children.Add(CreateLabel(GetString("steptest_compare2_label", "and"), 6));

                _CompareComboBox3 = new ComboBox
                {
                    MinWidth = 230,
                    FontSize = 14,
                    Padding = new Thickness(6, 3, 6, 3),
                    VerticalContentAlignment = VerticalAlignment.Center,
                    HorizontalContentAlignment = HorizontalAlignment.Center,
                    ToolTip = "Third saved result drawn as dotted lines"
                };
                _CompareComboBox3.SelectionChanged += OnCompareSelectionChanged;
                compareBar.Children.Add(_CompareComboBox3);
            }

            compareBar.Children.Add(CreateButton(GetString("steptest_open_folder_label", "Open folder"),
                                                 GetString("steptest_open_folder_help", "Open the folder of the saved results"),
                                                 delegate { OpenFolder(); }));

            _ReportButton = CreateButton(GetString("steptest_report_label", "Save report (PDF)"),
                                         GetString("steptest_report_help", "Save the test of this window as a PDF report. The compared result is included when one is selected."),
                                         delegate { SaveReport(); });
            compareBar.Children.Add(_ReportButton);

            Button valveButton = CreateButton(GetString("steptest_valve_info_label", "Valve information"),
                                              GetString("steptest_valve_info_help", "Enter the control valve information shown in the PDF report. Leave it empty to leave the section out."),
                                              delegate { EditValveInformation(); });
            // Hidden when tabs are used.
            valveButton.Visibility = UsesTabs ? Visibility.Collapsed : Visibility.Visible;
            compareBar.Children.Add(valveButton);

            compareBar.Children.Add(CreateButton(GetString("trend_reset_label", "Reset"),
                                                 GetString("steptest_reset_help", "Show the whole test"),
                                                 delegate
                                                 {
                                                     ResetView();
                                                     RedrawChart();
                                                 }));

            CheckBox pointsCheckBox = new CheckBox
            {
                Content = GetString("steptest_show_points_label", "Show readings"),
                ToolTip = GetString("steptest_show_points_help", "Mark the real readings with points on the curves (window and PDF report)"),
                IsChecked = _ShowReadingPoints,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(12, 2, 0, 2)
            };
            pointsCheckBox.Checked += delegate
            {
                _ShowReadingPoints = true;
                RedrawChart();
            };
            pointsCheckBox.Unchecked += delegate
            {
                _ShowReadingPoints = false;
                RedrawChart();
            };
            compareBar.Children.Add(pointsCheckBox);

            // Reads and writes the shared KeyIndicators.ShowExtra flag and is visible only for the
            // dynamic error band type; toggling it refreshes the tables.
            _AllValuesCheckBox = new CheckBox
            {
                Content = GetString("steptest_extra_values_label", "Show DTM extra values"),
                ToolTip = GetString("steptest_extra_values_help", "Unchecked : only the values of Fisher ValveLink. Checked : also the values of the DTM (table and PDF report)."),
                IsChecked = KeyIndicators.ShowExtra,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(12, 2, 0, 2),
                Visibility = IsDeb ? Visibility.Visible : Visibility.Collapsed
            };
            _AllValuesCheckBox.Checked += delegate
            {
                KeyIndicators.ShowExtra = true;
                UpdateTables();
            };
            _AllValuesCheckBox.Unchecked += delegate
            {
                KeyIndicators.ShowExtra = false;
                UpdateTables();
            };
            compareBar.Children.Add(_AllValuesCheckBox);

            compareBar.Children.Add(new TextBlock
            {
                Text = GetString("steptest_mouse_help", "Wheel : zoom (both axes)   Drag : move   Double click : reset   Bar below the chart : height"),
                Foreground = wmedia.Brushes.Gray,
                FontSize = 10,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(12, 0, 0, 0)
            });

            root.Children.Add(compareBar);

            // Chart.
            _Viewer = new WinChartViewer();
            _Viewer.Width = _ChartWidth;
            _Viewer.Height = _ChartHeight;
            _Viewer.Cursor = System.Windows.Forms.Cursors.SizeAll;
            _Viewer.MouseDown += OnViewerMouseDown;
            _Viewer.MouseMove += OnViewerMouseMove;
            _Viewer.MouseUp += OnViewerMouseUp;
            _Viewer.MouseWheel += OnViewerMouseWheel;
            _Viewer.MouseEnter += OnViewerMouseEnter;
            _Viewer.DoubleClick += OnViewerDoubleClick;

            _Host = new WindowsFormsHostExtended
            {
                Width = _ChartWidth,
                Height = _ChartHeight,
                Child = _Viewer,
                HorizontalAlignment = HorizontalAlignment.Left
            };
            root.Children.Add(_Host);

            // Bar to drag the chart height.
            Border resizeBar = new Border
            {
                Height = 7,
                Background = new SolidColorBrush(wmedia.Color.FromRgb(216, 222, 230)),
                BorderBrush = new SolidColorBrush(wmedia.Color.FromRgb(176, 184, 196)),
                BorderThickness = new Thickness(0, 1, 0, 1),
                Cursor = System.Windows.Input.Cursors.SizeNS,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                ToolTip = GetString("steptest_resize_help", "Drag to change the chart height. Double click : automatic height.")
            };
            resizeBar.MouseLeftButtonDown += OnResizeBarMouseDown;
            resizeBar.MouseMove += OnResizeBarMouseMove;
            resizeBar.MouseLeftButtonUp += OnResizeBarMouseUp;
            root.Children.Add(resizeBar);

            // Results.
            _ResultsPanel = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };

            _MetricsGrid = new Grid { HorizontalAlignment = HorizontalAlignment.Left };

            _VerdictPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 0, 0, 8),
                Visibility = Visibility.Collapsed
            };
            _ResultsPanel.Children.Add(_VerdictPanel);

            _DiagnosisPanel = new StackPanel
            {
                Margin = new Thickness(0, 0, 0, 8),
                Visibility = Visibility.Collapsed
            };
            _ResultsPanel.Children.Add(_DiagnosisPanel);

            _TableNote = new TextBlock
            {
                Foreground = wmedia.Brushes.Gray,
                FontSize = 10,
                Margin = new Thickness(0, 3, 0, 0),
                Visibility = Visibility.Collapsed
            };

            _ResultsPanel.Children.Add(_MetricsGrid);
            _ResultsPanel.Children.Add(_TableNote);
            root.Children.Add(_ResultsPanel);

            _StatusText = new TextBlock
            {
                Margin = new Thickness(0, 5, 0, 0),
                FontSize = 10,
                Foreground = wmedia.Brushes.Gray,
                TextWrapping = TextWrapping.Wrap
            };
            root.Children.Add(_StatusText);

            if (UsesTabs)
                BuildTabs(root, compareBar, resizeBar);

            Content = root;
        }

        /// <summary>
        /// Each button gets the same margins and its click handler at creation.
        /// </summary>
        private static Button CreateButton(string text, string toolTip, RoutedEventHandler onClick)
        {
            Button button = new Button
            {
                Content = text,
                MinWidth = 60,
                Margin = new Thickness(6, 2, 0, 2),
                Padding = new Thickness(6, 1, 6, 1),
                ToolTip = toolTip
            };

            button.Click += onClick;

            return button;
        }

        private static TextBlock CreateLabel(string text, double leftMargin)
        {
            return new TextBlock
            {
                Text = text,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(leftMargin, 0, 5, 0)
            };
        }

        private void SetStatus(string text, bool isWarning)
        {
            // Before BuildLayout creates the status line, status text is ignored.
            if (_StatusText == null)
                return;

            _StatusText.Text = text;
            _StatusText.Foreground = isWarning ? wmedia.Brushes.DarkOrange : wmedia.Brushes.Gray;
            _StatusText.FontWeight = isWarning ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal;
        }

        #endregion

        #region Window size

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Moves the XML inputs and schedules the header buttons on each load.
            MoveXmlInputs();
            ScheduleHeaderButtons();

            // Detaching first means a control loaded again never subscribes twice and drops any
            // earlier window.
            DetachWindow();

            _Window = Window.GetWindow(this);

            if (_Window != null)
                _Window.SizeChanged += OnWindowSizeChanged;

            ScheduleResize();
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            DetachWindow();
        }

        private void DetachWindow()
        {
            if (_Window != null)
            {
                _Window.SizeChanged -= OnWindowSizeChanged;
                _Window = null;
            }
        }

        private void OnWindowSizeChanged(object sender, SizeChangedEventArgs e)
        {
            ScheduleResize();
        }

        private void ScheduleResize()
        {
            // Background priority runs the resize after layout, so ActualWidth and ActualHeight
            // are current.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(ResizeToWindow));
        }

        // Fits the chart to the space left in the window (a height set by the user wins).
        private void ResizeToWindow()
        {
            // Nothing happens while no window is attached, the host is not loaded, or another tab
            // than the graph is selected.
            if ((_Window == null) || (_Host == null) || (!_Host.IsLoaded) || (UsesTabs && (_SelectedTab != TabGraph)))
                return;

            FrameworkElement windowContent = _Window.Content as FrameworkElement;

            if (windowContent == null)
                return;

            System.Windows.Point hostPosition;

            try
            {
                // TranslatePoint throws InvalidOperationException when the host and the content
                // share no visual ancestor; the size is then left unchanged.
                hostPosition = _Host.TranslatePoint(new System.Windows.Point(0, 0), windowContent);
            }
            catch (InvalidOperationException)
            {
                return;
            }

            double availableWidth = windowContent.ActualWidth;
            // A scroll viewer around the host can make the visible width smaller than the window
            // content.
            ScrollViewer scrollViewer = FindHorizontalScrollViewer(_Host);

            if ((scrollViewer != null) && (scrollViewer.ViewportWidth > 0))
            {
                try
                {
                    availableWidth = Math.Min(availableWidth,
                                              scrollViewer.TranslatePoint(new System.Windows.Point(scrollViewer.ViewportWidth, 0), windowContent).X);
                }
                catch (InvalidOperationException)
                {
                    // Not connected to the window : keep the window width.
                }
            }

            // E.g. without tabs, results 200 px plus margin 8 and status 15 plus margin 5 and the
            // reserve 90 give 318 px; content 900 px high with the host at Y 150 leaves 900 - 150
            // - 318 = 432 px.
            double reservedHeight = UsesTabs
                ? 21 + _StatusText.ActualHeight + _StatusText.Margin.Top + WindowBottomReserve
                : _ResultsPanel.ActualHeight + _ResultsPanel.Margin.Top + _StatusText.ActualHeight + _StatusText.Margin.Top + WindowBottomReserve;

            // E.g. content 1200 px wide with the host at X 40 gives 1200 - 40 - 25 = 1135 px, but
            // never less than 500.
            int width = (int)Math.Max(MinChartWidth, availableWidth - hostPosition.X - WindowRightReserve);
            int height = (int)Math.Max(MinChartHeight, windowContent.ActualHeight - hostPosition.Y - reservedHeight);

            int userHeight;

            // A height the user dragged for this test type replaces the fitted height; the width
            // still follows the window.
            if (_UserHeights.TryGetValue(_TestType, out userHeight))
                height = userHeight;

            // Unchanged sizes skip the redraw, so repeated size events cost nothing.
            if ((width == _ChartWidth) && (height == _ChartHeight))
                return;

            _ChartWidth = width;
            _ChartHeight = height;

            if (_CompareBar != null)
                _CompareBar.MaxWidth = width;

            _Host.Width = width;
            _Host.Height = height;
            _Viewer.Width = width;
            _Viewer.Height = height;

            RedrawChart();
        }

        /// <summary>
        /// Starts a height drag, or on a double click returns to the automatic height.
        /// </summary>
        private void OnResizeBarMouseDown(object sender, MouseButtonEventArgs e)
        {
            FrameworkElement bar = sender as FrameworkElement;

            if ((bar == null) || (_Host == null))
                return;

            // Double click : back to the automatic height.
            if (e.ClickCount == 2)
            {
                _UserHeights.Remove(_TestType);
                // Zero never matches a computed height of at least 220, so the scheduled resize
                // always applies and redraws.
                _ChartHeight = 0;
                ScheduleResize();
                e.Handled = true;
                return;
            }

            // The start point is taken in this control's coordinates and the mouse is captured so
            // moves outside the thin bar still reach it.
            _ResizeStartY = e.GetPosition(this).Y;
            _ResizeStartHeight = _ChartHeight;
            bar.CaptureMouse();
            e.Handled = true;
        }

        #endregion
    }
}
