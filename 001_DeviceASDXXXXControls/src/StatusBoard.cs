/*
 * Shows a WPF board of cards, one for each group of named status bits, taking the group layout
 * from a static table keyed by the control definition's name. Initialize builds the card grid
 * once, and each card registers a refresher closure that redraws its title, row labels, dots,
 * badge and border from the shared _Bits map. SetBits merges new values into that map, and
 * OnLanguageChanged re-runs every refresher; both move the work onto the dispatcher thread when
 * called from another thread. Text comes from the controller's resource provider with built-in
 * fallbacks, and icons are read from the device package.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

using uDPI.Controls;
using uDPI.Localization;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

using Control = uDPI.Controls.Control;

namespace DeviceASDXXXX.Controls
{
    public class StatusBoard : Control
    {
        /// <summary>
        /// Accent colors for the groups: when a group has active bits, its dots, badge and card
        /// border use its color.
        /// </summary>
        private static readonly Color FailureColor = Color.FromRgb(0xE6, 0x00, 0x12);
        private static readonly Color OutOfSpecColor = Color.FromRgb(0xD9, 0x8C, 0x00);
        private static readonly Color MaintenanceColor = Color.FromRgb(0x1F, 0x5F, 0xBF);
        private static readonly Color CheckFunctionColor = Color.FromRgb(0xE0, 0x70, 0x20);
        private static readonly Color ModeColor = Color.FromRgb(0x14, 0x8F, 0x8F);

        /// <summary>
        /// Definition of one card. Icon is a file name in the device package, and a null or empty
        /// Icon means no icon. The order of Bits is the order of the rows.
        /// </summary>
        private class BoardGroup
        {
            public string TitleKey;
            public string TitleDefault;
            public string Icon;
            public Color Color;
            public string[] Bits;
        }

        /// <summary>
        /// Keyed by Definition.Name. An unknown name leaves _Groups empty, so the board shows an
        /// empty grid. Bit names must match the keys given to SetBits. Each row label is looked up
        /// under the bit name plus "_label"; if that fails it falls back to the name with
        /// underscores turned into spaces, so "Sensor_Fail" becomes "Sensor Fail".
        /// </summary>
        private static readonly Dictionary<string, BoardGroup[]> Layouts =
            new Dictionary<string, BoardGroup[]>
        {
            {
                "Ne107Board",
                new[]
                {
                    new BoardGroup
                    {
                        TitleKey = "Failure_label", TitleDefault = "Failure", Icon = "Failure.png",
                        Color = FailureColor,
                        Bits = new[] { "NE107_Not_Calibrated_1", "Sensor_Fail", "Loop_Current_Low" }
                    },
                    new BoardGroup
                    {
                        TitleKey = "OutOfSpecification_label", TitleDefault = "Out of Specification",
                        Icon = "OutOfSpec.png", Color = OutOfSpecColor,
                        Bits = new[]
                        {
                            "Supply_Pressure_Low_Limit",
                            "Supply_Pressure_High_Limit",
                            "Temperature_Sensor_Low_Limit",
                            "Temperature_Sensor_High_Limit",
                            "Positioner_Sensor_Low_Limit",
                            "Positioner_Sensor_High_Limit",
                            "Loop_Current_High"
                        }
                    },
                    new BoardGroup
                    {
                        TitleKey = "MaintenanceRequired_label", TitleDefault = "Maintenance Required",
                        Icon = "MaintReq.png", Color = MaintenanceColor,
                        Bits = new[]
                        {
                            "Tune_Point_Adjust_Min",
                            "Tune_Point_Adjust_Max",
                            "Deviation_Error",
                            "NE107_Angle_Small",
                            "Tuning_Fail",
                            "Center_Position_Error",
                            "Not_Calibrated_2",
                            "Not_Calibrated_1"
                        }
                    },
                    new BoardGroup
                    {
                        TitleKey = "CheckFunction_label", TitleDefault = "Check Function",
                        Icon = "CheckFunction.png", Color = CheckFunctionColor,
                        Bits = new[]
                        {
                            "NE107_Loop_Fixed_Mode", "Tune_Point_Low", "Tune_Point_High", "PST_Fail"
                        }
                    },
                }
            },
            {
                "AlarmBoard",
                new[]
                {
                    new BoardGroup
                    {
                        // AlarmBoard groups set no Icon, so BuildCard collapses the icon slot to
                        // zero width for them.
                        TitleKey = "status_alarm_group_label", TitleDefault = "Alarms",
                        Color = FailureColor,
                        Bits = new[]
                        {
                            "Coil_Fail",
                            "PST_Response_Bad",
                            "AngleSmall",
                            "AngleLarge",
                            "Tun_Pnt_High",
                            "Tun_Pnt_Low",
                            "Mounting_Fault",
                            "Greater20_5mA",
                            "Less3_7mA",
                            "Temperature_Low",
                            "Temperature_High"
                        }
                    },
                    new BoardGroup
                    {
                        TitleKey = "status_switch_group_label", TitleDefault = "Limit Switches",
                        Color = MaintenanceColor,
                        Bits = new[] { "Alarm_1_ON", "Alarm_1_OFF", "Alarm_2_ON", "Alarm_2_OFF" }
                    },
                    new BoardGroup
                    {
                        TitleKey = "status_mode_group_label", TitleDefault = "Operating Modes",
                        Color = ModeColor,
                        Bits = new[]
                        { "Loop_Fixed_Mode", "Input_Range_20_to_4mA", "UserMode", "PST_Run_Mode", "Tunning_Mode" }
                    },
                }
            },
        };

        /// <summary>
        /// Neutral palette for card chrome, inactive rows, and the green "OK" badge.
        /// </summary>
        private static readonly Color CardBorder = Color.FromRgb(0xD8, 0xDE, 0xE6);
        private static readonly Color CardTitle = Color.FromRgb(0x2F, 0x3B, 0x4C);
        private static readonly Color MutedText = Color.FromRgb(0x6E, 0x76, 0x80);
        private static readonly Color InactiveDot = Color.FromRgb(0xC8, 0xCE, 0xD6);
        private static readonly Color GoodColor = Color.FromRgb(0x2E, 0x9E, 0x44);

        /// <summary>
        /// Starts as an empty array, so BitNames and BuildLayout still work when no layout matches.
        /// </summary>
        private BoardGroup[] _Groups = new BoardGroup[0];
        /// <summary>
        /// Last known value for each bit name. A missing key means unknown, which is not the same
        /// as false: a card whose bits are all missing shows a "-" badge instead of "OK". Keys are
        /// only added or overwritten, never removed.
        /// </summary>
        private readonly Dictionary<string, bool> _Bits = new Dictionary<string, bool>();
        /// <summary>
        /// One closure per card, added by BuildCard. Refresh runs them in card order.
        /// </summary>
        private readonly List<Action> _Refreshers = new List<Action>();

        /// <summary>
        /// Yields every bit of the current layout, group by group and in row order. It is lazy, so
        /// it reflects _Groups when enumerated and is empty before Initialize picks a layout.
        /// </summary>
        public IEnumerable<string> BitNames
        {
            get
            {
                foreach (var group in _Groups)
                {
                    foreach (var bit in group.Bits)
                    {
                        yield return bit;
                    }
                }
            }
        }

        /// <summary>
        /// The layout must be chosen before BuildLayout, because cards are built from _Groups.
        /// Refresh then fills in the text; at that point no bits are known yet, so every badge
        /// shows "-".
        /// </summary>
        public override void Initialize()
        {
            base.Initialize();

            string definitionName = Definition == null ? null : Definition.Name;
            if (definitionName != null && Layouts.ContainsKey(definitionName))
            {
                _Groups = Layouts[definitionName];
            }

            Content = BuildLayout();
            Refresh();

            IResourceProvider resource = null;

            if (Device != null) resource = Device.ResourceProvider;
            if (resource != null) resource.LanguageChanged += OnLanguageChanged;
        }

        /// <summary>
        /// Looks up the provider the same way as Initialize and detaches the language handler, but
        /// only on managed disposal.
        /// </summary>
        protected override void Dispose(bool disposable)
        {
            if (disposable)
            {
                IResourceProvider resource = null;

                if (Device != null) resource = Device.ResourceProvider;
                if (resource != null) resource.LanguageChanged -= OnLanguageChanged;
            }

            base.Dispose(disposable);
        }

        /// <summary>
        /// Merges the given values into _Bits; a null argument is ignored. Keys that are not in the
        /// layout are stored but never shown. The dictionary is not copied, so when the work is
        /// queued, its contents at the moment the dispatcher runs the action are what get merged.
        /// </summary>
        public void SetBits(Dictionary<string, bool> bits)
        {
            if (bits == null)
            {
                return;
            }

            Action action = () =>
            {
                foreach (var bit in bits)
                {
                    _Bits[bit.Key] = bit.Value;
                }

                Refresh();
            };

            // On the UI thread the merge and redraw finish before SetBits returns; from any other
            // thread they are queued and run later.
            if (Dispatcher.CheckAccess())
            {
                action();
            }
            else
            {
                Dispatcher.BeginInvoke(action);
            }
        }

        /// <summary>
        /// Cards fill a two-column uniform grid, 760 wide, row by row. For example, the four
        /// Ne107Board groups form a 2x2 grid, while the three AlarmBoard groups form two rows with
        /// the last cell empty.
        /// </summary>
        private UIElement BuildLayout()
        {
            var grid = new System.Windows.Controls.Primitives.UniformGrid()
            {
                Columns = 2,
                HorizontalAlignment = HorizontalAlignment.Left,
                Width = 760,
                Margin = new Thickness(0, 0, 10, 10),
            };

            foreach (var group in _Groups)
            {
                grid.Children.Add(BuildCard(group));
            }

            return grid;
        }

        /// <summary>
        /// Builds the card's static element tree and returns its outer Border. Every text and color
        /// that depends on state is set later by the refresher closure registered at the end, which
        /// captures these local elements.
        /// </summary>
        private UIElement BuildCard(BoardGroup group)
        {
            var stack = new StackPanel();

            var header = new DockPanel()
            {
                Margin = new Thickness(0, 0, 0, 8),
                LastChildFill = true,
            };

            var icon = new Image()
            {
                Width = 28,
                Height = 28,
                Margin = new Thickness(0, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };

            // With no icon, the width and margin are zeroed so the title starts at the left edge.
            // If LoadImage returns null, the 28-pixel slot stays as blank space.
            if (!string.IsNullOrEmpty(group.Icon))
            {
                icon.Source = LoadImage(group.Icon);
            }
            else
            {
                icon.Width = 0;
                icon.Margin = new Thickness(0);
            }

            DockPanel.SetDock(icon, Dock.Left);
            header.Children.Add(icon);

            var badge = new Border()
            {
                CornerRadius = new CornerRadius(9),
                Padding = new Thickness(8, 1, 8, 1),
                VerticalAlignment = VerticalAlignment.Center,
            };
            var badgeText = new TextBlock()
            {
                FontSize = 11,
                FontWeight = System.Windows.FontWeights.Bold,
                Foreground = Brushes.White,
            };
            badge.Child = badgeText;

            // The badge is docked right and added before the title because LastChildFill lets only
            // the last child, the title, take the remaining width.
            DockPanel.SetDock(badge, Dock.Right);
            header.Children.Add(badge);

            var title = new TextBlock()
            {
                FontSize = 13,
                FontWeight = System.Windows.FontWeights.Bold,
                Foreground = new SolidColorBrush(CardTitle),
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            header.Children.Add(title);
            stack.Children.Add(header);

            var card = new Border()
            {
                Background = Brushes.White,
                BorderBrush = new SolidColorBrush(CardBorder),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(14, 10, 14, 12),
                Margin = new Thickness(0, 0, 12, 12),
                Child = stack,
            };

            // Pairs each bit name with its dot and text, so the refresher can update rows without
            // searching the visual tree.
            var rows = new List<KeyValuePair<string, KeyValuePair<Ellipse, TextBlock>>>();

            foreach (var bitName in group.Bits)
            {
                var row = new StackPanel()
                {
                    Orientation = Orientation.Horizontal,
                    Margin = new Thickness(2, 2, 0, 2),
                };

                var dot = new Ellipse()
                {
                    Width = 10,
                    Height = 10,
                    Margin = new Thickness(0, 0, 8, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                };

                var text = new TextBlock()
                {
                    FontSize = 12,
                    VerticalAlignment = VerticalAlignment.Center,
                };

                row.Children.Add(dot);
                row.Children.Add(text);
                stack.Children.Add(row);

                rows.Add(new KeyValuePair<string, KeyValuePair<Ellipse, TextBlock>>(
                    bitName, new KeyValuePair<Ellipse, TextBlock>(dot, text)));
            }

            // Runs on every Refresh: it re-reads localized strings and recomputes the card from
            // _Bits.
            _Refreshers.Add(() =>
            {
                title.Text = GetString(group.TitleKey, group.TitleDefault);

                int activeCount = 0;
                bool anyKnown = false;

                foreach (var entry in rows)
                {
                    bool value;
                    // known tells a missing bit apart from a false one; value is only meaningful
                    // when known is true.
                    bool known = _Bits.TryGetValue(entry.Key, out value);

                    anyKnown |= known;

                    if (known && value)
                    {
                        activeCount++;
                    }

                    Ellipse dot = entry.Value.Key;
                    TextBlock text = entry.Value.Value;

                    // The label is rebuilt each time so that a language change takes effect.
                    text.Text = GetString(entry.Key + "_label", entry.Key.Replace('_', ' '));

                    // A row counts as active only when its bit is known and true; unknown and
                    // false rows look the same.
                    dot.Fill = new SolidColorBrush(known && value ? group.Color : Colors.White);
                    dot.Stroke = new SolidColorBrush(known && value ? group.Color : InactiveDot);
                    dot.StrokeThickness = 1.5;

                    text.FontWeight = known && value ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal;
                    text.Foreground = new SolidColorBrush(known && value ? CardTitle : MutedText);
                }

                // Badge text: "-" when no bit in the group is known; "OK" when some are known but
                // none are active; otherwise the localized count format, for example 2 active bits
                // give "2 active". The count is formatted with the invariant culture.
                badgeText.Text = !anyKnown ? "-" : activeCount == 0
                    ? GetString("status_ok_label", "OK")
                    : string.Format(GetString("status_active_count_label", "{0} active"), activeCount.ToString(CultureInfo.InvariantCulture));

                // Badge color follows the same three cases: grey, green, or the group color.
                badge.Background = new SolidColorBrush(
                    !anyKnown ? InactiveDot : (activeCount == 0 ? GoodColor : group.Color));

                // When any bit is active, the border thickens to 2 and takes the group color.
                card.BorderBrush = new SolidColorBrush(activeCount > 0 ? group.Color : CardBorder);
                card.BorderThickness = new Thickness(activeCount > 0 ? 2 : 1);
            });

            return card;
        }

        /// <summary>
        /// The culture argument is not used. The handler only re-runs the refreshers, which fetch
        /// their strings again, and it may be raised from any thread.
        /// </summary>
        private void OnLanguageChanged(string culture)
        {
            Action action = () => Refresh();

            if (Dispatcher.CheckAccess())
            {
                action();
            }
            else
            {
                Dispatcher.BeginInvoke(action);
            }
        }

        /// <summary>
        /// The refreshers change UI elements, so this must run on the dispatcher thread. SetBits
        /// and OnLanguageChanged ensure that, while Initialize calls it directly.
        /// </summary>
        private void Refresh()
        {
            foreach (var refresher in _Refreshers)
            {
                refresher();
            }
        }

        /// <summary>
        /// Returns null if there is no device, package or stream, or if any exception occurs.
        /// OnLoad reads the whole stream during EndInit, so the stream can be disposed afterwards.
        /// Freeze makes the bitmap immutable so it can be used across threads.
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

                    var image = new BitmapImage();
                    image.BeginInit();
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
        /// Looks strings up through the Controller's provider. A null or empty result, or one equal
        /// to the key itself, counts as missing and gives defaultText. For example, a provider that
        /// echoes "Failure_label" back yields "Failure". An empty key skips the lookup entirely.
        /// </summary>
        private string GetString(string key, string defaultText)
        {
            var resource = Controller != null ? Controller.ResourceProvider : null;
            var value = resource == null || string.IsNullOrEmpty(key) ? null : resource.GetString(key);

            if (!string.IsNullOrEmpty(value) && value != key)
            {
                return value;
            }

            return defaultText;
        }
    }
}
