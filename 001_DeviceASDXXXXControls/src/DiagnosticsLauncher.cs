/*
 * Builds a diagnostics landing screen in code as a three-column grid: five test cards on the left,
 * a connector in the middle made of one piece per grid row plus a join, and a history card
 * spanning the right column. Each localizable TextBlock is recorded in _Texts with its resource
 * key and default text while the layout is built. RefreshTexts then fills them right away and
 * again on each language change, on the UI thread. Clicking a card passes its action name to
 * Controller.ExecuteEvent. On the first Loaded that has a Controller, the device ID is read
 * asynchronously and ValveInformationPrompt.AskOnce is queued on the dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

using uDPI.Common;
using uDPI.DataTypes;
using uDPI.Log;

namespace DeviceASDXXXX.Controls
{
    /// <summary>
    /// Landing screen of the diagnostics : a card per test on the left, joined by a connector to the card of the
    /// saved results on the right.
    /// </summary>
    public class DiagnosticsLauncher : uDPI.Controls.Control
    {
        /// <summary>
        /// Action names sent through Controller.ExecuteEvent when the matching card is clicked, one
        /// per card.
        /// </summary>
        private const string SignatureAction = "SignatureTestMethod";
        private const string HistoryAction = "SignatureHistoryMethod";
        private const string DebAction = "DebTestMethod";
        private const string LeakAction = "LeakTestMethod";
        private const string DriveAction = "DriveSignalTestMethod";
        private const string ResolutionAction = "ResolutionTestMethod";
        /// <summary>
        /// Column widths of the outer grid: both card columns use CardWidth and the connector
        /// column LinkWidth, so the layout is 300 + 110 + 300 = 710 wide.
        /// </summary>
        private const double CardWidth = 300;
        private const double LinkWidth = 110;
        private const double LineThickness = 2;

        private static readonly Color CardBorder = Color.FromRgb(0xD8, 0xDE, 0xE6);
        private static readonly Color CardHover = Color.FromRgb(0xEE, 0xF4, 0xFC);
        private static readonly Color CardTitle = Color.FromRgb(0x2F, 0x3B, 0x4C);
        private static readonly Color MutedText = Color.FromRgb(0x6E, 0x76, 0x80);
        /// <summary>
        /// Per-test accent colors, used for the card's left band, its arrow and its border while
        /// hovered.
        /// </summary>
        private static readonly Color SignatureColor = Color.FromRgb(0x1F, 0x5F, 0xBF);
        private static readonly Color HistoryColor = Color.FromRgb(0x14, 0x8F, 0x8F);
        private static readonly Color DebColor = Color.FromRgb(0xE0, 0x70, 0x20);
        private static readonly Color LeakColor = Color.FromRgb(0x7A, 0x5C, 0xC0);
        private static readonly Color DriveColor = Color.FromRgb(0x3A, 0x8A, 0x3A);
        private static readonly Color ResolutionColor = Color.FromRgb(0xC0, 0x3A, 0x6A);
        private static readonly Brush LinkBrush = new SolidColorBrush(Color.FromRgb(0x7A, 0x8C, 0xA8));

        /// <summary>
        /// Each entry pairs a TextBlock with a two-element array of resource key and default text.
        /// It is filled only while BuildLayout runs, so RefreshTexts must come after it.
        /// </summary>
        private readonly List<KeyValuePair<TextBlock, string[]>> _Texts = new List<KeyValuePair<TextBlock, string[]>>();
        /// <summary>
        /// Set on the first Loaded that has a Controller, so the device ID read and the prompt
        /// happen at most once per instance even if Loaded fires again.
        /// </summary>
        private bool _IsValveInformationChecked;

        public override void Initialize()
        {
            base.Initialize();

            // The layout must exist first because building it fills _Texts, which RefreshTexts
            // reads; until then every TextBlock is empty.
            Content = BuildLayout();
            RefreshTexts();

            if (Device != null && Device.ResourceProvider != null)
            {
                // Removed again in Dispose so the provider does not keep calling into a disposed
                // control.
                Device.ResourceProvider.LanguageChanged += OnLanguageChanged;
            }

            Loaded += OnLoaded;
        }

        /// <summary>
        /// Once the device identity is known, asks once for the valve information of this device.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // With no Controller the flag stays false, so a later Loaded event tries again.
            if (_IsValveInformationChecked || Controller == null)
            {
                return;
            }

            _IsValveInformationChecked = true;

            var specifiers = new DpiList<ReadSpecifier>();
            specifiers.Add(new ReadSpecifier("Device_Id"));

            try
            {
                // The callback does not touch the UI directly; the prompt is handed to the
                // Dispatcher, so it runs on the UI thread.
                Controller.ReadAsync(new OperationContext { OperationMode = OperationMode.Normal }, specifiers, delegate(DpiList<ReadResult> readResponse)
                {
                    var deviceIdResult = readResponse == null ? null : readResponse.Find(delegate(ReadResult R) { return R.Name.Equals("Device_Id"); });

                    // A missing, bad-status or null ID ends silently, and because the flag is
                    // already set there is no retry.
                    if (deviceIdResult == null || deviceIdResult.IsStatusBad() || deviceIdResult.GetValue() == null)
                    {
                        return;
                    }

                    string deviceId = deviceIdResult.GetValue().ToString();

                    // ApplicationIdle queues the prompt behind work of higher priority, such as
                    // layout and rendering of this screen.
                    Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, new Action(delegate()
                    {
                        try
                        {
                            ValveInformationPrompt.AskOnce(deviceId, GetString, _Log);
                        }
                        catch (Exception ex)
                        {
                            // Prompt errors are only written to the log file; the screen stays
                            // usable.
                            if (_Log != null) _Log.Error("DiagnosticsLauncher :: OnLoaded : " + ex.Message, LogType.FileOnly);
                        }
                    }));
                });
            }
            catch (Exception ex)
            {
                // Catches only exceptions thrown while starting the read; failures inside the
                // callback are handled there.
                if (_Log != null) _Log.Error("DiagnosticsLauncher :: OnLoaded : " + ex.Message, LogType.FileOnly);
            }
        }

        protected override void Dispose(bool disposable)
        {
            // Mirrors the subscriptions made in Initialize; nothing is released when called with
            // false.
            if (disposable && Device != null && Device.ResourceProvider != null)
            {
                Device.ResourceProvider.LanguageChanged -= OnLanguageChanged;
            }

            if (disposable)
            {
                Loaded -= OnLoaded;
            }

            base.Dispose(disposable);
        }

        #region Layout

        /// <summary>
        /// Produces nine rows: the five card rows at indices 0, 2, 4, 6 and 8, with an 18-unit gap
        /// row between each pair.
        /// </summary>
        private UIElement BuildLayout()
        {
            var grid = new Grid { HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 10, 10) };

            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(CardWidth) });
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(LinkWidth) });
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(CardWidth) });

            const int rowCount = 5;                                                      // the five test cards, separated by gap rows
            for (int row = 0; row < rowCount; row++)
            {
                // The gap row goes before every card except the first, so the grid starts and ends
                // with a card row.
                if (row > 0)
                {
                    grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = new GridLength(18) });
                }

                grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = GridLength.Auto });
            }

            // the test cards sit in the even rows of the left column, the connector runs in the middle column
            // and the history card spans all the rows of the right column
            AddToGrid(grid, CreateCard(SignatureAction, SignatureColor, "ValveSignatureWidget_label", "Valve Signature", "diag_signature_desc", "Friction, spring range and seating pressure from the output pressure over the position."), 0, 0);
            AddToGrid(grid, CreateCard(DebAction, DebColor, "DynamicErrorBand_label", "Dynamic Error Band", "diag_deb_desc", "Slow ramp up and down : position error and the gap between rising and falling (hysteresis + dead band)."), 2, 0);
            AddToGrid(grid, CreateCard(DriveAction, DriveColor, "DriveSignalTest_label", "Drive Signal Test", "diag_drive_desc", "Slow ramp 10 -> 90 -> 10 % : I/P pressure (pilot pressure of the relay) over the input, rising - falling and its stability."), 4, 0);
            AddToGrid(grid, CreateCard(LeakAction, LeakColor, "AirLeakTest_label", "Air Leak Test", "diag_leak_desc", "Valve held at one position : output pressure, I/P pressure and position drift show a leak of the actuator or the tubing."), 6, 0);
            AddToGrid(grid, CreateCard(ResolutionAction, ResolutionColor, "ResolutionTest_label", "Resolution / Dead Band", "diag_resolution_desc", "Small steps 0.1 - 2 % around the center : the smallest step the valve follows in the same direction (resolution) and after a reversal (dead band)."), 8, 0);

            // One link part per row, 0 through 8. Even rows are card rows and get an elbow and
            // dot. Row 0 drops the upper half of the line and row 8 the lower half, so the
            // vertical line runs from the middle of the first card to the middle of the last.
            for (int row = 0; row <= 8; row++)
            {
                AddToGrid(grid, CreateLinkPart(row % 2 == 0, row == 0, row == 8), row, 1);
            }

            // The join spans all nine rows and centers its line vertically, so the line sits at
            // the middle of the whole grid height.
            var join = CreateJoin();
            AddToGrid(grid, join, 0, 1);
            Grid.SetRowSpan(join, 9);

            var history = CreateCard(HistoryAction, HistoryColor, "SignatureHistory_label", "Result History Trend", "diag_history_desc", "Saved results of every test by date, compared with the baseline test.");
            // Centered over all nine rows, the history card lines up with the join's horizontal
            // line, which is also at mid-height.
            history.VerticalAlignment = VerticalAlignment.Center;
            AddToGrid(grid, history, 0, 2);
            Grid.SetRowSpan(history, 9);

            return grid;
        }

        private static void AddToGrid(Grid grid, UIElement element, int row, int column)
        {
            Grid.SetRow(element, row);
            Grid.SetColumn(element, column);
            grid.Children.Add(element);
        }

        /// <summary>
        /// One diagnostic : a colored band at the left, the feature name and a one line description, and a drill-in
        /// arrow at the right. The whole card opens the screen.
        /// </summary>
        private Border CreateCard(string action, Color color, string titleKey, string titleDefault, string descriptionKey, string descriptionDefault)
        {
            // Title and description are created without text; RefreshTexts sets them from the
            // entries registered below.
            var title = new TextBlock
            {
                FontSize = 15,
                FontWeight = System.Windows.FontWeights.Bold,
                Foreground = new SolidColorBrush(CardTitle),
                TextWrapping = TextWrapping.Wrap
            };

            var description = new TextBlock
            {
                FontSize = 11.5,
                Foreground = new SolidColorBrush(MutedText),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 5, 0, 0)
            };

            // Key and default are stored together so a language change can look up the key again
            // and fall back to the default.
            _Texts.Add(new KeyValuePair<TextBlock, string[]>(title, new[] { titleKey, titleDefault }));
            _Texts.Add(new KeyValuePair<TextBlock, string[]>(description, new[] { descriptionKey, descriptionDefault }));

            var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            text.Children.Add(title);
            text.Children.Add(description);

            var body = new Grid();
            // Body columns: a fixed 6-unit color band, the text taking the remaining width, and
            // the arrow sized to its content.
            body.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(6) });
            body.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            body.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = GridLength.Auto });

            // Only the left corners are rounded, so the band follows the rounded left edge of the
            // card.
            var band = new Border { Background = new SolidColorBrush(color), CornerRadius = new CornerRadius(3, 0, 0, 3) };
            body.Children.Add(band);

            text.Margin = new Thickness(14, 12, 8, 12);
            Grid.SetColumn(text, 1);
            body.Children.Add(text);

            var arrow = new TextBlock
            {
                Text = "›",
                FontSize = 26,
                Foreground = new SolidColorBrush(color),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 12, 4)
            };
            Grid.SetColumn(arrow, 2);
            body.Children.Add(arrow);

            var card = new Border
            {
                Background = Brushes.White,
                BorderBrush = new SolidColorBrush(CardBorder),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                MinHeight = 92,
                Cursor = Cursors.Hand,
                Child = body
            };

            // A new brush is created on every enter and leave. The leave handler restores the
            // neutral white background and grey border.
            card.MouseEnter += delegate { card.Background = new SolidColorBrush(CardHover); card.BorderBrush = new SolidColorBrush(color); };
            card.MouseLeave += delegate { card.Background = Brushes.White; card.BorderBrush = new SolidColorBrush(CardBorder); };
            // Releasing the left button anywhere on the card sends its action; nothing happens
            // while Controller is null.
            card.MouseLeftButtonUp += delegate { if (Controller != null) Controller.ExecuteEvent(action); };

            return card;
        }

        /// <summary>
        /// A piece of the vertical connector beside the cards. It starts at the middle of the first row and ends at
        /// the middle of the last one; the card rows add an elbow and a dot towards the card.
        /// </summary>
        private static UIElement CreateLinkPart(bool isCardRow, bool isFirst, bool isLast)
        {
            // Two equal star rows split the cell into an upper and a lower half. Their boundary is
            // the cell's vertical middle, level with the card's center, where the elbow and dot
            // sit.
            var grid = new Grid();
            grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            for (int i = 0; i < 2; i++)
            {
                // Example: row 0 draws only the lower half, row 8 only the upper half, and rows 1
                // to 7 both halves, giving one unbroken line.
                if ((i == 0 && isFirst) || (i == 1 && isLast)) continue;

                var vertical = new Border
                {
                    Width = LineThickness,
                    Background = LinkBrush,
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                Grid.SetRow(vertical, i);
                grid.Children.Add(vertical);
            }

            if (isCardRow)
            {
                // The vertical line is centered in the 110-wide column, at about 55. The elbow,
                // left-aligned and 56 wide, runs from the card edge to just across that line.
                var elbow = new Border
                {
                    Height = LineThickness,
                    Width = 56,
                    Background = LinkBrush,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetRowSpan(elbow, 2);
                grid.Children.Add(elbow);

                // Left-aligned, the dot sits at the card's edge where the elbow meets it.
                var dot = new Ellipse { Width = 10, Height = 10, Fill = LinkBrush, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center };
                Grid.SetRowSpan(dot, 2);
                grid.Children.Add(dot);
            }

            return grid;
        }

        /// <summary>
        /// The join in the center : a horizontal line from the connector to the history card, a label above it and
        /// a dot at the card edge.
        /// </summary>
        private UIElement CreateJoin()
        {
            // Two equal columns; everything goes in the right one, so the horizontal line starts
            // at the column center, where the vertical connector runs, and ends at the history
            // card.
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var label = new TextBlock
            {
                FontSize = 10,
                Foreground = new SolidColorBrush(MutedText),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(2, 0, 2, 34)
            };

            // Registered like the card texts, so the label is translated with the rest of the
            // screen.
            _Texts.Add(new KeyValuePair<TextBlock, string[]>(label, new[] { "diag_link_label", "saved results" }));

            Grid.SetColumn(label, 1);
            grid.Children.Add(label);

            var line = new Border { Height = LineThickness, Background = LinkBrush, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(line, 1);
            grid.Children.Add(line);

            // Right-aligned in the right half, the dot marks where the line meets the history
            // card.
            var dot = new Ellipse { Width = 10, Height = 10, Fill = LinkBrush, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(dot, 1);
            grid.Children.Add(dot);

            return grid;
        }

        #endregion

        #region Texts

        private void OnLanguageChanged(string culture)
        {
            // The event may be raised on another thread. Text is updated directly on the UI
            // thread, otherwise the refresh is queued on the Dispatcher.
            if (Dispatcher.CheckAccess())
            {
                RefreshTexts();
            }
            else
            {
                Dispatcher.BeginInvoke(new Action(RefreshTexts));
            }
        }

        private void RefreshTexts()
        {
            foreach (var entry in _Texts)
            {
                // Value[0] is the resource key and Value[1] the default text, as stored when each
                // TextBlock was registered.
                entry.Key.Text = GetString(entry.Value[0], entry.Value[1]);
            }
        }

        /// <summary>
        /// Returns the provider's text, or the default when there is no Controller or provider, the
        /// key is empty, or the lookup is empty. A result equal to the key is treated as not found,
        /// so a missing "diag_deb_desc" shows the English default.
        /// </summary>
        private string GetString(string key, string defaultText)
        {
            var provider = Controller != null ? Controller.ResourceProvider : null;

            var value = provider == null || string.IsNullOrEmpty(key) ? null : provider.GetString(key);

            return string.IsNullOrEmpty(value) || value == key ? defaultText : value;
        }

        #endregion
    }
}
