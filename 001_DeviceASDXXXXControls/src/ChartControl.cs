/*
 * Records one numeric device value per second into paired buffers of timestamps and values and
 * draws the visible part as a scrolling ChartDirector time chart inside a Windows Forms host, with
 * hand, zoom-in, zoom-out and home buttons. Initialize checks the definition, binds the data
 * items, loads the toolbar and calls InitChartViewer to build the first chart and viewport. After
 * that, OnDataItemRead appends due samples and calls updateViewPort, whose ViewPortChanged event
 * reaches OnViewPortChanged and DrawChart, which slices the visible range and rebuilds the chart.
 * Y limits come from SetChartLimit: Static mode uses numbers from the definition, and Dynamic mode
 * uses values of other data items and is re-run when those items change. The buffers,
 * _CurrentIndex and _NextDataTime are shared by every handler and are reset when the system time
 * changes, the device goes offline, the data context changes or the unit changes.
 */
#region Using Directives

using ChartDirector;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using uDPI.Data;
using uDPI.Configuration;
using uDPI.Device;
using uDPI.Log;

using System.Windows.Forms;
using System.Windows.Input;
using System.Resources;
using Cursors = System.Windows.Input.Cursors;
using Cursor = System.Windows.Input.Cursor;
using System.Threading;
using System.Timers;

#endregion Using Directives

namespace DeviceASDXXXX.Controls
{
    /// <summary>
    /// Interaction logic for ChartControl.xaml
    /// </summary>
    public partial class ChartControl
    {
        #region Variables

        /// <summary>
        /// Buffer capacity. The x full range is 0..10000 and viewport slices take the end index
        /// inclusively, so index 10000 must exist.
        /// </summary>
        private const int _DataSize = 10001;
        /// <summary>
        /// Timestamp the next sample will get. OnDataItemRead keeps recording while this lies in
        /// the past and steps it by exactly one second each time, so the timestamps form a
        /// one-second grid.
        /// </summary>
        private System.DateTime _NextDataTime = System.DateTime.MinValue;
        /// <summary>
        /// Slot i of _TimeStamps and _DataSeriesA together hold the i-th recorded sample; slots
        /// from _CurrentIndex on keep their default values until written.
        /// </summary>
        private DateTime[] _TimeStamps;
        private double[] _DataSeriesA;
        /// <summary>
        /// Inclusive slices of the two buffers for the current x viewport, rebuilt by every
        /// DrawChart and reused by OnMouseUp.
        /// </summary>
        private System.DateTime[] _ViewPortTimeStamps;
        private double[] _ViewPortDataSeriesA;
        /// <summary>
        /// Count of filled slots and also the next slot to write. Once it reaches _DataSize it
        /// stays there, and new samples shift the buffers instead.
        /// </summary>
        private int _CurrentIndex;

        // for the y-axis range selected by viewpoint changes.
        private System.DateTime _StartTime;
        /// <summary>
        /// Eleven x-axis labels: the start time plus ten equal divisions of the visible span.
        /// </summary>
        private string[] _LabelList = new string[11];
        /// <summary>
        /// Configured y limits, set by SetChartLimit and reapplied on Home and by the fill-limit
        /// resets in the mouse and viewport handlers.
        /// </summary>
        private double _YAxisLowerLimit;
        private double _YAxisUpperLimit;
        /// <summary>
        /// Names of the data items whose values supply the limits in Dynamic mode.
        /// </summary>
        private string _UpperLimitItemName = string.Empty;
        private string _LowerLimitItemName = string.Empty;
        /// <summary>
        /// Limit mode copied from the definition in InitChartViewer; the limit-item change handlers
        /// act only when it is "Dynamic".
        /// </summary>
        private string _ChartType = string.Empty;
        /// <summary>
        /// Unit value captured on the first draw that has one; a later draw that sees a different
        /// unit clears the series.
        /// </summary>
        private string _OldUnit = string.Empty;

        private XYChart _XYChart;
        /// <summary>
        /// While false, every DrawChart calls SetChartLimit again. Static mode sets it only after
        /// both limits parse, and Dynamic mode sets it straight away.
        /// </summary>
        private bool _LimitInitialized;

        // These are set according to the viewport area of the chart
        private double _BottomFillAreaLimit;
        private double _TopFillAreaLimit;

        // ChartDirector Key
        private string _ChartLicenseKey = "YOUR-CHARTDIRECTOR-LICENSE-KEY";
        /// <summary>
        /// Last parsed sample. SetYAxisLimit pads the y full range by it, and a full buffer appends
        /// it again for each new second.
        /// </summary>
        private double _Data;
        private bool _IsInitialized;
        private AreaLayer _BottomFill;
        private AreaLayer _TopFill;
        private LineLayer _Layer;
        /// <summary>
        /// Limits last applied through SetYAxisLimit in Dynamic mode, so an unchanged value does
        /// not reset the y viewport. Both start at 0.
        /// </summary>
        private double _OldValueLowervalue;
        private double _OldValueUpperLimt;
        /// <summary>
        /// Stays at 0 until _OldUnit has been captured once, and then stops a second capture.
        /// </summary>
        private int _UnitCount;
        private double _FirstValue;
        private bool _isStartTime;
        private object _FirstSourceDataItemValue;
        /// <summary>
        /// End of the visible time span as computed by DrawChart or the Home handler.
        /// </summary>
        private System.DateTime _EndTime = System.DateTime.MinValue;
        protected object FirstSourceDataItemValue
        {
            get { return _FirstSourceDataItemValue; }
            set { _FirstSourceDataItemValue = value; }
        }
        #endregion Variables

        #region Constructor(s)

        public ChartControl()
        {
            InitializeComponent();
            // The buffers exist from construction, so the reset handlers, which clear them without
            // null checks, work even if Initialize returned early.
            _TimeStamps = new DateTime[_DataSize];
            _DataSeriesA = new double[_DataSize];
            // The licence code is set on the static Chart class, so it applies to every
            // ChartDirector chart in the process.
            ChartDirector.Chart.setLicenseCode(_ChartLicenseKey);
        }

        #endregion Constructor(s)

        #region Methods

        /// <summary>
        /// Binds the control in a fixed order. Any failed check is logged and returns before
        /// InitChartViewer, which leaves no chart and no limit mode set.
        /// </summary>
        public override void Initialize()
        {
            base.Initialize();

            if (this.Definition == null)
            {
                this._Log.Error("ChartControl::Initialize : Failed to initialize. Definition is Null", LogType.FileOnly);
                return;
            }

            ChartControlDefinition definition = this.Definition as ChartControlDefinition;

            if (definition == null || this.DataItem == null || this.DataItem.Definition == null)
            {
                this._Log.Error(string.Format("ChartControl:: Initialize : Failed to typecast Control definition {0} to Chart Control definition. Chart Control Definition or DataItem is Null", this.Definition), LogType.FileOnly);

                return;
            }

            // Rebinds DataItem to the item the chart definition names; the unit lookup on the next
            // line reads that item's definition.
            this.SetDataItem(definition.DataItem);
            // DrawChart compares this unit item's value between draws to detect a unit change.
            this.SetUnitDataItem(this.DataItem.Definition.Unit);
            this.LoadToolbar();

            if (this.Controller != null && this.Controller.ResourceProvider != null && !string.IsNullOrEmpty(definition.Label))
            {
                // The title is localised only when a label is set and a resource provider exists;
                // otherwise it keeps its designer text.
                this.Title.Text = this.Controller.ResourceProvider.GetString(definition.Label);
            }

            this.Title.Font = new System.Drawing.Font("Arial Bold", 10, System.Drawing.FontStyle.Bold);

            if (this.Device != null)
            {
                // Going offline empties the buffers through Device_OnlineStateChangedEvent;
                // Dispose removes this subscription.
                this.Device.OnlineStateChangedEvent += this.Device_OnlineStateChangedEvent;
            }

            // Runs last, so the viewport, _ChartType and hand mode are set only once the
            // definition has passed every check.
            this.InitChartViewer(this.chartViewer);
        }

        /// <summary>
        /// Loads the four toolbar images from the device package. A missing image is only logged
        /// and leaves that button without an image, and tooltips are set only when a resource
        /// provider exists.
        /// </summary>
        private void LoadToolbar()
        {
            System.IO.Stream stream;

            stream = this.GetImageStream("Hand.png");
            if (stream != null)
            {
                this.handBtn.BackgroundImage = System.Drawing.Image.FromStream(stream);
            }
            else
            {
                this.Logger.Error("ChartControl::LoadToolbar : Failed to load Hand image. Stream is Null", LogType.FileOnly);
            }

            stream = this.GetImageStream("ZoomIn.png");
            if (stream != null)
            {
                this.zoomInBtn.BackgroundImage = System.Drawing.Image.FromStream(stream);
            }
            else
            {
                this.Logger.Error("ChartControl::LoadToolbar : Failed to load ZoomIn image. Stream is Null", LogType.FileOnly);
            }

            stream = this.GetImageStream("ZoomOut.png");
            if (stream != null)
            {
                this.zoomOutBtn.BackgroundImage = System.Drawing.Image.FromStream(stream);
            }
            else
            {
                this.Logger.Error("ChartControl::LoadToolbar : Failed to load ZoomOut image. Stream is Null", LogType.FileOnly);
            }

            stream = this.GetImageStream("Home.jpg");
            if (stream != null)
            {
                this.homeBtn.BackgroundImage = System.Drawing.Image.FromStream(stream);
            }
            else
            {
                this.Logger.Error("ChartControl::LoadToolbar : Failed to load Home image. Stream is Null", LogType.FileOnly);
            }

            System.Windows.Forms.ToolTip toolTip = new System.Windows.Forms.ToolTip();
            toolTip.ShowAlways = true;

            if (this.Controller != null && this.Controller.ResourceProvider != null)
            {
                toolTip.SetToolTip(this.handBtn, this.Controller.ResourceProvider.GetString("res_HandPan"));
                toolTip.SetToolTip(this.zoomInBtn, this.Controller.ResourceProvider.GetString("res_ZoomIn"));
                toolTip.SetToolTip(this.zoomOutBtn, this.Controller.ResourceProvider.GetString("res_ZoomOut"));
                toolTip.SetToolTip(this.homeBtn, this.Controller.ResourceProvider.GetString("res_Home"));
            }
        }

        /// <summary>
        /// Returns null when the device, its package or the named file is missing, and logs each
        /// case. Callers pass the stream to Image.FromStream without closing it, which GDI+ needs
        /// for as long as the image lives.
        /// </summary>
        private System.IO.Stream GetImageStream(string ImageResource)
        {
            System.IO.Stream stream = null;

            if (this.Device == null || this.Device.Package == null)
            {
                this._Log.Error(string.Format("ChartControl:: GetImageStream : Failed to get Image stream for image {0}. Device or Package is Null", ImageResource), LogType.FileOnly);
                return stream;
            }

            stream = this.Device.Package.GetFileStream(ImageResource);

            if (stream == null)
            {
                this._Log.Error(string.Format("ChartControl:: GetImageStream : Failed to get Image stream for image {0}.", ImageResource), LogType.FileOnly);
            }

            return stream;
        }

        /// <summary>
        /// Builds a placeholder chart with an empty line layer and sets up the x viewport in
        /// sample-index units. The first real chart comes from DrawChart once updateViewPort fires
        /// ViewPortChanged.
        /// </summary>
        private void InitChartViewer(WinChartViewer viewer)
        {
            if (viewer == null || this.Definition == null)
            {
                this._Log.Error("ChartControl::InitChartViewer : Failed to initialize chart view. Viewer or Definition is Null", LogType.FileOnly);
                return;
            }

            ChartControlDefinition definition = this.Definition as ChartControlDefinition;

            if (definition == null)
            {
                this._Log.Error(string.Format("ChartControl:: InitChartViewer : Failed to typecast Control definition {0} to Chart Control definition. Chart Control Definition is Null", this.Definition), LogType.FileOnly);
                return;
            }

            this._XYChart = new XYChart(700, 460, 0xffffff, 0x0, 0);
            // Plot area origin (60, 35) with size 700-120 = 580 by 460-90 = 370 pixels.
            this._XYChart.setPlotArea(60, 35, this._XYChart.getWidth() - 120, this._XYChart.getHeight() - 90, 0xffffff, -1, -1, 0xcccccc, unchecked((int)0xff000000));
            this._XYChart.setClipping(3);

            // Add a legend box
            LegendBox legendBox = this._XYChart.addLegend(55, 5, false, "Arial Bold", 8);

            if (legendBox == null)
            {
                this._Log.Error(string.Format("ChartControl:: InitChartViewer : Failed to initialize chart view. Legend Box is Null", this.Definition.DataItem), LogType.FileOnly);
                return;
            }
            legendBox.setBackground(unchecked((int)0xff000000));
            legendBox.setRoundedCorners();

            // Add the line layer.
            LineLayer layer9 = this._XYChart.addLineLayer2();
            if (layer9 == null)
            {
                this._Log.Error(string.Format("ChartControl:: InitChartViewer : Failed to initialize chart view. Line Layer is Null", this.Definition.DataItem), LogType.FileOnly);
                return;
            }
            layer9.setLineWidth(2);

            // Sampling starts at this moment, so the first OnDataItemRead call records a sample
            // with this timestamp.
            this._NextDataTime = System.DateTime.Now;

            // Set up the x-axis viewport position to support up to 10,000 data points.
            viewer.setFullRange("x", 0, 10000);

            // Initialize the view port to show the latest data
            double seconds = definition.MinutesToShow * 60;
            // At one sample per second, MinutesToShow = 5 gives 300 s and a width of 300 / 10000 =
            // 0.03, which is 300 samples.
            viewer.ViewPortWidth = seconds / 10000;
            viewer.ViewPortLeft = 0;

            // Set the maximum zoom in the x-axis to 40 data points
            viewer.ZoomInWidthLimit = 40.0 / this._TimeStamps.Length;

            // Hand mode selected by default
            this.handBtn.Checked = true;

            // Set the chart limit
            this._ChartType = definition.ChartLimit;

            // Assign the chart to the WinChartViewer
            viewer.Chart = this._XYChart;

            // Update the display on the drawing area with the charts
            this.chartViewer.updateViewPort(true, false);
            // The host is shown only after a chart has been assigned to the viewer.
            this.WindowsFormHost1.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Rebuilds the whole chart for the current viewport from the buffers: two limit-zone
        /// fills, the value line, the axis titles and the time labels. It also resets the buffers
        /// when the unit value changes.
        /// </summary>
        private void DrawChart(WinChartViewer viewer)
        {
            // Draw the timechart for the current viewport
            if (viewer == null || this.Definition == null)
            {
                this._Log.Error("ChartControl::DrawChart : Failed to draw chart. Viewer or Definition is Null", LogType.FileOnly);
                return;
            }

            ChartControlDefinition definition = this.Definition as ChartControlDefinition;

            if (definition != null)
            {
                // Limits are set up lazily on the first draw and retried on each draw until
                // SetChartLimit marks them initialised; an unknown mode string is retried every
                // time.
                if (!this._LimitInitialized)
                {
                    this.SetChartLimit(definition.ChartLimit);
                }
            }

            // Get the start date and end date that are visible on the chart.
            int viewPortStartIndex = (int)Math.Floor(viewer.getValueAtViewPort("x", viewer.ViewPortLeft));
            int viewPortEndIndex = (int)Math.Ceiling(viewer.getValueAtViewPort("x", viewer.ViewPortLeft + viewer.ViewPortWidth));

            // Extract the part of the data arrays that are visible.
            this._ViewPortTimeStamps = (DateTime[])Chart.arraySlice(this._TimeStamps, viewPortStartIndex, viewPortEndIndex - viewPortStartIndex + 1);
            this._ViewPortDataSeriesA = (double[])Chart.arraySlice(this._DataSeriesA, viewPortStartIndex, viewPortEndIndex - viewPortStartIndex + 1);

            // Create a XYChart object of size 700 x 460 pixels
            this._XYChart = null;
            // Each draw builds a new chart object; this one uses plot origin (70, 40) rather than
            // the (60, 35) of the placeholder.
            this._XYChart = new XYChart(700, 460, 0xffffff, 0x0, 0);

            // Set the plotarea at (70, 40) with white background and light grey (0xcccccc) grid lines
            this._XYChart.setPlotArea(70, 40, this._XYChart.getWidth() - 120, this._XYChart.getHeight() - 90, 0xffffff, -1, -1, 0xcccccc, unchecked((int)0xff000000));

            // Set clipping mode to clip the data lines to the plot area, so no data will be drawn
            // outside the plot area.
            this._XYChart.setClipping(3);

            // Add an area chart layer for the area under the data.
            int areaColor = -1;
            // BackColor is read as a hex RGB string, for example "FF0000" gives 0xFF0000. Text
            // that is not hex makes int.Parse throw, and an empty value keeps -1.
            if (!string.IsNullOrEmpty(definition.BackColor))
            {
                areaColor = int.Parse(definition.BackColor, System.Globalization.NumberStyles.HexNumber);
            }

            // yZoneColor(limit, below, above): this fill uses areaColor where the data is under
            // _BottomFillAreaLimit.
            this._BottomFill = this._XYChart.addAreaLayer(this._ViewPortDataSeriesA, this._XYChart.yZoneColor(this._BottomFillAreaLimit, areaColor, unchecked((int)0xff000000)));

            if (this._BottomFill == null)
            {
                this._Log.Error(string.Format("ChartControl:: DrawChart : Failed to draw chart. Bottom Area Layer is Null", this.Definition.DataItem), LogType.FileOnly);
                return;
            }

            this._BottomFill.setXData(this._ViewPortTimeStamps);
            this._BottomFill.setBorderColor(unchecked((int)0xff000000));

            // The colours are swapped here, so this fill uses areaColor where the data is over
            // _TopFillAreaLimit.
            this._TopFill = this._XYChart.addAreaLayer(this._ViewPortDataSeriesA, this._XYChart.yZoneColor(this._TopFillAreaLimit, unchecked((int)0xff000000), areaColor));

            if (this._TopFill == null)
            {
                this._Log.Error(string.Format("ChartControl:: DrawChart : Failed to draw chart. Top Area Layer is Null", this.Definition.DataItem), LogType.FileOnly);
                return;
            }
            this._TopFill.setXData(this._ViewPortTimeStamps);
            this._TopFill.setBorderColor(unchecked((int)0xff000000));

            // Rounding is off so the axis ends exactly where the viewport sync puts it rather than
            // at rounded tick values.
            this._XYChart.yAxis().setRounding(false, false);

            // Add a legend box
            LegendBox legendBox = this._XYChart.addLegend(55, 5, false, "Arial", 8);

            if (legendBox == null)
            {
                this._Log.Error(string.Format("ChartControl:: DrawChart : Failed to draw chart. Legend Box is Null", this.Definition.DataItem), LogType.FileOnly);
                return;
            }

            legendBox.setBackground(unchecked((int)0xff000000));
            legendBox.setRoundedCorners();

            // Add the line layer.
            this._Layer = this._XYChart.addLineLayer2();

            if (this._Layer == null)
            {
                this._Log.Error(string.Format("ChartControl:: DrawChart : Failed to draw chart. Line Layer is Null", this.Definition.DataItem), LogType.FileOnly);
                return;
            }

            this._Layer.setLineWidth(2);

            this._Layer.setXData(this._ViewPortTimeStamps);

            if (this.Controller == null || this.Controller.ResourceProvider == null)
            {
                this._Log.Error(string.Format("ChartControl:: DrawChart : Failed to draw chart for Controller {0}. Controller or Resource Provider isNull", this.Controller != null ? this.Controller.Name : null), LogType.FileOnly);
                return;
            }

            // The line takes the same colour as the fills, and its legend text is the data item's
            // localised label.
            this._Layer.addDataSet(this._ViewPortDataSeriesA, areaColor, this.Controller.ResourceProvider.GetString(this.DataItem.Definition.Label));

            if (this.Controller == null && this.Controller.ResourceProvider == null)
            {
                this._Log.Error(string.Format("ChartControl:: DrawChart : Failed to draw chart. Controller or ResourceProvider is Null", this.Definition.DataItem), LogType.FileOnly);
                return;
            }

            this._XYChart.yAxis().setTitle(this.UnitText, "Arial Bold", 10);

            if (this.Controller != null && this.Controller.ResourceProvider != null)
            {
                this._XYChart.xAxis().setTitle(this.Controller.ResourceProvider.GetString("res_TimeSec"), "Arial Bold", 10);
            }
            // Asks for about one x tick every 45 pixels.
            this._XYChart.xAxis().setTickDensity(45);

            this._StartTime = this._ViewPortTimeStamps[0];
            // Assumes one sample per second: the end is the start plus (n - 1) seconds, and at
            // least one second. For example, 301 visible samples give a 300 s span.
            this._EndTime = this._ViewPortTimeStamps[0].AddMilliseconds(1000 * Math.Max(1, this._ViewPortTimeStamps.Length - 1));

            // First try: labels every 60 s, which fit a span of exactly ten minutes.
            for(int i = 0; i < 11; i++)
            {
                if (i == 0)
                {
                    this._LabelList[i] = this._StartTime.AddSeconds(i).ToString("HH:mm:ss");
                }
                else
                {
                    this._LabelList[i] = this._StartTime.AddSeconds(i * 60).ToString("HH:mm:ss");
                }
            }

            // For any other span, the span is split into ten equal whole-second steps; for
            // example, 300 s gives labels every 30 s. TotalSeconds is whole here because the span
            // is built from whole seconds, so its text parses as an int.
            if (this._EndTime.ToString("HH:mm:ss") != this._LabelList[this._LabelList.Length - 1])
            {
                TimeSpan difference;
                int divisionPart;

                difference = this._EndTime.Subtract(this._StartTime);
                divisionPart = int.Parse(difference.TotalSeconds.ToString()) / 10;

                for (int i = 0; i < 11; i++)
                {
                    if (i == 0)
                    {
                        this._LabelList[i] = this._StartTime.AddSeconds(i).ToString("HH:mm:ss");
                    }
                    else
                    {
                        this._LabelList[i] = this._StartTime.AddSeconds(i * divisionPart).ToString("HH:mm:ss");
                    }
                }
            }

            // A date scale is set only after at least one sample exists; before that the x axis
            // keeps the chart's default scale.
            if (this._CurrentIndex > 0)
            {
                this._XYChart.xAxis().setDateScale2(this._StartTime, this._EndTime, this._LabelList);
                this._XYChart.xAxis().setLabelFormat("{value|hh:mm:ss}");
                this._XYChart.xAxis().setLabelStyle("Arial", 8, 0, 20);
            }

            // Synchronize the y-axis range with the viewport. The following code is needed if you
            // changed the chart range (using chart.addAxis or chart.syncYAxis) and need to update
            // the viewport accordingly.
            viewer.syncLinearAxisWithViewPort("y", this._XYChart.yAxis());

            this._XYChart.yAxis().setRounding(false, false);
            
            // Assign the chart to the WinChartViewer
            viewer.Chart = this._XYChart;

            // Captures the unit once, on the first draw where the unit item has a value.
            if (this.UnitDataItem != null)
            {
                if (this.UnitDataItem.DeviceValue != null)
                {
                    if (this._UnitCount == 0)
                    {
                        this._OldUnit = this.UnitDataItem.DeviceValue.ToString();
                        this._UnitCount += 1;
                    }
                }
            }

            // A unit change clears all samples, so values in different units never share one plot,
            // and the new unit then becomes the one compared against.
            if (!string.IsNullOrEmpty(this._OldUnit))
            {
                if (this.UnitDataItem != null)
                {
                    if (this.UnitDataItem.DeviceValue != null)
                    {
                        if (this._OldUnit != this.UnitDataItem.DeviceValue.ToString())
                        {
                            this.ClearDataSeries();
                            this._OldUnit = this.UnitDataItem.DeviceValue.ToString();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sets the y limits and fill thresholds. Static mode parses the definition's LowerLimit
        /// and UpperLimit strings. Dynamic mode reads the current values of the data items named by
        /// the data item definition. Any parse or lookup failure logs where needed and returns
        /// without changing the limits.
        /// </summary>
        private void SetChartLimit(string chartLimit)
        {
            if (string.IsNullOrEmpty(chartLimit))
            {
                this._Log.Error("ChartControl::SetChartLimit : Failed to set chart limit. Chart Limit is Null or Empty", LogType.FileOnly);
                return;
            }

            switch (chartLimit)
            {
                case "Static":
                    {
                        float upperLimit = 0;
                        float lowerLimit = 0;

                        // If the definition is not a ChartControlDefinition, both limits stay 0
                        // and are still applied.
                        ChartControlDefinition staticDefinition = this.Definition as ChartControlDefinition;

                        if (staticDefinition != null)
                        {
                            if (!float.TryParse(staticDefinition.LowerLimit, out lowerLimit))
                            {
                                this._Log.Error(string.Format("ChartControl::SetChartLimit: Failed to set chart limit. Chart Definition {0} lowerlimit value is not able to convert to float type", this.Definition.DataItem), LogType.FileOnly);
                                // Returning here leaves _LimitInitialized false, so the next
                                // DrawChart tries again.
                                return;
                            }

                            if (!float.TryParse(staticDefinition.UpperLimit, out upperLimit))
                            {
                                this._Log.Error(string.Format("ChartControl::SetChartLimit: Failed to set chart limit. Chart Definition {0} upperlimit value is not able to convert to float type", this.Definition.DataItem), LogType.FileOnly);
                                return;
                            }
                        }

                        this._YAxisLowerLimit = lowerLimit;
                        this._BottomFillAreaLimit = lowerLimit;
                        this._YAxisUpperLimit = upperLimit;
                        this._TopFillAreaLimit = upperLimit;

                        this.SetYAxisLimit(this._YAxisLowerLimit, this._YAxisUpperLimit);
                        this._LimitInitialized = true;
                    }
                    break;
                case "Dynamic":
                    {
                        // Marked first, so DrawChart never retries Dynamic mode; later updates
                        // come only from the limit-item change handlers.
                        this._LimitInitialized = true;

                        if (this.Controller == null || this.Controller.Device == null)
                        {
                            this._Log.Error("ChartControl::SetChartLimit : Failed to set chart limit for variable {0}. Controller or Device is Null", LogType.FileOnly);
                            return;
                        }

                        this._LowerLimitItemName = this.DataItem.Definition.LowerLimit;
                        this._UpperLimitItemName = this.DataItem.Definition.UpperLimit;

                        DataItem lowerLimitDataItem = this.Controller.GetItem(this._LowerLimitItemName) as DataItem;
                        DataItem upperLimitDataItem = this.Controller.GetItem(this._UpperLimitItemName) as DataItem;

                        // A missing limit item or an item with no value is skipped silently and
                        // leaves the previous limits in place.
                        if (lowerLimitDataItem == null || upperLimitDataItem == null)
                        {
                            return;
                        }

                        object lowerLimit = lowerLimitDataItem.Value;
                        object upperLimit = upperLimitDataItem.Value;

                        if (lowerLimit == null || upperLimit == null)
                        {
                            return;
                        }

                        float uLimit;
                        float lLimit = 0;

                        if (!float.TryParse(lowerLimit.ToString(), out lLimit))
                        {
                            this._Log.Error(string.Format("ChartControl::SetChartLimit: Failed to set chart limit. Chart Definition {0} lowerlimit value {1} is not able to convert to float type", this.Definition.DataItem, lowerLimit), LogType.FileOnly);
                            return;
                        }

                        if (!float.TryParse(upperLimit.ToString(), out uLimit))
                        {
                            this._Log.Error(string.Format("ChartControl::SetChartLimit: Failed to set chart limit. Chart Definition {0} upperlimit value {1} is not able to convert to float type", this.Definition.DataItem, upperLimit), LogType.FileOnly);
                            return;
                        }

                        double ll;
                        double ul = 0;

                        if (!double.TryParse(lowerLimit.ToString(), out ll))
                        {
                            this._Log.Error(string.Format("ChartControl::SetChartLimit: Failed to set chart limit. Chart Definition {0} lowerlimit value is not able to convert to double type", this.Definition.DataItem), LogType.FileOnly);
                            return;
                        }

                        if (!double.TryParse(upperLimit.ToString(), out ul))
                        {
                            this._Log.Error(string.Format("ChartControl::SetChartLimit: Failed to set chart limit. Chart Definition {0} upperlimit value is not able to convert to double type", this.Definition.DataItem), LogType.FileOnly);
                            return;
                        }

                        // An empty or inverted range, or an infinite limit, falls back to 0..100.
                        // For example, lower 50 and upper 20 give 0..100.
                        if (ll >= ul || double.IsInfinity(ll) || double.IsInfinity(ul))
                        {
                            this._YAxisLowerLimit = 0;
                            this._BottomFillAreaLimit = 0;
                            this._YAxisUpperLimit = 100;
                            this._TopFillAreaLimit = 100;
                            this.SetYAxisLimit(0, 100);
                        }
                        else
                        {
                            this._YAxisLowerLimit = lLimit;
                            this._BottomFillAreaLimit = lLimit;
                            this._YAxisUpperLimit = uLimit;
                            this._TopFillAreaLimit = uLimit;
                            // SetYAxisLimit resets the y viewport, so it runs only when the limits
                            // really changed since the last Dynamic update.
                            if (this._OldValueLowervalue != this._YAxisLowerLimit || this._OldValueUpperLimt != this._YAxisUpperLimit)
                            {
                                this.SetYAxisLimit(this._YAxisLowerLimit, this._YAxisUpperLimit);
                                this._OldValueLowervalue = this._YAxisLowerLimit;
                                this._OldValueUpperLimt = this._YAxisUpperLimit;
                            }
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Sets the y full range wider than the limits and then places the y viewport exactly on
        /// the limits, which leaves room to pan past them. It ends with updateViewPort, which
        /// triggers a redraw.
        /// </summary>
        private void SetYAxisLimit(double lowerLimit, double upperLimit)
        {
            if (this.chartViewer == null)
            {
                this._Log.Error("ChartControl::SetYAxisLimit : Failed to set Y-Axis limit. Chart Viewer is Null", LogType.FileOnly);
                return;
            }

            // NaN or infinity counts as 0 so the full range stays finite.
            this._Data = double.IsNaN(this._Data) || double.IsInfinity(this._Data) ? 0 : this._Data;

            // In the usual cases both branches pad each side by 500 plus the size of the last
            // sample. For example, _Data -20 with limits -50..50 gives -570..570, and _Data 20
            // with limits 0..100 gives -520..620.
            if ((this._Data < 0 && lowerLimit < 0) || (this._Data < 0 && upperLimit > 0))
            {
                this.chartViewer.setFullRange("y", lowerLimit + (this._Data - 500), upperLimit - (this._Data - 500));
            }
            else
            {
                this.chartViewer.setFullRange("y", lowerLimit - (this._Data + 500), upperLimit + (this._Data + 500));
            }

            // One minus the fraction turns a position measured from the low end into one measured
            // from the top. With -520..620 and limits 0..100, top is 1 - 620/1140 ≈ 0.456 and
            // height is 1 - 520/1140 - 0.456 ≈ 0.088, which is 100/1140.
            this.chartViewer.ViewPortTop = 1 - this.chartViewer.getViewPortAtValue("y", upperLimit);
            this.chartViewer.ViewPortHeight = 1 - this.chartViewer.getViewPortAtValue("y", lowerLimit) - this.chartViewer.ViewPortTop;

            this.chartViewer.updateViewPort(true, false);
        }

        /// <summary>
        /// Drops element 0, moves every other element one slot left and writes newValue into the
        /// last slot, so the cost is one pass over the array per sample. The array must not be
        /// empty.
        /// </summary>
        private void ShiftData(double[] data, double newValue)
        {
            for (int i = 1; i < data.Length; ++i)
            {
                data[i - 1] = data[i];
            }

            data[data.Length - 1] = newValue;
        }

        private void ShiftData(System.DateTime[] data, System.DateTime newValue)
        {
            for (int i = 1; i < data.Length; ++i)
            {
                data[i - 1] = data[i];
            }

            data[data.Length - 1] = newValue;
        }

        /// <summary>
        /// Resets only the filled slots [0, _CurrentIndex), because the rest still hold defaults; a
        /// full buffer is cleared entirely. _NextDataTime is kept, so recording carries on from the
        /// next due second.
        /// </summary>
        public void ClearDataSeries()
        {
            if (this._DataSeriesA != null)
            {
                Array.Clear(this._DataSeriesA, 0, this._CurrentIndex);
            }
            if (this._TimeStamps != null)
            {
                Array.Clear(this._TimeStamps, 0, this._CurrentIndex);
            }
            this._CurrentIndex = 0;
            this._isStartTime = false;
        }

        #endregion Methods

        #region Event Handlers

        /// <summary>
        /// If the viewport's right edge lies past the newest sample (_CurrentIndex / 10000), it is
        /// moved left so the right edge sits on that sample, but not below 0. For example,
        /// _CurrentIndex 500, width 0.03 and left 0.04 give a right edge of 0.07, so left becomes
        /// 0.02; with 100 samples, left becomes 0.
        /// </summary>
        private void OnViewPortChanged(object sender, WinViewPortEventArgs e)
        {
            // Check if no data remaining, then pin it to the right to show the latest data
            this.chartViewer.ViewPortLeft = this.chartViewer.ViewPortLeft + this.chartViewer.ViewPortWidth > this._CurrentIndex / 10000.0 ? Math.Max(0, this._CurrentIndex / 10000.0 - this.chartViewer.ViewPortWidth) : this.chartViewer.ViewPortLeft;

            if (this._XYChart != null)
            {
                if (this._XYChart.yAxis() != null)
                {
                    // The fill limits stay at the configured chart limits whatever part of the y
                    // range the view shows.
                    this._BottomFillAreaLimit = this._YAxisLowerLimit;
                    this._TopFillAreaLimit = this._YAxisUpperLimit;
                }
            }

            // Update the chart if necessary
            if (e.NeedUpdateChart)
            {
                this.DrawChart(this.chartViewer);
            }
        }

        private void OnHandBtnCheckedChanged(object sender, EventArgs e)
        {
            // Drag pans and zoom acts in both directions; the zoom buttons only change the mouse
            // mode.
            if ((sender as System.Windows.Forms.RadioButton).Checked)
            {
                this.chartViewer.MouseUsage = WinChartMouseUsage.ScrollOnDrag;
                this.chartViewer.ScrollCursor = System.Windows.Forms.Cursors.Hand;
                this.chartViewer.ZoomDirection = WinChartDirection.HorizontalVertical;
                this.chartViewer.ScrollDirection = WinChartDirection.HorizontalVertical;
            }
        }
        private void OnZoomInBtnCheckedChanged(object sender, EventArgs e)
        {
            if ((sender as System.Windows.Forms.RadioButton).Checked)
            {
                this.chartViewer.MouseUsage = WinChartMouseUsage.ZoomIn;
            }
        }
        private void OnZoomOutBtnCheckedChanged(object sender, EventArgs e)
        {
            if ((sender as System.Windows.Forms.RadioButton).Checked)
            {
                this.chartViewer.MouseUsage = WinChartMouseUsage.ZoomOut;
            }
        }

        /// <summary>
        /// Returns to a MinutesToShow-wide window at the right end of the full range and resets the
        /// y limits. The OnDataItemRead call ends in updateViewPort, whose handler pins the window
        /// back onto the newest sample; with width 0.03 and 500 samples, left goes from 0.97 to
        /// 0.02.
        /// </summary>
        private void OnHomeBtnCheckedChanged(object sender, EventArgs e)
        {
            System.Windows.Forms.RadioButton radioButton = sender as System.Windows.Forms.RadioButton;

            if (radioButton != null)
            {
                if (radioButton.Checked == true)
                {
                    this.chartViewer.MouseUsage = WinChartMouseUsage.Default;
                    // Initialize the view port to show the latest data

                    double seconds = (this.Definition as ChartControlDefinition).MinutesToShow * 60;
                    this.chartViewer.ViewPortWidth = seconds / 10000;
                    this.chartViewer.ViewPortLeft = 1 - this.chartViewer.ViewPortWidth;

                    // Same index conversion as in DrawChart, here for the window at indices
                    // 9700..10000 when the width is 0.03.
                    int viewPortStartIndex = (int)Math.Floor(this.chartViewer.getValueAtViewPort("x", this.chartViewer.ViewPortLeft));
                    int viewPortEndIndex = (int)Math.Ceiling(this.chartViewer.getValueAtViewPort("x", this.chartViewer.ViewPortLeft + this.chartViewer.ViewPortWidth));

                    // Extract the part of the data arrays that are visible.
                    DateTime[] _ViewPortTimeStamps = (DateTime[])Chart.arraySlice(this._TimeStamps, viewPortStartIndex, viewPortEndIndex - viewPortStartIndex + 1);
                    double[] _ViewPortDataSeriesA = (double[])Chart.arraySlice(this._DataSeriesA, viewPortStartIndex, viewPortEndIndex - viewPortStartIndex + 1);

                    this._StartTime = _ViewPortTimeStamps[0];
                    this._EndTime = _ViewPortTimeStamps[0].AddMilliseconds(1000 * Math.Max(1, _ViewPortTimeStamps.Length - 1));

                    // Sets the date scale on the chart that is already shown; the redraw that
                    // follows builds a new chart anyway.
                    this._XYChart.xAxis().setDateScale2(this._StartTime, this._EndTime, this._LabelList);

                    // Puts the y viewport back onto the configured limits, which undoes any
                    // vertical zoom.
                    this.SetYAxisLimit(this._YAxisLowerLimit, this._YAxisUpperLimit);
                    // Records any due samples and triggers the redraw through updateViewPort.
                    this.OnDataItemRead();
                }
            }
        }

        /// <summary>
        /// Adds the two zone-coloured area layers to the current chart, using the configured chart
        /// limits as the zone limits.
        /// </summary>
        private void OnMouseUp(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            // Does nothing until a first DrawChart has produced the chart and the viewport slices.
            if (this._XYChart == null || this._ViewPortDataSeriesA == null || this._ViewPortTimeStamps == null)
            {
                return;
            }

            this._BottomFillAreaLimit = this._YAxisLowerLimit;
            this._TopFillAreaLimit = this._YAxisUpperLimit;

            if (this._XYChart != null)
            {
                // BackColor is read through ChartItemDefinition here; if the definition is not
                // one, no layers are added.
                ChartItemDefinition definition = this.Definition as ChartItemDefinition;

                if (definition == null)
                {
                    return;
                }
                int areaColor = -1;
                if (!string.IsNullOrEmpty(definition.BackColor))
                {
                    areaColor = int.Parse(definition.BackColor, System.Globalization.NumberStyles.HexNumber);
                }

                // These fills are added on top of the two that DrawChart already put on the same
                // chart object.
                this._BottomFill = this._XYChart.addAreaLayer(this._ViewPortDataSeriesA, this._XYChart.yZoneColor(this._BottomFillAreaLimit, areaColor, unchecked((int)0xff000000)));

                this._BottomFill.setXData(this._ViewPortTimeStamps);
                this._BottomFill.setBorderColor(unchecked((int)0xff000000));

                this._TopFill = this._XYChart.addAreaLayer(this._ViewPortDataSeriesA, this._XYChart.yZoneColor(this._TopFillAreaLimit, unchecked((int)0xff000000), areaColor));

                this._TopFill.setXData(this._ViewPortTimeStamps);
                this._TopFill.setBorderColor(unchecked((int)0xff000000));

                this._XYChart.yAxis().setRounding(false, false);
            }
        }

        /// <summary>
        /// Redraws the whole chart on every mouse move, with the fills at the configured chart
        /// limits, while dragging.
        /// </summary>
        private void OnMouseMove(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            // Every mouse move rebuilds the whole chart, with the fill thresholds put back to the
            // configured limits first.
            if (this._XYChart != null)
            {
                if (this._XYChart.yAxis() != null)
                {
                    this._BottomFillAreaLimit = this._YAxisLowerLimit;
                    this._TopFillAreaLimit = this._YAxisUpperLimit;
                    this.DrawChart(this.chartViewer);
                }
            }
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Empties the filled part of the buffers and restarts at slot 0 only while
            // _IsInitialized is set, and then clears that flag; _NextDataTime is kept.
            if (this._IsInitialized)
            {
                if (this._DataSeriesA != null)
                {
                    Array.Clear(this._DataSeriesA, 0, this._CurrentIndex);
                }
                if (this._TimeStamps != null)
                {
                    Array.Clear(this._TimeStamps, 0, this._CurrentIndex);
                }
                this._CurrentIndex = 0;
                this._IsInitialized = false;
            }
        }

        /// <summary>
        /// Catches up with every whole second since the last sample. If the last call was 3.4 s
        /// ago, about three samples are added, each with the current device value and timestamps
        /// one second apart. The viewport is updated once at the end.
        /// </summary>
        protected override void OnDataItemRead()
        {
            ChartControlDefinition definition = this.Definition as ChartControlDefinition;

            while (definition != null && this._NextDataTime < System.DateTime.Now)
            {
                // If the value is null and the buffer is not full, neither branch runs but the
                // time still advances, so that second gets no sample.
                if (this._CurrentIndex < _DataSize && this.DataItem != null && this.DataItem.DeviceValue != null)
                {
                    double data = 0;

                    if (!double.TryParse(this.DataItem.DeviceValue.ToString(), out data))
                    {
                        this._Log.Error(string.Format("ChartControl::DataItemHasChanged: Data Timer event failed. DataItem {0} value {1} is not able to convert to double type", this.DataItem.Name, this.DataItem.DeviceValue), LogType.FileOnly);
                        // Returns before _NextDataTime advances and before updateViewPort, so the
                        // next call retries the same timestamp.
                        return;
                    }

                    this._Data = data;
                    
                    this._DataSeriesA[this._CurrentIndex] = this._Data;
                    this._Log.Debug("ChartControl :: DataItemHasChanged : Current value for " + this.DataItem.Definition.Name + " : " + this._Data, LogType.FileOnly);
                    this._TimeStamps[this._CurrentIndex] = this._NextDataTime;

                    // Get the right side boundary of the current view port and keep the latest data in view
                    int viewPortEndIndex = (int)Math.Ceiling(this.chartViewer.getValueAtViewPort("x", this.chartViewer.ViewPortLeft + this.chartViewer.ViewPortWidth));

                    // Follow mode: if the view ended on the previous newest sample, it slides so
                    // its right edge is on the new one. With _CurrentIndex 400 and end index 399,
                    // left becomes 0.04 minus the width; a view scrolled back stays where it is.
                    if (this._CurrentIndex - 1 == viewPortEndIndex)
                    {
                        this.chartViewer.ViewPortLeft = this._CurrentIndex / 10000.0 - this.chartViewer.ViewPortWidth;
                    }

                    this._CurrentIndex++;
                }
                else if (this._CurrentIndex >= _DataSize)
                {
                    // Taken when the buffer is full. The oldest sample is dropped and the last
                    // parsed _Data is appended with the next timestamp, so _CurrentIndex does not
                    // change here.
                    this.ShiftData(this._DataSeriesA, this._Data);
                    // Both arrays shift together, so value i still pairs with timestamp i.
                    this.ShiftData(this._TimeStamps, this._NextDataTime);
                }

                // Steps by one second whether or not a sample was stored, so the loop always ends
                // once the time has caught up with now.
                this._NextDataTime = this._NextDataTime.AddMilliseconds(1000);
            }
            
            // Raises ViewPortChanged so DrawChart shows the new samples.
            this.chartViewer.updateViewPort(true, false);
        }

        /// <summary>
        /// After a system clock change the samples are dropped and timing restarts at now.
        /// Otherwise a clock moved forward by an hour would make OnDataItemRead add 3600 catch-up
        /// samples, and a clock moved back would stop recording until the old time was reached
        /// again.
        /// </summary>
        private void SystemEventsTimeChanged(object sender, EventArgs e)
        {
            //empty the series array and time stamps
            Array.Clear(this._DataSeriesA, 0, this._CurrentIndex);
            Array.Clear(this._TimeStamps, 0, this._CurrentIndex);
            this._CurrentIndex = 0;
            //culture info need to clear(for format time )
            System.Globalization.CultureInfo.CurrentCulture.ClearCachedData();
            // Clears the cached time zone so DateTime.Now reflects a changed zone.
            TimeZoneInfo.ClearCachedData();
            //2 times chart diaplay will even after the cleaning cache. to stoping that reset the net date time and 
            this._NextDataTime = System.DateTime.Now;
        }

        /// <summary>
        /// Only changes to the limit item's Value matter. In Dynamic mode the limits are recomputed
        /// on the UI thread, using a synchronous Invoke when called from another thread, because
        /// SetChartLimit changes the chart viewer.
        /// </summary>
        protected override void LowerLimitDataItemPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Value")
            {
                base.LowerLimitDataItemPropertyChanged(sender, e);

                if (this._ChartType == "Dynamic")
                {
                    if (this.Dispatcher.CheckAccess())
                    {
                        this.SetChartLimit(this._ChartType);
                    }
                    else
                    {
                        this.Dispatcher.Invoke(new Action(() =>
                        {
                            this.SetChartLimit(this._ChartType);
                        }));
                    }
                }
            }
        }

        /// <summary>
        /// Same as the lower-limit handler, for the upper-limit item.
        /// </summary>
        protected override void UpperLimitDataItemPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Value")
            {
                base.UpperLimitDataItemPropertyChanged(sender, e);

                if (this._ChartType == "Dynamic")
                {
                    if (this.Dispatcher.CheckAccess())
                    {
                        this.SetChartLimit(this._ChartType);
                    }
                    else
                    {
                        this.Dispatcher.Invoke(new Action(() =>
                        {
                            this.SetChartLimit(this._ChartType);
                        }));
                    }
                }
            }
        }

        /// <summary>
        /// Going offline empties the buffers and restarts timing at now, so that after reconnecting
        /// OnDataItemRead does not fill the offline period with catch-up samples. Going online
        /// changes nothing.
        /// </summary>
        private void Device_OnlineStateChangedEvent(bool state)
        {
            if (state == false)
            {
                //empty the series array and time stamps
                Array.Clear(this._DataSeriesA, 0, this._CurrentIndex);
                Array.Clear(this._TimeStamps, 0, this._CurrentIndex);
                this._CurrentIndex = 0;
                this._NextDataTime = System.DateTime.Now;
                this._Log.Debug("ChartControl :: Device_OnlineStateChangedEvent : Device communication is aborted or Disconnected : Cleared all the data from arrayList and currentIndex set to 0", LogType.FileOnly);
            }
        }

        #endregion Event Handlers

        #region IDisposable Members

        /// <summary>
        /// With disposable true, it removes every handler this control added to the viewer, the
        /// buttons, itself and the device, so the device no longer holds a reference to the
        /// control. It also disposes the viewer, the button images and the Forms host. base.Dispose
        /// always runs last.
        /// </summary>
        protected override void Dispose(bool disposable)
        {
            if (disposable)
            {
                if (this.chartViewer != null)
                {
                    // Handlers are removed before the viewer is disposed, so no viewport or mouse
                    // event reaches a half-disposed control.
                    this.chartViewer.MouseUp -= this.OnMouseUp;
                    this.chartViewer.MouseMove -= this.OnMouseMove;
                    this.chartViewer.ViewPortChanged -= this.OnViewPortChanged;
                    this.chartViewer.Dispose();
                    this.chartViewer.Chart = null;
                }

                this._XYChart = null;

                if (this.handBtn != null)
                {
                    if (this.handBtn.BackgroundImage != null)
                    {
                        // A button's handler is removed only inside its image check, so a button
                        // whose image failed to load keeps its CheckedChanged handler.
                        this.handBtn.CheckedChanged -= this.OnHandBtnCheckedChanged;
                        this.handBtn.BackgroundImage.Dispose();
                        this.handBtn.BackgroundImage = null;
                    }
                }

                if (this.zoomInBtn != null)
                {
                    if (this.zoomInBtn.BackgroundImage != null)
                    {
                        this.zoomInBtn.CheckedChanged -= this.OnZoomInBtnCheckedChanged;
                        this.zoomInBtn.BackgroundImage.Dispose();
                        this.zoomInBtn.BackgroundImage = null;
                    }
                }

                if (this.zoomOutBtn != null)
                {
                    if (this.zoomOutBtn.BackgroundImage != null)
                    {
                        this.zoomOutBtn.CheckedChanged -= this.OnZoomOutBtnCheckedChanged;
                        this.zoomOutBtn.BackgroundImage.Dispose();
                        this.zoomOutBtn.BackgroundImage = null;
                    }
                }

                if (this.homeBtn != null)
                {
                    if (this.homeBtn.BackgroundImage != null)
                    {
                        this.homeBtn.CheckedChanged -= this.OnHomeBtnCheckedChanged;
                        this.homeBtn.BackgroundImage.Dispose();
                        this.homeBtn.BackgroundImage = null;
                    }
                }

                this._TimeStamps = null;
                
                if (this.WindowsFormHost1 != null)
                {
                    this.WindowsFormHost1.Dispose();
                    this.WindowsFormHost1 = null;
                }

                // Removes the data-context handler from this control's own event.
                this.DataContextChanged -= this.OnDataContextChanged;

                if (this.Device != null)
                {
                    this.Device.OnlineStateChangedEvent -= this.Device_OnlineStateChangedEvent;
                }
            }

            base.Dispose(disposable);
        }

        #endregion IDisposable Members
    }
}
