using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ChartDirector;
using uDPI.Configuration;
using uDPI.Log;
using uDPI.UI;
using Forms = System.Windows.Forms;

namespace DeviceASDXXXX.Controls
{
    /// <summary>
    /// Controlador de UPDI que muestra la tendencia registrada (TrendChart).
    /// </summary>
    public class TrendChart : uDPI.Controls.Control
    {
        //Licencia de ChartDirector
        private const string ChartLicenseKey = "CHARTDIRECTOR-LICENSE-KEY";

        //Color del modo LIVE (azul) y del modo Search (gris)
        private static readonly Brush LiveBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(135, 206, 235));
        private static readonly Brush HistoryBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(200, 200, 200));

        //Márgenes del área del gráfico
        private const int PlotLeft = 55;
        private const int PlotTop = 30;
        private const int PlotRightMargin = 25;
        private const int PlotBottomMargin = 40;

        //Hueco (s) sin datos a partir del cual se corta la línea
        private const double DisconnectGapSeconds = 60.0;

        //Máximo de puntos que se dibujan
        private const int MaxPlotPoints = 20000;

        //Valor que ChartDirector usa como punto vacío
        private const double MissingValue = 1.7E+308;

        //Límites de zoom de ejes X
        private static readonly TimeSpan MinSpan = TimeSpan.FromSeconds(30);   //30 segundos
        private static readonly TimeSpan MaxSpan = TimeSpan.FromDays(7);       //7 días

        private WinChartViewer _Viewer;

        //Barra de búsqueda
        private TextBox _StartTextBox;
        private TextBox _SpanTextBox;
        private ComboBox _SpanUnitComboBox;

        //Intervalo de registro
        private ComboBox _IntervalComboBox;
        private TrendSettings _Settings;

        //Modo LIVE / Search y navegación
        private Button _LiveButton;
        private TextBlock _ModeText;

        //Ruta de grabación o aviso de escritura pendiente
        private TextBlock _StatusText;

        //Definición de la tendencia (lista de magnitudes, creada por configuración)
        private TrendDefinition _TrendDefinition;

        //Registrador (null en los modos de UI pura)
        private TrendRecorder _Recorder;

        //Valores por defecto de los ejes
        private double _DefaultYMin;                                  //valor inicial inferior del eje Y
        private double _DefaultYMax = 100.0;                          //valor inicial superior del eje Y
        private TimeSpan _DefaultSpan = TimeSpan.FromMinutes(10);     //duración inicial del eje X
        private double _YLowerBound;                                  //extremo inferior eje Y
        private double _YUpperBound;                                  //extremo superior eje Y
        private double _MinYRange;                                    //maximo zoom eje Y

        //Estado de la vista
        private int _ChartWidth = 840;
        private int _ChartHeight = 320;
        private DateTime _ViewStart;        //instante en el borde izquierdo del eje X
        private TimeSpan _ViewSpan;
        private double _YMin;
        private double _YMax;
        private bool _IsLive = true;
        private bool _IsDragging;
        private System.Drawing.Point _DragStartPoint;
        private DateTime _DragViewStart;
        private double _DragYMin;
        private double _DragYMax;

        //Caché de datos. Se cargan más largo que el eje X para poder desplazarse
        //sin tener que leer el disco en cada repintado
        private List<TrendSample> _Cache = new List<TrendSample>();
        /// <summary>
        /// MaxValue/MinValue mark an empty cache. No range passes the coverage check in
        /// EnsureCache, so the first redraw always loads, and OnSampleRecorded appends nothing
        /// before that load.
        /// </summary>
        private DateTime _CacheStart = DateTime.MaxValue;
        private DateTime _CacheEnd = DateTime.MinValue;

        public TrendChart()
        {
            // The license is set here, before RedrawChart creates its first XYChart.
            Chart.setLicenseCode(ChartLicenseKey);
        }

        public override void Initialize()
        {
            base.Initialize();

            //Configuración leída del XML UDPI
            ChartControlDefinition chartDefinition = Definition as ChartControlDefinition;

            //La tendencia a la que pertenece este controlador
            _TrendDefinition = TrendDefinition.Find(Definition == null ? null : Definition.Name);
            // Returning here leaves _Viewer null and subscribes to nothing. RedrawChart and the
            // handlers then do nothing.
            if (_TrendDefinition == null)
            {
                if (_Log != null)
                    _Log.Error("TrendChart :: Initialize : No trend definition for the control " + (Definition == null ? string.Empty : Definition.Name), LogType.WARNING);
                return;
            }

            _DefaultYMin = _TrendDefinition.DefaultYMin;
            _DefaultYMax = _TrendDefinition.DefaultYMax;

            if (chartDefinition != null)
            {
                if (chartDefinition.Width > 0)
                    _ChartWidth = chartDefinition.Width;
                if (chartDefinition.Height > 0)
                    _ChartHeight = chartDefinition.Height;

                double value;
                // The invariant culture makes "1.5" parse on any system locale. A value that does
                // not parse keeps the trend's default.
                if (double.TryParse(chartDefinition.LowerLimit, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                    _DefaultYMin = value;
                if (double.TryParse(chartDefinition.UpperLimit, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                    _DefaultYMax = value;
                if (chartDefinition.MinutesToShow > 0)
                    _DefaultSpan = TimeSpan.FromMinutes(chartDefinition.MinutesToShow);
            }

            //Rango de zoom algo más amplio que el inicial
            double range = Math.Max(0.000001, _DefaultYMax - _DefaultYMin);
            _YLowerBound = _DefaultYMin - range * 0.2;
            _YUpperBound = _DefaultYMax + range * 0.2;
            _MinYRange = range / 100;

            // BuildLayout must run first, because UpdateModeIndicator needs its controls.
            // ResetView does not redraw. The first redraw happens only after _Recorder is set, so
            // EnsureCache can load.
            BuildLayout(chartDefinition);
            ResetView();

            //Registrador de la tendencia y recepción de muestras nuevas
            _Recorder = TrendRecorder.Get(Device, _TrendDefinition);
            if (_Recorder != null)
                _Recorder.SampleRecorded += OnSampleRecorded;

            //Intervalo de registro
            _Settings = TrendSettings.Get(Device);
            if (_Settings != null)
            {
                _Settings.IntervalChanged += OnIntervalChanged;
                ShowInterval(_Settings.IntervalSeconds);
            }

            UpdateStatusText();
            RedrawChart();

            //Cambio de ajustes de visualización o de unidades
            DisplaySetting.Changed += OnDisplaySettingChanged;
            UnitSetting.Changed += OnDisplaySettingChanged;
        }

        /// <summary>
        /// Convierte un valor de la unidad registrada a la unidad que ve el usuario.
        /// </summary>
        private double ToDisplay(double value)
        {
            // Units other than bar and degC are passed through unchanged.
            switch (_TrendDefinition == null ? null : _TrendDefinition.Unit)
            {
                case "bar":
                    return UnitSetting.FromBar(value);
                case "degC":
                    return UnitSetting.FromCelsius(value);
                default:
                    return value;
            }
        }

        /// <summary>
        /// Unidad en la que se muestra la escala Y.
        /// </summary>
        private string DisplayUnit
        {
            get
            {
                // This assumes _TrendDefinition is not null. Its only caller, RedrawChart, checks
                // that first.
                switch (_TrendDefinition.Unit)
                {
                    case "bar":
                        return UnitSetting.PressureUnit;
                    case "degC":
                        return UnitSetting.TemperatureUnit;
                    default:
                        return _TrendDefinition.Unit;
                }
            }
        }

        private void OnDisplaySettingChanged()
        {
            Action action = RedrawChart;
            // The static events may fire off the UI thread, so the redraw is posted to it.
            if (Dispatcher.CheckAccess())
                action();
            else
                Dispatcher.BeginInvoke(action);
        }

        protected override void Dispose(bool disposable)
        {
            if (!disposable)
            {
                base.Dispose(disposable);
                return;
            }

            DisplaySetting.Changed -= OnDisplaySettingChanged;
            UnitSetting.Changed -= OnDisplaySettingChanged;

            //Soltar el registrador y el intervalo para no dejar la referencia del
            //controlador colgada en los estáticos
            if (_Recorder != null)
            {
                _Recorder.SampleRecorded -= OnSampleRecorded;
                _Recorder = null;
            }
            if (_Settings != null)
            {
                _Settings.IntervalChanged -= OnIntervalChanged;
                _Settings = null;
            }

            if (_Viewer != null)
            {
                _Viewer.MouseDown -= OnViewerMouseDown;
                _Viewer.MouseMove -= OnViewerMouseMove;
                _Viewer.MouseUp -= OnViewerMouseUp;
                _Viewer.Dispose();
                _Viewer = null;
            }
            _Cache.Clear();

            base.Dispose(disposable);
        }

        //Construye: título arriba, barra de modo y zoom, barra de búsqueda,
        //el gráfico y el texto de estado debajo
        private void BuildLayout(ChartControlDefinition chartDefinition)
        {
            StackPanel panel = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };

            //Título del controlador
            string title = chartDefinition == null ? string.Empty : GetString(chartDefinition.Label, chartDefinition.Label);
            panel.Children.Add(new TextBlock
            {
                Text = title,
                FontWeight = System.Windows.FontWeights.Bold,
                Foreground = Brushes.White,
                Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x11, 0x9E, 0xDA)),
                Padding = new Thickness(5, 3, 5, 3),
                Width = _ChartWidth,
            });

            //Barra superior: modo y zoom
            StackPanel bar = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 4, 0, 2),
            };

            //Botón LIVE
            _LiveButton = new Button
            {
                Content = GetString("trend_live_label", "LIVE"),
                MinWidth = 55,
                Margin = new Thickness(0, 0, 4, 0),
                Padding = new Thickness(6, 1, 6, 1),
                FontWeight = System.Windows.FontWeights.Bold,
                ToolTip = GetString("trend_live_help", "Click to return to the live trend"),
            };
            // This returns to live mode but keeps the current zoom; Reset also restores the
            // default axes.
            _LiveButton.Click += delegate { SetLiveMode(true); };
            bar.Children.Add(_LiveButton);

            //Marca del modo y datos que se muestran
            _ModeText = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0),
                MinWidth = 150,
            };
            bar.Children.Add(_ModeText);

            //Eje del tiempo
            bar.Children.Add(CreateLabel(GetString("trend_time_axis_label", "Time axis")));
            bar.Children.Add(CreateButton("X +", GetString("trend_x_zoom_in_help", "Zoom in the time axis"),
                delegate { ZoomX(0.5); }));
            bar.Children.Add(CreateButton("X -", GetString("trend_x_zoom_out_help", "Zoom out the time axis"),
                delegate { ZoomX(2); }));

            //Eje del valor
            bar.Children.Add(CreateLabel(GetString("trend_value_axis_label", "Value axis")));
            bar.Children.Add(CreateButton("Y +", GetString("trend_y_zoom_in_help", "Zoom in the value axis"),
                delegate { ZoomY(0.5); }));
            bar.Children.Add(CreateButton("Y -", GetString("trend_y_zoom_out_help", "Zoom out the value axis"),
                delegate { ZoomY(2); }));

            //Restablecer
            bar.Children.Add(CreateButton(GetString("trend_reset_label", "Reset"),
                GetString("trend_reset_help", "Reset the zoom and return to the live trend"), delegate { ResetView(); RedrawChart(); }));

            panel.Children.Add(bar);

            //Segunda barra: inicio, duración, búsqueda e intervalo de registro
            StackPanel searchBar = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 2, 0, 4),
            };

            searchBar.Children.Add(CreateLabel(GetString("trend_start_label", "Start")));
            _StartTextBox = new TextBox
            {
                Width = 140,
                VerticalContentAlignment = VerticalAlignment.Center,
                ToolTip = "yyyy-MM-dd HH:mm:ss",
                Text = DateTime.Now.AddMinutes(-10).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
            };
            searchBar.Children.Add(_StartTextBox);

            searchBar.Children.Add(CreateLabel(GetString("trend_span_label", "Span")));
            _SpanTextBox = new TextBox
            {
                Width = 45,
                Text = "10",
                VerticalContentAlignment = VerticalAlignment.Center,
            };
            searchBar.Children.Add(_SpanTextBox);
            _SpanUnitComboBox = new ComboBox { Width = 70, Margin = new Thickness(3, 0, 0, 0) };
            _SpanUnitComboBox.Items.Add(GetString("trend_minute_label", "min"));
            _SpanUnitComboBox.Items.Add(GetString("trend_hour_label", "hour"));
            _SpanUnitComboBox.SelectedIndex = 0;
            searchBar.Children.Add(_SpanUnitComboBox);

            Button searchButton = CreateButton(GetString("trend_search_label", "Search"),
                GetString("trend_search_help", "Show the recorded trend from the start time for the span"), delegate { Search(); });
            searchButton.Margin = new Thickness(8, 0, 0, 0);
            searchBar.Children.Add(searchButton);

            TextBlock intervalLabel = CreateLabel(GetString("trend_interval_label", "Record interval"));
            intervalLabel.Margin = new Thickness(25, 0, 4, 0);
            searchBar.Children.Add(intervalLabel);
            _IntervalComboBox = new ComboBox
            {
                Width = 60,
                ToolTip = GetString("trend_interval_help", "Record interval of all trends. At 1 s the pressure trend is not recorded."),
            };
            foreach (int interval in TrendSettings.Intervals)
                _IntervalComboBox.Items.Add(interval + " s");
            _IntervalComboBox.SelectionChanged += OnIntervalSelectionChanged;
            searchBar.Children.Add(_IntervalComboBox);

            panel.Children.Add(searchBar);

            //Área del gráfico
            _Viewer = new WinChartViewer
            {
                Width = _ChartWidth,
                Height = _ChartHeight,
                Cursor = Forms.Cursors.SizeAll,
            };
            _Viewer.MouseDown += OnViewerMouseDown;
            _Viewer.MouseMove += OnViewerMouseMove;
            _Viewer.MouseUp += OnViewerMouseUp;
            WindowsFormsHostExtended formsHost = new WindowsFormsHostExtended
            {
                Width = _ChartWidth,
                Height = _ChartHeight,
                Child = _Viewer,
            };
            panel.Children.Add(formsHost);

            //Ruta de grabación o aviso de escritura pendiente
            _StatusText = new TextBlock
            {
                Margin = new Thickness(0, 3, 0, 0),
                FontSize = 10,
                Foreground = Brushes.Gray,
                TextWrapping = TextWrapping.Wrap,
                Width = _ChartWidth,
            };
            panel.Children.Add(_StatusText);

            Content = panel;
        }

        private static Button CreateButton(string text, string toolTip, RoutedEventHandler onClick)
        {
            Button button = new Button
            {
                Content = text,
                MinWidth = 38,
                Margin = new Thickness(0, 0, 3, 0),
                Padding = new Thickness(4, 1, 4, 1),
                ToolTip = toolTip,
            };
            button.Click += onClick;
            return button;
        }

        private static TextBlock CreateLabel(string text)
        {
            return new TextBlock
            {
                Text = text,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 4, 0),
            };
        }

        /// <summary>
        /// Vuelve a la vista en directo: eje Y por defecto y eje X con el tiempo actual.
        /// </summary>
        private void ResetView()
        {
            _ViewSpan = _DefaultSpan;
            _YMin = _DefaultYMin;
            _YMax = _DefaultYMax;
            SetLiveMode(true, false);
        }

        /// <summary>
        /// Cambia entre el modo LIVE (start+span sigue al reloj) y el modo
        /// Search (la vista queda fija en start+span).
        /// </summary>
        private void SetLiveMode(bool isLive)
        {
            SetLiveMode(isLive, true);
        }

        private void SetLiveMode(bool isLive, bool redraw)
        {
            _IsLive = isLive;
            // Only live mode recomputes the start. Search mode keeps the _ViewStart set by the
            // caller.
            if (isLive)
                _ViewStart = DateTime.Now - _ViewSpan;

            UpdateModeIndicator();
            if (redraw)
                RedrawChart();
        }

        //Actualiza el botón LIVE y el texto del modo
        private void UpdateModeIndicator()
        {
            if (_LiveButton == null || _ModeText == null)
                return;

            _LiveButton.Background = _IsLive ? LiveBrush : HistoryBrush;
            _LiveButton.Foreground = _IsLive ? Brushes.Black : Brushes.DimGray;

            if (_IsLive)
            {
                _ModeText.Text = GetString("trend_live_state_label", "Live");
                _ModeText.Foreground = Brushes.SteelBlue;
            }
            else
            {
                DateTime end = _ViewStart + _ViewSpan;
                // The end time omits the date when it falls on the same day as the start.
                string dateFormat = _ViewStart.Date == end.Date ? "HH:mm:ss" : "MM-dd HH:mm";
                _ModeText.Text = GetString("trend_search_state_label", "Search")
                    + " : " + _ViewStart.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
                    + " ~ " + end.ToString(dateFormat, CultureInfo.InvariantCulture);
                _ModeText.Foreground = Brushes.DimGray;
            }
        }

        //-------------------------------------------------------
        //Zoom
        //-------------------------------------------------------
        /// <summary>
        /// Zoom del eje X. factor menor que 1 acerca (estrecha el eje), mayor que 1 aleja.
        /// </summary>
        private void ZoomX(double factor)
        {
            // Example: a span of 10 min with factor 0.5 becomes 5 min. The result is always kept
            // between 30 s and 7 days.
            TimeSpan span = TimeSpan.FromSeconds(_ViewSpan.TotalSeconds * factor);
            if (span < MinSpan)
                span = MinSpan;
            if (span > MaxSpan)
                span = MaxSpan;

            // In live mode the right edge stays at now. In search mode the center stays fixed.
            if (_IsLive)
            {
                _ViewSpan = span;
                _ViewStart = DateTime.Now - _ViewSpan;
            }
            else
            {
                //Se mantiene el centro de la vista
                DateTime center = _ViewStart + TimeSpan.FromSeconds(_ViewSpan.TotalSeconds / 2);
                _ViewSpan = span;
                _ViewStart = center - TimeSpan.FromSeconds(_ViewSpan.TotalSeconds / 2);
            }

            RedrawChart();
        }

        /// <summary>
        /// Zoom del eje Y. factor menor que 1 acerca (estrecha el eje), mayor que 1 aleja.
        /// </summary>
        private void ZoomY(double factor)
        {
            double center = (_YMin + _YMax) / 2;
            // Example: 0 to 100 with factor 0.5 gives center 50 and range 50, so 25 to 75. The
            // range never goes below _MinYRange and never exceeds the bounds' width.
            double range = Math.Max(_MinYRange, (_YMax - _YMin) * factor);
            range = Math.Min(range, _YUpperBound - _YLowerBound);

            _YMin = center - range / 2;
            _YMax = center + range / 2;
            ClampYRange();
            RedrawChart();
        }

        //Mantiene el eje Y dentro de los extremos, sin cambiar la escala
        private void ClampYRange()
        {
            // The range must not exceed _YUpperBound - _YLowerBound, which ZoomY enforces. Then at
            // most one of the two shifts applies and the width is kept.
            double range = _YMax - _YMin;
            if (_YMin < _YLowerBound)
            {
                _YMin = _YLowerBound;
                _YMax = _YMin + range;
            }
            if (_YMax > _YUpperBound)
            {
                _YMax = _YUpperBound;
                _YMin = _YMax - range;
            }
        }

        //Muestra el intervalo de la barra de búsqueda en modo Search
        private void Search()
        {
            DateTime start;
            // A date without a time means midnight. Any other text is rejected with a warning.
            string[] formats = new string[] { "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-dd" };
            if (!DateTime.TryParseExact(_StartTextBox.Text.Trim(), formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out start))
            {
                MessageBox.Show(
                    GetString("trend_start_format_error", "Enter the start time as yyyy-MM-dd HH:mm:ss."),
                    GetString("trend_search_label", "Search"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            double spanValue;
            if (!double.TryParse(_SpanTextBox.Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out spanValue) || spanValue <= 0)
            {
                MessageBox.Show(
                    GetString("trend_span_format_error", "Enter the span as a positive number."),
                    GetString("trend_search_label", "Search"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Index 1 is hours; anything else is taken as minutes. Example: 0.25 min is 15 s and
            // is raised to the 30 s minimum.
            TimeSpan span = _SpanUnitComboBox.SelectedIndex == 1
                ? TimeSpan.FromHours(spanValue)
                : TimeSpan.FromMinutes(spanValue);
            if (span < MinSpan)
                span = MinSpan;
            if (span > MaxSpan)
                span = MaxSpan;

            _ViewStart = start;
            _ViewSpan = span;
            SetLiveMode(false);
        }

        //-------------------------------------------------------
        //Desplazamiento de los ejes con el arrastre del ratón
        //-------------------------------------------------------
        private void OnViewerMouseDown(object sender, Forms.MouseEventArgs e)
        {
            if (e.Button != Forms.MouseButtons.Left)
                return;

            _IsDragging = true;
            _DragStartPoint = e.Location;
            _DragViewStart = _ViewStart;
            _DragYMin = _YMin;
            _DragYMax = _YMax;
        }

        private void OnViewerMouseMove(object sender, Forms.MouseEventArgs e)
        {
            if (!_IsDragging)
                return;

            // These sizes must match the plot area given to setPlotArea in RedrawChart.
            // Math.Max(1, ...) avoids a division by zero when the chart is smaller than its
            // margins.
            int plotWidth = Math.Max(1, _ChartWidth - PlotLeft - PlotRightMargin);
            int plotHeight = Math.Max(1, _ChartHeight - PlotTop - PlotBottomMargin);
            // Deltas are measured from the drag start and applied to the snapshot taken in
            // OnViewerMouseDown, so repeated moves do not accumulate rounding.
            int deltaX = e.X - _DragStartPoint.X;
            int deltaY = e.Y - _DragStartPoint.Y;

            // A 3-pixel dead zone, so a simple click neither leaves live mode nor redraws.
            if (Math.Abs(deltaX) < 3 && Math.Abs(deltaY) < 3)
                return;

            //Arrastrar en horizontal deja de seguir al reloj
            if (_IsLive && deltaX != 0)
                _IsLive = false;

            //Hacia la derecha muestra datos más antiguos
            _ViewStart = _DragViewStart - TimeSpan.FromSeconds(deltaX * _ViewSpan.TotalSeconds / plotWidth);

            //Hacia abajo mira valores más altos (la Y de pantalla va al revés)
            double deltaYValue = deltaY * (_DragYMax - _DragYMin) / plotHeight;
            _YMin = _DragYMin + deltaYValue;
            _YMax = _DragYMax + deltaYValue;
            ClampYRange();

            RedrawChart();
        }

        private void OnViewerMouseUp(object sender, Forms.MouseEventArgs e)
        {
            _IsDragging = false;
        }

        //-------------------------------------------------------
        //Datos nuevos (se llama en el hilo del registrador)
        //-------------------------------------------------------
        private void OnSampleRecorded(TrendSample sample)
        {
            // A dispose can still happen after this check. The catch below covers that case.
            if (_Viewer == null || _Viewer.IsDisposed)
                return;

            try
            {
                // BeginInvoke moves the work to the viewer's UI thread. The cache and view fields
                // are only read and written there, never on the recorder thread.
                _Viewer.BeginInvoke(new Action(delegate
                {
                    //Se añade solo si el rango cargado llega a este instante.
                    if (_CacheEnd >= sample.Time.AddSeconds(-60) &&
                        (_Cache.Count == 0 || _Cache[_Cache.Count - 1].Time < sample.Time))
                    {
                        _Cache.Add(sample);
                        _CacheEnd = sample.Time;
                    }

                    UpdateStatusText();

                    // While dragging, live following is paused so the view does not jump under the
                    // pointer.
                    if (_IsLive && !_IsDragging)
                    {
                        _ViewStart = DateTime.Now - _ViewSpan;
                        RedrawChart();
                    }
                }));
            }
            catch (InvalidOperationException)
            {
                //El control se ha cerrado justo antes de este evento
            }
        }

        //Carga del registrador los datos del rango si la caché no lo cubre
        private void EnsureCache(DateTime start, DateTime end)
        {
            if (_Recorder == null || string.IsNullOrEmpty(_Recorder.LogDirectory))
                return;

            //No más allá de ahora: lo que viene será dato en directo
            DateTime now = DateTime.Now;
            DateTime limit = end > now ? now : end;

            //Con un margen de DisconnectGapSeconds sobre el final de la caché
            if (start >= _CacheStart && limit <= _CacheEnd.AddSeconds(DisconnectGapSeconds))
                return;

            //Se carga más largo que la vista, para poder desplazarse
            DateTime loadStart = start - _ViewSpan;
            DateTime loadEnd = end + _ViewSpan;

            Cursor = System.Windows.Input.Cursors.Wait;
            try
            {
                // The whole cache is replaced, so samples outside the new range are dropped. The
                // load runs on the UI thread, which is why the wait cursor is shown around it.
                _Cache = _Recorder.Load(loadStart, loadEnd);
            }
            finally
            {
                Cursor = null;
            }

            _CacheStart = loadStart;
            //El rango futuro queda libre para el dato en directo
            _CacheEnd = loadEnd > now ? now : loadEnd;
        }

        //-------------------------------------------------------
        //Dibujo
        //-------------------------------------------------------
        private void RedrawChart()
        {
            if (_Viewer == null || _TrendDefinition == null)
                return;

            DateTime end = _ViewStart + _ViewSpan;
            UpdateModeIndicator();
            EnsureCache(_ViewStart, end);

            int seriesCount = _TrendDefinition.Series.Count;
            List<DateTime> times = new List<DateTime>();
            List<double>[] values = new List<double>[seriesCount];
            for (int i = 0; i < seriesCount; i++)
                values[i] = new List<double>();

            CollectPlotData(_ViewStart, end, times, values);

            //Gráfico
            XYChart chart = new XYChart(_ChartWidth, _ChartHeight, 0xffffff, 0x888888, 0);
            chart.setPlotArea(PlotLeft, PlotTop, _ChartWidth - PlotLeft - PlotRightMargin, _ChartHeight - PlotTop - PlotBottomMargin, 0xffffff,-1,-1,0xdddddd,0xdddddd);
            // Lines beyond the zoomed axes are cut at the plot area edge instead of being drawn
            // over the margins.
            chart.setClipping(0);
            chart.addLegend(PlotLeft, 4, false, "Arial Bold", 8).setBackground(Chart.Transparent);

            //Escala Y en la unidad que ve el usuario (psi si el dispositivo está en psi)
            chart.yAxis().setLinearScale(ToDisplay(_YMin), ToDisplay(_YMax));
            chart.yAxis().setTitle(DisplayUnit, "Arial Bold", 9);
            chart.yAxis().setLabelStyle("Arial", 8);

            chart.xAxis().setDateScale(_ViewStart, end);
            chart.xAxis().setLabelFormat(GetTimeLabelFormat(_ViewSpan));
            chart.xAxis().setLabelStyle("Arial", 8);

            LineLayer layer = chart.addLineLayer2();
            layer.setLineWidth(2);
            layer.setXData(times.ToArray());

            for (int i = 0; i < seriesCount; i++)
            {
                TrendSeries series = _TrendDefinition.Series[i];
                double[] vals = values[i].ToArray();
                string serieName = GetString(series.LabelKey, series.DefaultLabel);

                //Mostrar también las válvulas invertidas: el efecto se aplica solo en la visualización
                if ((series.ItemName == "SVvalveSValue" && DisplaySetting.InvertSv)
                    || (series.ItemName == "PVvalveValue" && DisplaySetting.InvertPv))
                {
                    for (int m = 0; m < vals.Length; m++)
                    {
                        if (vals[m] != MissingValue)
                            vals[m] = 100 - vals[m];
                    }
                    serieName += " reverse";
                }

                //La presión y la temperatura se guardan en bar y °C y se muestran en la unidad del usuario
                if (_TrendDefinition.Unit == "bar" || _TrendDefinition.Unit == "degC")
                {
                    for (int m = 0; m < vals.Length; m++)
                    {
                        if (vals[m] != MissingValue)
                            vals[m] = ToDisplay(vals[m]);
                    }
                }

                layer.addDataSet(vals, series.Color, serieName);
            }

            if (times.Count == 0)
            {
                chart.addText(65, PlotBottomMargin, GetString("trend_no_data_label", "No recorded data in this range"),
                    "Arial", 9, 0x888888);
            }

            _Viewer.Chart = chart;
        }

        /// <summary>
        /// Escoge los datos a dibujar. Si hay más puntos de los que el gráfico
        /// puede representar, se toma uno cada N (reducción por intervalos).
        /// Los huecos sin registrar se rompen en un punto vacío para no unir
        /// los datos a través de él.
        /// </summary>
        private void CollectPlotData(DateTime start, DateTime end, List<DateTime> times, List<double>[] values)
        {
            // This needs _Cache sorted by ascending time. The range covers samples with start <=
            // Time <= end.
            int firstIndex = FindFirstIndex(start);
            int endIndex = firstIndex;
            while (endIndex < _Cache.Count && _Cache[endIndex].Time <= end)
                endIndex++;

            int count = endIndex - firstIndex;
            if (count <= 0)
                return;

            // Decimation step. Example: 45000 samples in range gives ceil(45000 / 20000) = 3, so
            // every third sample is drawn (15000 points). 20000 samples or fewer gives a step of
            // 1.
            int step = Math.Max(1, (int)Math.Ceiling(count / (double)MaxPlotPoints));

            //Umbral de hueco respecto al paso real de muestreo
            double gapThreshold = DisconnectGapSeconds * step;

            DateTime previousTime = DateTime.MinValue;
            for (int i = firstIndex; i < endIndex; i += step)
            {
                TrendSample sample = _Cache[i];

                if (previousTime != DateTime.MinValue && (sample.Time - previousTime).TotalSeconds > gapThreshold)
                {
                    //Punto vacío justo después del último dato: sin registro durante el hueco
                    times.Add(previousTime.AddSeconds(1));
                    foreach (List<double> seriesValues in values)
                        seriesValues.Add(MissingValue);
                }

                times.Add(sample.Time);
                for (int s = 0; s < values.Length; s++)
                    values[s].Add(s < sample.Values.Length ? sample.Values[s] : MissingValue);

                previousTime = sample.Time;
            }
        }

        /// <summary>
        /// Primer dato posiblemente dentro del rango (búsqueda binaria por tiempo).
        /// </summary>
        private int FindFirstIndex(DateTime start)
        {
            // Lower-bound search: returns the first index with Time >= start, or Count if every
            // sample is earlier. Example: times 10, 20, 30 and start 25 return 2.
            int min = 0;
            int max = _Cache.Count;
            while (min < max)
            {
                int middle = (min + max) / 2;
                if (_Cache[middle].Time < start)
                    min = middle + 1;
                else
                    max = middle;
            }
            return min;
        }

        private static string GetTimeLabelFormat(TimeSpan span)
        {
            // Spans of up to 1 hour show seconds, up to 1 day show minutes, and longer spans add
            // the date.
            if (span.TotalHours <= 1)
                return "{value|hh:nn:ss}";
            if (span.TotalDays <= 1)
                return "{value|hh:nn}";
            return "{value|mm/dd hh:nn}";
        }

        //-------------------------------------------------------
        //Texto de estado: ruta de grabación o aviso de escritura pendiente
        //-------------------------------------------------------
        private void UpdateStatusText()
        {
            if (_StatusText == null)
                return;

            if (_Recorder == null || string.IsNullOrEmpty(_Recorder.LogDirectory))
            {
                _StatusText.Text = string.Empty;
                return;
            }

            // Warnings take priority: pending writes first, then the stopped read group, and the
            // folder only when neither applies.
            int pending = _Recorder.PendingSampleCount;
            if (pending > 0)
            {
                _StatusText.Text = string.Format(
                    GetString("trend_write_pending_label", "The trend file is opened in another program. {0} samples are waiting to be saved. Close the file to save them."),
                    pending) + "  (" + _Recorder.LogDirectory + ")";
                _StatusText.Foreground = Brushes.DarkOrange;
                _StatusText.FontWeight = System.Windows.FontWeights.Bold;
                return;
            }

            //El grupo de lectura de esta tendencia no se registra con el intervalo actual
            if (_Settings != null && _TrendDefinition != null && !_Settings.IsReadGroupEnabled(_TrendDefinition.ReadGroup))
            {
                _StatusText.Text = GetString("trend_pressure_stopped_label", "Pressure recording is stopped at the 1 s record interval. Select 2 s or 5 s to record the pressure.");
                _StatusText.Foreground = Brushes.DarkOrange;
                _StatusText.FontWeight = System.Windows.FontWeights.Bold;
                return;
            }

            _StatusText.Text = GetString("trend_record_folder_label", "Recording folder") + " : " + _Recorder.LogDirectory;
            _StatusText.Foreground = Brushes.Gray;
            _StatusText.FontWeight = System.Windows.FontWeights.Normal;
        }

        //-------------------------------------------------------
        //Intervalo de registro
        //-------------------------------------------------------

        //Se está fijando el combo desde ShowInterval: no pedir confirmación
        private bool _IsUpdatingInterval;

        private void OnIntervalSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Index -1 (an interval not in Intervals) and changes made by ShowInterval are
            // ignored.
            if (_IsUpdatingInterval || _Settings == null || _IntervalComboBox.SelectedIndex < 0)
                return;

            int interval = TrendSettings.Intervals[_IntervalComboBox.SelectedIndex];
            int current = _Settings.IntervalSeconds;
            if (interval == current)
                return;

            //Al pasar a 1 s la presión deja de registrarse: hay que avisar antes
            if (interval < 2 && current >= 2)
            {
                MessageBoxResult confirm = MessageBox.Show(
                    GetString("trend_interval_confirm", "At the 1 s record interval the pressure recording is stopped.\nDo you want to change the record interval?"),
                    GetString("trend_interval_label", "Record interval"), MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
                if (confirm != MessageBoxResult.Yes)
                {
                    //Se recoloca el valor real
                    ShowInterval(current);
                    return;
                }
            }

            _Settings.SetInterval(interval);
        }

        //Otro controlador ha cambiado el intervalo
        private void OnIntervalChanged()
        {
            // The event can come from another thread, so the handler re-posts itself to the UI
            // thread.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() => OnIntervalChanged()));
                return;
            }

            if (_Settings == null)
                return;
            ShowInterval(_Settings.IntervalSeconds);
            UpdateStatusText();
        }

        private void ShowInterval(int intervalSeconds)
        {
            if (_IntervalComboBox == null)
                return;

            _IsUpdatingInterval = true;
            try
            {
                // IndexOf returns -1 for an interval not in the list, which leaves no selection.
                _IntervalComboBox.SelectedIndex = Array.IndexOf(TrendSettings.Intervals, intervalSeconds);
            }
            finally
            {
                _IsUpdatingInterval = false;
            }
        }

        //Texto traducido del recurso o, si no existe, el texto por defecto
        private string GetString(string key, string defaultText)
        {
            if (string.IsNullOrEmpty(key))
                return defaultText;

            string text = null;
            if (Controller != null && Controller.ResourceProvider != null)
                text = Controller.ResourceProvider.GetString(key);

            // A provider that returns the key itself is treated as having no translation.
            if (!string.IsNullOrEmpty(text) && text != key)
                return text;
            return defaultText;
        }
    }
}
