/*
 * Collects chart samples into parallel arrays and draws them with ChartDirector in a
 * WinChartViewer hosted through WindowsFormsHost. Series A holds x values; B and C hold the two
 * percentage curves; for the "PST_Graph" definition, D holds scaled Out#1 pressure. Initialize
 * must run first: it builds the toolbar, binds the viewer and calls InitChartViewer. After that,
 * each GetDataToPlot* call appends a sample and calls updateViewPort; OnViewPortChanged then
 * rebuilds the whole chart in DrawChart. Y-axis limits come from SetChartLimit, and device
 * disconnect, data context change and ClearDataSeries all reset the arrays and indices.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Drawing;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;

using ChartDirector;

using EventManager = System.Windows.EventManager;
namespace DeviceASDXXXX.Controls
{
    /// <summary>
    /// Interaction logic for MultipleChartControl.xaml
    /// </summary>
    public partial class MultipleChartControl : DataControl
    {
        /// <summary>
        /// Series A is the shared x data: DrawChart passes it to setXData, so B, C and D are
        /// plotted against it index by index.
        /// </summary>
        private double[] _DataSeriesA;            // The data for the chart
        private double[] _DataSeriesB;            // The data for the chart
        private double[] _DataSeriesC;            // The data for the chart
        private double[] _DataSeriesD;            // The data for the chart
        /// <summary>
        /// Allocated once with _DataSize entries and never resized, unlike the data series; the
        /// offline and data-context resets clear it along with them.
        /// </summary>
        private DateTime[] _TimeStamps;           // The timestamps for the data series

        /// <summary>
        /// Next write position in each series; A's index also counts the samples received, and
        /// OnViewPortChanged uses it to keep the view port inside the data.
        /// </summary>
        private int _CurrentIndexA = 0;
        private int _CurrentIndexB = 0;
        private int _CurrentIndexC = 0;
        private int _CurrentIndexD = 0;

        /// <summary>
        /// Size of the chart's full x range (0 to _DataSize - 1) and of the timestamp array; view
        /// port widths and positions are fractions of this range.
        /// </summary>
        private int _DataSize = 600;
        /// <summary>
        /// Length the series arrays are resized to on the next append, so it runs one ahead of the
        /// sample count; 1 means the arrays hold no samples yet.
        /// </summary>
        private int _DataValue = 1;
        private XYChart _XYChart;                 // The XYChart object for rendering the chart
        private string _ChartType = string.Empty;
        /// <summary>
        /// Y-axis minimum and maximum read back from the drawn chart; OnMouseUp uses them as the
        /// zone boundaries for the area fills.
        /// </summary>
        private double _BottomFillAreaLimit = 0;
        private double _TopFillAreaLimit = 0;

        private double _YAxisLowerLimit = 0;
        private double _YAxisUpperLimit = 0;
        /// <summary>
        /// Extra offset in the y padding that SetYAxisLimit adds around the limits; NaN or infinity
        /// is turned into 0 before use.
        /// </summary>
        private double _Data = 0;
        /// <summary>
        /// Set once SetChartLimit succeeds (Static) or once it looks up the limit items (Dynamic);
        /// until then every DrawChart tries SetChartLimit again.
        /// </summary>
        private bool _LimitInitialized = false;
        private bool _IsInitialized = false;

        //Declare the varibales to access the Start & End Time of Timestamps array
        private DateTime _StartTime = DateTime.MinValue;
        /// <summary>
        /// Filled by the Home button from the timestamps under the reset view port.
        /// </summary>
        private DateTime _EndTime = DateTime.MinValue;

        private double[] _ViewPortTimeStamps;       //The array to store viewPortTimeStamps
        private double[] _ViewPortDataSeriesA;      //The array to store viewPortDataSeriesA

        private AreaLayer _BottomFill = null;       //The area layer object to set the layer color when Y-value is out of limit

        private AreaLayer _TopFill = null;          //The area layer object to set the layer color when Y-value is out of limit

        //The line layer object to draw the graph
        private LineLayer _Layer = null;

        // Chart Key
        private string _ChartLicenseKey = "YOUR-CHARTDIRECTOR-LICENSE-CODE"; 

        /// <summary>
        /// Series A to C start with one element each, matching _DataValue = 1, and the timestamp
        /// buffer gets its full size at once. Series D stays null until Initialize sees the
        /// "PST_Graph" definition.
        /// </summary>
        public MultipleChartControl()
        {
            // Creates the XAML parts (chartViewer, toolbar buttons, Title, WindowsFormHost1) that
            // the methods below use.
            InitializeComponent();
            _TimeStamps = new DateTime[_DataSize];
            _DataSeriesA = new double[_DataValue];
            _DataSeriesB = new double[_DataValue];
            _DataSeriesC = new double[_DataValue];
            // Set the license code in the ChartDirector affinity
            ChartDirector.Chart.setLicenseCode(_ChartLicenseKey);
        }

        /// <summary>
        /// Each check returns after logging, so a missing or mistyped definition, or a missing data
        /// item, leaves the viewer uninitialised and the host never made visible.
        /// </summary>
        public override void Initialize()
        {
            base.Initialize();

            if (this.Definition == null)
            {
                _Log.Error(string.Format("MultipleChartControl::Initialize : Failed to initialize. Definition is Null"));
                return;
            }

            ChartControlDefinition controlDefinition = this.Definition as ChartControlDefinition;

            if(controlDefinition == null || this.DataItem == null || this.DataItem.Definition == null)
            {
                _Log.Error(string.Format("MultipleChartControl:: Initialize : Failed to typecast Control definition {0} to Chart Control definition. Chart Control Definition or DataItem is Null", this.Definition));
                return;
            }

            if (controlDefinition.Name == "PST_Graph")
            {
                // Only the PST graph gets a fourth series. GetDataToPlotPSTGraph and DrawChart's
                // pressure data set depend on this allocation.
                _DataSeriesD = new double[_DataValue];
            }

            SetDataItem(controlDefinition.DataItem);

            // Uses the data item's unit from its definition; this.DataItem was checked for null
            // above.
            SetUnitDataItem(this.DataItem.Definition.Unit);

            //Set toolbar images
            LoadToolbar();

            //Bind the Charting control bars to the Chart Viewer.
            controlDefinition.WinChartViewer = chartViewer;

            //Set titles
            if (this.Controller != null && this.Controller.ResourceProvider != null && !string.IsNullOrEmpty(controlDefinition.Label))
            {
                Title.Text = this.Controller.ResourceProvider.GetString(controlDefinition.Label);
            }
            Title.Font = new Font("Arial Bold", 10, System.Drawing.FontStyle.Bold);

            if (Device != null)
            {
                Device.OnlineStateChangedEvent += new uDPI.Delegates.OnlineStateChangeEventDelegate(DeviceOnlineStateChangedEvent);
            }
            // Runs last so the title, toolbar and device subscription are in place before the
            // first updateViewPort triggers drawing.
            InitChartViewer();
        }

        /// <summary>
        /// Toolbar images come from the device package through GetImageStream. A null stream is
        /// logged twice, once there and once here, and the button keeps no image.
        /// </summary>
        private void LoadToolbar()
        {
            Stream _Stream = GetImageStream("Hand.png"); 
            if (_Stream != null)
            {
                this.handBtn.BackgroundImage = System.Drawing.Image.FromStream(_Stream);
            }
            else
            {
                Logger.Error("MultipleChartControl::LoadToolbar : Failed to load Hand image. Stream is Null");
            }

            _Stream = GetImageStream("ZoomIn.png");
            if (_Stream != null)
            {
                this.zoomInBtn.BackgroundImage = System.Drawing.Image.FromStream(_Stream);
            }
            else
            {
                Logger.Error("MultipleChartControl::LoadToolbar : Failed to load ZoomIn image. Stream is Null");
            }

            _Stream = GetImageStream("ZoomOut.png");
            if (_Stream != null)
            {
                this.zoomOutBtn.BackgroundImage = System.Drawing.Image.FromStream(_Stream);
            }
            else
            {
                Logger.Error("MultipleChartControl::LoadToolbar : Failed to load ZoomOut image. Stream is Null");
            }

            _Stream = GetImageStream("Home.jpg");
            if (_Stream != null)
            {
                this.homeBtn.BackgroundImage = System.Drawing.Image.FromStream(_Stream);
            }
            else
            {
                Logger.Error("MultipleChartControl::LoadToolbar : Failed to load Home image. Stream is Null");
            }

            // Tooltip texts are resource keys resolved through the controller; without a resource
            // provider the buttons get no tooltips.
            System.Windows.Forms.ToolTip tooltip = new System.Windows.Forms.ToolTip();
            tooltip.ShowAlways = true;
            if (this.Controller != null && this.Controller.ResourceProvider != null)
            {
                tooltip.SetToolTip(this.handBtn, this.Controller.ResourceProvider.GetString("res_HandPan"));
                tooltip.SetToolTip(this.zoomInBtn, this.Controller.ResourceProvider.GetString("res_ZoomIn"));
                tooltip.SetToolTip(this.zoomOutBtn, this.Controller.ResourceProvider.GetString("res_ZoomOut"));
                tooltip.SetToolTip(this.homeBtn, this.Controller.ResourceProvider.GetString("res_Home"));
            }
        }

        /// <summary>
        /// Returns null, after logging, when the device, its package or the named file is missing;
        /// callers must null-check.
        /// </summary>
        private Stream GetImageStream(string ImageResource)
        {
            Stream _Stream = null;

            if (Device == null || Device.Package == null)
            {
                _Log.Error(string.Format("MultipleChartControl:: GetImageStream : Failed to get Image stream for image {0}. Device or Package is Null", ImageResource));
                return _Stream;
            }

            _Stream = Device.Package.GetFileStream(ImageResource);
            if (_Stream == null)
            {
                _Log.Error(string.Format("MultipleChartControl:: GetImageStream : Failed to get Image stream for image {0}.", ImageResource));
            }

            return _Stream;
        }

        /// <summary>
        /// Builds a first placeholder chart; DrawChart replaces _XYChart entirely on each redraw,
        /// so these settings only matter until then.
        /// </summary>
        private void InitChartViewer()
        {
            if (this.Definition == null)
            {
                _Log.Error("MultipleChartControl::InitChartViewer : Failed to initialize chart view. Viewer or Definition is Null");
                return;
            }

            ChartControlDefinition controlDefinition = this.Definition as ChartControlDefinition;
            if(controlDefinition == null)
            {
                _Log.Error(string.Format("MultipleChartControl:: InitChartViewer : Failed to typecast Control definition {0} to Chart Control definition. Chart Control Definition is Null", this.Definition));
                return;
            }

            // try out ChartDirector
            _XYChart = new XYChart(700, 460, 0xffffff, 0, 0);
            // The plot area starts at (60, 35) and leaves 120 px horizontally and 90 px vertically
            // for axes and titles: 580 x 370 on the 700 x 460 chart.
            _XYChart.setPlotArea(60, 35, _XYChart.getWidth() - 120, _XYChart.getHeight() - 90, 0xffffff, -1, -1, 0xcccccc, -0x1000000);
            _XYChart.setClipping(3);

            LegendBox lBox = _XYChart.addLegend(55, 5, false, "Arial Bold", 8);
            if (lBox == null)
            {
                _Log.Error(string.Format("MultipleChartControl:: InitChartViewer : Failed to initialize chart view. Legend Box is Null", this.Definition.DataItem));
                return;
            }

            lBox.setBackground(-0x1000000);
            lBox.setRoundedCorners();

            LineLayer Layer = _XYChart.addLineLayer2();
            if (Layer == null)
            {
                _Log.Error(string.Format("MultipleChartControl:: InitChartViewer : Failed to initialize chart view. Line Layer is Null", this.Definition.DataItem));
                return;
            }

            Layer.setLineWidth(2);

            // The x range is index based: 0 to 599 for _DataSize = 600.
            chartViewer.setFullRange("x", 0, _DataSize - 1);
            double viewPortInSecs = controlDefinition.MinutesToShow * 100;
            // The width is a fraction of the full x range; e.g. MinutesToShow = 3 gives 300 / 599
            // ≈ 0.50, so about half the range is visible.
            chartViewer.ViewPortWidth = viewPortInSecs / (this._DataSize - 1);
            //Set the view port left position
            this.chartViewer.ViewPortLeft = 0;
            // Limits zoom to 40 points: 40 / 600 ≈ 0.067 of the full range.
            chartViewer.ZoomInWidthLimit = (double)40 / this._TimeStamps.Length;

            this.handBtn.Checked = true;
            // Must be stored before updateViewPort below, since the redraw it triggers passes this
            // value to SetChartLimit.
            this._ChartType = controlDefinition.ChartLimit;

            chartViewer.Chart = _XYChart;
            // Raises ViewPortChanged, so OnViewPortChanged and DrawChart produce the first real
            // chart.
            chartViewer.updateViewPort(true, false);

            this.WindowsFormHost1.Visibility = Visibility.Visible;
        }   
        /// <summary>
        /// Rebuilds a new XYChart from the current arrays on every view port change and mouse move;
        /// exceptions are logged, not rethrown, so a bad redraw leaves the previous chart shown.
        /// </summary>
        private void DrawChart()
        {
            try
            {
                if (this.Definition == null)
                {
                    _Log.Error(string.Format("MultipleChartControl::DrawChart : Failed to draw chart. Viewer or Definition is Null"));
                    return;
                }
                ChartControlDefinition controlDefinition = this.Definition as ChartControlDefinition;
                if (controlDefinition != null && !_LimitInitialized)
                {
                    // Runs only until limits are initialised; a Static definition whose limit
                    // strings fail to parse is retried on every redraw.
                    SetChartLimit(this._ChartType);
                }
                int yAxisDrawArea = 0;
                int viewPortWidth = 0;
                // The PST graph needs more left margin for its second y axis: plot width is 700 -
                // 140 = 560 px, against 580 px for the other graphs.
                if (controlDefinition.Name == "PST_Graph")
                {
                    yAxisDrawArea = 105;
                    viewPortWidth = 140;
                }
                else
                {
                    yAxisDrawArea = 70;
                    viewPortWidth = 120;
                }
                _XYChart = null;
                _XYChart = new XYChart(700, 460, 0xffffff, 0, 0);
                _XYChart.setPlotArea(yAxisDrawArea, 40, _XYChart.getWidth() - viewPortWidth, _XYChart.getHeight() - 90, 0xffffff, -1, -1, 0xcccccc, -0x1000000);
                _XYChart.setClipping(3);
                _XYChart.yAxis().setRounding(false, false);

                LegendBox lBox = _XYChart.addLegend(55, 5, false, "Arial", 8);
                if (lBox == null)
                {
                    _Log.Error(string.Format("MultipleChartControl:: DrawChart : Failed to draw chart. Legend Box is Null", this.Definition.DataItem));
                    return;
                }

                lBox.setBackground(-0x1000000);
                lBox.setRoundedCorners();

                _Layer = _XYChart.addLineLayer2();
                if (_Layer == null)
                {
                    _Log.Error(string.Format("MultipleChartControl:: DrawChart : Failed to draw chart. Line Layer is Null", this.Definition.DataItem));
                    return;
                }

                _Layer.setLineWidth(2);
                // Series A supplies the x coordinates. B and C are drawn against it, so all series
                // must keep the same length, which the append methods maintain.
                _Layer.setXData(this._DataSeriesA);

                _Layer.addDataSet(this._DataSeriesB, 0x333399, this.Controller.ResourceProvider.GetString("PVValve_PVPercentValue_label"));
                _Layer.addDataSet(this._DataSeriesC, 0xFF0000, this.Controller.ResourceProvider.GetString("SVValve_SVPercentValue_label"));

                // Set axis(Y and X) labels
                if (this.Controller == null && this.Controller.ResourceProvider == null)
                {
                    _Log.Error(string.Format("MultipleChartControl:: DrawChart : Failed to draw chart. Controller or ResourceProvider is Null", this.Definition.DataItem));
                    return;
                }
                // The main y axis is in percent; its range is not set here but follows the
                // viewer's y view port through syncLinearAxisWithViewPort below.
                this._XYChart.yAxis().setTitle("%", "Arial Bold", 10);

                if (controlDefinition.Name == "PST_Graph")
                {
                    // Adds a second axis 50 px left of the plot area with a fixed 0–8 bar scale in
                    // steps of 1.
                    Axis Y2Axis = _XYChart.addAxis(Chart.Left, 50);
                    Y2Axis.setTitle(this.Controller.ResourceProvider.GetString("Out1_Pressure_label") + " bar", "Arial Bold", 10);
                    Y2Axis.setLinearScale(0, 8, 1);
                    Y2Axis.setTitlePos(Chart.Right, -38);

                    // Series D holds pressure times 13.75, so it is drawn on the percent scale: 4
                    // bar is stored and plotted as 55.
                    _Layer.addDataSet(this._DataSeriesD, 0x2d862d, this.Controller.ResourceProvider.GetString("Out1_Pressure_label"));

                }
                if (this.Controller != null && this.Controller.ResourceProvider != null)
                {
                    this._XYChart.xAxis().setTitle(this.Controller.ResourceProvider.GetString("res_TimeSec"), "Arial Bold", 10);
                }
                this._XYChart.xAxis().setTickDensity(45, -1);
                this._XYChart.xAxis().setLabelStyle("Arial", 8, 0x000000, 0);

                // Applies the y range that SetYAxisLimit set on the viewer. Rounding is turned off
                // so the axis ends exactly at the view port bounds instead of at rounded tick
                // values.
                chartViewer.syncLinearAxisWithViewPort("y", this._XYChart.yAxis());
                this._XYChart.yAxis().setRounding(false, false);

                // Assigning the chart makes the viewer display the new one; the previous _XYChart
                // is dropped.
                chartViewer.Chart = this._XYChart;
            }
            catch (Exception ex)
            {
                _Log.Error("MultipleChartControl:: Drawchart : " + ex.Message + Environment.NewLine + ex.StackTrace);
            }
        }
        /// <summary>
        /// "Static" limits are read from the definition's LowerLimit and UpperLimit strings,
        /// "Dynamic" ones from the values of the limit items that the data item's definition names.
        /// </summary>
        private void SetChartLimit(string chartLimit)
        {
            // A null or empty chart type is logged and leaves the limits unset; any type other
            // than "Static" or "Dynamic" is silently ignored.
            if (string.IsNullOrEmpty(chartLimit))
            {
                _Log.Error(string.Format("MultipleChartControl::SetChartLimit : Failed to set chart limit. Chart Limit is Null or Empty"));
                return;
            }
          
            // The branch tests the field _ChartType, not the chartLimit argument; every shown
            // caller passes _ChartType, so the two agree.
            if (_ChartType == "Static")
            {
                float Upper = 0;
                float Lower = 0;
                // Both strings must parse as float; if either fails, the method returns before
                // touching the limits and _LimitInitialized stays false.
                if (this.Definition != null && !float.TryParse((this.Definition as ChartControlDefinition).LowerLimit, out Lower))
                {
                    _Log.Error(string.Format("MultipleChartControl::SetChartLimit: Failed to set chart limit. Chart Definition {0} lowerlimit value is not able to convert to float type", this.Definition.DataItem));
                    return;
                }

                if(this.Definition != null && !float.TryParse((this.Definition as ChartControlDefinition).UpperLimit, out Upper))
                {
                    _Log.Error(string.Format("MultipleChartControl::SetChartLimit: Failed to set chart limit. Chart Definition {0} upperlimit value is not able to convert to float type", this.Definition.DataItem));
                    return;
                }
                this._YAxisLowerLimit = Lower;
                this._YAxisUpperLimit = Upper;
                SetYAxisLimit(this._YAxisLowerLimit, this._YAxisUpperLimit);
                this._LimitInitialized = true;
            }
            else if (_ChartType == "Dynamic")
            {
                // As in ChartControl, the flag is set at once: later limit values arrive through
                // the limit-item property handlers, and a missing item or value leaves the axis.
                this._LimitInitialized = true;
                // The limit item names come from the data item's definition, and the controller
                // resolves them to live data items; their current values are parsed like the
                // static strings.
                uDPI.Data.DataItem lowerLimitDataItem = this.Controller.GetItem(this.DataItem.Definition.LowerLimit) as uDPI.Data.DataItem;
                uDPI.Data.DataItem upperLimitDataItem = this.Controller.GetItem(this.DataItem.Definition.UpperLimit) as uDPI.Data.DataItem;
                // Returns quietly when a limit item or its value is not available yet; the
                // property-changed handlers call this method again when a value arrives.
                if (lowerLimitDataItem == null || upperLimitDataItem == null || lowerLimitDataItem.Value == null || upperLimitDataItem.Value == null)
                {
                    return;
                }
                float Upper = 0;
                float Lower = 0;
                if (!float.TryParse(lowerLimitDataItem.Value.ToString(), out Lower) || !float.TryParse(upperLimitDataItem.Value.ToString(), out Upper))
                {
                    _Log.Error(string.Format("MultipleChartControl::SetChartLimit: Failed to set chart limit. Chart Definition {0} limit values {1} and {2} are not able to convert to float type", this.Definition.DataItem, lowerLimitDataItem.Value, upperLimitDataItem.Value));
                    return;
                }
                this._YAxisLowerLimit = Lower;
                this._YAxisUpperLimit = Upper;
                SetYAxisLimit(this._YAxisLowerLimit, this._YAxisUpperLimit);
            }
        }

        /// <summary>
        /// Sets the viewer's full y range with 500 of padding beyond the limits, then places the
        /// view port exactly on the limits so the user can scroll beyond them. With _Data = 0 and
        /// limits 0 and 100, the full range is -500 to 600. ViewPortTop = 1 - 600/1100 ≈ 0.455 and
        /// ViewPortHeight = 1 - 500/1100 - 0.455 ≈ 0.091, which is 100/1100.
        /// </summary>
        private void SetYAxisLimit(double lowerLimit, double upperLimit)
        {
            if (this.chartViewer == null)
            {
                _Log.Error("MultipleChartControl::SetYAxisLimit : Failed to set Y-Axis limit. Chart Viewer is Null");
                return;
            }

             this._Data = double.IsNaN(this._Data) || double.IsInfinity(this._Data) ? 0 : this._Data;

            // When _Data is negative and a limit is below zero or above zero, _Data - 500 is
            // subtracted on both sides instead, so the padding grows with the size of _Data.
            if ((this._Data < 0 && lowerLimit < 0) || (this._Data < 0 && upperLimit > 0))
                chartViewer.setFullRange("y", lowerLimit + (this._Data - 500), upperLimit - (this._Data - 500));
            else
                chartViewer.setFullRange("y", lowerLimit - (this._Data + 500), upperLimit + (this._Data + 500));
            // View port y coordinates run from the top, so the upper limit's position from the
            // bottom is inverted to give the top edge.
            chartViewer.ViewPortTop = 1 - chartViewer.getViewPortAtValue("y", upperLimit);
            chartViewer.ViewPortHeight = 1 - chartViewer.getViewPortAtValue("y", lowerLimit) - chartViewer.ViewPortTop;

            // Raises ViewPortChanged, so the chart is redrawn with the new y range.
            chartViewer.updateViewPort(true, false);
        }

        /// <summary>
        /// Zeroes only the filled part of each series and restarts the indices. The arrays keep
        /// their length: the next append writes index 0 without resizing, and the one after resizes
        /// them back to 2.
        /// </summary>
        public void ClearDataSeries()
        {
            if (_DataSeriesA != null)
            {
                Array.Clear(_DataSeriesA, 0, _CurrentIndexA);
            }
            if (_DataSeriesB != null)
            {
                Array.Clear(_DataSeriesB, 0, _CurrentIndexB);
            }
            if (_DataSeriesC != null)
            {
                Array.Clear(_DataSeriesC, 0, _CurrentIndexC);
            }
            if (_DataSeriesD != null)
            {
                Array.Clear(_DataSeriesD, 0, _CurrentIndexD);
            }
            // With _DataValue back at 1, the next append skips Array.Resize.
            _DataValue = 1;
            _CurrentIndexA = 0;
            _CurrentIndexB = 0;
            _CurrentIndexC = 0;
            _CurrentIndexD = 0;
        }

        /// <summary>
        /// Appends one sample to series A, B and C. Before writing, each array is grown to
        /// _DataValue, which is one more than the samples already stored. Example: the first call
        /// writes index 0 of the length-1 arrays and sets _DataValue to 2; the second resizes to 2
        /// and writes index 1. The call then raises a view port update, which redraws the chart.
        /// </summary>
        public void GetDataToPlotGraph(double pvValue,double svValue,double xAxis)
        {
           
            try
            {
                // When the definition is not a chart definition, nothing is stored, but the view
                // port is still updated and _DataValue still grows.
                if (this.Definition is ChartControlDefinition)
                {
                    if (_DataValue > 1)
                    {
                        Array.Resize<double>(ref _DataSeriesA, _DataValue);
                        Array.Resize<double>(ref _DataSeriesB, _DataValue);
                        Array.Resize<double>(ref _DataSeriesC, _DataValue);
                    }
                    _DataSeriesA[_CurrentIndexA] = xAxis;
                    _CurrentIndexA = _CurrentIndexA + 1;
                    _DataSeriesB[_CurrentIndexB] = pvValue;
                    _CurrentIndexB = _CurrentIndexB + 1;
                    _DataSeriesC[_CurrentIndexC] = svValue;
                    _CurrentIndexC = _CurrentIndexC + 1;
                    
                }
                chartViewer.updateViewPort(true, false);
                _DataValue = _DataValue + 1;
            }
            catch (System.Exception exception)
            {
                // A failure is logged at debug level only; indices already advanced in this call
                // stay advanced.
                _Log.Debug("MultipleChartControl :: GetDataToPlotGraph :  " + exception.Message);
            }
        }

        /// <summary>
        /// Same append scheme as GetDataToPlotGraph, plus series D. D exists only for the
        /// "PST_Graph" definition, so this method belongs to that graph.
        /// </summary>
        public void GetDataToPlotPSTGraph(double pvValue, double svValue, double xAxis, double outOnePressureValue)
        {

            try
            {
                if (this.Definition is ChartControlDefinition)
                {
                    if (_DataValue > 1)
                    {
                        Array.Resize<double>(ref _DataSeriesA, _DataValue);
                        Array.Resize<double>(ref _DataSeriesB, _DataValue);
                        Array.Resize<double>(ref _DataSeriesC, _DataValue);
                        Array.Resize<double>(ref _DataSeriesD, _DataValue);
                    }
                    _DataSeriesA[_CurrentIndexA] = xAxis;
                    _CurrentIndexA = _CurrentIndexA + 1;
                    _DataSeriesB[_CurrentIndexB] = pvValue;
                    _CurrentIndexB = _CurrentIndexB + 1;
                    _DataSeriesC[_CurrentIndexC] = svValue;
                    _CurrentIndexC = _CurrentIndexC + 1;
                    //Multiply Out#1 pressure by 13.75 so that it will be around 200 range
                    _DataSeriesD[_CurrentIndexD] = outOnePressureValue * 13.75;
                    _CurrentIndexD = _CurrentIndexD + 1;
                }
                chartViewer.updateViewPort(true, false);
                _DataValue = _DataValue + 1;
            }
            catch (System.Exception exception)
            {
                _Log.Debug("MultipleChartControl :: GetDataToPlotGraph :  " + exception.Message);
            }
        }

        //
        // Update chart when the view port and zoom range are changed
        //
        private void OnViewPortChanged(Object sender, WinViewPortEventArgs e)
        {
            // Update the current view port
            if (this.chartViewer.ViewPortLeft + this.chartViewer.ViewPortWidth > (double)_CurrentIndexA / (this._DataSize - 1))
            {
                // Keeps the window from running past the last sample: with 120 samples, 120 / 599
                // ≈ 0.20, so a width of 0.5 pulls ViewPortLeft to max(0, 0.20 - 0.5) = 0.
                chartViewer.ViewPortLeft = Math.Max(0, (double)_CurrentIndexA / (this._DataSize - 1) - chartViewer.ViewPortWidth);
            }

            if (_XYChart != null && _XYChart.yAxis() != null)
            {
                // Reads the y range of the chart drawn before this change; OnMouseUp uses these
                // values as the fill boundaries.
                _BottomFillAreaLimit = _XYChart.yAxis().getMinValue();
                _TopFillAreaLimit = _XYChart.yAxis().getMaxValue();
            }

            if (e.NeedUpdateChart)
            {
                // The viewer sets NeedUpdateChart when the chart must be redrawn; view-only
                // updates skip the full rebuild.
                DrawChart();
            }
        }

        /// <summary>
        /// Hand mode: dragging scrolls the chart and zoom works on both axes. InitChartViewer
        /// checks this button, so it is the starting mode.
        /// </summary>
        private void OnHandBtnCheckedChanged(object sender, EventArgs e)
        {
            // The sender is cast without a null check, so these handlers expect only the toolbar
            // radio buttons as senders.
            System.Windows.Forms.RadioButton radioButton = sender as System.Windows.Forms.RadioButton;
            if (radioButton.Checked)
            {
                chartViewer.MouseUsage = WinChartMouseUsage.ScrollOnDrag;
                chartViewer.ScrollCursor = System.Windows.Forms.Cursors.Hand;
                chartViewer.ZoomDirection = WinChartDirection.HorizontalVertical;
                chartViewer.ScrollDirection = WinChartDirection.HorizontalVertical;
            }
        }

        private void OnZoomInBtnCheckedChanged(object sender, EventArgs e)
        {
            System.Windows.Forms.RadioButton radioButton = sender as System.Windows.Forms.RadioButton;
            if (radioButton.Checked)
            {
                chartViewer.MouseUsage = WinChartMouseUsage.ZoomIn;
            }
        }

        private void OnZoomOutBtnCheckedChanged(object sender, EventArgs e)
        {
            System.Windows.Forms.RadioButton radioButton = sender as System.Windows.Forms.RadioButton;
            if (radioButton.Checked)
            {
                chartViewer.MouseUsage = WinChartMouseUsage.ZoomOut;
            }
        }

        /// <summary>
        /// Resets the x view port to the newest MinutesToShow minutes at the right end of the full
        /// range, then restores the y view port to the stored limits. E.g. 5 minutes gives 300 /
        /// 599 ≈ 0.50 width and 0.50 left.
        /// </summary>
        private void OnHomeBtnCheckedChanged(object sender, EventArgs e)
        {
            System.Windows.Forms.RadioButton radioButton = sender as System.Windows.Forms.RadioButton;
            if ((radioButton != null) && (radioButton.Checked))
            {
                // Restore mouse to default mode
                chartViewer.MouseUsage = WinChartMouseUsage.Default;
                double ViewPortInSecs = (((Definition as ChartControlDefinition).MinutesToShow) * 60);
                chartViewer.ViewPortWidth = ViewPortInSecs / (this._DataSize - 1);
                chartViewer.ViewPortLeft = 1 - chartViewer.ViewPortWidth;
                // Reveal the current time range
                int startIndex = (int)Math.Floor(chartViewer.getValueAtViewPort("x", chartViewer.ViewPortLeft));
                // Despite its name, this is the count of points for arraySlice: last index - first
                // index + 1.
                int endIndex = (int)Math.Ceiling(chartViewer.getValueAtViewPort("x", chartViewer.ViewPortLeft + chartViewer.ViewPortWidth)) - startIndex + 1;
                DateTime[] Timestamp = (DateTime[])Chart.arraySlice(_TimeStamps, startIndex, endIndex);
                this._StartTime = Timestamp[0];
                // The end time assumes one second per point: a 300-entry slice ends 299 s after
                // its first stamp, and a single entry still gets 1 s.
                this._EndTime = Timestamp[0].AddMilliseconds(1000 * Math.Max(1, Timestamp.Length - 1));
                SetYAxisLimit(this._YAxisLowerLimit, this._YAxisUpperLimit);
            }
        }

      
       

        /// <summary>
        /// Overlays two area layers on the current chart, coloured through yZoneColor: one colours
        /// below the y minimum, the other above the y maximum. The boundaries are the y-axis
        /// minimum and maximum just read back. Those layers last only until the next DrawChart,
        /// which builds a fresh chart.
        /// </summary>
        private void OnMouseUp(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            //Return if chart is Null. Chart might be null during the ViewPort Chnaged
            if (_XYChart == null)
            {
                return;
            }

            _BottomFillAreaLimit = _XYChart.yAxis().getMinValue();
            _TopFillAreaLimit = _XYChart.yAxis().getMaxValue();
            
            if (this._XYChart != null)
            {
                ChartItemDefinition definition = this.Definition as ChartItemDefinition;
                if (definition == null)
                {
                    return;
                }
                int graphBorderColor = -1;
                if (!string.IsNullOrEmpty(definition.BackColor))
                {
                    // BackColor must be a hex string; e.g. "FF0000" becomes 0xFF0000. Other text
                    // makes int.Parse throw, and nothing here catches it.
                    graphBorderColor = int.Parse(definition.BackColor, System.Globalization.NumberStyles.HexNumber);
                }
                _BottomFill = this._XYChart.addAreaLayer(_ViewPortDataSeriesA, this._XYChart.yZoneColor(_BottomFillAreaLimit, graphBorderColor, -0x1000000));
                _BottomFill.setXData(_ViewPortTimeStamps);
                _BottomFill.setBorderColor(-0x1000000);

                _TopFill = this._XYChart.addAreaLayer(_ViewPortDataSeriesA, this._XYChart.yZoneColor(_TopFillAreaLimit, -0x1000000, graphBorderColor));
                _TopFill.setXData(_ViewPortTimeStamps);
                _TopFill.setBorderColor(-0x1000000);

                _XYChart.yAxis().setRounding(false, false);
                
            }
        }

        /// <summary>
        /// Each mouse move first rebuilds the chart from the current data, so the track labels are
        /// drawn on the newest chart rather than a stale one.
        /// </summary>
        private void OnMouseMove(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            if (_XYChart != null && _XYChart.yAxis() != null)
            {
                _BottomFillAreaLimit = _XYChart.yAxis().getMinValue();
                _TopFillAreaLimit = _XYChart.yAxis().getMaxValue();
                DrawChart();
            }
            // Get reference to the chart viewer
            WinChartViewer viewer = (WinChartViewer)sender;

            // Remove existing line label, if any.
            TrackLineLabel((XYChart)viewer.Chart, viewer.PlotAreaMouseX);
            viewer.updateDisplay();

            // Needed in case mouse moves out of the plotarea
            viewer.removeDynamicLayer("MouseLeavePlotArea");
        }

        //
        // Draw the track cursor when mouse is moving over plotarea
        //
        private void TrackLineLabel(XYChart xyChart, int mouseX)
        {
            // Draws on the chart's dynamic layer, so the cursor marks can be redrawn on each move
            // without rebuilding the chart.
            DrawArea d = xyChart.initDynamicLayer();

            PlotArea plotArea = xyChart.getPlotArea();

            // Get the data x-value that is nearest the mouse, and find its pixel coordinate.
            double xValue = xyChart.getNearestXValue(mouseX);
            // The cursor snaps to the nearest data x value, so markers sit on real samples rather
            // than under the mouse pixel.
            int pixX = xyChart.getXCoor(xValue);

            // Draw the text box at the bottom axis of the plotarea
            TTFText t = d.text("", "Arial Bold", 8);
            // Keeps the box inside the chart width: centred on the cursor, but moved right of 0
            // and left of the chart's right edge.
            int boxX = Math.Max(0, Math.Min(pixX - t.getWidth() / 2, xyChart.getWidth() - t.getWidth()));
            t.draw(boxX, plotArea.getBottomY() + 6, 0xffffff);

            // Draw the data value of each data series in its legend color.
            for (int i = 0; i < xyChart.getLayerCount(); ++i)
            {
                Layer layer = xyChart.getLayerByZ(i);
                int xIndex = layer.getXIndexOf(xValue);
                for (int j = 0; j < layer.getDataSetCount(); ++j)
                {
                    ChartDirector.DataSet dataSet = layer.getDataSetByZ(j);
                    int dataColor = dataSet.getDataColor();
                    int pixY = xyChart.getYCoor(dataSet.getPosition(xIndex), dataSet.getUseYAxis());
                    // Marks a series only when its point lies inside the plot area vertically and
                    // its color is not 0xFF000000 (ChartDirector's transparent color).
                    if ((pixY >= plotArea.getTopY()) && (pixY <= plotArea.getBottomY()) && (dataColor != unchecked((int)0xFF000000)))
                    {
                        d.circle(pixX, pixY, 4, 4, dataColor, dataColor);
                        // Pressure points are stored scaled by 13.75, so their label divides it
                        // out: a stored 55 shows as 4.
                        if (dataSet.getDataName() == Controller.ResourceProvider.GetString("Out1_Pressure_label"))
                        {
                            string lx = "<*font,bgColor=" + (dataColor.ToString("x")) + "*> " + xyChart.formatValue(dataSet.getValue(xIndex)/13.75, "{value|P4}") + " <*/font*>";
                            t = d.text(lx, "Arial Bold", 10);
                        }
                        else
                        {
                            string lx = "<*font,bgColor=" + (dataColor.ToString("x")) + "*> " + xyChart.formatValue(dataSet.getValue(xIndex), "{value|P4}") + " <*/font*>";
                            t = d.text(lx, "Arial Bold", 10);
                        }
                        // Labels go right of the cursor in the left half of the plot and left of
                        // it in the right half, so they stay inside the plot area.
                        if (pixX <= (plotArea.getLeftX() + plotArea.getRightX()) / 2)
                            t.draw(pixX + 5, pixY, 0xffffff, ChartDirector.Chart.Left);
                        else
                            t.draw(pixX - 5, pixY, 0xffffff, ChartDirector.Chart.Right);
                    }
                }
            }
        }
        /// <summary>
        /// Resets the series, timestamps and indices only when _IsInitialized is true, then clears
        /// the flag so a second change does nothing.
        /// </summary>
        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (_IsInitialized)
            {
                if (_DataSeriesA != null)
                {
                    Array.Clear(_DataSeriesA, 0, _CurrentIndexA);
                }
                if (_DataSeriesB != null)
                {
                    Array.Clear(_DataSeriesB, 0, _CurrentIndexB);
                }
                if (_DataSeriesC != null)
                {
                    Array.Clear(_DataSeriesC, 0, _CurrentIndexC);
                }
                if (_DataSeriesD != null)
                {
                    Array.Clear(_DataSeriesD, 0, _CurrentIndexD);
                }
                if (_TimeStamps != null)
                {
                    // Timestamps are cleared up to the sample count of series A, the count their
                    // positions follow.
                    Array.Clear(_TimeStamps, 0, _CurrentIndexA);
                }
                _DataValue = 1;
                _CurrentIndexA = 0;
                _CurrentIndexB = 0;
                _CurrentIndexC = 0;
                _CurrentIndexD = 0;
                _IsInitialized = false;
            }
        }

        /// <summary>
        /// Only "Value" changes matter. After the base handling, a Dynamic chart reloads its limits
        /// on the UI thread, since SetChartLimit changes the viewer. Dispatcher.Invoke blocks the
        /// calling thread until the update finishes.
        /// </summary>
        protected override void LowerLimitDataItemPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Value")
            {
                base.LowerLimitDataItemPropertyChanged(sender, e);

                if (_ChartType == "Dynamic")
                {
                    if (this.Dispatcher.CheckAccess())
                    {
                        SetChartLimit(_ChartType);
                    }
                    else
                    {
                        this.Dispatcher.Invoke(new Action(() => { SetChartLimit(_ChartType); }));
                    }
                }
            }
        }

        /// <summary>
        /// Mirrors the lower-limit handler: the limits are reloaded in one SetChartLimit call
        /// whichever of the two values changed.
        /// </summary>
        protected override void UpperLimitDataItemPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Value")
            {
                base.UpperLimitDataItemPropertyChanged(sender, e);
                if (_ChartType == "Dynamic")
                {
                    if (this.Dispatcher.CheckAccess())
                    {
                        SetChartLimit(_ChartType);
                    }
                    else
                    {
                        this.Dispatcher.Invoke(new Action(() => { SetChartLimit(_ChartType); }));
                    }
                }
            }
        }

        /// <summary>
        /// Runs on the device's online-state event subscribed in Initialize. Going offline drops
        /// all collected samples; coming back online changes nothing.
        /// </summary>
        private void DeviceOnlineStateChangedEvent(bool state)
        {
            if (!state)
            {
                Array.Clear(_DataSeriesA, 0, _CurrentIndexA);
                Array.Clear(_DataSeriesB, 0, _CurrentIndexB);
                Array.Clear(_DataSeriesC, 0, _CurrentIndexC);
                // Series A can grow past the fixed timestamp array, so the clear is capped at the
                // timestamp length: 700 samples clear only 600 stamps.
                Array.Clear(_TimeStamps, 0, Math.Min(_CurrentIndexA, _TimeStamps.Length));
                if (_DataSeriesD != null)
                {
                    Array.Clear(_DataSeriesD, 0, _CurrentIndexD);
                }
                _DataValue = 1;
                _CurrentIndexA = 0;
                _CurrentIndexB = 0;
                _CurrentIndexC = 0;
                _CurrentIndexD = 0;
                _Log.Debug("MultipleChartControl :: Device_OnlineStateChangedEvent : Device communication is aborted or Disconnected : Cleared all the data from arrayList and currentIndex set to 0");
            }
        }
        /// <summary>
        /// Detaches every handler before disposing its source, so no chart or button callback runs
        /// on a disposed viewer. Each button's handler is detached only if that button has a
        /// background image.
        /// </summary>
        protected override void Dispose(bool disposable)
        {
            if (disposable)
            {
                if (chartViewer != null)
                {
                    chartViewer.MouseUp -= new System.Windows.Forms.MouseEventHandler(this.OnMouseUp);
                    chartViewer.MouseMove -= new System.Windows.Forms.MouseEventHandler(this.OnMouseMove);
                    chartViewer.ViewPortChanged -= new ChartDirector.WinViewPortEventHandler(this.OnViewPortChanged);

                    chartViewer.Dispose();
                    chartViewer.Chart = null;
                }

                _XYChart = null;

                if (handBtn != null && handBtn.BackgroundImage != null)
                {
                    handBtn.CheckedChanged -= new EventHandler(this.OnHandBtnCheckedChanged);
                    handBtn.BackgroundImage.Dispose();
                    handBtn.BackgroundImage = null;
                }

                if (zoomInBtn != null && zoomInBtn.BackgroundImage != null)
                {
                    zoomInBtn.CheckedChanged -= new EventHandler(this.OnZoomInBtnCheckedChanged);
                    zoomInBtn.BackgroundImage.Dispose();
                    zoomInBtn.BackgroundImage = null;
                }

                if (zoomOutBtn != null && zoomOutBtn.BackgroundImage != null)
                {
                    zoomOutBtn.CheckedChanged -= new EventHandler(this.OnZoomOutBtnCheckedChanged);
                    zoomOutBtn.BackgroundImage.Dispose();
                    zoomOutBtn.BackgroundImage = null;
                }

                if (homeBtn != null && homeBtn.BackgroundImage != null)
                {
                    homeBtn.CheckedChanged -= new EventHandler(this.OnHomeBtnCheckedChanged);
                    homeBtn.BackgroundImage.Dispose();
                    homeBtn.BackgroundImage = null;
                }

                this._TimeStamps = null;

                if (this.WindowsFormHost1 != null)
                {
                    this.WindowsFormHost1.Dispose();
                    this.WindowsFormHost1 = null;
                }
                // The device subscription is removed so a disposed control no longer receives
                // online-state events.
                this.DataContextChanged -= new DependencyPropertyChangedEventHandler(this.OnDataContextChanged);
                if (Device != null)
                {
                    Device.OnlineStateChangedEvent -= new uDPI.Delegates.OnlineStateChangeEventDelegate(DeviceOnlineStateChangedEvent);
                }
            }

            // Runs in both cases, so the base class always gets its own cleanup.
            base.Dispose(disposable);
        }
    }
}
