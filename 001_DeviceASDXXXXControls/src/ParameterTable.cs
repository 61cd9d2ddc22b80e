/*
 * Builds a read-only four-column WPF table from a ParameterTableDefinition: a header row, then
 * group header rows and parameter rows, each hosting child controls made by the device's control
 * factory. The first child created in a row becomes its primary element, and that child's
 * definition name is used to look up a DataItem. Changes to that item or to the primary element's
 * visibility queue a single background-priority refresh. Each refresh decides whether every row's
 * value differs from its default, shows or collapses each row by configuration, search and
 * difference filter, hides empty groups and updates the count text.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using uDPI.Data;
using uDPI.Common;
using uDPI.Configuration;
using uDPI.UI;

namespace DeviceASDXXXX.Controls
{
    /// <summary>
    /// Read-only parameter table: reference, value, range and default per row,
    /// with search and a filter for values that differ from their default.
    /// </summary>
    public class ParameterTable : uDPI.Controls.Control
    {
        /// <summary>
        /// Holds what Refresh needs for one parameter row; Cells has every element AddCell placed
        /// for the row, while Background is kept apart, so hiding a row means collapsing Background
        /// plus each entry in Cells.
        /// </summary>
        private class Row
        {
            public ParameterRowDefinition Definition;
            public GroupRow Group;
            /// <summary>
            /// First child control created for the row; a row whose Primary is collapsed is hidden
            /// and left out of both counts, and a row with no Primary is treated as visible.
            /// </summary>
            public UIElement Primary;
            public string ItemName;
            /// <summary>
            /// Resolved lazily by AttachItem; it stays null until the controller returns a DataItem
            /// for ItemName.
            /// </summary>
            public DataItem Item;
            public Border Background;
            public TextBlock DefaultCell;
            /// <summary>
            /// Result of the last Refresh, used to colour the row and for the difference filter.
            /// </summary>
            public bool IsDifferent;
            public List<UIElement> Cells = new List<UIElement>();
        }

        /// <summary>
        /// Rows lists only parameter rows defined inside this group, so Refresh can collapse Header
        /// when none of them is visible.
        /// </summary>
        private class GroupRow
        {
            public ParameterGroupDefinition Definition;
            public Border Header;
            public TextBlock Title;
            public List<Row> Rows = new List<Row>();
        }

        private readonly List<GroupRow> _Groups = new List<GroupRow>();
        private readonly List<Row> _Rows = new List<Row>();
        /// <summary>
        /// Every control returned by CreateChild, including any that are not UIElements and so
        /// never shown; Dispose disposes each of them.
        /// </summary>
        private readonly List<IControl> _ChildControls = new List<IControl>();
        private Grid _Grid;
        private TextBox _Search;
        private CheckBox _OnlyDifferent;
        private TextBlock _FindLabel;
        private TextBlock _Count;
        /// <summary>
        /// Filled in creation order by CreateHeaderText, which gives the indexes ApplyLabels relies
        /// on: 0 is the column 0 title, 1 and 2 share column 1, and 3 and 4 are the column 2 and
        /// column 3 titles.
        /// </summary>
        private readonly List<TextBlock> _HeaderCells = new List<TextBlock>();
        /// <summary>
        /// True from the moment a refresh is posted to the dispatcher until it starts, so a burst
        /// of change events yields one refresh.
        /// </summary>
        private bool _IsRefreshQueued;

        /// <summary>
        /// Left margin that places the second title in column 1 at 255 units from the cell's edge.
        /// </summary>
        private const double ValueColumnOffset = 255;
        private static readonly Brush HeaderBrush = new SolidColorBrush(Color.FromRgb(244, 246, 248));
        private static readonly Brush LineBrush = new SolidColorBrush(Color.FromRgb(203, 209, 214));
        private static readonly Brush RowLineBrush = new SolidColorBrush(Color.FromRgb(238, 240, 242));
        private static readonly Brush GroupTextBrush = new SolidColorBrush(Color.FromRgb(0, 100, 129));
        private static readonly Brush MutedBrush = new SolidColorBrush(Color.FromRgb(90, 90, 90));
        private static readonly Brush DifferentFill = new SolidColorBrush(Color.FromRgb(255, 248, 229));
        private static readonly Brush DifferentText = new SolidColorBrush(Color.FromRgb(122, 79, 0));

        /// <summary>
        /// The order matters: BuildLayout creates the header cells, groups and rows that
        /// ApplyLabels and Refresh fill in. Any exception is logged and stops the rest of the
        /// sequence, so the control can stay partly built.
        /// </summary>
        public override void Initialize()
        {
            base.Initialize();
            try
            {
                Content = BuildLayout();
                ApplyLabels();
                Refresh();
                // Subscribed only when both the device and its resource provider exist; Dispose
                // unsubscribes under the same check.
                if (Device != null && Device.ResourceProvider != null)
                    Device.ResourceProvider.LanguageChanged += OnLanguageChanged;
            }
            catch (Exception error)
            {
                if (Logger != null)
                    Logger.Error("ParameterTable :: Initialize : " + error.Message);
            }
        }

        /// <summary>
        /// Detaches the item and visibility handlers so these objects no longer call back into this
        /// control, then disposes the child controls and empties the lists.
        /// </summary>
        protected override void Dispose(bool disposable)
        {
            if (disposable)
            {
                if (Device != null && Device.ResourceProvider != null)
                    Device.ResourceProvider.LanguageChanged -= OnLanguageChanged;

                foreach (Row row in _Rows)
                {
                    if (row.Item != null)
                        row.Item.PropertyChanged -= OnItemPropertyChanged;

                    if (row.Primary != null)
                        DependencyPropertyDescriptor.FromProperty(UIElement.VisibilityProperty, typeof(UIElement)).RemoveValueChanged(row.Primary, OnPrimaryVisibilityChanged);
                }

                foreach (IControl child in _ChildControls)
                {
                    // Each child is disposed in its own try block, so an exception from one does
                    // not stop the others from being disposed.
                    try { ((IDisposable)child).Dispose(); }
                    catch (Exception) { }
                }

                _ChildControls.Clear();
                _Rows.Clear();
                _Groups.Clear();
            }

            base.Dispose(disposable);
        }

        /// <summary>
        /// Docks the toolbar at the top and lets the bordered table fill the rest. Rows are added
        /// in definition order, and grid row indexes grow by one for each header, group and
        /// parameter row. Only group and row definitions are used at top level. Inside a group,
        /// only row definitions are used, so nested groups are skipped.
        /// </summary>
        private UIElement BuildLayout()
        {
            DockPanel layout = new DockPanel { LastChildFill = true, Margin = new Thickness(5, 10, 5, 5) };

            WrapPanel toolbar = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
            DockPanel.SetDock(toolbar, Dock.Top);
            _FindLabel = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) };
            _Search = new TextBox { Width = 220, Height = 23, VerticalContentAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 20, 0) };
            // Typing and clicking refresh at once on the UI thread, not through QueueRefresh.
            _Search.TextChanged += delegate { Refresh(); };
            _OnlyDifferent = new CheckBox { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 20, 0) };
            _OnlyDifferent.Click += delegate { Refresh(); };
            _Count = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Foreground = MutedBrush };
            toolbar.Children.Add(_FindLabel);
            toolbar.Children.Add(_Search);
            toolbar.Children.Add(_OnlyDifferent);
            toolbar.Children.Add(_Count);
            layout.Children.Add(toolbar);

            // A compact table: left-aligned so it does not span the full width.
            _Grid = new Grid { HorizontalAlignment = HorizontalAlignment.Left };
            // Four auto-sized columns with minimum widths; each column grows to its widest cell,
            // including the header texts.
            _Grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = GridLength.Auto, MinWidth = 64 });
            _Grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = GridLength.Auto, MinWidth = 460 });
            _Grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = GridLength.Auto, MinWidth = 170 });
            _Grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = GridLength.Auto, MinWidth = 110 });

            Border border = new Border
            {
                BorderBrush = LineBrush,
                BorderThickness = new Thickness(1),
                Background = Brushes.White,
                Child = _Grid,
                HorizontalAlignment = HorizontalAlignment.Left
            };
            layout.Children.Add(border);

            AddHeaderRow();

            // When Definition is not a ParameterTableDefinition, only the header row is built.
            ParameterTableDefinition table = Definition as ParameterTableDefinition;
            if (table != null && table.Children != null)
            {
                foreach (ControlDefinition child in table.Children)
                {
                    ParameterGroupDefinition groupDefinition = child as ParameterGroupDefinition;
                    ParameterRowDefinition rowDefinition = child as ParameterRowDefinition;

                    if (groupDefinition != null)
                    {
                        GroupRow group = AddGroupRow(groupDefinition);
                        if (groupDefinition.Children != null)
                        {
                            foreach (ControlDefinition groupChild in groupDefinition.Children)
                            {
                                ParameterRowDefinition row = groupChild as ParameterRowDefinition;
                                if (row != null)
                                    AddParameterRow(row, group);
                            }
                        }
                    }
                    else if (rowDefinition != null)
                    {
                        AddParameterRow(rowDefinition, null);
                    }
                }
            }

            return layout;
        }

        /// <summary>
        /// The background border is added before the cells so it is drawn beneath them. Cells get a
        /// null row, so they are kept out of every Row.Cells and are never hidden by Refresh.
        /// </summary>
        private void AddHeaderRow()
        {
            int gridRow = AddGridRow();
            Border background = new Border { Background = HeaderBrush, BorderBrush = LineBrush, BorderThickness = new Thickness(0, 0, 0, 1) };
            Grid.SetRow(background, gridRow);
            Grid.SetColumnSpan(background, 4);
            _Grid.Children.Add(background);

            AddCell(gridRow, 0, CreateHeaderText(), null);
            // Two header texts share one grid cell; the second is pushed right by
            // ValueColumnOffset so both titles sit in column 1.
            Grid setup = new Grid();
            TextBlock setupTitle = CreateHeaderText();
            TextBlock defaultTitle = CreateHeaderText();
            defaultTitle.Margin = new Thickness(ValueColumnOffset, 7, 12, 7);
            setup.Children.Add(setupTitle);
            setup.Children.Add(defaultTitle);
            AddCell(gridRow, 1, setup, null);
            AddCell(gridRow, 2, CreateHeaderText(), null);
            AddCell(gridRow, 3, CreateHeaderText(), null);
        }

        private TextBlock CreateHeaderText()
        {
            TextBlock text = new TextBlock { FontWeight = System.Windows.FontWeights.SemiBold, Margin = new Thickness(10, 7, 12, 7), VerticalAlignment = VerticalAlignment.Center };
            _HeaderCells.Add(text);
            return text;
        }

        /// <summary>
        /// The title text stays empty until ApplyLabels sets it from the group's label and
        /// ManualRef.
        /// </summary>
        private GroupRow AddGroupRow(ParameterGroupDefinition definition)
        {
            int gridRow = AddGridRow();
            GroupRow group = new GroupRow { Definition = definition };
            group.Title = new TextBlock { FontWeight = System.Windows.FontWeights.SemiBold, Foreground = GroupTextBrush, Margin = new Thickness(10, 12, 10, 5) };
            group.Header = new Border { BorderBrush = LineBrush, BorderThickness = new Thickness(0, 0, 0, 1), Child = group.Title };
            Grid.SetRow(group.Header, gridRow);
            Grid.SetColumnSpan(group.Header, 4);
            _Grid.Children.Add(group.Header);
            _Groups.Add(group);
            return group;
        }

        /// <summary>
        /// Puts ManualRef in column 0, the child controls side by side in column 1, and RangeText
        /// and DefaultText in columns 2 and 3; these texts are taken from the definition as they
        /// are and are not localized. If the first child definition yields no element, the next
        /// element created becomes Primary. For example, with children A and B where A fails, B is
        /// Primary and ItemName is B's name.
        /// </summary>
        private void AddParameterRow(ParameterRowDefinition definition, GroupRow group)
        {
            int gridRow = AddGridRow();
            Row row = new Row { Definition = definition, Group = group };

            row.Background = new Border { BorderBrush = RowLineBrush, BorderThickness = new Thickness(0, 0, 0, 1) };
            Grid.SetRow(row.Background, gridRow);
            Grid.SetColumnSpan(row.Background, 4);
            _Grid.Children.Add(row.Background);

            AddCell(gridRow, 0, new TextBlock { Text = definition.ManualRef ?? string.Empty, Foreground = MutedBrush, Margin = new Thickness(10, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center }, row);

            StackPanel valueHost = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(6, 3, 10, 3),
                VerticalAlignment = VerticalAlignment.Center
            };

            if (definition.Children != null)
            {
                foreach (ControlDefinition childDefinition in definition.Children)
                {
                    // CreateChild returns null when the factory or controller is missing or
                    // creation fails; a control that is not a UIElement is skipped here.
                    UIElement childElement = CreateChild(childDefinition) as UIElement;
                    if (childElement != null)
                    {
                        valueHost.Children.Add(childElement);
                        if (row.Primary == null)
                        {
                            row.Primary = childElement;
                            row.ItemName = childDefinition.Name;
                        }
                    }
                }
            }

            AddCell(gridRow, 1, valueHost, row);
            AddCell(gridRow, 2, new TextBlock { Text = definition.RangeText ?? string.Empty, Foreground = MutedBrush, Margin = new Thickness(10, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center }, row);

            row.DefaultCell = new TextBlock
            {
                Text = definition.DefaultText ?? string.Empty,
                Foreground = MutedBrush,
                Margin = new Thickness(10, 0, 10, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            AddCell(gridRow, 3, row.DefaultCell, row);

            // A child control that changes its own Visibility thus re-filters the table through a
            // queued refresh.
            if (row.Primary != null)
                DependencyPropertyDescriptor.FromProperty(UIElement.VisibilityProperty, typeof(UIElement)).AddValueChanged(row.Primary, OnPrimaryVisibilityChanged);

            // The item may not be found yet; Refresh calls AttachItem again for every row on each
            // pass.
            AttachItem(row);
            _Rows.Add(row);
            if (group != null)
                group.Rows.Add(row);
        }

        private IControl CreateChild(ControlDefinition controlDefinition)
        {
            if (Device == null || Device.ControlFactory == null || Controller == null)
                return null;

            IControl child = Device.ControlFactory.CreateControl(Controller, controlDefinition);
            if (child == null)
            {
                if (Logger != null)
                    Logger.Error("ParameterTable :: CreateChild : Failed to create control " + controlDefinition.Name);
                return null;
            }

            _ChildControls.Add(child);
            return child;
        }

        /// <summary>
        /// Returns the zero-based index of the new row: the header gets 0, a first group 1 and its
        /// first parameter 2.
        /// </summary>
        private int AddGridRow()
        {
            _Grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = GridLength.Auto });
            return _Grid.RowDefinitions.Count - 1;
        }

        private void AddCell(int gridRow, int column, UIElement element, Row row)
        {
            Grid.SetRow(element, gridRow);
            Grid.SetColumn(element, column);
            _Grid.Children.Add(element);
            if (row != null)
                row.Cells.Add(element);
        }

        /// <summary>
        /// Does nothing once Item is set, so the handler is subscribed at most once per row. It is
        /// retried on each Refresh while the controller has not yet returned a DataItem.
        /// </summary>
        private void AttachItem(Row row)
        {
            if (row.Item != null || string.IsNullOrEmpty(row.ItemName) || Controller == null)
                return;

            row.Item = Controller.GetItem(row.ItemName) as DataItem;
            if (row.Item != null)
                row.Item.PropertyChanged += OnItemPropertyChanged;
        }

        private void OnItemPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            QueueRefresh();
        }

        private void OnPrimaryVisibilityChanged(object sender, EventArgs e)
        {
            QueueRefresh();
        }

        /// <summary>
        /// Three item changes in one dispatcher turn post one refresh. The flag is cleared before
        /// Refresh runs, so changes made during that refresh queue another one.
        /// </summary>
        private void QueueRefresh()
        {
            if (_IsRefreshQueued)
                return;

            _IsRefreshQueued = true;
            Dispatcher.BeginInvoke((Action)delegate
            {
                _IsRefreshQueued = false;
                Refresh();
            }, DispatcherPriority.Background);
        }

        /// <summary>
        /// A row is visible only if its primary element is visible, its text matches the search
        /// and, when the filter is on, it differs from its default. The count ignores search and
        /// filter: with 10 rows, 2 hidden by configuration and a search matching 3, the count shows
        /// 8. Exceptions are logged and leave the table as the last pass left it.
        /// </summary>
        private void Refresh()
        {
            if (_Grid == null)
                return;

            try
            {
                // An empty or blank search matches every row.
                string search = _Search == null ? string.Empty : _Search.Text.Trim();
                bool diffOnly = _OnlyDifferent != null && _OnlyDifferent.IsChecked == true;
                int shown = 0;
                int different = 0;

                foreach (Row row in _Rows)
                {
                    AttachItem(row);
                    row.IsDifferent = IsDifferentFromDefault(row);

                    bool visibleByConfig = row.Primary == null || row.Primary.Visibility == Visibility.Visible;
                    bool visibleBySearch = string.IsNullOrEmpty(search) || GetRowText(row).IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0;
                    Visibility visibility = visibleByConfig && visibleBySearch && (!diffOnly || row.IsDifferent) ? Visibility.Visible : Visibility.Collapsed;

                    row.Background.Visibility = visibility;
                    foreach (UIElement cell in row.Cells)
                        cell.Visibility = visibility;

                    // The highlight is applied to collapsed rows too, so it is already correct
                    // when they reappear.
                    row.Background.Background = row.IsDifferent ? DifferentFill : null;
                    row.DefaultCell.Foreground = row.IsDifferent ? DifferentText : MutedBrush;
                    row.DefaultCell.FontWeight = row.IsDifferent ? System.Windows.FontWeights.SemiBold : System.Windows.FontWeights.Normal;

                    if (visibleByConfig)
                    {
                        shown++;
                        if (row.IsDifferent)
                            different++;
                    }
                }

                // A group header is shown if at least one of its rows is visible; a group with no
                // rows is always hidden.
                foreach (GroupRow group in _Groups)
                {
                    bool any = false;
                    foreach (Row row in group.Rows)
                        any |= row.Background.Visibility == Visibility.Visible;
                    group.Header.Visibility = any ? Visibility.Visible : Visibility.Collapsed;
                }

                if (_Count != null)
                    _Count.Text = string.Format(CultureInfo.CurrentCulture, GetString("paramtable_count_label", "{0} parameters · {1} different from default"), shown, different);
            }
            catch (Exception error)
            {
                if (Logger != null)
                    Logger.Error("ParameterTable :: Refresh : " + error.Message);
            }
        }

        /// <summary>
        /// A row is never different when it has no DefaultValue, no item, or a null or blank value.
        /// When both sides parse as numbers they are compared within 1e-6 plus a 1e-9 share of the
        /// default: for a default of 1000000 the tolerance is 0.001001, so 1000000.0005 counts as
        /// equal. Otherwise both trimmed texts are compared ignoring case, so " on " equals "On".
        /// </summary>
        private static bool IsDifferentFromDefault(Row row)
        {
            string expected = row.Definition.DefaultValue;
            if (string.IsNullOrEmpty(expected) || row.Item == null || row.Item.Value == null)
                return false;

            string actual = row.Item.Value.ToString().Trim();
            if (actual.Length == 0)
                return false;

            double actualNumber;
            double expectedNumber;
            if (TryParse(actual, out actualNumber) && double.TryParse(expected, NumberStyles.Float, CultureInfo.InvariantCulture, out expectedNumber))
                return Math.Abs(actualNumber - expectedNumber) > 0.000001 + Math.Abs(expectedNumber) * 1e-9;

            return !string.Equals(actual, expected.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Tries the current culture first, then the invariant one; in a comma-decimal culture
        /// "1.5" fails the first attempt and parses as 1.5 on the second.
        /// </summary>
        private static bool TryParse(string text, out double number)
        {
            return double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out number)
                || double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number);
        }

        /// <summary>
        /// The searchable text joins ManualRef, the localized item label (or ItemName when it is
        /// not found) and ItemName with spaces; range and default texts are not searched.
        /// </summary>
        private string GetRowText(Row row)
        {
            string label = string.Empty;
            if (row.Item != null && row.Item.Definition != null)
                label = GetString(row.Item.Definition.Label, row.ItemName);
            return (row.Definition.ManualRef ?? string.Empty) + " " + label + " " + (row.ItemName ?? string.Empty);
        }

        /// <summary>
        /// Relabels first, then refreshes so the count text is rebuilt in the new language.
        /// </summary>
        private void OnLanguageChanged(string culture)
        {
            ApplyLabels();
            Refresh();
        }

        /// <summary>
        /// Header texts are written only when all five header cells exist. Each group title uses
        /// the group's label as a resource key, falls back to the label itself, and has ManualRef
        /// appended after a dot separator when one is set.
        /// </summary>
        private void ApplyLabels()
        {
            if (_HeaderCells.Count >= 5)
            {
                _HeaderCells[0].Text = GetString("paramtable_ref_label", "Ref.");
                _HeaderCells[1].Text = GetString("paramtable_parameter_label", "Parameter");
                _HeaderCells[2].Text = GetString("paramtable_value_label", "Value");
                _HeaderCells[3].Text = GetString("paramtable_range_label", "Range");
                _HeaderCells[4].Text = GetString("paramtable_default_label", "Default");
            }

            if (_FindLabel != null) _FindLabel.Text = GetString("paramtable_find_label", "Find");
            if (_OnlyDifferent != null) _OnlyDifferent.Content = GetString("paramtable_only_different_label", "Show only values different from default");

            foreach (GroupRow group in _Groups)
            {
                string title = GetString(group.Definition.Label, group.Definition.Label);
                group.Title.Text = string.IsNullOrEmpty(group.Definition.ManualRef) ? title : title + "  ·  " + group.Definition.ManualRef;
            }
        }

        /// <summary>
        /// Falls back to defaultText when there is no provider, the key is empty, or the provider
        /// returns an empty string or the key unchanged; a missing "paramtable_find_label"
        /// therefore shows "Find".
        /// </summary>
        private string GetString(string key, string defaultText)
        {
            uDPI.Localization.IResourceProvider provider = Controller != null ? Controller.ResourceProvider : null;
            string value = provider == null || string.IsNullOrEmpty(key) ? null : provider.GetString(key);
            return string.IsNullOrEmpty(value) || value == key ? defaultText : value;
        }
    }
}
