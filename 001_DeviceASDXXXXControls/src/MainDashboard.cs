/*
 * Shows one snapshot of device values as four cards in a two-by-two grid: NE107 status, valve
 * position, temperature and pressure. Initialize builds the layout once and keeps references to
 * the text blocks and canvases that are later rewritten, then Refresh redraws every label, reading
 * and bar from the current DashboardValues. Update swaps in a new snapshot and, like language,
 * display-setting and unit-setting changes, routes the redraw onto the UI dispatcher thread. Each
 * track canvas also redraws on SizeChanged, because bar widths come from ActualWidth, which is
 * zero until layout has run. Localized titles are kept in a list so they are re-read on each
 * refresh.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using uDPI.Localization;

namespace DeviceASDXXXX.Controls
{
    /// <summary>Current device values shown by the dashboard.</summary>
    public class DashboardValues
    {
        /// <summary>
        /// Every reading starts as NaN, which the dashboard renders as "-" text and an unfilled bar
        /// until a real value arrives.
        /// </summary>
        public DashboardValues()
        {
            Sv = Pv = Temperature = Supply = Out1 = Out2 = Ip = double.NaN;
            ActiveAlerts = new List<string>();
        }

        public double Sv { get; set; }
        public double Pv { get; set; }
        public double Temperature { get; set; }
        public double Supply { get; set; }
        public double Out1 { get; set; }
        public double Out2 { get; set; }
        public double Ip { get; set; }
        /// <summary>
        /// Compared against DashboardState constants in RefreshNe107; a value matching none of them
        /// shows "-" with no icon.
        /// </summary>
        public int Ne107State { get; set; }
        /// <summary>
        /// Each alert name is used as a resource key and shown as-is when no translation exists;
        /// only the first three are listed.
        /// </summary>
        public List<string> ActiveAlerts { get; private set; }
    }

    /// <summary>Dashboard for the main status, position, temperature and pressure values.</summary>
    public class MainDashboard : uDPI.Controls.Control
    {
        /// <summary>
        /// Event name handed to Controller.ExecuteEvent when the NE107 details button is clicked.
        /// </summary>
        private const string DetailsAction = "Namur_Alert_Status";
        /// <summary>
        /// Celsius range for the temperature bar; both ends go through UnitSetting.FromCelsius
        /// before they are drawn and labelled.
        /// </summary>
        private const double TemperatureMin = -40.0;
        private const double TemperatureMax = 80.0;
        /// <summary>
        /// Lower bound for the shared pressure bar scale, in the same units as the stored
        /// pressures, so small pressures do not fill the bars.
        /// </summary>
        private const double MinPressureScale = 7.0;

        private static readonly Color CardBorder = Color.FromRgb(0xD8, 0xDE, 0xE6);
        private static readonly Color CardTitle = Color.FromRgb(0x2F, 0x3B, 0x4C);
        private static readonly Color MutedText = Color.FromRgb(0x6E, 0x76, 0x80);
        private static readonly Color TrackColor = Color.FromRgb(0xE6, 0xEA, 0xF0);
        private static readonly Color PvColor = Color.FromRgb(0x1F, 0x5F, 0xBF);
        private static readonly Color SvColor = Color.FromRgb(0xE0, 0x30, 0x30);
        private static readonly Color TemperatureColor = Color.FromRgb(0xE0, 0x70, 0x20);
        private static readonly Color PressureColor = Color.FromRgb(0x14, 0x8F, 0x8F);

        /// <summary>
        /// Each entry pairs a label with [resource key, default text] or [key, default, symbol];
        /// Refresh rewrites all of them so titles follow language changes.
        /// </summary>
        private readonly List<KeyValuePair<TextBlock, string[]>> _Titles = new List<KeyValuePair<TextBlock, string[]>>();
        /// <summary>
        /// Keyed by "Supply", "Out1", "Out2" and "Ip"; SetPressure indexes both dictionaries
        /// directly, so its keys must match those added in BuildPressureContent.
        /// </summary>
        private readonly Dictionary<string, TextBlock> _PressureTexts = new Dictionary<string, TextBlock>();
        private readonly Dictionary<string, Canvas> _PressureTracks = new Dictionary<string, Canvas>();
        /// <summary>
        /// Replaced wholesale by Update; it starts as an all-NaN snapshot so Refresh can run before
        /// any data arrives.
        /// </summary>
        private DashboardValues _Values = new DashboardValues();

        private Image _Ne107Image;
        private TextBlock _Ne107Text;
        private TextBlock _Ne107Detail;
        private Border _Ne107Card;
        private TextBlock _PvText;
        private TextBlock _SvText;
        private TextBlock _DeviationText;
        private Canvas _PositionTrack;
        private TextBlock _TemperatureText;
        private Canvas _TemperatureTrack;
        private Button _DetailsButton;

        /// <summary>
        /// Order matters: the layout must exist before Refresh, which returns early while _PvText
        /// is still null.
        /// </summary>
        public override void Initialize()
        {
            base.Initialize();
            Content = BuildLayout();
            Refresh();
            if (Device != null && Device.ResourceProvider != null)
            {
                Device.ResourceProvider.LanguageChanged += OnLanguageChanged;
            }
            // Static events hold a reference to this control until Dispose unsubscribes.
            DisplaySetting.Changed += OnDisplaySettingChanged;
            UnitSetting.Changed += OnDisplaySettingChanged;
        }

        private void OnDisplaySettingChanged()
        {
            // Reuses the language handler for its dispatcher check; that handler does not use the
            // culture argument.
            OnLanguageChanged(null);
        }

        protected override void Dispose(bool disposable)
        {
            // Without removing these handlers, the static setting events would keep this control
            // reachable and keep refreshing it.
            if (disposable && Device != null && Device.ResourceProvider != null)
            {
                Device.ResourceProvider.LanguageChanged -= OnLanguageChanged;
            }
            if (disposable)
            {
                DisplaySetting.Changed -= OnDisplaySettingChanged;
                UnitSetting.Changed -= OnDisplaySettingChanged;
            }
            base.Dispose(disposable);
        }

        /// <summary>
        /// Accepts a snapshot from any thread; null is ignored and the previous values stay on
        /// screen.
        /// </summary>
        public void Update(DashboardValues values)
        {
            if (values == null)
            {
                return;
            }

            Action apply = delegate
            {
                // The reference is stored, not copied, so later changes to the same object appear
                // on the next Refresh.
                _Values = values;
                Refresh();
            };
            if (Dispatcher.CheckAccess())
            {
                apply();
            }
            else
            {
                // Off the UI thread the swap and redraw are queued asynchronously, so the new
                // values are not yet visible when Update returns.
                Dispatcher.BeginInvoke(apply);
            }
        }

        /// <summary>
        /// Builds a two-row grid with a 300-pixel and a 560-pixel column; NE107 and position share
        /// row 0, temperature and pressure row 1.
        /// </summary>
        private UIElement BuildLayout()
        {
            Grid layout = new Grid();
            layout.Margin = new Thickness(0, 0, 10, 10);
            layout.MaxWidth = 1000;
            layout.HorizontalAlignment = HorizontalAlignment.Left;
            layout.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(300) });
            layout.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(560) });
            layout.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = GridLength.Auto });
            layout.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = GridLength.Auto });

            _Ne107Card = CreateCard(BuildNe107Content(), "NamurAlertStatus_label", "NE107 Status");
            AddToGrid(layout, _Ne107Card, 0, 0);
            AddToGrid(layout, CreateCard(BuildPositionContent(), "Valve_Pos", "Valve Position"), 0, 1);
            AddToGrid(layout, CreateCard(BuildTemperatureContent(), "Temperature_label", "Temperature"), 1, 0);
            AddToGrid(layout, CreateCard(BuildPressureContent(), "Pressure_label", "Pressure"), 1, 1);
            return layout;
        }

        private static void AddToGrid(Grid grid, UIElement element, int row, int column)
        {
            Grid.SetRow(element, row);
            Grid.SetColumn(element, column);
            grid.Children.Add(element);
        }

        /// <summary>
        /// The title is only registered in _Titles here, and its text is filled on the next
        /// Refresh; the returned border is what RefreshNe107 recolors for the status card.
        /// </summary>
        private Border CreateCard(UIElement body, string titleKey, string titleDefault)
        {
            StackPanel panel = new StackPanel();
            TextBlock title = new TextBlock();
            title.FontSize = 13;
            title.FontWeight = System.Windows.FontWeights.Bold;
            title.Foreground = new SolidColorBrush(CardTitle);
            title.Margin = new Thickness(0, 0, 0, 8);
            _Titles.Add(new KeyValuePair<TextBlock, string[]>(title, new[] { titleKey, titleDefault }));
            panel.Children.Add(title);
            panel.Children.Add(body);
            return new Border
            {
                Background = Brushes.White,
                BorderBrush = new SolidColorBrush(CardBorder),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(16, 12, 16, 14),
                Margin = new Thickness(0, 0, 12, 12),
                Child = panel
            };
        }

        private UIElement BuildNe107Content()
        {
            Grid grid = new Grid();
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            _Ne107Image = new Image { Width = 64, Height = 64, Margin = new Thickness(0, 0, 14, 0), VerticalAlignment = VerticalAlignment.Top };
            grid.Children.Add(_Ne107Image);

            StackPanel text = new StackPanel();
            text.VerticalAlignment = VerticalAlignment.Center;
            _Ne107Text = new TextBlock();
            _Ne107Text.FontSize = 24;
            _Ne107Text.FontWeight = System.Windows.FontWeights.Bold;
            _Ne107Text.TextWrapping = TextWrapping.Wrap;
            _Ne107Detail = new TextBlock();
            _Ne107Detail.FontSize = 11;
            _Ne107Detail.Foreground = new SolidColorBrush(MutedText);
            _Ne107Detail.TextWrapping = TextWrapping.Wrap;
            _Ne107Detail.Margin = new Thickness(0, 2, 0, 8);
            Button button = new Button();
            button.MinWidth = 90;
            button.Padding = new Thickness(8, 2, 8, 2);
            button.HorizontalAlignment = HorizontalAlignment.Left;
            // Clicking does nothing when no Controller is attached.
            button.Click += delegate
            {
                if (Controller != null)
                {
                    Controller.ExecuteEvent(DetailsAction);
                }
            };
            _DetailsButton = button;
            text.Children.Add(_Ne107Text);
            text.Children.Add(_Ne107Detail);
            text.Children.Add(button);
            Grid.SetColumn(text, 1);
            grid.Children.Add(text);
            return grid;
        }

        private UIElement BuildPositionContent()
        {
            StackPanel panel = new StackPanel();
            Grid readings = new Grid();
            readings.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            readings.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            readings.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            _PvText = CreateBigValue(PvColor);
            _SvText = CreateBigValue(SvColor);
            _DeviationText = CreateBigValue(CardTitle);
            _DeviationText.FontSize = 22;
            AddToGrid(readings, CreateValueBlock("PV", "Present_label", "Present Value", _PvText), 0, 0);
            AddToGrid(readings, CreateValueBlock("SV", "Target_label", "Target Value", _SvText), 0, 1);
            AddToGrid(readings, CreateValueBlock("Δ", null, "PV - SV", _DeviationText), 0, 2);
            panel.Children.Add(readings);

            // Height 34 leaves room for the 12-pixel bar at top 6 plus the ticks and tick labels
            // drawn below it.
            _PositionTrack = new Canvas();
            _PositionTrack.Height = 34;
            _PositionTrack.Margin = new Thickness(0, 10, 0, 0);
            _PositionTrack.ClipToBounds = false;
            // Bar geometry depends on ActualWidth, so every resize triggers a full Refresh.
            _PositionTrack.SizeChanged += delegate { Refresh(); };
            panel.Children.Add(_PositionTrack);
            return panel;
        }

        private UIElement BuildTemperatureContent()
        {
            StackPanel panel = new StackPanel();
            _TemperatureText = CreateBigValue(TemperatureColor);
            panel.Children.Add(_TemperatureText);
            _TemperatureTrack = new Canvas();
            _TemperatureTrack.Height = 26;
            _TemperatureTrack.Margin = new Thickness(0, 10, 0, 0);
            _TemperatureTrack.SizeChanged += delegate { Refresh(); };
            panel.Children.Add(_TemperatureTrack);
            return panel;
        }

        private UIElement BuildPressureContent()
        {
            // Four equal columns, one tile per pressure channel.
            UniformGrid tiles = new UniformGrid();
            tiles.Columns = 4;
            AddPressureTile(tiles, "Supply", "Supply_Pressure_label", "Supply");
            AddPressureTile(tiles, "Out1", "Out1_Pressure_label", "Out 1");
            AddPressureTile(tiles, "Out2", "Out2_Pressure_label", "Out 2");
            AddPressureTile(tiles, "Ip", "IP_Pressure_label", "I/P");
            return tiles;
        }

        private void AddPressureTile(UniformGrid tiles, string key, string labelKey, string labelDefault)
        {
            StackPanel panel = new StackPanel();
            panel.Margin = new Thickness(0, 0, 12, 0);
            TextBlock label = new TextBlock();
            label.FontSize = 11;
            label.Foreground = new SolidColorBrush(MutedText);
            label.TextTrimming = TextTrimming.CharacterEllipsis;
            _Titles.Add(new KeyValuePair<TextBlock, string[]>(label, new[] { labelKey, labelDefault }));
            TextBlock value = CreateBigValue(PressureColor);
            value.FontSize = 20;
            Canvas track = new Canvas();
            track.Height = 8;
            track.Margin = new Thickness(0, 6, 0, 0);
            track.SizeChanged += delegate { Refresh(); };
            panel.Children.Add(label);
            panel.Children.Add(value);
            panel.Children.Add(track);
            tiles.Children.Add(panel);
            // A repeated key would replace an earlier tile's references, leaving that tile never
            // updated.
            _PressureTexts[key] = value;
            _PressureTracks[key] = track;
        }

        private UIElement CreateValueBlock(string symbol, string labelKey, string labelDefault, TextBlock value)
        {
            StackPanel panel = new StackPanel();
            TextBlock label = new TextBlock();
            label.FontSize = 11;
            label.Foreground = new SolidColorBrush(MutedText);
            // The third element is the symbol shown before the label; Refresh also uses it to
            // append the inversion note for PV and SV.
            _Titles.Add(new KeyValuePair<TextBlock, string[]>(label, new[] { labelKey, labelDefault, symbol }));
            panel.Children.Add(label);
            panel.Children.Add(value);
            return panel;
        }

        private static TextBlock CreateBigValue(Color color)
        {
            // Text starts as "-" until the first Refresh writes a value.
            return new TextBlock
            {
                FontSize = 30,
                FontWeight = System.Windows.FontWeights.Bold,
                Foreground = new SolidColorBrush(color),
                Text = "-"
            };
        }

        /// <summary>
        /// Handles culture changes from the resource provider and, via OnDisplaySettingChanged,
        /// setting changes; the culture argument is ignored because Refresh re-reads every string.
        /// </summary>
        private void OnLanguageChanged(string culture)
        {
            Action refresh = Refresh;
            if (Dispatcher.CheckAccess())
            {
                refresh();
            }
            else
            {
                Dispatcher.BeginInvoke(refresh);
            }
        }

        /// <summary>
        /// Rebuilds everything from _Values in turn: titles, NE107 card, position readings and
        /// track, temperature, then pressure tiles.
        /// </summary>
        private void Refresh()
        {
            // Guards against calls before BuildLayout has created the controls.
            if (_PvText == null)
            {
                return;
            }

            foreach (KeyValuePair<TextBlock, string[]> pair in _Titles)
            {
                if (pair.Key != null)
                {
                    // A null resource key uses the default text directly, as for the deviation
                    // label "PV - SV".
                    string label = pair.Value[0] == null ? pair.Value[1] : GetString(pair.Value[0], pair.Value[1]);
                    string symbol = pair.Value.Length > 2 ? pair.Value[2] : null;
                    bool inverted = (symbol == "SV" && DisplaySetting.InvertSv) || (symbol == "PV" && DisplaySetting.InvertPv);
                    // With a symbol the title reads, for example, "SV   Target Value   ⇄ 100 - %"
                    // when DisplaySetting.InvertSv is set, else "SV   Target Value".
                    pair.Key.Text = symbol != null ? symbol + "   " + label + (inverted ? "   ⇄ 100 - %" : string.Empty) : label;
                }
            }
            if (_DetailsButton != null)
            {
                _DetailsButton.Content = GetString("Namur_label", "NE107") + "  >";
            }
            RefreshNe107();

            // PV and SV pass through DisplaySetting before both display and deviation, so the
            // deviation matches the numbers shown.
            double pv = DisplaySetting.Pv(_Values.Pv);
            double sv = DisplaySetting.Sv(_Values.Sv);
            _PvText.Text = Format(pv, "0.0", " %");
            _SvText.Text = Format(sv, "0.0", " %");
            double deviation = pv - sv;
            // Only positive deviations get an explicit "+", since negative values already format
            // with "-"; PV 52.3 and SV 50 give "+2.3 %", and NaN on either side gives "-".
            _DeviationText.Text = double.IsNaN(deviation) ? "-" : (deviation > 0 ? "+" : string.Empty) + Format(deviation, "0.0", " %");
            DrawPositionTrack();

            _TemperatureText.Text = Format(UnitSetting.FromCelsius(_Values.Temperature), "0.0", " " + UnitSetting.TemperatureUnit);
            DrawBar(_TemperatureTrack, UnitSetting.FromCelsius(_Values.Temperature),
                    UnitSetting.FromCelsius(TemperatureMin), UnitSetting.FromCelsius(TemperatureMax), TemperatureColor, true);

            // One scale for all four bars: the largest non-NaN pressure times 1.1, rounded up, but
            // never below 7; a maximum of 8.2 gives ceil(9.02) = 10, and all NaN gives 7.
            double scale = Math.Max(MinPressureScale, Math.Ceiling(Max(_Values.Supply, _Values.Out1, _Values.Out2, _Values.Ip) * 1.1));
            SetPressure("Supply", _Values.Supply, scale);
            SetPressure("Out1", _Values.Out1, scale);
            SetPressure("Out2", _Values.Out2, scale);
            SetPressure("Ip", _Values.Ip, scale);
        }

        private void RefreshNe107()
        {
            string icon;
            string key;
            string defaultText;
            Color color;
            switch (_Values.Ne107State)
            {
                case DashboardState.Failure: icon = "Failure.png"; key = "Failure_label"; defaultText = "Failure"; color = Color.FromRgb(0xE6, 0x00, 0x12); break;
                case DashboardState.OutOfSpecification: icon = "OutOfSpec.png"; key = "OutOfSpecification_label"; defaultText = "Out of Specification"; color = Color.FromRgb(0xD9, 0x8C, 0x00); break;
                case DashboardState.MaintenanceRequired: icon = "MaintReq.png"; key = "MaintenanceRequired_label"; defaultText = "Maintenance Required"; color = Color.FromRgb(0x1F, 0x5F, 0xBF); break;
                case DashboardState.CheckFunction: icon = "CheckFunction.png"; key = "CheckFunction_label"; defaultText = "Check Function"; color = Color.FromRgb(0xE0, 0x70, 0x20); break;
                case DashboardState.Good: icon = "GreenCheckmark.png"; key = "Good_label"; defaultText = "Good"; color = Color.FromRgb(0x2E, 0x9E, 0x44); break;
                default: icon = null; key = null; defaultText = "-"; color = MutedText; break;
            }

            _Ne107Text.Text = key == null ? defaultText : GetString(key, defaultText);
            _Ne107Text.Foreground = new SolidColorBrush(color);
            // Only states from DashboardState.Failure through CheckFunction by numeric value get a
            // 2-pixel border in the state color; others keep the 1-pixel neutral border.
            _Ne107Card.BorderBrush = new SolidColorBrush(_Values.Ne107State >= DashboardState.Failure && _Values.Ne107State <= DashboardState.CheckFunction ? color : CardBorder);
            _Ne107Card.BorderThickness = new Thickness(_Values.Ne107State >= DashboardState.Failure && _Values.Ne107State <= DashboardState.CheckFunction ? 2 : 1);
            // With no alerts, the detail line shows the "no active alert" text only for the Good
            // state and is blank otherwise.
            if (_Values.ActiveAlerts.Count == 0)
            {
                _Ne107Detail.Text = _Values.Ne107State == DashboardState.Good ? GetString("res_no_active_alert", "No active alert") : string.Empty;
            }
            else
            {
                List<string> names = new List<string>();
                // At most three names are listed; five alerts show three names followed by "
                // (+2)".
                for (int i = 0; i < _Values.ActiveAlerts.Count && i < 3; i++)
                {
                    // The alert name is both resource key and fallback, so untranslated names
                    // appear raw.
                    names.Add(GetString(_Values.ActiveAlerts[i], _Values.ActiveAlerts[i]));
                }
                _Ne107Detail.Text = string.Join(", ", names.ToArray()) +
                    (_Values.ActiveAlerts.Count > 3 ? string.Format(CultureInfo.InvariantCulture, " (+{0})", _Values.ActiveAlerts.Count - 3) : string.Empty);
            }
            // Tag remembers the loaded icon name, so the image is reloaded from the package only
            // when the state's icon changes.
            if (icon != _Ne107Image.Tag as string)
            {
                _Ne107Image.Tag = icon;
                _Ne107Image.Source = icon == null ? null : LoadImage(icon);
            }
        }

        private void SetPressure(string key, double value, double scale)
        {
            // The text is converted with UnitSetting.FromBar and a format adjusted for the
            // pressure factor, while the bar uses the unconverted value against the shared scale.
            _PressureTexts[key].Text = Format(UnitSetting.FromBar(value), UnitSetting.AdjustFormat("0.00", UnitSetting.PressureFactor), " " + UnitSetting.PressureUnit);
            DrawBar(_PressureTracks[key], value, 0, scale, PressureColor, false);
        }

        private void DrawPositionTrack()
        {
            Canvas track = _PositionTrack;
            // Children are rebuilt from scratch on every draw; with zero width, before layout, the
            // canvas stays empty.
            track.Children.Clear();
            double width = track.ActualWidth;
            if (width <= 0)
            {
                return;
            }

            double top = 6;
            double height = 12;
            track.Children.Add(CreateRectangle(0, top, width, height, TrackColor));
            double pv = DisplaySetting.Pv(_Values.Pv);
            double sv = DisplaySetting.Sv(_Values.Sv);
            if (!double.IsNaN(pv))
            {
                // The PV fill width is PV percent of the track, clamped to 0..1; 40 % on a
                // 500-pixel track fills 200 pixels.
                track.Children.Add(CreateRectangle(0, top, width * Clamp(pv / 100.0), height, PvColor));
            }
            if (!double.IsNaN(sv))
            {
                double left = width * Clamp(sv / 100.0);
                Polygon marker = new Polygon();
                // A downward triangle 12 pixels wide whose tip reaches just past the bar top,
                // followed by a 2-pixel line through the bar at the SV position.
                marker.Points = new PointCollection(new[] { new Point(left - 6, 0), new Point(left + 6, 0), new Point(left, top + 2) });
                marker.Fill = new SolidColorBrush(SvColor);
                track.Children.Add(marker);
                track.Children.Add(CreateRectangle(left - 1, top, 2, height, SvColor));
            }
            foreach (int tick in new[] { 0, 25, 50, 75, 100 })
            {
                double left = width * tick / 100.0;
                // The tick x is capped at width - 1 so the 100 tick stays inside the canvas.
                track.Children.Add(CreateRectangle(Math.Min(width - 1, left), top + height, 1, 4, MutedText));
                TextBlock label = new TextBlock();
                label.Text = tick.ToString(CultureInfo.InvariantCulture);
                label.FontSize = 10;
                label.Foreground = new SolidColorBrush(MutedText);
                // Labels are centred by shifting 8 pixels left, then held between 0 and width - 20
                // so the 0 and 100 labels are not cut off.
                Canvas.SetLeft(label, Math.Max(0, Math.Min(width - 20, left - 8)));
                Canvas.SetTop(label, top + height + 3);
                track.Children.Add(label);
            }
        }

        /// <summary>
        /// Draws a background track and a fill proportional to where value sits between minimum and
        /// maximum; showRange adds min and max labels under a 10-pixel bar, otherwise the bar takes
        /// the canvas height.
        /// </summary>
        private static void DrawBar(Canvas track, double value, double minimum, double maximum, Color color, bool showRange)
        {
            track.Children.Clear();
            double width = track.ActualWidth;
            if (width <= 0)
            {
                return;
            }

            double height = showRange ? 10 : track.Height;
            track.Children.Add(CreateRectangle(0, 0, width, height, TrackColor));
            if (!double.IsNaN(value))
            {
                // Fill fraction is (value - minimum) / (maximum - minimum), clamped; 20 °C on
                // -40..80 fills 60/120, half the width.
                track.Children.Add(CreateRectangle(0, 0, width * Clamp((value - minimum) / (maximum - minimum)), height, color));
            }
            if (showRange)
            {
                // Range labels are rounded to whole numbers.
                TextBlock min = new TextBlock { Text = minimum.ToString("0", CultureInfo.InvariantCulture), FontSize = 10, Foreground = new SolidColorBrush(MutedText) };
                TextBlock max = new TextBlock { Text = maximum.ToString("0", CultureInfo.InvariantCulture), FontSize = 10, Foreground = new SolidColorBrush(MutedText) };
                Canvas.SetTop(min, height + 2);
                Canvas.SetTop(max, height + 2);
                Canvas.SetLeft(max, Math.Max(0, width - 22));
                track.Children.Add(min);
                track.Children.Add(max);
            }
        }

        private static Rectangle CreateRectangle(double left, double top, double width, double height, Color color)
        {
            Rectangle rectangle = new Rectangle();
            // Width is floored at 0 because WPF rejects a negative Width.
            rectangle.Width = Math.Max(0, width);
            rectangle.Height = height;
            rectangle.Fill = new SolidColorBrush(color);
            rectangle.RadiusX = 2;
            rectangle.RadiusY = 2;
            Canvas.SetLeft(rectangle, left);
            Canvas.SetTop(rectangle, top);
            return rectangle;
        }

        /// <summary>
        /// Returns null, leaving the image empty, when there is no device package, no such file, or
        /// loading throws.
        /// </summary>
        private ImageSource LoadImage(string name)
        {
            try
            {
                if (Device == null || Device.Package == null)
                {
                    return null;
                }
                using (Stream stream = Device.Package.GetFileStream(name))
                {
                    if (stream == null)
                    {
                        return null;
                    }
                    BitmapImage image = new BitmapImage();
                    image.BeginInit();
                    // OnLoad reads the whole stream during EndInit, which is needed because the
                    // using block disposes it on return; Freeze then makes the bitmap immutable
                    // and usable across threads.
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.StreamSource = stream;
                    image.EndInit();
                    image.Freeze();
                    return image;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Falls back to defaultText when there is no provider, the key is empty, the lookup gives
        /// nothing, or the provider returns the key itself.
        /// </summary>
        private string GetString(string key, string defaultText)
        {
            IResourceProvider provider = Controller != null ? Controller.ResourceProvider : null;
            string value = provider == null || string.IsNullOrEmpty(key) ? null : provider.GetString(key);
            return !string.IsNullOrEmpty(value) && value != key ? value : defaultText;
        }

        private static string Format(double value, string format, string unit)
        {
            // Invariant culture keeps "." as the decimal separator whatever the UI language; NaN
            // becomes "-".
            return double.IsNaN(value) ? "-" : value.ToString(format, CultureInfo.InvariantCulture) + unit;
        }

        private static double Clamp(double ratio)
        {
            // NaN maps to 0 so missing values draw an empty fill.
            return double.IsNaN(ratio) ? 0 : Math.Max(0, Math.Min(1, ratio));
        }

        /// <summary>
        /// Starts from 0 and skips NaN, so negative and all-NaN input both yield 0.
        /// </summary>
        private static double Max(params double[] values)
        {
            double maximum = 0;
            foreach (double value in values)
            {
                if (!double.IsNaN(value))
                {
                    maximum = Math.Max(maximum, value);
                }
            }
            return maximum;
        }
    }
}
