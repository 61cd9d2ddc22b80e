// Stand-in for the ChartDirector chart renderer (netchartdir_cp): charts keep the layers, data, axes and texts they are
// given and map values to pixels over their plot area; the images they make are blank; setLicenseCode unlocks nothing.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

namespace ChartDirector
{
    public static class Chart
    {
        public const int Transparent = unchecked((int)0xff000000), DotLine = 0x0202, DashLine = 0x0505, DotDashLine = 0x05050205,
            Left = 4, Right = 6, PNG = 0, CircleSymbol = 7;
        public const double NoValue = 1.7E308;
        public static string LicenseCode { get; private set; }

        public static void setLicenseCode(string code) { LicenseCode = code; }

        public static Array arraySlice(Array a, int start, int len)
        {
            start = Math.Max(0, Math.Min(start, a.Length));
            len = Math.Max(0, Math.Min(len, a.Length - start));
            Array r = Array.CreateInstance(a.GetType().GetElementType(), len);
            Array.Copy(a, start, r, 0, len);
            return r;
        }

        internal static double ToChartTime(DateTime t) { return t.Ticks / 1e7; }
    }

    public class BaseChart
    {
        protected readonly int _Width, _Height;
        public BaseChart(int width, int height) { _Width = width; _Height = height; }
        public int getWidth() { return _Width; }
        public int getHeight() { return _Height; }

        public byte[] makeChart(int format)
        {
            // The format argument is ignored and the result is always a PNG with no chart content,
            // where ChartDirector renders the chart in the format asked for; a zero width or
            // height is raised to one pixel.
            using (Bitmap b = new Bitmap(Math.Max(1, _Width), Math.Max(1, _Height)))
            using (MemoryStream m = new MemoryStream())
            {
                using (Graphics g = Graphics.FromImage(b)) g.Clear(System.Drawing.Color.White);
                b.Save(m, ImageFormat.Png);
                return m.ToArray();
            }
        }

        public bool makeChart(string path)
        {
            File.WriteAllBytes(path, makeChart(Chart.PNG));
            return true;
        }
    }

    public class XYChart : BaseChart
    {
        private readonly Axis _X = new Axis(), _Y = new Axis(), _Y2 = new Axis();
        private readonly List<Axis> _Axes = new List<Axis>();
        private readonly List<Layer> _Layers = new List<Layer>();
        private readonly PlotArea _Plot = new PlotArea();
        public readonly List<string> Texts = new List<string>();
        public int Background { get; private set; }
        public int Clipping { get; private set; }
        public LegendBox Legend { get; private set; }
        public DrawArea DynamicLayer { get; private set; }

        public XYChart(int width, int height, int bgColor = 0xffffff, int edgeColor = Chart.Transparent, int raisedEffect = 0)
            : base(width, height)
        {
            // Edge color and raised effect are ignored, unlike ChartDirector, which draws them.
            Background = bgColor;
            _X.Chart = _Y.Chart = _Y2.Chart = this;
        }

        public PlotArea setPlotArea(int x, int y, int width, int height, int bgColor = -1, int altBgColor = -1, int edgeColor = -1,
            int hGridColor = 0xc0c0c0, int vGridColor = Chart.Transparent)
        {
            // Only position and size are kept; the background, edge and grid colors that
            // ChartDirector would draw are ignored.
            _Plot.Set(x, y, width, height);
            return _Plot;
        }

        public void setClipping(int margin = 0) { Clipping = margin; }
        public void setBackground(int color, int edgeColor = Chart.Transparent, int raisedEffect = 0) { Background = color; }
        /// <summary>
        /// Returns the first color as it is, where ChartDirector returns a new color code for the
        /// gradient; yZoneColor and dashLineColor below likewise hand back a color passed in.
        /// </summary>
        public int linearGradientColor(int x1, int y1, int x2, int y2, int c1, int c2) { return c1; }
        public int yZoneColor(double threshold, int belowColor, int aboveColor) { return belowColor; }
        public int dashLineColor(int color, int patternCode = Chart.DashLine) { return color; }
        public LegendBox addLegend(int x, int y, bool vertical = true, string font = "", double fontSize = 8) { return Legend = new LegendBox(); }
        public LineLayer addLineLayer2() { return Add(new LineLayer()); }

        public AreaLayer addAreaLayer(double[] data, int color = -1, string name = "")
        {
            AreaLayer l = Add(new AreaLayer());
            l.addDataSet(data, color, name);
            return l;
        }

        public ScatterLayer addScatterLayer(double[] xData, double[] yData, string name = "", int symbol = Chart.CircleSymbol, int size = 5,
            int fillColor = -1, int edgeColor = -1)
        {
            ScatterLayer l = Add(new ScatterLayer());
            l.setXData(xData);
            l.addDataSet(yData, fillColor, name);
            return l;
        }

        private T Add<T>(T layer) where T : Layer
        {
            layer.Chart = this;
            _Layers.Add(layer);
            return layer;
        }

        public void addText(int x, int y, string text, string font = "", double fontSize = 8, int fontColor = 0)
        {
            // Keeps only the text, dropping position, font and color, and returns nothing, unlike
            // ChartDirector, which returns the text box it adds.
            Texts.Add(text);
        }

        public void addTitle(string text, string font = "", double fontSize = 12)
        {
            Texts.Add(text);
        }

        public Axis addAxis(int alignment, int offset)
        {
            Axis a = new Axis { Chart = this };
            _Axes.Add(a);
            return a;
        }

        public Axis xAxis() { return _X; }
        public Axis yAxis() { return _Y; }
        public Axis yAxis2() { return _Y2; }
        public DrawArea initDynamicLayer() { return DynamicLayer = new DrawArea(); }
        public PlotArea getPlotArea() { return _Plot; }
        public int getLayerCount() { return _Layers.Count; }
        public Layer getLayerByZ(int i) { return _Layers[i]; }

        private IEnumerable<double> Values(Axis axis)
        {
            if (axis == _X)
            {
                return _Layers.SelectMany(l => l.XData ?? Enumerable.Range(0, l.Sets.Max(s => (int?)s.Data.Length) ?? 0).Select(i => (double)i));
            }
            return _Layers.SelectMany(l => l.Sets).Where(s => s.getUseYAxis() == axis)
                .SelectMany(s => s.Data).Where(v => v != Chart.NoValue);
        }

        /// <summary>
        /// An axis with no set scale spans exactly the smallest to the largest plotted value, or 0
        /// when there is none; ChartDirector's auto-scaling also rounds the ends to ticks, which
        /// this stub never does.
        /// </summary>
        internal double Min(Axis a) { return a.Min ?? Values(a).DefaultIfEmpty(0).Min(); }
        internal double Max(Axis a) { return a.Max ?? Values(a).DefaultIfEmpty(0).Max(); }

        public double getNearestXValue(double x)
        {
            double v = Min(_X) + (x - _Plot.getLeftX()) * (Max(_X) - Min(_X)) / Math.Max(1, _Plot.Width);
            return Values(_X).DefaultIfEmpty(v).OrderBy(d => Math.Abs(d - v)).First();
        }

        public int getXCoor(double v)
        {
            double span = Max(_X) - Min(_X);
            return _Plot.getLeftX() + (span == 0 ? 0 : (int)Math.Round((v - Min(_X)) * _Plot.Width / span));
        }

        public int getYCoor(double v, Axis axis = null)
        {
            axis = axis ?? _Y;
            double span = Max(axis) - Min(axis);
            return _Plot.getBottomY() - (span == 0 ? 0 : (int)Math.Round((v - Min(axis)) * _Plot.Height / span));
        }

        public string formatValue(double v, string format)
        {
            int bar = format.IndexOf('|');
            string f = bar < 0 ? string.Empty : format.Substring(bar + 1).TrimEnd('}');
            return f.StartsWith("P") ? v.ToString("F" + f.Substring(1)) : v.ToString();
        }
    }

    public class Axis
    {
        internal double? Min, Max;
        internal XYChart Chart;
        public string Title { get; private set; }
        public string LabelFormat { get; private set; }
        public readonly List<double> Marks = new List<double>();
        public readonly List<double[]> Zones = new List<double[]>();

        public void setLinearScale(double lower, double upper) { Min = lower; Max = upper; }
        /// <summary>
        /// The tick step is ignored; setTitlePos, setLabelStyle, setTickDensity and setRounding
        /// below do nothing.
        /// </summary>
        public void setLinearScale(double lower, double upper, double tick) { setLinearScale(lower, upper); }
        public void setDateScale(DateTime lower, DateTime upper) { Min = ChartDirector.Chart.ToChartTime(lower); Max = ChartDirector.Chart.ToChartTime(upper); }
        public void setDateScale2(DateTime lower, DateTime upper, string[] labels) { setDateScale(lower, upper); }
        public void setTitle(string text, string font = "", double fontSize = 8, int fontColor = 0) { Title = text; }
        public void setTitlePos(int alignment, int gap = 3) { }
        public void setLabelStyle(string font = "", double fontSize = 8, int fontColor = 0, double angle = 0) { }
        public void setLabelFormat(string format) { LabelFormat = format; }
        public void setTickDensity(int majorTickSpacing, int minorTickSpacing = -1) { }
        public void setRounding(bool roundMin, bool roundMax) { }
        public double getMinValue() { return Chart == null ? Min ?? 0 : Chart.Min(this); }
        public double getMaxValue() { return Chart == null ? Max ?? 0 : Chart.Max(this); }

        public Mark addMark(double value, int lineColor)
        {
            Marks.Add(value);
            return new Mark();
        }

        public void addZone(double start, double end, int color) { Zones.Add(new[] { start, end }); }
    }

    public class Layer
    {
        internal readonly List<DataSet> Sets = new List<DataSet>();
        internal double[] XData;
        public int LineWidth { get; private set; }
        internal XYChart Chart;
        private bool _Y2;

        public void setLineWidth(int width) { LineWidth = width; }
        public void setXData(double[] data) { XData = data; }
        public void setXData(DateTime[] data) { XData = data.Select(ChartDirector.Chart.ToChartTime).ToArray(); }
        public void setUseYAxis2() { _Y2 = true; }
        public void setBorderColor(int color) { }

        public DataSet addDataSet(double[] data, int color = -1, string name = "")
        {
            DataSet s = new DataSet(data ?? new double[0], color, name, this);
            Sets.Add(s);
            return s;
        }

        internal Axis YAxis { get { return _Y2 ? Chart.yAxis2() : Chart.yAxis(); } }

        public int getXIndexOf(double x)
        {
            if (XData == null) return (int)Math.Round(x);
            return Array.IndexOf(XData, x);
        }

        public int getDataSetCount() { return Sets.Count; }
        public DataSet getDataSetByZ(int i) { return Sets[i]; }
    }

    public class LineLayer : Layer { }
    public class AreaLayer : Layer { }
    public class ScatterLayer : Layer { }

    public class DataSet
    {
        internal readonly double[] Data;
        private readonly int _Color;
        private readonly string _Name;
        private readonly Layer _Layer;

        internal DataSet(double[] data, int color, string name, Layer layer) { Data = data; _Color = color; _Name = name; _Layer = layer; }
        public int getDataColor() { return _Color; }
        public string getDataName() { return _Name; }
        public double getValue(int i) { return i >= 0 && i < Data.Length ? Data[i] : Chart.NoValue; }
        public double getPosition(int i) { return getValue(i); }
        public Axis getUseYAxis() { return _Layer.YAxis; }
    }

    public class LegendBox
    {
        public readonly List<string> Keys = new List<string>();
        public void setBackground(int color, int edgeColor = -1, int raisedEffect = 0) { }
        public void setRoundedCorners(int r = 10) { }
        public void setLineStyleKey(bool b = true) { }
        public void addKey(string text, int color, int lineWidth = 0) { Keys.Add(text); }
    }

    public class Mark { public void setLineWidth(int w) { } }

    public class PlotArea
    {
        private int _X, _Y;
        internal int Width, Height;
        internal void Set(int x, int y, int w, int h) { _X = x; _Y = y; Width = w; Height = h; }
        public int getLeftX() { return _X; }
        public int getRightX() { return _X + Width; }
        public int getTopY() { return _Y; }
        public int getBottomY() { return _Y + Height; }
    }

    public class DrawArea
    {
        public readonly List<string> Texts = new List<string>();

        public TTFText text(string s, string font, double fontSize)
        {
            Texts.Add(s);
            return new TTFText(s, fontSize);
        }

        public void circle(int cx, int cy, int rx, int ry, int edgeColor, int fillColor) { }
    }

    public class TTFText
    {
        private readonly int _Width;
        /// <summary>
        /// The width is guessed as 0.6 of the font size per character, rather than measured from
        /// the font as in ChartDirector.
        /// </summary>
        internal TTFText(string s, double size) { _Width = (int)(s.Length * size * 0.6); }
        public int getWidth() { return _Width; }
        public void draw(int x, int y, int color, int alignment = 7) { }
    }

    public enum WinChartMouseUsage { Default, ScrollOnDrag, ZoomIn, ZoomOut }
    public enum WinChartDirection { Horizontal, Vertical, HorizontalVertical }

    public class WinViewPortEventArgs : EventArgs
    {
        public WinViewPortEventArgs(bool needUpdateChart, bool needUpdateImageMap) { NeedUpdateChart = needUpdateChart; NeedUpdateImageMap = needUpdateImageMap; }
        public bool NeedUpdateChart { get; private set; }
        public bool NeedUpdateImageMap { get; private set; }
    }

    public delegate void WinViewPortEventHandler(object sender, WinViewPortEventArgs e);

    public class WinChartViewer : System.Windows.Forms.PictureBox
    {
        private BaseChart _Chart;
        private readonly Dictionary<string, double[]> _Ranges = new Dictionary<string, double[]>();
        public event WinViewPortEventHandler ViewPortChanged;
        public double ViewPortLeft { get; set; }
        public double ViewPortTop { get; set; }
        public double ViewPortWidth { get; set; } = 1;
        public double ViewPortHeight { get; set; } = 1;
        public double ZoomInWidthLimit { get; set; }
        public WinChartMouseUsage MouseUsage { get; set; }
        public System.Windows.Forms.Cursor ScrollCursor { get; set; }
        public WinChartDirection ZoomDirection { get; set; }
        public WinChartDirection ScrollDirection { get; set; }
        public int PlotAreaMouseX { get; private set; }

        public BaseChart Chart
        {
            get { return _Chart; }
            set
            {
                _Chart = value;
                // Setting a chart shows the blank image that makeChart gives, where
                // ChartDirector's viewer displays the rendered chart.
                Image = value == null ? null : System.Drawing.Image.FromStream(new MemoryStream(value.makeChart(ChartDirector.Chart.PNG)));
            }
        }

        protected override void OnMouseMove(System.Windows.Forms.MouseEventArgs e)
        {
            PlotAreaMouseX = e.X;
            base.OnMouseMove(e);
        }

        public void setFullRange(string axis, double min, double max) { _Ranges[axis] = new[] { min, max }; }

        private double[] Range(string axis)
        {
            double[] r;
            return _Ranges.TryGetValue(axis, out r) ? r : new double[] { 0, 1 };
        }

        public double getValueAtViewPort(string axis, double ratio)
        {
            double[] r = Range(axis);
            return r[0] + ratio * (r[1] - r[0]);
        }

        public double getViewPortAtValue(string axis, double value)
        {
            double[] r = Range(axis);
            return r[1] == r[0] ? 0 : (value - r[0]) / (r[1] - r[0]);
        }

        public void syncLinearAxisWithViewPort(string axis, Axis a)
        {
            bool x = axis == "x";
            double start = x ? ViewPortLeft : 1 - ViewPortTop - ViewPortHeight;
            a.setLinearScale(getValueAtViewPort(axis, start), getValueAtViewPort(axis, start + (x ? ViewPortWidth : ViewPortHeight)));
        }

        public void updateViewPort(bool needUpdateChart, bool needUpdateImageMap)
        {
            if (ViewPortChanged != null) ViewPortChanged(this, new WinViewPortEventArgs(needUpdateChart, needUpdateImageMap));
        }

        public void updateDisplay() { Invalidate(); }
        /// <summary>
        /// Does nothing here; ChartDirector's viewer removes the dynamic layer when the named event
        /// occurs.
        /// </summary>
        public void removeDynamicLayer(string eventName) { }
    }
}
