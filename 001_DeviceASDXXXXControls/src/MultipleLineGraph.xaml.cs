/*
 * Plots a main data item and up to three source channels against time in a ChartDirector chart
 * hosted in WPF, taking one sample per elapsed second into fixed arrays of 10001 slots. Initialize
 * subscribes to the source items named by the definition's children, loads the toolbar and builds
 * a first chart. Each OnDataItemRead call appends samples until the arrays are full and then
 * shifts them left. Its updateViewPort call makes the viewer raise its change event, and
 * OnViewPortChanged then rebuilds the whole chart in DrawChart from a slice of the visible window.
 * Y-axis limits come from static numbers or dynamic items in the definition, through SetChartLimit
 * and SetYAxisLimit. Source values arrive through property-changed handlers marshalled to the
 * dispatcher thread and are parsed only at sampling time, while the handlers for going offline, a
 * data-context change or a system time change empty the buffers and restart at index 0.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Interop;
using ChartDirector;
using uDPI.Data;
using uDPI.Configuration;
using uDPI.DataTypes;
using uDPI.Device;
using uDPI.Log;

namespace DeviceASDXXXX.Controls
{
    /// <summary>
    /// Interaction logic for MultipleLineGraph.xaml
    /// </summary>
    public partial class MultipleLineGraph
    {
        /// <summary>
        /// Number of slots in every series and timestamp array. It is one more than the x full
        /// range 0 to 10000 set in InitChartViewer, so each index from 0 to 10000 is an x value of
        /// its own.
        /// </summary>
        private const int _DataSize = 10001;
        /// <summary>
        /// Timestamp given to the next sample. OnDataItemRead writes one sample per loop and then
        /// adds exactly one second, so timestamps lie on a one-second grid from the instant this
        /// was last set to DateTime.Now, whatever the timer's real firing times.
        /// </summary>
        private DateTime _NextDataTime = DateTime.MinValue;
        /// <summary>
        /// End of the x date scale: the first visible timestamp plus one second per further visible
        /// sample, and at least one second after it.
        /// </summary>
        private DateTime _EndTime = DateTime.MinValue;
        // DateTime arraylist to hold x-Axis time stamps
        private DateTime[] _TimeStamps;
        // Array to hold actual data
        private double[] _DataSeriesA;
        // Array to hold upper-limit data
        private double[] _DataSeriesB;
        // Array to hold lower-limit data
        private double[] _DataSeriesC;
        // Array to hold first pressure data
        private double[] _DataSeriesD;
        // Array to hold second pressure data
        private double[] _DataSeriesE;
        // Array to hold third pressure data
        private double[] _DataSeriesF;
        // DateTime arraylist to hold x-Axis time stamps
        private DateTime[] _ViewPortTimeStamps;
        // Array to hold actual data
        private double[] _ViewPortDataSeriesA;
        // Array to hold upper-limit data
        private double[] _ViewPortDataSeriesB;
        // Array to hold lower-limit data
        private double[] _ViewPortDataSeriesC;
        // Array to hold first pressure data
        private double[] _ViewPortDataSeriesD;
        // Array to hold second pressure data
        private double[] _ViewPortDataSeriesE;
        // Array to hold third pressure data
        private double[] _ViewPortDataSeriesF;
        /// <summary>
        /// Number of samples appended so far and the slot the next one goes into. It rises to
        /// _DataSize and then stays there while the arrays shift instead. Every clearing routine
        /// empties only the first _CurrentIndex slots and resets it to 0, and OnViewPortChanged
        /// divides it by 10000 to keep the viewport from running past the newest sample.
        /// </summary>
        private int _CurrentIndex = 0;
        /// <summary>
        /// First timestamp of the visible window: the left end of the date scale and the base of
        /// every x label.
        /// </summary>
        private DateTime _StartTime;
        /// <summary>
        /// Limits chosen by DrawStaticChart or DrawDynamicChart. The mouse and viewport handlers
        /// copy them back into the fill-area limits before each redraw.
        /// </summary>
        private double _YAxisLowerLimit;
        private double _YAxisUpperLimit;
        // Lower limit item name
        private string _LowerLimitItemName;
        /// <summary>
        /// Name read from the definition's UpperLimit in DrawDynamicChart and passed to
        /// Controller.GetItemValue. In the static case the same definition string is parsed as a
        /// number instead.
        /// </summary>
        private string _UpperLimitItemName = string.Empty;
        /// <summary>
        /// Eleven x-axis labels, filled in DrawChart: the window start and ten equal steps after
        /// it.
        /// </summary>
        private string[] _LabelList = new string[11];
        // Chart limit
        private string _ChartType = string.Empty;
        /// <summary>
        /// Unit value recorded at the first draw that sees one. DrawChart clears the series when
        /// the unit item's value later differs from it, so samples in two units never share the
        /// arrays.
        /// </summary>
        private string _OldUnit = string.Empty;
        // Chart object
        private XYChart _XYChart;
        /// <summary>
        /// Set once a limit mode has run, so that DrawChart stops calling SetChartLimit on each
        /// redraw. DrawDynamicChart sets it on entry, before checking its inputs. DrawStaticChart
        /// sets it only after both limits parse, so a static chart with an unparsable limit tries
        /// again on every draw.
        /// </summary>
        private bool _LimitInitialized;
        /// <summary>
        /// Y values below which (bottom) and above which (top) the area under the main series is
        /// painted in the definition's BackColor. The top limit also selects the chart margins:
        /// above 1e6 the left margin grows from 70 to 90, and above 1e14 the left and right margins
        /// become 120 and 150.
        /// </summary>
        private double _BottomFillAreaLimit;
        /// <summary>
        /// Upper counterpart of _BottomFillAreaLimit; it drives the margin rule as well.
        /// </summary>
        private double _TopFillAreaLimit;
        // Current digital value
        private double _DigitalValue;
        /// <summary>
        /// Layers of the chart built by the latest DrawChart. Each redraw creates new ones on a new
        /// XYChart, and OnMouseUp adds further fill layers to that same chart.
        /// </summary>
        private AreaLayer _BottomFill;
        private AreaLayer _TopFill;
        private LineLayer _Layer;
        /// <summary>
        /// Last dynamic limit pair sent to SetYAxisLimit. Both start at 0, and DrawDynamicChart
        /// resets the viewer's y range only when a newly computed pair differs from them.
        /// </summary>
        private double _OldValueLowervalue;
        private double _OldValueUpperLimt;
        /// <summary>
        /// Parse target for the main data item's value on each sample.
        /// </summary>
        private double _DataValue;
        private double _LowerLimit;
        private double _UpperLimit;
        //Values read from channels
        private double _FirstValue;
        /// <summary>
        /// Last parsed value of each source channel. A source whose raw value is null keeps its
        /// previous number here, so each new sample repeats it. All of these start at 0.
        /// </summary>
        private double _SecondValue;
        private double _ThirdValue;

        /// <summary>
        /// Counts unit captures in DrawChart. It is only compared with 0, so the unit is captured
        /// by the first draw that sees a value, and later changes go through the comparison with
        /// _OldUnit.
        /// </summary>
        private int _UnitCount;
        /// <summary>
        /// Key registered with ChartDirector by the constructor before any chart object is created.
        /// </summary>
        private string _ChartLicenseKey = "YOUR-CHARTDIRECTOR-LICENSE-KEY";
        /// <summary>
        /// Set by the source handlers when a value arrives and cleared by every reset. DrawChart
        /// adds the line for a channel only while its flag is set.
        /// </summary>
        private bool _IsFirstValueRead;
        private bool _IsSecondValueRead;
        private bool _IsThirdValueRead;
        /// <summary>
        /// Items subscribed in SetFirstSourceData, kept so that Dispose can remove the handlers.
        /// </summary>
        private DataItem _FirstSourceDataItem;
        private DataItem _SecondSourceDataItem;
        private DataItem _ThirdSourceDataItem;
        /// <summary>
        /// Latest raw values from the source handlers, still unparsed. OnDataItemRead converts them
        /// to double at sampling time.
        /// </summary>
        private object _FirstSourceDataItemValue;
        private object _SecondSourceDataItemValue;
        private object _ThirdSourceDataItemValue;

        /// <summary>
        /// Read by OnDataItemRead at each sample. The handlers write the backing field directly on
        /// the dispatcher thread, and the resets leave the stored value in place.
        /// </summary>
        protected object FirstSourceDataItemValue
        {
            get { return _FirstSourceDataItemValue; }
            set { _FirstSourceDataItemValue = value; }
        }

        /// <summary>
        /// Same pattern as FirstSourceDataItemValue, for the channel subscribed under the name
        /// out2_pressure.
        /// </summary>
        protected object SecondSourceDataItemValue
        {
            get { return _SecondSourceDataItemValue; }
            set { _SecondSourceDataItemValue = value; }
        }

        /// <summary>
        /// Same pattern, for the channel subscribed under the name IP_pressure.
        /// </summary>
        protected object ThirdSourceDataItemValue
        {
            get { return _ThirdSourceDataItemValue; }
            set { _ThirdSourceDataItemValue = value; }
        }

        /// <summary>
        /// Allocates every series and the timestamp array at full size up front, so sampling never
        /// reallocates. The viewport arrays are created later by slicing in DrawChart.
        /// </summary>
        public MultipleLineGraph()
        {
            InitializeComponent();
            // Initialize array lists to hold X, Y axis values i.e. Value and Time Stamps
            _TimeStamps = new DateTime[_DataSize];
            _DataSeriesA = new double[_DataSize];
            _DataSeriesB = new double[_DataSize];
            _DataSeriesC = new double[_DataSize];
            _DataSeriesD = new double[_DataSize];
            _DataSeriesE = new double[_DataSize];
            _DataSeriesF = new double[_DataSize];
            // Registers the license with ChartDirector before Initialize builds any chart.
            Chart.setLicenseCode(_ChartLicenseKey);
        }

        /// <summary>
        /// Intializes the control
        /// </summary>
        public override void Initialize()
        {
            // Sets up the control in a fixed order: the data item from the definition, the source
            // subscriptions, the unit item, the toolbar and title, the online-state handler, and
            // last the chart viewer. Any missing piece logs to file and returns early, which
            // leaves the later steps undone and no chart built.
            base.Initialize();
            if (Definition == null)
            {
                _Log.Error("MultipleLineGraph::Initialize : Failed to initialize chart. Definition is Null", LogType.FileOnly);
                return;
            }
            var chartControlDefinition = Definition as ChartControlDefinition;
            // DataItem must already be non-null here, before SetDataItem is called with the
            // definition's item.
            if (chartControlDefinition == null || DataItem == null)
            {
                _Log.Error(String.Format("MultipleLineGraph:: Initialize : Failed to initialize chart. Chart Control Definition {0} or DataItem is Null", Definition.Name), LogType.FileOnly);
                return;
            }
            SetDataItem(chartControlDefinition.DataItem);
            SetSourceData();
            if (DataItem.Definition == null)
            {
                _Log.Error(String.Format("MultipleLineGraph:: Initialize : Failed to initialize chart. Chart Control Definition {0} is Null", Definition.Name), LogType.FileOnly);
                return;
            }
            SetUnitDataItem(DataItem.Definition.Unit);
            LoadToolbar();
            // Uses the label as a resource key when a resource provider exists. Otherwise the
            // label text itself becomes the title, and it may be null or empty.
            if (Controller != null && Controller.ResourceProvider != null && !string.IsNullOrEmpty(chartControlDefinition.Label))
            {
                Title.Text = Controller.ResourceProvider.GetString(chartControlDefinition.Label);
            }
            else
            {
                Title.Text = chartControlDefinition.Label;
            }
            Title.Font = new System.Drawing.Font("Arial Bold", 10, System.Drawing.FontStyle.Bold);
            if (Device != null)
            {
                // Removed again in Dispose. Going offline clears all buffered samples.
                Device.OnlineStateChangedEvent += Device_OnlineStateChangedEvent;
            }
            // Called last. It starts the sampling clock at the current time and sets _ChartType,
            // which SetChartLimit needs before any limit can be computed.
            InitChartViewer();
        }

        /// <summary>
        /// Loads all the toolbar images
        /// </summary>
        private void LoadToolbar()
        {
            // Images and tooltips load independently. A failed image or a missing resource
            // provider only leaves that part of the toolbar bare.
            LoadToolbarImageControls();
            LoadToolbarToolTips();
        }

        /// <summary>
        /// Loads all the toolbar images
        /// </summary>
        private void LoadToolbarImageControls()
        {
            // GetImageStream returns null on failure, and a using statement accepts a null
            // resource, so the else branch only logs and no Dispose is attempted.
            using (var imageStream = GetImageStream("Hand.png"))
            {
                if (imageStream != null)
                {
                    handBtn.BackgroundImage = System.Drawing.Image.FromStream(imageStream);
                    imageStream.Close();
                }
                else
                {
                    Logger.Error("MultipleLineGraph::LoadToolbar : Failed to load Hand image. Stream is Null", LogType.FileOnly);
                }
            }
            using (var imageStream = GetImageStream("ZoomIn.png"))
            {
                if (imageStream != null)
                {
                    zoomInBtn.BackgroundImage = System.Drawing.Image.FromStream(imageStream);
                    imageStream.Close();
                }
                else
                {
                    Logger.Error("MultipleLineGraph::LoadToolbar : Failed to load ZoomIn image. Stream is Null", LogType.FileOnly);
                }
            }
            using (var imageStream = GetImageStream("ZoomOut.png"))
            {
                if (imageStream != null)
                {
                    zoomOutBtn.BackgroundImage = System.Drawing.Image.FromStream(imageStream);
                    imageStream.Close();
                }
                else
                {
                    Logger.Error("MultipleLineGraph::LoadToolbar : Failed to load ZoomOut image. Stream is Null", LogType.FileOnly);
                }
            }
            using (var imageStream = GetImageStream("Home.jpg"))
            {
                if (imageStream != null)
                {
                    homeBtn.BackgroundImage = System.Drawing.Image.FromStream(imageStream);
                    imageStream.Close();
                }
                else
                {
                    Logger.Error("MultipleLineGraph::LoadToolbar : Failed to load Home image. Stream is Null", LogType.FileOnly);
                }
            }
        }

        /// <summary>
        /// Loads the tooltips for toolbar images
        /// </summary>
        private void LoadToolbarToolTips()
        {
            // ShowAlways lets the tips appear even when the hosting window is not active.
            var toolTip1 = new ToolTip
            {
                ShowAlways = true
            };
            // Without a resource provider no tooltips are set, because every tooltip text is a
            // localized resource key.
            if (Controller == null || Controller.ResourceProvider == null)
            {
                _Log.Error(String.Format("MultipleLineGraph :: LoadToolbarToolTips : Failed to Load ToolBar ToolTips. Controller {0} or ResourceProvider is Null", Controller != null ? Controller.Name : null), LogType.FileOnly);
                return;
            }
            toolTip1.SetToolTip(handBtn, Controller.ResourceProvider.GetString("res_HandPan"));
            toolTip1.SetToolTip(zoomInBtn, Controller.ResourceProvider.GetString("res_ZoomIn"));
            toolTip1.SetToolTip(zoomOutBtn, Controller.ResourceProvider.GetString("res_ZoomOut"));
            toolTip1.SetToolTip(homeBtn, Controller.ResourceProvider.GetString("res_Home"));
        }

        /// <summary>
        /// Gets the image stream for the specified image resource from the device package
        /// </summary>
        /// <param name="ImageResource">Specifies the image resource to be loaded in image stream</param>
        /// <returns>Image stream for the specified image resource</returns>
        private System.IO.Stream GetImageStream(String ImageResource)
        {
            // Looks up the file by name in the device package. When the device, its package or the
            // file is unavailable, it logs and returns null, so callers must handle null.
            System.IO.Stream stream = null;
            if (Device == null || Device.Package == null)
            {
                _Log.Error(String.Format("MultipleLineGraph:: GetImageStream : Failed to get Image stream for image {0}. Device or Package is Null", ImageResource), LogType.FileOnly);
                return stream;
            }
            stream = Device.Package.GetFileStream(ImageResource);
            if (stream == null)
            {
                _Log.Error(String.Format("MultipleLineGraph:: GetImageStream : Failed to get stream for image {0}.", ImageResource), LogType.FileOnly);
            }
            return stream;
        }

        /// <summary>
        /// Intialization of ChartDirector controls like viewer
        /// </summary>
        private void InitChartViewer()
        {
            if (Definition == null)
            {
                _Log.Error("MultipleLineGraph::InitChartViewer : Failed to initialize chart view. Control Definition is Null", LogType.FileOnly);
                return;
            }
            ChartControlDefinition definition = Definition as ChartControlDefinition;
            if (definition == null)
            {
                _Log.Error(String.Format("MultipleLineGraph:: InitChartViewer : Failed to typecast Control definition {0} to Chart Control definition. Chart Control Definition is Null", Definition.Name), LogType.FileOnly);
                return;
            }
            // Margins follow _TopFillAreaLimit as described at its field. At this point it holds
            // whatever limit has been set so far, or 0 if none has.
            var leftMargin = 70;
            var rightMargin = 120;
            if (_TopFillAreaLimit > 1e+14)
            {
                leftMargin = 120;
                rightMargin = 150;
            }
            else if (_TopFillAreaLimit > 1e+06)
            {
                leftMargin = 90;
            }
            // The chart is 700 by 460 pixels on a white background, and its plot area starts at
            // the left margin, 35 pixels from the top.
            _XYChart = new XYChart(0x2bc, 0x1cc, 0xffffff, 0, 0);
            _XYChart.setPlotArea(leftMargin, 35, _XYChart.getWidth() - rightMargin, _XYChart.getHeight() - 100, 0xffffff, -1, -1, 0xcccccc, Chart.Transparent);
            _XYChart.setClipping(3);
            LegendBox legendBox = _XYChart.addLegend(55, 5, false, "Arial Bold", 8);
            if (legendBox == null)
            {
                _Log.Error(String.Format("MultipleLineGraph:: InitChartViewer : Failed to initialize chart view. Legend Box is Null", Definition.DataItem), LogType.FileOnly);
                return;
            }
            legendBox.setBackground(Chart.Transparent);
            legendBox.setRoundedCorners();
            // An empty line layer gives the viewer a chart to show until the first DrawChart
            // replaces it.
            var lineLayer = _XYChart.addLineLayer2();
            if (lineLayer == null)
            {
                _Log.Error(String.Format("MultipleLineGraph:: InitChartViewer : Failed to initialize chart view. Line Layer is Null", Definition.DataItem), LogType.FileOnly);
                return;
            }
            lineLayer.setLineWidth(2);
            // Sampling starts now: OnDataItemRead writes one sample for each second from this
            // instant.
            _NextDataTime = DateTime.Now;
            // There is one x unit per sample slot, from 0 to 10000. The visible width is the
            // sample count to show divided by 10000, so MinutesToShow 10 gives 600 / 10000 = 0.06,
            // starting at the left end.
            chartViewer.setFullRange("x", 0, 10000);
            double minutes = definition.MinutesToShow * 60;
            chartViewer.ViewPortWidth = minutes / 10000;
            chartViewer.ViewPortLeft = 0;
            // Zooming in stops at a window of about 40 samples, that is 40 / 10001 of the full
            // range.
            chartViewer.ZoomInWidthLimit = 40.0 / _TimeStamps.Length;
            // Starts the toolbar in hand mode.
            handBtn.Checked = true;
            // SetChartLimit switches on this value. Until this line runs the value is empty, and
            // limit requests only log an error.
            _ChartType = definition.ChartLimit;
            chartViewer.Chart = _XYChart;
            // Updating the viewport with the chart flag set makes the viewer raise its change
            // event, which leads to the first DrawChart.
            chartViewer.updateViewPort(true, false);
            WindowsFormHost1.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Subscribes to the source data items defined as children of the chart definition
        /// </summary>
        private void SetSourceData()
        {
            // Hands each child definition's Name to SetFirstSourceData, which chooses the channel.
            // A child that is not a ChartControlDefinition logs and stops the loop, so the
            // children after it get no subscription.
            if (Definition == null || Definition.Children == null)
            {
                _Log.Error(String.Format("MultipleLineGraph :: SetSourceData : Failed to set source data. Control definition is Null", Definition.Name), LogType.FileOnly);
                return;
            }
            foreach (var item in Definition.Children.Select((value, index) => new { Value = value, Index = index }))
            {
                if (item != null)
                {
                    var controlDefinition = item.Value as ChartControlDefinition;
                    if (controlDefinition == null)
                    {
                        _Log.Error(String.Format("MultipleLineGraph :: SetSourceData : Failed to set source data. Control definition is Null", Definition.Name), LogType.FileOnly);
                        return;
                    }
                    if (Definition.Children.Count > 0)
                    {
                        SetFirstSourceData(controlDefinition.Name);
                    }
                }
            }
        }

        /// <summary>
        /// Get the data of first source
        /// </summary>
        /// <param name="firstSourceName">Name of the first source</param>
        private void SetFirstSourceData(string firstSourceName)
        {
            // Routes by exact, case-sensitive name: out2_pressure feeds the second channel,
            // IP_pressure the third, and any other name the first. If several children have other
            // names, the field ends up holding the last of them. DrawChart draws the channels by
            // child position instead (index 0, 1 and 2), so the children's order and names must
            // agree.
            if (Controller == null)
            {
                _Log.Error(String.Format("Multilinechart :: SetFirstSourceData : Failed to set Source data for {0}. Controller is Null", firstSourceName), LogType.FileOnly);
                return;
            }
            if (firstSourceName == "out2_pressure")
            {
                // The result of GetOrCreateBindableDataItem is cast to DataItem. A null result
                // leaves the channel unsubscribed and its read flag never set.
                _SecondSourceDataItem = Controller.GetOrCreateBindableDataItem(firstSourceName) as DataItem;
                if (_SecondSourceDataItem != null)
                {
                    _SecondSourceDataItem.PropertyChanged += SecondSourceDataItemPropertyChanged;
                }
            }
            else if (firstSourceName == "IP_pressure")
            {
                _ThirdSourceDataItem = Controller.GetOrCreateBindableDataItem(firstSourceName) as DataItem;
                if (_ThirdSourceDataItem != null)
                {
                    _ThirdSourceDataItem.PropertyChanged += ThirdSourceDataItemPropertyChanged;
                }
            }
            else
            {
                _FirstSourceDataItem = Controller.GetOrCreateBindableDataItem(firstSourceName) as DataItem;
                if (_FirstSourceDataItem != null)
                {
                    _FirstSourceDataItem.PropertyChanged += FirstSourceDataItemPropertyChanged;
                }
            }
        }

        /// <summary>
        /// Drawing chart (Zoom & Pan effect only)
        /// </summary>
        private void DrawChart()
        {
            // Rebuilds the whole chart from scratch on each call, using only the samples inside
            // the current viewport. It runs for viewport changes that request a chart update and
            // on every mouse move.
            if (Definition == null)
            {
                _Log.Error("MultiLineChart::DrawChart : Failed to draw chart. Control Definition is Null", LogType.FileOnly);
                return;
            }
            var definition = Definition as ChartControlDefinition;
            // Limits are computed here on the first draw, and again on later draws until a limit
            // mode sets _LimitInitialized.
            if (definition != null && !_LimitInitialized)
            {
                SetChartLimit();
            }
            // Get the data that are visible on the current viewport and copy them into separate arrays
            int startIndex = (int)Math.Floor(chartViewer.getValueAtViewPort("x", chartViewer.ViewPortLeft));
            // Worked example: with the full range 0 to 10000, left 0.0 and width 0.06 give
            // startIndex 0 and an x value of 600 at the right edge, so sampleSize 601 covers
            // indices 0 to 600 inclusive.
            int sampleSize = (int)Math.Ceiling(chartViewer.getValueAtViewPort("x", chartViewer.ViewPortLeft + chartViewer.ViewPortWidth)) - startIndex + 1;
            _ViewPortTimeStamps = (DateTime[])Chart.arraySlice(_TimeStamps, startIndex, sampleSize);
            _ViewPortDataSeriesA = (double[])Chart.arraySlice(_DataSeriesA, startIndex, sampleSize);
            _ViewPortDataSeriesB = (double[])Chart.arraySlice(_DataSeriesB, startIndex, sampleSize);
            if (_CurrentIndex < sampleSize)
            {
                _ViewPortDataSeriesB = (double[])Chart.arraySlice(_DataSeriesB, startIndex, _CurrentIndex);
                _ViewPortDataSeriesC = (double[])Chart.arraySlice(_DataSeriesC, startIndex, _CurrentIndex);
                _ViewPortDataSeriesD = (double[])Chart.arraySlice(_DataSeriesD, startIndex, _CurrentIndex);
            }

            _ViewPortDataSeriesC = (double[])Chart.arraySlice(_DataSeriesC, startIndex, sampleSize);
            _ViewPortDataSeriesD = (double[])Chart.arraySlice(_DataSeriesD, startIndex, sampleSize);
            _ViewPortDataSeriesE = (double[])Chart.arraySlice(_DataSeriesE, startIndex, sampleSize);
            _ViewPortDataSeriesF = (double[])Chart.arraySlice(_DataSeriesF, startIndex, sampleSize);

            var leftMargin = 70;
            var rightMargin = 120;
            if (_TopFillAreaLimit > 1e+14)
            {
                leftMargin = 120;
                rightMargin = 150;
            }
            else if (_TopFillAreaLimit > 1e+06)
            {
                leftMargin = 90;
            }
            // A new XYChart is built on every draw, with the same margin rule as InitChartViewer
            // but placed 40 pixels from the top. With the default margins the plot area is 580 by
            // 370 pixels.
            _XYChart = new XYChart(0x2bc, 0x1cc, 0xffffff, 0, 0);
            _XYChart.setPlotArea(leftMargin, 40, _XYChart.getWidth() - rightMargin, _XYChart.getHeight() - 90, 0xffffff, -1, -1, 0xcccccc, Chart.Transparent);
            _XYChart.setClipping(3);
            int backGroundColor = -1;
            // Gets the background color from the control definition & convert it to hex to be supported by chart
            if (!string.IsNullOrEmpty(definition.BackColor))
            {
                // Hex digits without a prefix, so FF8000 gives 0xFF8000. A string that is not hex
                // makes int.Parse throw a FormatException.
                backGroundColor = int.Parse(definition.BackColor, NumberStyles.HexNumber);
            }
            int color = -1;
            // Gets the color from the control definition & convert it to hex to be supported by chart
            if (!string.IsNullOrEmpty(definition.Color))
            {
                color = int.Parse(definition.Color, NumberStyles.HexNumber);
            }
            // yZoneColor picks the color by y value. The bottom layer uses the back color below
            // _BottomFillAreaLimit and is transparent above it, and the top layer is transparent
            // below _TopFillAreaLimit and uses the back color above it. Only the parts of the main
            // series' area outside the limit band are shaded.
            _BottomFill = _XYChart.addAreaLayer(_ViewPortDataSeriesA, _XYChart.yZoneColor(_BottomFillAreaLimit, backGroundColor, Chart.Transparent));
            if (_BottomFill == null)
            {
                _Log.Error(String.Format("MultiLineChart:: DrawChart : Failed to draw chart. Bottom Area Layer is Null", Definition.DataItem), LogType.FileOnly);
                return;
            }
            _BottomFill.setXData(_ViewPortTimeStamps);
            _BottomFill.setBorderColor(Chart.Transparent);
            _TopFill = _XYChart.addAreaLayer(_ViewPortDataSeriesA, _XYChart.yZoneColor(_TopFillAreaLimit, Chart.Transparent, backGroundColor));
            if (_TopFill == null)
            {
                _Log.Error(String.Format("MultiLineChart:: DrawChart : Failed to draw chart. Top Area Layer is Null", Definition.DataItem), LogType.FileOnly);
                return;
            }
            _TopFill.setXData(_ViewPortTimeStamps);
            _TopFill.setBorderColor(Chart.Transparent);
            _XYChart.yAxis().setRounding(false, false);
            LegendBox legendBox = _XYChart.addLegend(55, 5, false, "Arial", 8);
            if (legendBox == null)
            {
                _Log.Error(String.Format("MultiLineChart:: DrawChart : Failed to draw chart. Legend Box is Null", Definition.DataItem), LogType.FileOnly);
                return;
            }
            legendBox.setBackground(Chart.Transparent);
            legendBox.setRoundedCorners();
            _Layer = _XYChart.addLineLayer2();
            if (_Layer == null)
            {
                _Log.Error(String.Format("MultiLineChart:: DrawChart : Failed to draw chart. Line Layer is Null", Definition.DataItem), LogType.FileOnly);
                return;
            }
            _Layer.setLineWidth(2);
            _Layer.setXData(_ViewPortTimeStamps);
            if (Controller == null || Controller.ResourceProvider == null)
            {
                _Log.Error(String.Format("MultiLineChart:: DrawChart : Failed to draw chart for Controller {0}. Controller or Resource Provider isNull", Controller != null ? Controller.Name : null), LogType.FileOnly);
                return;
            }
            // The main series is always added, under its localized label. The source channels
            // follow only after their values have arrived.
            _Layer.addDataSet(_ViewPortDataSeriesA, 0x4682b4, Controller.ResourceProvider.GetString(DataItem.Definition.Label));
            // Each of the three blocks walks every child and sets Visible on all of them from
            // IncludeIf and Color, but adds only the series for its own position. Index 0 adds the
            // first channel with the child's own color, or -1 when hidden; indexes 1 and 2 use
            // fixed colors.
            if (_IsFirstValueRead && Definition != null && Definition.Children != null)
            {
                foreach (var item in Definition.Children.Select((value, index) => new { Value = value, Index = index }))
                {
                    if (item != null)
                    {
                        var chartControlDefinition = item.Value as ChartControlDefinition;
                        // Get the control definition as ChartControlDefinition (chart specific definition)
                        if (chartControlDefinition != null)
                        {
                            // A child is visible when it names no IncludeIf feature, or when the
                            // device reports that feature enabled.
                            var visible = String.IsNullOrEmpty(chartControlDefinition.IncludeIf) || Device.IsFeatureEnabled(chartControlDefinition.IncludeIf);
                            int color1 = -1;
                            //Only if color is defined for the channel, the data will be drawn in line chart
                            if (!string.IsNullOrEmpty(chartControlDefinition.Color) && visible)
                            {
                                chartControlDefinition.Visible = true;
                                color1 = int.Parse(chartControlDefinition.Color, NumberStyles.HexNumber);
                            }
                            else
                            {
                                chartControlDefinition.Visible = false;
                            }
                            // This is for Channel A
                            if (item.Index == 0)
                            {
                                _Layer.addDataSet(_ViewPortDataSeriesD, color1, Controller.ResourceProvider.GetString("Out1_Pressure_label"));
                            }
                        }
                    }
                }
            }
            if (_IsSecondValueRead && Definition != null && Definition.Children != null)
            {
                foreach (var item in Definition.Children.Select((value, index) => new { Value = value, Index = index }))
                {
                    if (item != null)
                    {
                        var chartControlDefinition = item.Value as ChartControlDefinition;
                        if (chartControlDefinition != null)
                        {
                            var visible = String.IsNullOrEmpty(chartControlDefinition.IncludeIf) || Device.IsFeatureEnabled(chartControlDefinition.IncludeIf);
                            //Only if color is defined for the channel, the data will be drawn in line chart
                            if (!string.IsNullOrEmpty(chartControlDefinition.Color) && visible)
                            {
                                chartControlDefinition.Visible = true;
                                int.Parse(chartControlDefinition.Color, NumberStyles.HexNumber);
                            }
                            else
                            {
                                chartControlDefinition.Visible = false;
                            }
                            // This is for Channel B
                            if (item.Index == 1)
                            {
                                _Layer.addDataSet(_ViewPortDataSeriesE, 0x9400d3, Controller.ResourceProvider.GetString("Out2_Pressure_label"));
                            }
                        }
                    }
                }
            }
            if (_IsThirdValueRead && Definition != null && Definition.Children != null)
            {
                foreach (var item in Definition.Children.Select((value, index) => new { Value = value, Index = index }))
                {
                    if (item != null)
                    {
                        var chartControlDefinition = item.Value as ChartControlDefinition;
                        if (chartControlDefinition != null)
                        {
                            var visible = String.IsNullOrEmpty(chartControlDefinition.IncludeIf) || Device.IsFeatureEnabled(chartControlDefinition.IncludeIf);
                            //Only if color is defined for the channel, the data will be drawn in line chart
                            if (!string.IsNullOrEmpty(chartControlDefinition.Color) && visible)
                            {
                                chartControlDefinition.Visible = true;
                                int.Parse(chartControlDefinition.Color, NumberStyles.HexNumber);
                            }
                            else
                            {
                                chartControlDefinition.Visible = false;
                            }
                            //This is for Channel C
                            if (item.Index == 2)
                            {
                                _Layer.addDataSet(_ViewPortDataSeriesF, 0xadff2f, Controller.ResourceProvider.GetString("IP_Pressure_label"));
                            }
                        }
                    }
                }
            }
            _XYChart.yAxis().setTitle(UnitText, "Arial Bold", 10);
            // Setting X-Axis title
            _XYChart.xAxis().setTitle(Controller.ResourceProvider.GetString("res_TimeSec"), "Arial Bold", 10);
            //Setting X-Axis label density
            _XYChart.xAxis().setTickDensity(45, -1);
            // Worked example: 601 visible samples give _EndTime = _StartTime + 600 s. The first
            // pass labels the start and then every 60 s, ending at +600 s, which matches _EndTime,
            // so these labels are kept.
            _StartTime = _ViewPortTimeStamps[0];
            _EndTime = _ViewPortTimeStamps[0].AddMilliseconds(1000 * Math.Max(1, _ViewPortTimeStamps.Length - 1));
            for (int i = 0; i < 11; i++)
            {
                if (i == 0)
                {
                    _LabelList[i] = _StartTime.AddSeconds(i).ToString("HH:mm:ss");
                }
                else
                {
                    _LabelList[i] = _StartTime.AddSeconds(i * 60).ToString("HH:mm:ss");
                }
            }
            // For any other window the ten steps are recomputed as total seconds / 10 with integer
            // division. 300 s gives 30 s steps, and a window under 10 s gives a step of 0, so
            // every label shows the start time. The difference is a whole number of seconds
            // because _EndTime adds 1000 ms steps, so its string form parses as an int.
            if (_EndTime.ToString("HH:mm:ss") != _LabelList[_LabelList.Length - 1])
            {
                var timeDifference = _EndTime.Subtract(_StartTime);
                var interval = int.Parse(timeDifference.TotalSeconds.ToString()) / 10;
                for (int i = 0; i < 11; i++)
                {
                    if (i == 0)
                    {
                        _LabelList[i] = _StartTime.AddSeconds(i).ToString("HH:mm:ss");
                    }
                    else
                    {
                        _LabelList[i] = _StartTime.AddSeconds(i * interval).ToString("HH:mm:ss");
                    }
                }
            }
            //Set standard date label formats
            if (_CurrentIndex > 0)
            {
                _XYChart.xAxis().setDateScale2(_StartTime, _EndTime, _LabelList);
                _XYChart.xAxis().setLabelFormat("{value|hh:mm:ss}");
                _XYChart.xAxis().setLabelStyle("Arial", 8, 0x000000, 20);
            }
            // Copies the viewer's y viewport onto the fresh chart's axis. That viewport is set up
            // in SetYAxisLimit and changed by vertical zoom or pan, so the vertical view survives
            // each rebuild.
            chartViewer.syncLinearAxisWithViewPort("y", _XYChart.yAxis());
            _XYChart.yAxis().setRounding(false, false);
            // The new chart replaces the previous one in the viewer.
            chartViewer.Chart = _XYChart;
            // The first draw that sees a unit value records it.
            if (UnitDataItem != null && UnitDataItem.DeviceValue != null && _UnitCount == 0)
            {
                _OldUnit = UnitDataItem.DeviceValue.ToString();
                _UnitCount++;
            }
            // A later, different unit empties the series from index 0 and records the new unit.
            // Timestamps and read flags stay as they are, and new samples overwrite them from
            // index 0.
            if (!String.IsNullOrEmpty(_OldUnit) && UnitDataItem != null && UnitDataItem.DeviceValue != null && _OldUnit != UnitDataItem.DeviceValue.ToString())
            {
                ClearDataSeries();
                _OldUnit = UnitDataItem.DeviceValue.ToString();
            }
        }

        /// <summary>
        /// Sets the upper & lower limit for the chart
        /// </summary>
        private void SetChartLimit()
        {
            // Without a chart type, which is set in InitChartViewer, nothing is computed. Only
            // Static and Dynamic are handled; any other value leaves the limits at their current
            // values and _LimitInitialized false.
            if (string.IsNullOrEmpty(_ChartType))
            {
                _Log.Error(String.Format("MultipleLineGraph::SetChartLimit : Failed to set chart limit. Chart Limit is Null or Empty"), LogType.FileOnly);
                return;
            }
            switch (_ChartType)
            {
                case "Static":
                    DrawStaticChart();
                    break;
                case "Dynamic":
                    DrawDynamicChart();
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Draws the chart for dynamic range channel type
        /// </summary>
        private void DrawDynamicChart()
        {
            // The flag is set first, so DrawChart never retries dynamic limits on its own, even
            // when the checks below fail. Later recomputation comes only from the limit items'
            // change handlers, which call SetChartLimit directly.
            _LimitInitialized = true;
            if (Controller == null || Controller.Device == null || Definition == null)
            {
                _Log.Error("MultipleLineGraph::DrawDynamicChart : Failed to set chart limit for variable {0}. Controller or Device is Null", LogType.FileOnly);
                return;
            }
            // extract name of the lower & upper limit item
            _LowerLimitItemName = (Definition as ChartControlDefinition).LowerLimit;
            _UpperLimitItemName = (Definition as ChartControlDefinition).UpperLimit;
            // GetItemValue returns a WriteSpecifier, whose GetValue yields the current raw value.
            // If either of them is null, the update is skipped without logging.
            WriteSpecifier lowerLimitWriteSpecifier = Controller.GetItemValue(_LowerLimitItemName);
            WriteSpecifier upperLimitWriteSpecifier = Controller.GetItemValue(_UpperLimitItemName);
            if (lowerLimitWriteSpecifier != null && upperLimitWriteSpecifier != null)
            {
                var lowerLimitValue = lowerLimitWriteSpecifier.GetValue();
                var upperLimitValue = upperLimitWriteSpecifier.GetValue();
                if (lowerLimitValue != null && upperLimitValue != null)
                {
                    double tempLowerLimitValue;
                    double tempUpperLimitValue = 0;
                    if (!double.TryParse(lowerLimitValue.ToString(), out tempLowerLimitValue))
                    {
                        _Log.Error(String.Format("MultipleLineGraph::DrawDynamicChart: Failed to set chart limit. Chart Definition {0} lowerlimit value is not able to convert to double type", Definition.DataItem), LogType.FileOnly);
                        return;
                    }
                    if (!double.TryParse(upperLimitValue.ToString(), out tempUpperLimitValue))
                    {
                        _Log.Error(String.Format("MultipleLineGraph::DrawDynamicChart: Failed to set chart limit. Chart Definition {0} upperlimit value is not able to convert to double type", Definition.DataItem), LogType.FileOnly);
                        return;
                    }
                    // The axis bounds are derived from the limits, not copied: a lower limit of 10
                    // and an upper limit of 100 give -2 and 120. When the lower bound is not below
                    // the upper one, as with both limits 0, or when either bound is infinite, the
                    // fixed range -20 to 120 is used.
                    var yAxisLowerLimit = -tempLowerLimitValue * 0.2;
                    var yAxisUpperLimit = tempUpperLimitValue * 1.2;
                    if (yAxisLowerLimit >= yAxisUpperLimit || double.IsInfinity(yAxisLowerLimit) || double.IsInfinity(yAxisUpperLimit))
                    {
                        // The fallback always calls SetYAxisLimit and leaves the remembered pair
                        // unchanged.
                        _YAxisLowerLimit = -20;
                        _BottomFillAreaLimit = -20;
                        _YAxisUpperLimit = 120;
                        _TopFillAreaLimit = 120;
                        SetYAxisLimit(_YAxisLowerLimit, _YAxisUpperLimit);
                    }
                    else
                    {
                        _YAxisLowerLimit = yAxisLowerLimit;
                        _BottomFillAreaLimit = yAxisLowerLimit;
                        _YAxisUpperLimit = yAxisUpperLimit;
                        _TopFillAreaLimit = yAxisUpperLimit;
                        // The viewer's range is reset only when the pair has changed, so repeated
                        // limit events with the same values keep the user's zoom.
                        if (_OldValueLowervalue != _YAxisLowerLimit || _OldValueUpperLimt != _YAxisUpperLimit)
                        {
                            SetYAxisLimit(_YAxisLowerLimit, _YAxisUpperLimit);
                            _OldValueLowervalue = _YAxisLowerLimit;
                            _OldValueUpperLimt = _YAxisUpperLimit;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Draws the chart for static limit channel type
        /// </summary>
        private void DrawStaticChart()
        {
            // Here the definition's LowerLimit and UpperLimit hold numbers, not item names, and
            // they are parsed as float with the current culture. For example, 0 and 100 make both
            // the axis and the shading band exactly 0 to 100, with no scaling as in the dynamic
            // case.
            float minimumValue;
            if (Definition == null || !float.TryParse((Definition as ChartControlDefinition).LowerLimit, out minimumValue))
            {
                _Log.Error(String.Format("MultipleLineGraph::DrawStaticChart: Failed to set chart limit. Chart Definition {0} lowerlimit value is not able to convert to float type", Definition.DataItem), LogType.FileOnly);
                return;
            }
            float maximumValue;
            if (Definition == null || !float.TryParse((Definition as ChartControlDefinition).UpperLimit, out maximumValue))
            {
                _Log.Error(String.Format("MultipleLineGraph::DrawStaticChart: Failed to set chart limit. Chart Definition {0} upperlimit value is not able to convert to float type", Definition.DataItem), LogType.FileOnly);
                return;
            }
            _YAxisLowerLimit = minimumValue;
            _BottomFillAreaLimit = minimumValue;
            _YAxisUpperLimit = maximumValue;
            _TopFillAreaLimit = maximumValue;
            SetYAxisLimit(_YAxisLowerLimit, _YAxisUpperLimit);
            _LimitInitialized = true;
        }

        /// <summary>
        /// Sets the Y-Axis limit for the chart
        /// </summary>
        /// <param name="lowerLimit">Specifies the lower limit</param>
        /// <param name="upperLimit">Specifies the upper limit</param>
        private void SetYAxisLimit(double lowerLimit, double upperLimit)
        {
            // Sets the full scrollable y range to the limits padded on each side, then frames the
            // viewport on the limits alone. The user can therefore pan up to that padding beyond
            // them.
            if (chartViewer == null)
            {
                _Log.Error(String.Format("MultipleLineGraph::SetYAxisLimit : Failed to set Y-Axis limit. Chart Viewer is Null"), LogType.FileOnly);
                return;
            }
            // _DigitalValue widens the padding, and NaN or infinity counts as 0.
            _DigitalValue = Double.IsNaN(_DigitalValue) || Double.IsInfinity(_DigitalValue) ? 0 : _DigitalValue;
            // With _DigitalValue 0 the else branch pads 500 on each side, so limits 0 and 100 give
            // a full range of -500 to 600. A negative value takes the first branch when either
            // limit allows it and pads 500 plus its size, so -10 pads 510.
            if ((_DigitalValue < 0 && lowerLimit < 0) || (_DigitalValue < 0 && upperLimit > 0))
            {
                chartViewer.setFullRange("y", lowerLimit + (_DigitalValue - 500.0), upperLimit - (_DigitalValue - 500.0));
            }
            else
            {
                chartViewer.setFullRange("y", lowerLimit - (_DigitalValue + 500.0), upperLimit + (_DigitalValue + 500.0));
            }
            // Treating getViewPortAtValue as a fraction measured from the bottom, as the 1 minus
            // implies: in the -500 to 600 range, 100 sits at 600/1100. The top then becomes about
            // 0.455 and the height 100/1100, about 0.091, which frames exactly 0 to 100.
            chartViewer.ViewPortTop = 1 - chartViewer.getViewPortAtValue("y", upperLimit);
            chartViewer.ViewPortHeight = 1 - chartViewer.getViewPortAtValue("y", lowerLimit) - chartViewer.ViewPortTop;
            // Raises the viewport change event, so the chart is redrawn with the new vertical
            // frame.
            chartViewer.updateViewPort(true, false);
        }

        /// <summary>
        /// Shifts one place to left & adds a new value to the array
        /// </summary>
        /// <param name="data">Specifies the array</param>
        /// <param name="newValue">Specifies the element to be added to the array</param>
        private void ShiftYAxisDataPoints(double[] data, double newValue)
        {
            //Removes first oldest value & shifts data one place to the left
            for (int index = 1; index < data.Length; index++)
            {
                // Moves every element one slot toward index 0 and drops the oldest, so [1, 2, 3]
                // plus 4 becomes [2, 3, 4]. Each call copies the whole array, 10001 elements here.
                data[index - 1] = data[index];
            }
            // Add new value to the end
            data[data.Length - 1] = newValue;
        }

        /// <summary>
        /// Shifts one place to left & adds a new value to the array
        /// </summary>
        /// <param name="data">Specifies the array</param>
        /// <param name="newValue">Specifies the element to be added to the array</param>
        private void ShiftXAxisDataPoints(DateTime[] data, DateTime newValue)
        {
            //Removes first oldest value & shifts data one place to the left
            for (int index = 1; index < data.Length; index++)
            {
                // The same shift for timestamps, so they stay aligned with the value series
                // shifted in the same loop.
                data[index - 1] = data[index];
            }
            // Add new value to the end
            data[data.Length - 1] = newValue;
        }

        /// <summary>
        /// Clears arrays
        /// </summary>
        private void ClearDataSeries()
        {
            // Only the first _CurrentIndex slots hold samples, so clearing them is enough. Unlike
            // the other reset handlers, this leaves _TimeStamps, the read flags and the sampling
            // clock unchanged.
            if (_DataSeriesA != null)
            {
                Array.Clear(_DataSeriesA, 0, _CurrentIndex);
            }
            if (_DataSeriesB != null)
            {
                Array.Clear(_DataSeriesB, 0, _CurrentIndex);
            }
            if (_DataSeriesC != null)
            {
                Array.Clear(_DataSeriesC, 0, _CurrentIndex);
            }
            if (_DataSeriesD != null)
            {
                Array.Clear(_DataSeriesD, 0, _CurrentIndex);
            }
            if (_DataSeriesE != null)
            {
                Array.Clear(_DataSeriesE, 0, _CurrentIndex);
            }
            if (_DataSeriesF != null)
            {
                Array.Clear(_DataSeriesF, 0, _CurrentIndex);
            }
            _CurrentIndex = 0;
        }

        /// <summary>
        /// Update the chart if the viewport has changed
        /// </summary>
        private void OnViewPortChanged(object sender, WinViewPortEventArgs e)
        {
            //Adjust the left position to ensure current point is doesn't disappear in the left
            chartViewer.ViewPortLeft = chartViewer.ViewPortLeft + chartViewer.ViewPortWidth > _CurrentIndex / 10000.0
                                           ? Math.Max(0, (_CurrentIndex / 10000.0) - chartViewer.ViewPortWidth)
                                           : chartViewer.ViewPortLeft;
            // The clamp above keeps the right edge at or before the newest sample. With
            // _CurrentIndex 700 and width 0.06, left is at most 0.01; with fewer samples than the
            // width, left is 0. The shading bounds stay at the configured chart limits.
            if (_XYChart != null && _XYChart.yAxis() != null)
            {
                _BottomFillAreaLimit = _YAxisLowerLimit;
                _TopFillAreaLimit = _YAxisUpperLimit;
            }
            // This control's own viewport updates pass true for the chart flag. Sampling, limit
            // changes and the home button therefore all end in a full DrawChart.
            if (e.NeedUpdateChart)
            {
                DrawChart();
            }
        }

        /// <summary>
        /// Click event for hand button in chart toolbar
        /// </summary>
        /// <param name="sender">Object triggering this event</param>
        /// <param name="e">Event arg containing event to be handled</param>
        private void OnHandBtnCheckedChanged(object sender, EventArgs e)
        {
            // Hand mode: dragging scrolls, and both scrolling and zooming work on both axes.
            if ((sender as RadioButton).Checked)
            {
                chartViewer.MouseUsage = WinChartMouseUsage.ScrollOnDrag;
                chartViewer.ScrollCursor = Cursors.Hand;
                chartViewer.ZoomDirection = WinChartDirection.HorizontalVertical;
                chartViewer.ScrollDirection = WinChartDirection.HorizontalVertical;
            }
        }

        /// <summary>
        /// Click event for zoomIn button in chart toolbar
        /// </summary>
        /// <param name="sender">Object triggering this event</param>
        /// <param name="e">Event arg containing event to be handled</param>
        private void OnZoomInBtnCheckedChanged(object sender, EventArgs e)
        {
            // Only the button being checked acts. The event also fires for the button being
            // unchecked, and that call is ignored.
            var button = sender as RadioButton;
            if (button != null && button.Checked)
            {
                chartViewer.MouseUsage = WinChartMouseUsage.ZoomIn;
            }
        }

        /// <summary>
        /// Click event for zoomOut button in chart toolbar
        /// </summary>
        /// <param name="sender">Object triggering this event</param>
        /// <param name="e">Event arg containing event to be handled</param>
        private void OnZoomOutBtnCheckedChanged(object sender, EventArgs e)
        {
            var button = sender as RadioButton;
            if (button != null && button.Checked)
            {
                chartViewer.MouseUsage = WinChartMouseUsage.ZoomOut;
            }
        }

        /// <summary>
        /// Click event for home button in chart toolbar
        /// </summary>
        /// <param name="sender">Object triggering this event</param>
        /// <param name="e">Event arg containing event to be handled</param>
        private void OnHomeBtnCheckedChanged(object sender, EventArgs e)
        {
            // Returns to the newest data by restoring the configured window width and moving the
            // window to the right end of the full range, x 9400 to 10000 for a 10-minute window.
            // The viewport update raised by SetYAxisLimit then passes through OnViewPortChanged,
            // which pulls the window back to end at the newest sample when fewer samples exist.
            var button = sender as RadioButton;
            if (button != null && button.Checked)
            {
                chartViewer.MouseUsage = WinChartMouseUsage.Default;
                double minutes = (Definition as ChartControlDefinition).MinutesToShow * 60;
                chartViewer.ViewPortWidth = minutes / 10000;
                chartViewer.ViewPortLeft = 1 - chartViewer.ViewPortWidth;
                // Sets the current chart's date scale from the timestamps of that window. The
                // limits are reapplied afterwards, and OnDataItemRead catches up any pending
                // seconds.
                int startIndex = (int)Math.Floor(chartViewer.getValueAtViewPort("x", chartViewer.ViewPortLeft));
                int sampleSize = (int)Math.Ceiling(chartViewer.getValueAtViewPort("x", chartViewer.ViewPortLeft + chartViewer.ViewPortWidth)) - startIndex + 1;
                DateTime[] timeStamps = (DateTime[])Chart.arraySlice(_TimeStamps, startIndex, sampleSize);
                _StartTime = timeStamps[0];
                _EndTime = timeStamps[0].AddMilliseconds(1000 * Math.Max(1, timeStamps.Length - 1));
                _XYChart.xAxis().setDateScale2(_StartTime, _EndTime, _LabelList);
                SetYAxisLimit(_YAxisLowerLimit, _YAxisUpperLimit);
                OnDataItemRead();
            }
        }

        /// <summary>
        /// Mouse Up event for this chart
        /// </summary>
        /// <param name="sender">Object triggering this event</param>
        /// <param name="e">Event arg containing event to be handled</param>
        private void OnMouseUp(object sender, MouseEventArgs e)
        {
            // Does nothing until a DrawChart has produced the chart and its slices.
            if (_XYChart == null || _ViewPortDataSeriesA == null || _ViewPortTimeStamps == null)
            {
                return;
            }
            _BottomFillAreaLimit = _YAxisLowerLimit;
            _TopFillAreaLimit = _YAxisUpperLimit;

            // This handler needs the definition to be a ChartItemDefinition; otherwise it logs and
            // returns.
            var angularGaugeDefinition = Definition as ChartItemDefinition;
            if (angularGaugeDefinition == null)
            {
                _Log.Error("MultiLineChart :: OnMouseUp : Failed to fire MouseUp Event. Failed to typecast to ChartItemDefinition from Control Definition", LogType.FileOnly);
                return;
            }
            int backColor = -1;
            if (!string.IsNullOrEmpty(angularGaugeDefinition.BackColor))
            {
                backColor = int.Parse(angularGaugeDefinition.BackColor, NumberStyles.HexNumber);
            }
            // Adds another pair of fill layers to the chart built by the last DrawChart, shaded
            // outside the limit band in the same way.
            _BottomFill = _XYChart.addAreaLayer(_ViewPortDataSeriesA, _XYChart.yZoneColor(_BottomFillAreaLimit, backColor, Chart.Transparent));
            _BottomFill.setXData(_ViewPortTimeStamps);
            _BottomFill.setBorderColor(Chart.Transparent);
            _TopFill = _XYChart.addAreaLayer(_ViewPortDataSeriesA, _XYChart.yZoneColor(_TopFillAreaLimit, Chart.Transparent, backColor));
            _TopFill.setXData(_ViewPortTimeStamps);
            _TopFill.setBorderColor(Chart.Transparent);
            _XYChart.yAxis().setRounding(false, false);
        }

        /// <summary>
        /// MouseMove event for this chart
        /// </summary>
        /// <param name="sender">Object triggering this event</param>
        /// <param name="e">Event arg containing event to be handled</param>
        private void OnMouseMove(object sender, MouseEventArgs e)
        {
            // Once a chart exists, every mouse move rebuilds it, after resetting the fill bounds
            // to the axis limits.
            if (_XYChart != null && _XYChart.yAxis() != null)
            {
                _BottomFillAreaLimit = _YAxisLowerLimit;
                _TopFillAreaLimit = _YAxisUpperLimit;
                DrawChart();
            }
        }

        /// <summary>
        /// Clear the data series in case of network changes
        /// </summary>
        /// <param name="sender">Object triggering this event</param>
        /// <param name="e">Event arg containing event to be handled</param>
        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Clears every series and the timestamps and drops the read flags, so channel lines
            // disappear until new values arrive. The sampling clock is not reset, so the next
            // OnDataItemRead writes one sample for each second since the last one it wrote.
            if (_DataSeriesA != null)
            {
                Array.Clear(_DataSeriesA, 0, _CurrentIndex);
            }
            if (_DataSeriesB != null)
            {
                Array.Clear(_DataSeriesB, 0, _CurrentIndex);
            }
            if (_DataSeriesC != null)
            {
                Array.Clear(_DataSeriesC, 0, _CurrentIndex);
            }
            if (_DataSeriesD != null)
            {
                Array.Clear(_DataSeriesD, 0, _CurrentIndex);
            }
            if (_DataSeriesE != null)
            {
                Array.Clear(_DataSeriesE, 0, _CurrentIndex);
            }
            if (_DataSeriesF != null)
            {
                Array.Clear(_DataSeriesF, 0, _CurrentIndex);
            }
            if (_TimeStamps != null)
            {
                Array.Clear(_TimeStamps, 0, _CurrentIndex);
            }
            _CurrentIndex = 0;
            _IsFirstValueRead = false;
            _IsSecondValueRead = false;
            _IsThirdValueRead = false;
        }

        /// <summary>
        /// On timer elapsed event handler to Update the chart data
        /// </summary>
        protected override void OnDataItemRead()
        {
            ChartControlDefinition chartControlDefinition = Definition as ChartControlDefinition;
            // Catches up on the sampling clock: each loop writes one sample and adds one second,
            // until _NextDataTime passes now. For example, with _NextDataTime at T and the call at
            // T + 3.4 s, samples are written for T, T + 1, T + 2 and T + 3, all with the same
            // values, and the clock ends at T + 4.
            while (chartControlDefinition != null && _NextDataTime < DateTime.Now)
            {
                //The following draws the chart based on the current time. In this case, it is assumed that the time
                //taken to obtain the data is negligable compare to the sampling interval (1 second)
                if (_CurrentIndex < _DataSize && _TimeStamps != null && DataItem != null && DataItem.DeviceValue != null && DataItem.Definition != null)
                {
                    // A parse failure returns before _NextDataTime advances and before the
                    // viewport update, so the next call retries the same second.
                    if (!double.TryParse(DataItem.DeviceValue.ToString(), out _DataValue))
                    {
                        _Log.Error(String.Format("MultipleLineGraph::OnDataItemRead: Data Timer event failed. DataItem {0} value {1} is not able to convert to double type", DataItem.Name, DataItem.DeviceValue), LogType.FileOnly);
                        return;
                    }
                    // A source value that is present must parse as double; otherwise the call
                    // returns and nothing is recorded for this second. A missing source value
                    // keeps the last parsed one for that channel.
                    if (FirstSourceDataItemValue != null && !double.TryParse(FirstSourceDataItemValue.ToString(), out _FirstValue))
                    {
                        _Log.Error(String.Format("MultipleLineGraph::OnDataItemRead: Data Timer event failed. DataItem {0} value {1} is not able to convert to double type", DataItem.Name, _FirstSourceDataItemValue), LogType.FileOnly);
                        return;
                    }
                    if (SecondSourceDataItemValue != null && !double.TryParse(SecondSourceDataItemValue.ToString(), out _SecondValue))
                    {
                        _Log.Error(String.Format("MultipleLineGraph::OnDataItemRead: Data Timer event failed. DataItem {0} value {1} is not able to convert to double type", DataItem.Name, _SecondSourceDataItemValue), LogType.FileOnly);
                        return;
                    }
                    if (ThirdSourceDataItemValue != null && !double.TryParse(ThirdSourceDataItemValue.ToString(), out _ThirdValue))
                    {
                        _Log.Error(String.Format("MultipleLineGraph::OnDataItemRead: Data Timer event failed. DataItem {0} value {1} is not able to convert to double type", DataItem.Name, _ThirdSourceDataItemValue), LogType.FileOnly);
                        return;
                    }
                    // All four recorded series share index _CurrentIndex with the timestamp
                    // written below.
                    _DataSeriesA[_CurrentIndex] = _DataValue;
                    _DataSeriesD[_CurrentIndex] = _FirstValue;
                    _DataSeriesE[_CurrentIndex] = _SecondValue;
                    _DataSeriesF[_CurrentIndex] = _ThirdValue;
                    _Log.Debug("MultipleLineGraph :: OnDataItemRead : Current value for " + DataItem.Definition.Name + " : " + _DigitalValue, LogType.FileOnly);
                    _TimeStamps[_CurrentIndex] = _NextDataTime;
                    // If it will scroll, we advance the currentIndex
                    if (_CurrentIndex - 1 == Math.Ceiling(chartViewer.getValueAtViewPort("x", chartViewer.ViewPortLeft + chartViewer.ViewPortWidth)))
                    {
                        chartViewer.ViewPortLeft = (_CurrentIndex / 10000.0) - chartViewer.ViewPortWidth;
                    }
                    _CurrentIndex++;
                }
                else
                {
                    if (DataItem != null && DataItem.DeviceValue != null && DataItem.Definition != null)
                    {
                        if (!double.TryParse(DataItem.DeviceValue.ToString(), out _DataValue))
                        {
                            _Log.Error(String.Format("MultipleLineGraph::OnDataItemRead: Data Timer event failed. DataItem {0} value {1} is not able to convert to double type", DataItem.Name, DataItem.DeviceValue), LogType.FileOnly);
                            return;
                        }
                        // Once the arrays are full, each new second drops the oldest sample. The
                        // arrays then hold the latest 10001 samples, and the x range keeps its 0
                        // to 10000 extent.
                        ShiftYAxisDataPoints(_DataSeriesA, _DataValue);
                    }
                    ShiftYAxisDataPoints(_DataSeriesC, _LowerLimit);
                    ShiftYAxisDataPoints(_DataSeriesB, _UpperLimit);
                    ShiftYAxisDataPoints(_DataSeriesD, _FirstValue);
                    ShiftYAxisDataPoints(_DataSeriesE, _SecondValue);
                    ShiftYAxisDataPoints(_DataSeriesF, _ThirdValue);
                    ShiftXAxisDataPoints(_TimeStamps, _NextDataTime);
                }
                // Need to add up 1 second since time is incremented manually
                _NextDataTime = _NextDataTime.AddMilliseconds(1000.0);
            }
            //This section sets the viewPort
            chartViewer.updateViewPort(true, false);
        }

        /// <summary>
        /// Time offset changed event
        /// </summary>
        /// <param name="sender">Object triggering this event</param>
        /// <param name="e">Event arg containing event to be handled</param>
        private void SystemEventsTimeChanged(object sender, EventArgs e)
        {
            // After a system clock change, empties all series and timestamps and drops the read
            // flags. It clears cached culture and time-zone data so that later times and formats
            // use the new settings. It restarts the sampling clock at the new current time, so a
            // jump forward does not cause a burst of catch-up samples and a jump back does not
            // stall sampling.
            Array.Clear(_DataSeriesA, 0, _CurrentIndex);
            Array.Clear(_DataSeriesB, 0, _CurrentIndex);
            Array.Clear(_DataSeriesC, 0, _CurrentIndex);
            Array.Clear(_DataSeriesD, 0, _CurrentIndex);
            Array.Clear(_DataSeriesE, 0, _CurrentIndex);
            Array.Clear(_DataSeriesF, 0, _CurrentIndex);
            Array.Clear(_TimeStamps, 0, _CurrentIndex);
            _CurrentIndex = 0;
            _IsFirstValueRead = false;
            _IsSecondValueRead = false;
            _IsThirdValueRead = false;
            CultureInfo.CurrentCulture.ClearCachedData();
            TimeZoneInfo.ClearCachedData();
            _NextDataTime = DateTime.Now;
        }

        /// <summary>
        /// Lower limit item changed event. Gets updated if dynamic limit channel is defined
        /// </summary>
        /// <param name="sender">Object triggering this event</param>
        /// <param name="e">Event arg containing event to be handled</param>
        protected override void LowerLimitDataItemPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only Value changes matter. The base handler runs first. Off the UI thread the whole
            // handler is re-posted to the dispatcher, so the base handler runs again there before
            // SetChartLimit. SetChartLimit ignores _LimitInitialized, so each change recomputes
            // the limits.
            if (e.PropertyName == "Value")
            {
                base.LowerLimitDataItemPropertyChanged(sender, e);
                if ((Dispatcher.CheckAccess()))
                {
                    //Re-draw the chart using the updated limit value
                    SetChartLimit();
                }
                else
                {
                    Dispatcher.BeginInvoke(new Action(() => LowerLimitDataItemPropertyChanged(sender, e)));
                }
            }
        }

        /// <summary>
        /// Upper limit item changed event. Gets updated if dynamic limit channel is defined
        /// </summary>
        /// <param name="sender">Object triggering this event</param>
        /// <param name="e">Event arg containing event to be handled</param>
        protected override void UpperLimitDataItemPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Same flow as LowerLimitDataItemPropertyChanged, for the upper limit item.
            if (e.PropertyName == "Value")
            {
                base.UpperLimitDataItemPropertyChanged(sender, e);
                if ((Dispatcher.CheckAccess()))
                {
                    //Re-draw the chart using the updated limit value
                    SetChartLimit();
                }
                else
                {
                    Dispatcher.BeginInvoke(new Action(() => UpperLimitDataItemPropertyChanged(sender, e)));
                }
            }
        }

        /// <summary>
        /// Status item changed event
        /// </summary>
        /// <param name="sender">Object triggering this event</param>
        /// <param name="e">Event arg containing event to be handled</param>
        private void FirstSourceDataItemPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Stores the raw value and marks the channel as read on the dispatcher thread; a call
            // from another thread re-posts itself there. The value is parsed only at the next
            // sample.
            if (e.PropertyName == "Value")
            {
                if ((Dispatcher.CheckAccess()))
                {
                    var dataItem = sender as DataItem;
                    if (dataItem != null)
                    {
                        _IsFirstValueRead = true;
                        _FirstSourceDataItemValue = dataItem.Value;
                    }
                }
                else
                {
                    Dispatcher.BeginInvoke(new Action(() => FirstSourceDataItemPropertyChanged(sender, e)));
                }
            }
        }

        /// <summary>
        /// Same as FirstSourceDataItemPropertyChanged, for the out2_pressure item, which feeds
        /// _DataSeriesE.
        /// </summary>
        private void SecondSourceDataItemPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Value")
            {
                if ((Dispatcher.CheckAccess()))
                {
                    var dataItem = sender as DataItem;
                    if (dataItem != null)
                    {
                        _IsSecondValueRead = true;
                        _SecondSourceDataItemValue = dataItem.Value;
                    }
                }
                else
                {
                    Dispatcher.BeginInvoke(new Action(() => SecondSourceDataItemPropertyChanged(sender, e)));
                }
            }
        }

        /// <summary>
        /// Same as FirstSourceDataItemPropertyChanged, for the IP_pressure item, which feeds
        /// _DataSeriesF.
        /// </summary>
        private void ThirdSourceDataItemPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Value")
            {
                if ((Dispatcher.CheckAccess()))
                {
                    var dataItem = sender as DataItem;
                    if (dataItem != null)
                    {
                        _IsThirdValueRead = true;
                        _ThirdSourceDataItemValue = dataItem.Value;
                    }
                }
                else
                {
                    Dispatcher.BeginInvoke(new Action(() => ThirdSourceDataItemPropertyChanged(sender, e)));
                }
            }
        }

        /// <summary>
        /// Going offline empties the buffers, drops the read flags and restarts the sampling clock
        /// at the moment of disconnection. Coming online changes nothing.
        /// </summary>
        private void Device_OnlineStateChangedEvent(bool state)
        {
            if (!state)
            {
                if (_DataSeriesA != null)
                {
                    Array.Clear(_DataSeriesA, 0, _CurrentIndex);
                }
                if (_DataSeriesB != null)
                {
                    Array.Clear(_DataSeriesB, 0, _CurrentIndex);
                }
                if (_DataSeriesC != null)
                {
                    Array.Clear(_DataSeriesC, 0, _CurrentIndex);
                }
                if (_DataSeriesD != null)
                {
                    Array.Clear(_DataSeriesD, 0, _CurrentIndex);
                }
                if (_DataSeriesE != null)
                {
                    Array.Clear(_DataSeriesE, 0, _CurrentIndex);
                }
                if (_DataSeriesF != null)
                {
                    Array.Clear(_DataSeriesF, 0, _CurrentIndex);
                }
                if (_TimeStamps != null)
                {
                    Array.Clear(_TimeStamps, 0, _CurrentIndex);
                }
                _CurrentIndex = 0;
                _IsFirstValueRead = false;
                _IsSecondValueRead = false;
                _IsThirdValueRead = false;
                _NextDataTime = DateTime.Now;
                _Log.Debug("MultipleLineGraph :: Device_OnlineStateChangedEvent : Device communication is aborted or Disconnected : Cleared all the data from arrayList and currentIndex set to 0", LogType.FileOnly);
            }
        }

        /// <summary>
        /// Disposes off resources used by this control
        /// </summary>
        /// <param name="disposable">States whether to dispose off resources used</param>
        protected override void Dispose(bool disposable)
        {
            // Base cleanup runs first. The control then detaches the handlers it holds, disposes
            // the viewer, the toolbar images and the form host, and clears the read flags. Button
            // handlers are detached inside the image checks, together with their images.
            base.Dispose(disposable);
            if (disposable)
            {
                if (chartViewer != null)
                {
                    chartViewer.MouseUp -= OnMouseUp;
                    chartViewer.MouseMove -= OnMouseMove;
                    chartViewer.ViewPortChanged -= OnViewPortChanged;
                    chartViewer.Dispose();
                    chartViewer.Chart = null;
                }
                if (_FirstSourceDataItem != null)
                {
                    _FirstSourceDataItem.PropertyChanged -= FirstSourceDataItemPropertyChanged;
                }
                if (_SecondSourceDataItem != null)
                {
                    _SecondSourceDataItem.PropertyChanged -= SecondSourceDataItemPropertyChanged;
                }
                if (_ThirdSourceDataItem != null)
                {
                    _ThirdSourceDataItem.PropertyChanged -= ThirdSourceDataItemPropertyChanged;
                }
                _XYChart = null;
                if (handBtn != null && handBtn.BackgroundImage != null)
                {
                    handBtn.CheckedChanged -= OnHandBtnCheckedChanged;
                    handBtn.BackgroundImage.Dispose();
                    handBtn.BackgroundImage = null;
                }
                if (zoomInBtn != null && zoomInBtn.BackgroundImage != null)
                {
                    zoomInBtn.CheckedChanged -= OnZoomInBtnCheckedChanged;
                    zoomInBtn.BackgroundImage.Dispose();
                    zoomInBtn.BackgroundImage = null;
                }
                if (zoomOutBtn != null && zoomOutBtn.BackgroundImage != null)
                {
                    zoomOutBtn.CheckedChanged -= OnZoomOutBtnCheckedChanged;
                    zoomOutBtn.BackgroundImage.Dispose();
                    zoomOutBtn.BackgroundImage = null;
                }
                if (homeBtn != null && homeBtn.BackgroundImage != null)
                {
                    homeBtn.CheckedChanged -= OnHomeBtnCheckedChanged;
                    homeBtn.BackgroundImage.Dispose();
                    homeBtn.BackgroundImage = null;
                }
                if (WindowsFormHost1 != null)
                {
                    WindowsFormHost1.Dispose();
                    WindowsFormHost1 = null;
                }
                DataContextChanged -= OnDataContextChanged;
                if (Device != null)
                {
                    Device.OnlineStateChangedEvent -= Device_OnlineStateChangedEvent;
                }
                _IsFirstValueRead = false;
                _IsSecondValueRead = false;
                _IsThirdValueRead = false;
            }
        }
    }
}
