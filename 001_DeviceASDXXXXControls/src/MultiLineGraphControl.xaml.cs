/*
 * Plots valve travel against output pressure as a ChartDirector XY line chart in a WinForms chart
 * viewer hosted inside WPF. When the definition is a chart definition, each GetDataToPlotGraph
 * call appends one output-pressure value to series A and one process value to series B, growing
 * both arrays by one slot. It then refreshes the viewport, which raises OnViewPortChanged and
 * redraws through DrawChart. Initialize must run first: it loads the toolbar icons, subscribes to
 * the device online event and sets up the viewport in InitChartViewer. Limit data items feed
 * ApplyLimits, which stores the limits and recalculates the y viewport through SetYAxisLimit. The
 * shared arrays and index counters are reset together on disconnect, refresh, data context change
 * or ClearDataSeries.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Forms;
using ChartDirector;
using uDPI.Data;
using uDPI.Delegates;
using uDPI.Log;
using System.IO;
using System.ComponentModel;

namespace DeviceASDXXXX.Controls
{
    public partial class MultiLineGraphControl
    {
        #region Fields

        /// <summary>
        /// Passed to Chart.setLicenseCode in the constructor, before any chart is created.
        /// </summary>
        private string _ChartLicenseKey = "YOUR-CHARTDIRECTOR-LICENSE-CODE";
        /// <summary>
        /// Length of the timestamp buffer; 10001 slots cover every integer x position of the
        /// viewer's 0 to 10000 full range set in InitChartViewer, both ends included.
        /// </summary>
        private const int _DataSize = 10001;
        /// <summary>
        /// Holds the definition's ChartLimit, copied in InitChartViewer.
        /// </summary>
        private string _ChartType = string.Empty;
        private DateTime[] _TimeStamps;
        /// <summary>
        /// X values of the line layer (output pressure); its length follows the point count,
        /// growing by one slot per point in GetDataToPlotGraph.
        /// </summary>
        private double[] _DataSeriesA;
        /// <summary>
        /// Y values (process value) plotted against series A; it is resized together with A, so
        /// both always have the same length.
        /// </summary>
        private double[] _DataSeriesB;
        private double[] _DataSeriesC;

        /// <summary>
        /// Next write position in series A, which also equals the number of points stored; each
        /// reset zeroes only that many slots and sets it back to 0.
        /// </summary>
        private int _CurrentIndexA;
        private int _CurrentIndexB;
        /// <summary>
        /// Read by OnViewPortChanged as a position in the 0 to 10000 x range and used as the clear
        /// length for the timestamp buffer.
        /// </summary>
        private int _CurrentIndexC;
        /// <summary>
        /// Chart currently shown; DrawChart replaces it with a new instance on every redraw and
        /// Dispose sets it to null.
        /// </summary>
        private XYChart _XYChart;

        /// <summary>
        /// Y thresholds for the shaded zones added in OnMouseUp; every handler that sets them
        /// copies the y-axis limits into them.
        /// </summary>
        private double _BottomFillAreaLimit;
        private double _TopFillAreaLimit;
        private double _YAxisLowerLimit;
        private double _YAxisUpperLimit;
        /// <summary>
        /// Forced to 0 in SetYAxisLimit when NaN or infinite.
        /// </summary>
        private double _Data;
        private string _LowerLimitItemName;
        private string _UpperLimitItemName = string.Empty;
        private DateTime _EndTime = DateTime.MinValue;

        /// <summary>
        /// Last lower and upper limit strings seen; the change handlers compare against them so
        /// that a repeated value does not reapply the limits.
        /// </summary>
        private string _LowerLimitValue = string.Empty;
        private string _UpperLimitValue = string.Empty;

        /// <summary>
        /// Pair last applied through SetYAxisLimit in the valid-range branch of ApplyLimits, used
        /// to skip recalculation when nothing changed.
        /// </summary>
        private double _OldValueLowervalue;
        private double _OldValueUpperLimt;

        /// <summary>
        /// X and y data for the zone fill layers built in OnMouseUp.
        /// </summary>
        private double[] _ViewPortTimeStamps;
        private double[] _ViewPortDataSeriesA;

        /// <summary>
        /// Zone fill layers from OnMouseUp and the line layer from DrawChart, kept so that Dispose
        /// can drop them.
        /// </summary>
        private AreaLayer _BottomFill;
        private AreaLayer _TopFill;
        private LineLayer _Layer;
        /// <summary>
        /// Set by the home button from the first visible timestamp; _EndTime is derived from it.
        /// </summary>
        private DateTime _StartTime;

        /// <summary>
        /// Length to resize the series to on the next point; starts at 1 because the arrays start
        /// with one slot, and is incremented after each point.
        /// </summary>
        private int _DataValue = 1;
        /// <summary>
        /// Gate for OnDataContextChanged: the reset there only runs while this is true, and it
        /// clears the flag.
        /// </summary>
        private bool _IsInitialized;
        #endregion //Fields

        #region Ctor

        /// <summary>
        /// Initializes a new instance of the <see cref="MultiLineGraphControl"/> class.
        /// </summary>
        public MultiLineGraphControl()
        {
            InitializeComponent();
            // The timestamp buffer has a fixed size, while the data series start with one slot
            // each and grow per point.
            _TimeStamps = new DateTime[_DataSize];
            _DataSeriesA = new double[_DataValue];
            _DataSeriesB = new double[_DataValue];
            // The license code is registered globally with ChartDirector here, before
            // InitChartViewer or DrawChart create any chart.
            Chart.setLicenseCode(_ChartLicenseKey);
        }

        #endregion //Ctor

        #region Methods

        /// <summary>
        /// Performs control initialization, including creating the chart.
        /// </summary>
        public override void Initialize()
        {
            base.Initialize();

            // A null or wrong-typed definition stops initialisation after logging, leaving the
            // viewer without a chart.
            if (Definition == null)
            {
                _Log.Error("MultiLineGraphControl::Initialize : Failed to initialize. Definition is Null",LogType.General);
                return;
            }

            // The definition must be a chart definition and the data item must carry its own
            // definition; otherwise nothing further is set up.
            var chartControlDefinition = Definition as ChartControlDefinition;
            if (chartControlDefinition == null || DataItem == null || DataItem.Definition == null)
            {
                _Log.Error(
                    string.Format(
                        "MultiLineGraphControl:: Initialize : Failed to typecast Control definition {0} to Chart Control definition. Chart Control Definition or DataItem is Null", Definition),LogType.General);
                return;
            }

            LoadToolbar();

            chartControlDefinition.WinChartViewer = chartViewer;

            if (Controller != null && Controller.ResourceProvider != null && !string.IsNullOrEmpty(chartControlDefinition.Label))
            {
                // The title text is a resource key looked up through the controller; without a
                // controller, provider or label the title keeps its existing text.
                Title.Text = Controller.ResourceProvider.GetString(chartControlDefinition.Label);
            }

            // The title font is fixed at Arial Bold 10 whatever the definition says.
            Title.Font = new System.Drawing.Font("Arial Bold", 10, System.Drawing.FontStyle.Bold);

            if (Device != null)
            {
                // Subscribed here and removed in Dispose; an offline notification clears all
                // plotted data.
                Device.OnlineStateChangedEvent += Device_OnlineStateChangedEvent;
            }
            // Runs last, after the toolbar images and the title are in place; it creates the first
            // chart and shows the host.
            InitChartViewer(chartViewer);
        }

        /// <summary>
        /// Loads the toolbar.
        /// </summary>
        private void LoadToolbar()
        {
            // Each icon comes from the device package; a missing stream is logged twice, here and
            // in GetImageStream, and the button is left without an image.
            var stream = GetImageStream("Hand.png");
            if (stream != null)
            {
                // The stream is not disposed here: System.Drawing requires a stream to stay open
                // for the lifetime of an image created from it.
                handBtn.BackgroundImage = System.Drawing.Image.FromStream(stream);
            }
            else
            {
                Logger.Error("MultiLineGraphControl:: LoadToolbar : Failed to load Hand image. Stream is Null",LogType.General);
            }

            stream = GetImageStream("ZoomIn.png");
            if (stream != null)
            {
                zoomInBtn.BackgroundImage = System.Drawing.Image.FromStream(stream);
            }
            else
            {
                Logger.Error("MultiLineGraphControl:: LoadToolbar : Failed to load ZoomIn image. Stream is Null",LogType.General);
            }

            stream = GetImageStream("ZoomOut.png");
            if (stream != null)
            {
                zoomOutBtn.BackgroundImage = System.Drawing.Image.FromStream(stream);
            }
            else
            {
                Logger.Error("MultiLineGraphControl:: LoadToolbar : Failed to load ZoomOut image. Stream is Null",LogType.General);
            }

            stream = GetImageStream("Home.jpg");
            if (stream != null)
            {
                homeBtn.BackgroundImage = System.Drawing.Image.FromStream(stream);
            }
            else
            {
                Logger.Error("MultiLineGraphControl:: LoadToolbar : Failed to load Home image. Stream is Null",LogType.General);
            }
            // One tooltip instance serves all four buttons; ShowAlways makes the tips appear even
            // when the form is not active.
            var tooltip = new System.Windows.Forms.ToolTip();
            tooltip.ShowAlways = true;
            // Tooltip texts are resource keys, so they are only set when a resource provider
            // exists.
            if (Controller != null && Controller.ResourceProvider != null)
            {
                tooltip.SetToolTip(handBtn, Controller.ResourceProvider.GetString("res_HandPan"));
                tooltip.SetToolTip(zoomInBtn, Controller.ResourceProvider.GetString("res_ZoomIn"));
                tooltip.SetToolTip(zoomOutBtn, Controller.ResourceProvider.GetString("res_ZoomOut"));
                tooltip.SetToolTip(homeBtn, Controller.ResourceProvider.GetString("res_Home"));
            }
        }

        /// <summary>
        /// Gets the image stream.
        /// </summary>
        /// <param name="ImageResource">The image resource.</param>
        /// <returns></returns>
        private Stream GetImageStream(string ImageResource)
        {
            // Returns null either when the device or its package is missing or when the package
            // has no file by that name; both cases are logged.
            Stream stream = null;

            if (Device == null || Device.Package == null)
            {
                _Log.Error(
                    string.Format(
                        "MultiLineGraphControl::  GetImageStream : Failed to get Image stream for image {0}. Device or Package is Null", ImageResource),LogType.General);
                return stream;
            }

            stream = Device.Package.GetFileStream(ImageResource);
            if (stream == null)
            {
                _Log.Error(
                    string.Format(
                        "MultiLineGraphControl::  GetImageStream : Failed to get Image stream for image {0}.",
                        ImageResource),LogType.General);
            }

            return stream;
        }

        /// <summary>
        /// Handles the OnlineStateChangedEvent event of the Device control.
        /// </summary>
        /// <param name="state">if set to <c>true</c> [state].</param>
        void Device_OnlineStateChangedEvent(bool state)
        {
            // Only the offline transition resets the data; coming back online leaves the buffers
            // as they are, so plotting restarts at index 0 with the next point.
            if (!state)
            {
                // Only the used prefix of each array is zeroed, up to its current index, and the
                // indices restart at 0 so that the next point overwrites slot 0.
                System.Array.Clear(_DataSeriesA, 0, _CurrentIndexA);
                System.Array.Clear(_DataSeriesB, 0, _CurrentIndexB);
                System.Array.Clear(_TimeStamps, 0, _CurrentIndexC);
                // With _DataValue back at 1, the next point writes into the existing arrays
                // without resizing; the point after that resizes them to length 2.
                _DataValue = 1;
                _CurrentIndexA = 0;
                _CurrentIndexB = 0;
                _CurrentIndexC = 0;
                _Log.Debug("MultiLineGraphControl:: Device_OnlineStateChangedEvent : Device communication is aborted or Disconnected : Cleared all the data from arrayList and currentIndex set to 0",LogType.General);
            }
        }

        /// <summary>
        /// Initializes the chart viewer.
        /// </summary>
        /// <param name="viewer">The viewer.</param>
        private void InitChartViewer(WinChartViewer viewer)
        {
            // Needs both the viewer and a chart definition; on either failure it returns before
            // the viewport is set up or the host is made visible.
            if (viewer == null || Definition == null)
            {
                _Log.Error("MultiLineGraphControl:: InitChartViewer : Failed to initialize chart view. Viewer or Definition is Null",LogType.General);
                return;
            }

            var chartControlDefinition = Definition as ChartControlDefinition;
            if (chartControlDefinition == null)
            {
                _Log.Error(
                    string.Format(
                        "MultiLineGraphControl::  InitChartViewer : Failed to typecast Control definition {0} to Chart Control definition. Chart Control Definition is Null", Definition),LogType.General);
                return;
            }

            // Initial chart: 700 by 460 pixels, white background, black border, no raised edge;
            // DrawChart replaces it on every redraw.
            _XYChart = new XYChart(700, 460, 0xffffff, 0x000000, 0);
            // Plot area at (70, 35) sized 580 by 360 (700 - 120, 460 - 100), which leaves a 50 px
            // right and 65 px bottom margin, with light grey horizontal grid lines and no vertical
            // ones.
            _XYChart.setPlotArea(70, 35, _XYChart.getWidth() - 120, _XYChart.getHeight() - 100, 0xffffff, -1, -1,
                                 0xcccccc, Chart.Transparent);
            // A clipping margin of 0 clips the layers exactly to the plot area.
            _XYChart.setClipping(0);

            var box = _XYChart.addLegend(55, 5, false, "Arial Bold", 8);
            if (box == null)
            {
                _Log.Error(
                    string.Format(
                        "MultiLineGraphControl::  InitChartViewer : Failed to initialize chart view. Legend Box is Null",
                        Definition.DataItem),LogType.General);
                return;
            }
            // Transparent, rounded legend box so that it sits over the chart background without
            // hiding it.
            box.setBackground(Chart.Transparent);
            box.setRoundedCorners();

            // The layer gets no data here; the first redraw triggered by updateViewPort supplies
            // the series.
            var layer = _XYChart.addLineLayer2();
            if (layer == null)
            {
                _Log.Error(
                    string.Format(
                        "MultiLineGraphControl::  InitChartViewer : Failed to initialize chart view. Line Layer is Null",
                        Definition.DataItem),LogType.General);
                return;
            }
            layer.setLineWidth(2);

            // The x full range runs from 0 to 10000, one unit per timestamp slot, so a viewport
            // fraction f covers f times 10000 positions.
            viewer.setFullRange("x", 0, 10000);
            // MinutesToShow times 60 gives seconds, taken as one position per second: for 5
            // minutes, 300 / 10000 gives a viewport width of 0.03 starting at the left edge.
            double minutesToShow = chartControlDefinition.MinutesToShow * 60;
            viewer.ViewPortWidth = minutesToShow / 10000;
            viewer.ViewPortLeft = 0;

            // Zooming in stops at about 40 positions, because 40 / 10001 is roughly 0.004 of the
            // full range.
            viewer.ZoomInWidthLimit = 40.0 / (_TimeStamps.Length);
            // Checking the hand button raises its CheckedChanged handler, which selects drag
            // scrolling as the starting mouse mode.
            handBtn.Checked = true;
            _ChartType = chartControlDefinition.ChartLimit;

            //Setting the chart initially
            viewer.Chart = _XYChart;

            // updateViewPort(true, false) raises ViewPortChanged with a chart update requested, so
            // OnViewPortChanged calls DrawChart before the host is shown.
            chartViewer.updateViewPort(true, false);
            WindowsFormHost1.Visibility = System.Windows.Visibility.Visible;
        }

        /// <summary>
        /// Called when [view port changed].
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="ChartDirector.WinViewPortEventArgs"/> instance containing the event data.</param>
        private void OnViewPortChanged(object sender, WinViewPortEventArgs e)
        {

            //We need to update the viewport if all data are inside the viewport and new data values are added.
            //In this case, we need the viewport to remain the same as the last data values, so that scrolling
            //follows the latest data automatically.
            chartViewer.ViewPortLeft = (chartViewer.ViewPortLeft + chartViewer.ViewPortWidth > (_CurrentIndexC / 10000.0))
                                           ? Math.Max(0,
                                                      (_CurrentIndexC / 10000.0) - chartViewer.ViewPortWidth)
                                           : chartViewer.ViewPortLeft;
            // The fill limits stay at the configured chart limits whatever the zoom.
            if (_XYChart != null && _XYChart.yAxis() != null)
            {
                _BottomFillAreaLimit = _YAxisLowerLimit;
                _TopFillAreaLimit = _YAxisUpperLimit;
            }
            // A worked case of the follow step above: with left 0.05, width 0.03 and
            // _CurrentIndexC 600, the right edge 0.08 passes 0.06, so left becomes 0.06 - 0.03 =
            // 0.03; with index 10 the result is clamped to 0. The redraw runs only when the viewer
            // requests a chart update.
            if (e.NeedUpdateChart)
            {
                DrawChart(chartViewer);
            }
        }

        /// <summary>
        /// Called when [hand BTN checked changed].
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void OnHandBtnCheckedChanged(object sender, System.EventArgs e)
        {
            // Hand mode: dragging scrolls the chart, and both zoom and scroll act on both axes.
            if ((sender as RadioButton).Checked)
            {
                chartViewer.MouseUsage = WinChartMouseUsage.ScrollOnDrag;
                chartViewer.ScrollCursor = Cursors.Hand;
                chartViewer.ZoomDirection = WinChartDirection.HorizontalVertical;
                chartViewer.ScrollDirection = WinChartDirection.HorizontalVertical;
            }
        }

        /// <summary>
        /// Called when [zoom in BTN checked changed].
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void OnZoomInBtnCheckedChanged(object sender, System.EventArgs e)
        {
            if ((sender as RadioButton).Checked)
            {
                // Clicking the plot zooms in, using whatever zoom direction was last set.
                chartViewer.MouseUsage = WinChartMouseUsage.ZoomIn;
            }
        }

        /// <summary>
        /// Called when [zoom out BTN checked changed].
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void OnZoomOutBtnCheckedChanged(object sender, System.EventArgs e)
        {
            if ((sender as RadioButton).Checked)
            {
                chartViewer.MouseUsage = WinChartMouseUsage.ZoomOut;
            }
        }

        /// <summary>
        /// Called when [home BTN checked changed].
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void OnHomeBtnCheckedChanged(object sender, System.EventArgs e)
        {
            // Unchecking also raises this event and is ignored; only the transition to checked
            // resets the view.
            var radioButton = sender as RadioButton;
            if (radioButton != null && radioButton.Checked)
            {
                // Home restores the viewer's default mouse use and jumps the viewport to the right
                // end of the full range at the configured width.
                chartViewer.MouseUsage = WinChartMouseUsage.Default;

                double minutesToShow = (Definition as ChartControlDefinition).MinutesToShow*60;
                chartViewer.ViewPortWidth = minutesToShow/10000;
                // Right-aligned: for a width of 0.03 the left edge is 0.97, so the view covers
                // positions 9700 to 10000.
                chartViewer.ViewPortLeft = 1.0 - chartViewer.ViewPortWidth;

                DateTime[] time;

                //Find the data value of the left most point currently in view
                var startIndex = (int) System.Math.Floor(chartViewer.getValueAtViewPort("x", chartViewer.ViewPortLeft));

                //Find the data value to the right most point currently in view
                var endPos = (int) System.Math.Ceiling(chartViewer.getValueAtViewPort("x", chartViewer.ViewPortLeft + chartViewer.ViewPortWidth));
                // Taking the floor and ceiling of the edge x values makes the slice include both
                // partly visible ends; with edges 9700 and 10000 the length is 301.
                int length = endPos - startIndex + 1;

                // arraySlice takes length timestamps starting at startIndex; because the buffer
                // has 10001 slots, index 10000 stays in range.
                time = ((DateTime[]) ChartDirector.Chart.arraySlice(_TimeStamps, startIndex, length));

                _StartTime = time[0];
                // The end time is the start plus one second per slice step, at least one second:
                // 301 timestamps give start plus 300 s, and a single timestamp gives start plus 1
                // s.
                _EndTime = (time[0]).AddMilliseconds(1000*Math.Max(1, (double) time.Length - 1));

                // Recalculates the y viewport, which also triggers the redraw.
                SetYAxisLimit();
            }
        }


        /// <summary>
        /// Draws the chart.
        /// </summary>
        /// <param name="viewer">The viewer.</param>
        private void DrawChart(WinChartViewer viewer)
        {
            try
            {
                // Needs a viewer and a definition; every early return below leaves the viewer
                // showing its previous chart.
                if (viewer == null || Definition == null)
                {
                    _Log.Error("MultiLineGraphControl:: DrawChart : Failed to draw chart. Viewer is Null",LogType.General);
                    return;
                }
                _XYChart = null;
                // A new chart is built on every redraw, so layers added to the previous instance,
                // such as the zone fills from OnMouseUp, do not carry over.
                _XYChart = new XYChart(700, 460, 0xffffff, 0x000000, 0);
                // A vertical gradient from white to white over the chart height, which gives a
                // plain white background.
                _XYChart.setBackground(_XYChart.linearGradientColor(0, 0, 0, _XYChart.getHeight(), 0xffffff, 0xffffff),
                                       0xffffff);
                // Plot area of 580 by 370 px at (70, 40), with green horizontal and vertical grid
                // lines.
                _XYChart.setPlotArea(70, 40, _XYChart.getWidth() - 120, _XYChart.getHeight() - 90, 0xffffff, -1, -1,
                                     0x8bbd85, 0x8bbd85);
                _XYChart.setClipping(0);
                _Layer = _XYChart.addLineLayer2();
                if (_Layer == null)
                {
                    _Log.Error(
                       string.Format(
                           "MultiLineGraphControl::  DrawChart : Failed to draw chart. Line Layer is Null"),LogType.General);
                    return;
                }

                // The legend and axis texts come from the resource provider, so drawing stops here
                // without one.
                if (Controller == null || Controller.ResourceProvider == null)
                {
                    _Log.Error(
                        string.Format(
                            "MultiLineGraphControl::  DrawChart : Failed to draw chart for Controller {0}. Controller or Resource Provider isNull", Controller),LogType.General);
                    return;
                }
                var chartControlDefinition = Definition as ChartControlDefinition;
                if (!string.IsNullOrEmpty(chartControlDefinition.Color))
                {
                    Int32.Parse(chartControlDefinition.Color, System.Globalization.NumberStyles.HexNumber);
                }

                _Layer.setLineWidth(2);
                // The y axis starts from 0 to 110 with a tick every 10, and the viewport sync
                // below then adjusts it.
                _XYChart.yAxis().setLinearScale(0, 110, 10);
                // Series A supplies the x values, so each point is placed at its output pressure
                // rather than at its index; series B is drawn as y data against it.
                _Layer.setXData(_DataSeriesA);
                _Layer.addDataSet(_DataSeriesB, 0x333399, Controller.ResourceProvider.GetString("Pressure_Data_label"));
                _Layer.addDataSet(_DataSeriesC, 0x333399, Controller.ResourceProvider.GetString("Pressure_Data_mAValue_label"));
                // A tick density of 50 asks for major ticks roughly 50 pixels apart along y.
                _XYChart.yAxis().setTickDensity(50);

                var box = _XYChart.addLegend(55, 5, false, "Arial", 8);
                if (box == null)
                {
                    _Log.Error(
                        string.Format(
                            "LineControl::  DrawChart : Failed to draw chart. Legend Box is Null"),LogType.General);
                    return;
                }
                box.setBackground(Chart.Transparent);
                box.setRoundedCorners();

                if (Controller != null && Controller.ResourceProvider != null)
                {
                    // The axis titles append units: percent on y for valve travel and bar on x for
                    // the output value.
                    _XYChart.yAxis().setTitle(Controller.ResourceProvider.GetString("Valve_Travel") + " %", "Arial Bold",
                                              10, 0x000000);
                    _XYChart.xAxis().setTitle(Controller.ResourceProvider.GetString("Output_Value") + " bar",
                                              "Arial Bold", 10, 0x000000);
                }

                _XYChart.xAxis().setLabelStyle("Arial", 9, 0x000000);
                _XYChart.yAxis().setLabelStyle("Arial", 9, 0x000000);

                // syncLinearAxisWithViewPort sets the y scale from the vertical viewport; on the
                // first call it instead takes the current 0 to 110 scale as the full y range.
                viewer.syncLinearAxisWithViewPort("y", _XYChart.yAxis());
                // With rounding off, the axis ends sit exactly at the viewport values instead of
                // extending to the next tick.
                _XYChart.yAxis().setRounding(false, false);
                // Assigning the chart to the viewer is what puts it on screen.
                viewer.Chart = _XYChart;
            }
            catch (Exception exc)
            {

                // Any failure while building the chart is logged with its message and stack trace,
                // and the viewer keeps its previous chart.
                string strcompleteException = "MultiLineGraphControl:: Drawchart : " +
                                   exc.Message + System.Environment.NewLine + exc.StackTrace;
                _Log.Error(strcompleteException, LogType.General);
            }
        }

        /// <summary>
        /// Sets the Y-Axis limit.
        /// </summary>
        private void SetYAxisLimit()
        {
            if (chartViewer == null)
            {
                _Log.Error("MultiLineGraphControl:: SetYAxisLimit : Failed to set Y-Axis limit. Chart Viewer is Null",LogType.General);
                return;
            }

            _Data = Double.IsNaN(_Data) || (Double.IsInfinity(_Data)) ? 0 : _Data;

            // The top edge comes from the viewport position of the y value 2500 and the height
            // runs from there to the position of 0, both flipped with 1 - position; updateViewPort
            // then raises ViewPortChanged so that DrawChart resyncs the y axis.
            double upplim = chartViewer.getViewPortAtValue("y", 2500);
            chartViewer.ViewPortTop = (1 - upplim);
            chartViewer.ViewPortHeight = 1 - chartViewer.getViewPortAtValue("y", 0) - chartViewer.ViewPortTop;
            chartViewer.updateViewPort(true, false);
        }

        /// <summary>
        /// Handles the PropertyChanged event of the dataItem control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="PropertyChangedEventArgs"/> instance containing the event data.</param>
        void LowerLimitDataItemChanged(object sender, PropertyChangedEventArgs e)
        {
            // Limit notifications may arrive off the UI thread; they are re-posted through the
            // Dispatcher so that the chart viewer is only touched on its owning thread.
            if (this.Dispatcher.CheckAccess())
            {
                // Only changes to Value matter; all other property notifications are ignored.
                if (e.PropertyName == "Value")
                {
                    var bindableDataItem = sender as DataItem;
                    if (bindableDataItem == null)
                    {
                        _Log.Error("MultiLineGraphControl:: LimitValueChanged : bindableDataItem is null",LogType.General);
                        return;
                    }
                    if (bindableDataItem.Value == null)
                    {
                        _Log.Error("MultiLineGraphControl:: LimitValueChanged : bindableDataItem.Value is null",LogType.General);
                        return;
                    }
                    var lowLimitValue = bindableDataItem.Value.ToString();

                    // A repeated value is ignored. A new one is stored and applied with the last
                    // known upper limit, which starts empty and so fails parsing in ApplyLimits
                    // until an upper value has been recorded.
                    if (lowLimitValue != null && lowLimitValue != _LowerLimitValue)
                    {
                        _LowerLimitValue = lowLimitValue;
                        this.ApplyLimits(this._LowerLimitValue, this._UpperLimitValue);

                    }

                }
            }
            else
            {
                // BeginInvoke queues the same call on the UI thread and returns at once, so the
                // handler finishes asynchronously.
                this.Dispatcher.BeginInvoke(new Action(() => this.LowerLimitDataItemChanged(sender, e)));
            }

        }
        /// <summary>
        /// Handles the PropertyChanged event of the dataItem control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="PropertyChangedEventArgs"/> instance containing the event data.</param>
        void UpperLimitDataItemChanged(object sender, PropertyChangedEventArgs e)
        {
            // Uses the same dispatch pattern and Value filter as the lower-limit handler.
            if (this.Dispatcher.CheckAccess())
            {
                if (e.PropertyName == "Value")
                {
                    var bindableDataItem = sender as DataItem;
                    if (bindableDataItem == null)
                    {
                        _Log.Error("MultiLineGraphControl:: LimitValueChanged : bindableDataItem is null",LogType.General);
                        return;
                    }
                    if (bindableDataItem.Value == null)
                    {
                        _Log.Error("MultiLineGraphControl:: LimitValueChanged : bindableDataItem.Value is null",LogType.General);
                        return;
                    }
                    var upLimitValue = bindableDataItem.Value.ToString();

                    if (upLimitValue != null && upLimitValue != _UpperLimitValue)
                    {
                        // A new upper limit first clears all plotted points through RefreshChart
                        // and then applies both limits.
                        _UpperLimitValue = upLimitValue;
                        RefreshChart();
                        this.ApplyLimits(this._LowerLimitValue, this._UpperLimitValue);

                    }
                }
            }
            else
            {
                this.Dispatcher.BeginInvoke(new Action(() => this.UpperLimitDataItemChanged(sender, e)));
            }
        }

        /// <summary>
        /// Handles the PropertyChanged event of the UPValue control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.ComponentModel.PropertyChangedEventArgs"/> instance containing the event data.</param>
        void LimitValueChanged(object sender, PropertyChangedEventArgs e)
        {
            // A null sender is rejected before the dispatcher check, so it is never re-posted.
            if (sender == null)
            {
                _Log.Error("MultiLineGraphControl:: LimitValueChanged : sender is null",LogType.General);
                return;
            }
            if (this.Dispatcher.CheckAccess())
            {
                if (e.PropertyName == "Value")
                {
                    var bindableDataItem = sender as DataItem;
                    if (bindableDataItem == null)
                    {
                        _Log.Error("MultiLineGraphControl:: LimitValueChanged : bindableDataItem is null",LogType.General);

                        return;
                    }
                    var upLimitValue = bindableDataItem.Value;
                    // Here the upper limit comes from the data item and the lower limit from the
                    // chart definition.
                    var lowLimitValue = (Definition as ChartControlDefinition).LowerLimit;
                    if (upLimitValue == null || lowLimitValue == null)
                    {
                        _Log.Error("MultiLineGraphControl:: LimitValueChanged : upperLimitValue or lowerLimitValue is null",LogType.General);
                        return;
                    }
                    // Proceeds only when either value differs from the stored one; the upper limit
                    // is compared in its string form.
                    if (_LowerLimitValue != lowLimitValue || _UpperLimitValue != upLimitValue.ToString())
                    {

                        if (_LowerLimitValue != lowLimitValue)
                        {
                            _LowerLimitValue = lowLimitValue;
                        }
                        if (_UpperLimitValue != upLimitValue.ToString())
                        {
                            _UpperLimitValue = upLimitValue.ToString();
                        }

                        // Clears the plotted data before the new limits are applied.
                        SystemEventsTimeChanged(null, null);

                        // Passes the raw data-item value; ApplyLimits converts both arguments with
                        // ToString before parsing them.
                        this.ApplyLimits(lowLimitValue, upLimitValue);
                    }
                }
            }
            else
            {
                this.Dispatcher.BeginInvoke(new Action(() => this.LimitValueChanged(sender, e)));
            }
        }
        /// <summary>
        /// Entry point for a system time change, which only clears the chart data.
        /// </summary>
        public void SystemEventsTimeChanged(object sender, EventArgs e)
        {
            RefreshChart();

        }
        /// <summary>
        /// Discards all plotted points by zeroing the filled prefix of each array and resetting
        /// every index, so the next point goes to slot 0, then clears the culture and time zone
        /// caches so that later formatting uses the current system settings.
        /// </summary>
        public void RefreshChart()
        {
            System.Array.Clear(_DataSeriesA, 0, _CurrentIndexA);
            System.Array.Clear(_DataSeriesB, 0, _CurrentIndexB);
            System.Array.Clear(_TimeStamps, 0, _CurrentIndexC);
            _DataValue = 1;
            _CurrentIndexA = 0;
            _CurrentIndexB = 0;
            _CurrentIndexC = 0;
            CultureInfo.CurrentCulture.ClearCachedData();
            TimeZoneInfo.ClearCachedData();
        }

        /// <summary>
        /// Applies the limits.
        /// </summary>
        /// <param name="lowLimit">The low limit.</param>
        /// <param name="upLimit">The up limit.</param>
        private void ApplyLimits(object lowLimit, object upLimit)
        {
            // A null on either side skips everything without logging.
            if (lowLimit == null || upLimit == null)
            {
                return;
            }

            float upLimitValue;
            float lowLimitValue = 0;
            string upperLimit = upLimit.ToString();
            string lowerLimit = lowLimit.ToString();

            // Each limit must parse as a float in the current culture; the float values are what
            // get stored in the limit fields.
            if (!float.TryParse(lowerLimit, out lowLimitValue))
            {
                _Log.Error(
                    string.Format(
                        "MultiLineGraphControl:: ApplyLimits: Failed to set chart limit. Chart Definition {0} lowerlimit value {1} is not able to convert to float type", Definition.DataItem, lowerLimit),LogType.General);
                return;
            }
            if (!float.TryParse(upperLimit, out upLimitValue))
            {
                _Log.Error(
                    string.Format(
                        "MultiLineGraphControl:: ApplyLimits: Failed to set chart limit. Chart Definition {0} upperlimit value {1} is not able to convert to float type", Definition.DataItem, upperLimit),LogType.General);
                return;
            }

            double low;
            double high;
            string upperLimit1 = upLimit.ToString();
            string lowerLimit1 = lowLimit.ToString();
            // Both limits are parsed again as double for the range check only.
            if (!double.TryParse(lowerLimit1, out low))
            {
                _Log.Error(
                    string.Format(
                        "MultiLineGraphControl:: ApplyLimits: Failed to set chart limit. Chart Definition {0} lowerlimit value is not able to convert to double type", Definition.DataItem),LogType.General);
                return;
            }
            if (!double.TryParse(upperLimit1, out high))
            {
                _Log.Error(
                    string.Format(
                        "MultiLineGraphControl:: ApplyLimits: Failed to set chart limit. Chart Definition {0} upperlimit value is not able to convert to double type", Definition.DataItem),LogType.General);
                return;
            }

            // An inverted, equal or infinite range still stores the limits and always recalculates
            // the y viewport, without updating the remembered pair; for example, low 50 with high
            // 20 takes this branch.
            if (low >= high || Double.IsInfinity(low) || Double.IsInfinity(high))
            {
                _YAxisLowerLimit = lowLimitValue;
                _BottomFillAreaLimit = lowLimitValue;
                _YAxisUpperLimit = upLimitValue;
                _TopFillAreaLimit = upLimitValue;
                this.SetYAxisLimit();
            }
            else
            {
                _YAxisLowerLimit = lowLimitValue;
                _BottomFillAreaLimit = lowLimitValue;
                _YAxisUpperLimit = upLimitValue;
                _TopFillAreaLimit = upLimitValue;

                // A valid range recalculates only when it differs from the last applied pair:
                // applying 0 and 100 twice calls SetYAxisLimit once, since the remembered pair
                // starts at 0 and 0.
                if (_OldValueLowervalue != _YAxisLowerLimit ||
                    _OldValueUpperLimt != _YAxisUpperLimit)
                {
                    SetYAxisLimit();
                    _OldValueLowervalue = _YAxisLowerLimit;
                    _OldValueUpperLimt = _YAxisUpperLimit;
                }
            }
        }
        /// <summary>
        /// Clears the data series.
        /// </summary>
        public void ClearDataSeries()
        {
            // Each array is cleared only when it exists, and only up to its current index.
            if (_DataSeriesA != null)
            {
                System.Array.Clear(_DataSeriesA, 0, _CurrentIndexA);

            }
            if (_DataSeriesB != null)
            {
                System.Array.Clear(_DataSeriesB, 0, _CurrentIndexB);

            }
            _DataValue = 1;
            _CurrentIndexA = 0;
            _CurrentIndexB = 0;
            _CurrentIndexC = 0;
        }

        /// <summary>
        /// Gets the data to plot graph.
        /// </summary>
        /// <param name="pvValue">The process value.</param>
        /// <param name="out1PressureValue">The output 1 pressure value.</param>
        public void GetDataToPlotGraph(double pvValue, double out1PressureValue)
        {
            // Exceptions are logged at debug level and swallowed, so a failed point never reaches
            // the caller.
            try
            {
                if (Definition is ChartControlDefinition)
                {
                    // Growth example: the first call, with _DataValue 1, writes index 0 without
                    // resizing and leaves _DataValue at 2; the second call resizes both arrays to
                    // 2 and writes index 1. Array.Resize also shrinks, so after a reset the arrays
                    // drop back to small lengths from the second new point on.
                    if (_DataValue > 1)
                    {
                        Array.Resize(ref _DataSeriesA, _DataValue);
                        Array.Resize(ref _DataSeriesB, _DataValue);
                    }
                    // Output pressure goes to the x series and the process value to the y series,
                    // each at its own index.
                    _DataSeriesA[_CurrentIndexA] = out1PressureValue;
                    _CurrentIndexA = _CurrentIndexA + 1;
                    _DataSeriesB[_CurrentIndexB] = pvValue;
                    _CurrentIndexB = _CurrentIndexB + 1;
                }
                // updateViewPort raises ViewPortChanged with a chart update, so every point
                // triggers a full redraw through DrawChart.
                chartViewer.updateViewPort(true, false);
                _DataValue++;
            }
            catch (Exception exc)
            {
               string strCompleteException = "MultiLineGraphControl :: GetDataToPlotGraph :  " +
                        exc.Message;
                _Log.Debug(strCompleteException,LogType.General);
            }

        }

        /// <summary>
        /// Called when [mouse up].
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="MouseEventArgs"/> instance containing the event data.</param>
        private void OnMouseUp(object sender, MouseEventArgs e)
        {
            // Nothing is shaded until a chart exists.
            if (_XYChart == null) return;
            // The fill limits are the configured chart limits, whatever the zoom or pan just
            // finished.
            _BottomFillAreaLimit = _YAxisLowerLimit;
            _TopFillAreaLimit = _YAxisUpperLimit;


            if (_XYChart != null)
            {
                // Zone shading needs a chart item definition; any other definition type returns
                // without adding layers.
                var chartItemDefinition = Definition as ChartItemDefinition;
                if (chartItemDefinition == null)
                {
                    return;
                }

                // zoneColor stays -1 when BackColor is empty; otherwise the hex string is parsed,
                // and a non-hex value throws out of this handler.
                int zoneColor = -1;
                if (!String.IsNullOrEmpty(chartItemDefinition.BackColor))
                {
                    zoneColor = Int32.Parse(chartItemDefinition.BackColor,
                                            System.Globalization.NumberStyles.HexNumber);
                }

                // Bottom fill: the area below the lower limit is painted in zoneColor and the area
                // above it is transparent, so only values under the lower limit are shaded.
                _BottomFill = _XYChart.addAreaLayer(_ViewPortDataSeriesA,
                                                    _XYChart.yZoneColor(_BottomFillAreaLimit, zoneColor, Chart.Transparent));
                _BottomFill.setXData(_ViewPortTimeStamps);
                _BottomFill.setBorderColor(Chart.Transparent);
                // The top fill mirrors it: transparent below the upper limit and zoneColor above
                // it.
                _TopFill = _XYChart.addAreaLayer(_ViewPortDataSeriesA,
                                                 _XYChart.yZoneColor(_TopFillAreaLimit, Chart.Transparent, zoneColor));
                _TopFill.setXData(_ViewPortTimeStamps);
                _TopFill.setBorderColor(Chart.Transparent);

                _XYChart.yAxis().setRounding(false, false);
            }
        }

        /// <summary>
        /// Called when [mouse move].
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="MouseEventArgs"/> instance containing the event data.</param>
        private void OnMouseMove(object sender, MouseEventArgs e)
        {
            // Each mouse move rebuilds the whole chart before drawing the track labels, so the
            // labels follow the latest data.
            if (_XYChart != null && _XYChart.yAxis() != null)
            {
                _BottomFillAreaLimit = _YAxisLowerLimit;
                _TopFillAreaLimit = _YAxisUpperLimit;
                DrawChart(chartViewer);
            }
            // The sender is cast directly, so a sender that is not a WinChartViewer throws
            // InvalidCastException.
            var viewer = (WinChartViewer)sender;


            //Display track line label
            TrackLineLabel((XYChart)viewer.Chart, viewer.PlotAreaMouseX);

            //Draw the chart
            viewer.updateDisplay();

            //Hide the track cursor when the mouse leaves the plot area
            viewer.removeDynamicLayer("MouseLeavePlotArea");
        }

        /// <summary>
        /// Tracks the line label.
        /// </summary>
        /// <param name="xyChart">The xy chart.</param>
        /// <param name="mouseX">The mouse X.</param>
        private void TrackLineLabel(XYChart xyChart, int mouseX)
        {
            //Clear the current dynamic layer and get the DrawArea object to draw on it.
            DrawArea d = xyChart.initDynamicLayer();

            //Get the plot area.
            var plotArea = xyChart.getPlotArea();

            //Get the data x-value that is nearest to the mouse, and find its pixel coordinate.
            var xValue = xyChart.getNearestXValue(mouseX);
            // Pixel x of the data point nearest to the mouse, so the track snaps to data rather
            // than following the raw mouse position.
            int xCoor = xyChart.getXCoor(xValue);

            //Draw a label on the x-axis to show the track line position.
            const string xlabel = "";
            TTFText t1 = d.text(xlabel, "Arial Bold", 8);

            //Restrict the x-pixel position of the label to make sure it stays inside the chart image.
            int xLabelPos = Math.Max(0, Math.Min(xCoor - t1.getWidth() / 2, xyChart.getWidth() - t1.getWidth()));
            t1.draw(xLabelPos, plotArea.getBottomY() + 6, 0xffffff);

            // Walks every layer and each of its datasets in z order, marking the point at the
            // tracked x value.
            for (int i = 0; i < xyChart.getLayerCount(); i++)
            {
                Layer layer = xyChart.getLayerByZ(i);
                // Index of the tracked x value in this layer's data; every dataset of the layer is
                // read at this index.
                int xIndex = layer.getXIndexOf(xValue);

                //Iterate the datasets inside the layer
                for (int j = 0; j < layer.getDataSetCount(); j++)
                {
                    DataSet dataSet = layer.getDataSetByZ(j);
                    int dataColor = dataSet.getDataColor();

                    //Draw a track dot for data points within the plot area
                    int yCoor = xyChart.getYCoor(dataSet.getPosition(xIndex), dataSet.getUseYAxis());
                    // Dots and labels are drawn only for points that lie vertically inside the
                    // plot area and whose dataset color is not transparent.
                    if ((yCoor >= plotArea.getTopY()) && (yCoor <= plotArea.getBottomY()) && (dataColor != Chart.Transparent))
                    {
                        d.circle(xCoor, yCoor, 4, 4, dataColor, dataColor);

                        //Draw the label with the data value
                        String label = "<*font,bgColor=" + dataColor.ToString("x") + "*> " +
                            (xyChart.formatValue(dataSet.getValue(xIndex), "{value|P4}")  +
                                       " <*/font*>");

                        //Draw the label on the right side of the dot if the mouse is on the left side the chart,
                        //and vice versa. This ensures the label will not go outside the chart image.
                        t1 = d.text(label, "Arial Bold", 10);
                        if (xCoor <= (plotArea.getLeftX() + plotArea.getRightX()) / 2)
                        {
                            t1.draw(xCoor + 5, yCoor, 0xffffff, Chart.Left);
                        }
                        else
                        {
                            t1.draw(xCoor - 5, yCoor, 0xffffff, Chart.Right);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Called when [data context changed].
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="System.Windows.DependencyPropertyChangedEventArgs"/> instance containing the event data.</param>
        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // The clear runs while _IsInitialized is true and then sets it false, so later data
            // context changes do nothing until the flag is set again.
            if (_IsInitialized)
            {
                if (_DataSeriesA != null)
                {
                    System.Array.Clear(_DataSeriesA, 0, _CurrentIndexA);
                }
                if (_DataSeriesB != null)
                {
                    System.Array.Clear(_DataSeriesB, 0, _CurrentIndexB);
                }
                if (_TimeStamps != null)
                {
                    System.Array.Clear(_TimeStamps, 0, _CurrentIndexC);
                }
                _DataValue = 1;
                _CurrentIndexA = 0;
                _CurrentIndexB = 0;
                _CurrentIndexC = 0;
                _IsInitialized = false;
            }
        }
        #endregion //Methods
        #region IDisposable
        /// <summary>
        /// Destroys control instance
        /// </summary>
        /// <param name="disposable">Indicates if the process is deterministic</param>
        protected override void Dispose(bool disposable)
        {
            // Managed cleanup runs only on deterministic disposal; base.Dispose runs in either
            // case.
            if (disposable)
            {
                if (chartViewer != null)
                {
                    // Handlers are detached before the viewer is disposed, so no mouse or viewport
                    // event reaches this control during teardown.
                    chartViewer.MouseUp -= OnMouseUp;
                    chartViewer.MouseMove -= OnMouseMove;
                    chartViewer.ViewPortChanged -= OnViewPortChanged;
                    chartViewer.Dispose();
                    chartViewer.Chart = null;
                }
                _XYChart = null;

                if (handBtn != null && handBtn.BackgroundImage != null)
                {
                    // Each button's icon image is disposed and cleared so that its bitmap is
                    // released with the control.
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

                _TimeStamps = null;
                if (WindowsFormHost1 != null)
                {
                    // Disposes the WindowsFormsHost that holds the WinForms chart viewer.
                    WindowsFormHost1.Dispose();
                    WindowsFormHost1 = null;
                }

                DataContextChanged -= OnDataContextChanged;

                if (Device != null)
                {
                    // Unsubscribing stops device notifications from reaching a disposed control
                    // and drops the device's reference to it.
                    Device.OnlineStateChangedEvent -= Device_OnlineStateChangedEvent;
                }
                _BottomFill = null;
                _TopFill = null;
                _Layer = null;
            }
            base.Dispose(disposable);
        }
        #endregion //IDisposable
    }
}
