/*
 * A DataGrid whose columns and rows are built from a TableLayoutDefinition rather than from bound
 * data. Initialize applies size, margin and alignments, then BuildLayout reads the "Header"
 * element to create template columns and the "Body" element to turn each TableRowDefinition into a
 * collection of UI elements stored in CustomRows. Each column's cell template binds to the row
 * collection by index, so column n shows the nth element of every row. The rows become the
 * ItemsSource only when at least one was built. Enabled and Visible marshal onto the dispatcher
 * thread when set from another thread.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using DeviceASDXXXX.Controls;
using Microsoft.Windows.Controls;
using uDPI.Configuration;
using uDPI.Log;
using uDPI.UI;
using System.Windows.Threading;
using DataGrid = Microsoft.Windows.Controls.DataGrid;
using DataGridTemplateColumn = Microsoft.Windows.Controls.DataGridTemplateColumn;
using DataGridLength = Microsoft.Windows.Controls.DataGridLength;
using DataGridLengthUnitType = Microsoft.Windows.Controls.DataGridLengthUnitType;

namespace DeviceASDXXXX.Controls
{
    /// <summary>
    /// Interaction logic for Table.xaml
    /// </summary>
    public partial class Table : DataGrid, IControl
    {
        /// <summary>
        /// One inner collection per body row, holding the created elements in order; the "[n]" cell
        /// bindings index into these inner collections.
        /// </summary>
        private ObservableCollection<ObservableCollection<UIElement>> CustomRows = new ObservableCollection<ObservableCollection<UIElement>>();
        #region Variables
        public bool _Enabled;
        public bool _Visible;
        #endregion

        #region Properties
        public uDPI.Common.ControlDefinition Definition { get; set; }
        public IWidgetController Controller { get; set; }
        public uDPI.Device.IClientDevice Device { get; set; }
        public ILogger Logger { get; set; }
        public bool Enabled
        {
            get
            { return _Enabled; }
            // Sets the backing field and the grid's IsEnabled on the UI thread. Initialize also
            // sets IsEnabled from the layout.
            set
            {
                // Dispatcher.Invoke blocks the caller until the UI thread has run the action, and
                // the return prevents setting the values a second time.
                if (!this.Dispatcher.CheckAccess())
                {
                    Dispatcher.Invoke(new Action(() =>
                    {
                        _Enabled = value;
                        this.IsEnabled = value;
                    }));
                    return;
                }
                _Enabled = value;
                this.IsEnabled = value;
            }
        }
        public bool Visible
        {
            get
            {
                return _Visible;
            }
            set
            {
                // Unlike Enabled, the backing field is written on the calling thread before the
                // thread check, and only the Visibility change is dispatched.
                _Visible = value;
                if (!this.Dispatcher.CheckAccess())
                {
                    Dispatcher.Invoke(new Action(() =>
                    {
                        // false maps to Collapsed rather than Hidden, so the grid takes no layout
                        // space.
                        this.Visibility = (value) ? Visibility.Visible : Visibility.Collapsed;
                    }));
                    return;
                }
                this.Visibility = (value) ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        #endregion

        #region Constructor

        public Table()
        {
            InitializeComponent();
        }
        #endregion

        #region Methods

        public void Initialize()
        {
            // A missing or wrongly typed definition stops initialization early and leaves the grid
            // with its defaults.
            if (Definition == null)
            {
                Logger.Error("Table:: Initialize : Failed to initialize. Definition is Null", LogType.FileAndServer);
                return;
            }
            TableLayoutDefinition layout = Definition as TableLayoutDefinition;
            if (layout == null)
            {
                Logger.Error(string.Format("Table:: Initialize : Failed to typecast Control definition {0} to Table Layout definition. Table Layout Definition is Null", Definition), LogType.FileAndServer);
                return;
            }

            // A non-positive layout size keeps the current value; for example, Width 0 leaves
            // base.Width unchanged.
            base.Width = (layout.Width > 0) ? layout.Width : base.Width;
            base.Height = (layout.Height > 0) ? layout.Height : base.Height;
            SetMargin(layout);
            SetVerticalAlignment(layout.VerticalAlignment);
            SetHorizontalAlignment(layout.HorizontalAlignment);
            BuildLayout(layout);
            // Column resizing and column reordering are both driven by the single
            // CanUserReorderColumns flag.
            base.CanUserResizeColumns = base.CanUserReorderColumns = layout.CanUserReorderColumns;
            // This must follow BuildLayout, which fills CustomRows; when no rows were built,
            // ItemsSource is left untouched.
            if (CustomRows != null && CustomRows.Count > 0)
            {
                this.ItemsSource = CustomRows;
            }
            IsEnabled = layout.Enabled;
        }
        private void SetMargin(uDPI.Common.ControlDefinition ctrlDefinition)
        {

            // The margin is expected as "left,top,right,bottom".
            if (ctrlDefinition == null || string.IsNullOrEmpty(ctrlDefinition.Margin))
            {
                Logger.Debug("Table::SetMargin: Failed to set Margin. No Margin definitions found", LogType.FileAndServer);
                return;
            }

            double Left;
            double Top;
            double Right;
            double Bottom = 0;
            // Empty entries are dropped, so "5,,10,5,10" yields the parts 5, 10, 5, 10. Parts
            // beyond the fourth are ignored. A parse failure in any part aborts without changing
            // the margin. Parsing uses the current culture.
            var margins = ctrlDefinition.Margin.Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries);
            if (margins.Count() < 4)
            {
                Logger.Debug("Table::SetMargin: Failed to set Margin. Margin definition is invalid", LogType.FileAndServer);
                return;
            }
            if (!Double.TryParse(margins[0].ToString(), out Left))
            {
                Logger.Debug(string.Format("Table::SetMargin: Failed to set Margin. Left margin data {0} is invalid", margins[0]), LogType.FileAndServer);
                return;
            }
            if (!Double.TryParse(margins[1].ToString(), out Top))
            {
                Logger.Debug(string.Format("Table::SetMargin: Failed to set Margin. Top margin data {0} is invalid", margins[1]), LogType.FileAndServer);
                return;
            }
            if (!Double.TryParse(margins[2].ToString(), out Right))
            {
                Logger.Debug(string.Format("Table::SetMargin: Failed to set Margin. Right margin data {0} is invalid", margins[2]), LogType.FileAndServer);
                return;
            }
            if (!Double.TryParse(margins[3].ToString(), out Bottom))
            {
                Logger.Debug(string.Format("Table::SetMargin: Failed to set Margin. Bottom margin data {0} is invalid", margins[3]), LogType.FileAndServer);
                return;
            }

            this.Margin = new Thickness(Left, Top, Right, Bottom);

        }
        private void SetHorizontalAlignment(string hAlignment)
        {
            if (!string.IsNullOrEmpty(hAlignment))
            {
                // Matching is case-insensitive through ToLower; unrecognized values leave the
                // alignment unchanged.
                switch (hAlignment.ToLower())
                {
                    case "left":
                        this.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                        break;
                    case "right":
                        this.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
                        break;
                    case "center":
                        this.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
                        break;
                    case "stretch":
                        this.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
                        break;
                    default:
                        break;
                }
            }
        }
        private void SetVerticalAlignment(string vAlignment)
        {
            if (!string.IsNullOrEmpty(vAlignment))
            {
                // Matching is case-insensitive; unrecognized or empty values leave the vertical
                // alignment as it is.
                switch (vAlignment.ToLower())
                {
                    case "top":
                        this.VerticalAlignment = System.Windows.VerticalAlignment.Top;
                        break;
                    case "bottom":
                        this.VerticalAlignment = System.Windows.VerticalAlignment.Bottom;
                        break;
                    case "center":
                        this.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                        break;
                    case "stretch":
                        this.VerticalAlignment = System.Windows.VerticalAlignment.Stretch;
                        break;
                    default:
                        break;
                }
            }
        }
        /// <summary>
        /// A missing header returns before the body is read, so neither columns nor rows are built.
        /// </summary>
        private void BuildLayout(TableLayoutDefinition layout)
        {
            var colIndex = 0;
            TableHeaderDefinition tableHeaderDefinition = layout.GetElement("Header") as TableHeaderDefinition;
            if (tableHeaderDefinition == null)
            {
                Logger.Error(string.Format("Table:: BuildLayout : Failed to typecast Table Header {0} to Table Header definition. Table Header is Null", layout.GetElement("Header")), LogType.FileAndServer);
                return;
            }

            foreach (var child in tableHeaderDefinition.Children)
            {
                // The explicit cast throws for a child that is not a ControlDefinition; the null
                // check below handles only null entries.
                uDPI.Common.ControlDefinition ctrlDefinition = (uDPI.Common.ControlDefinition)child;
                if (ctrlDefinition == null)
                {
                    Logger.Error(string.Format("Table:: BuildLayout : Failed to get Control definition from table header {0} children. Control Definition is Null", tableHeaderDefinition.Name), LogType.FileAndServer);
                    continue;
                }
                // colIndex counts only TableColumnDefinition children, so other header children do
                // not shift the binding indices.
                if (ctrlDefinition is TableColumnDefinition)
                {
                    AddColumn(ctrlDefinition as TableColumnDefinition, colIndex);
                    colIndex = colIndex + 1;
                }
            }

            // A missing body leaves the columns already added but produces no rows.
            TableBodyDefinition tDefinition = layout.GetElement("Body") as TableBodyDefinition;
            if (tDefinition == null)
            {
                Logger.Error(string.Format("Table:: BuildLayout : Failed to typecast body {0} to Table Body definition. Table Body is Null", layout.GetElement("Body")), LogType.FileAndServer);
                return;
            }
            foreach (var child in tDefinition.Children)
            {
                uDPI.Common.ControlDefinition ctrlDefinition = (uDPI.Common.ControlDefinition)child;
                if (ctrlDefinition == null)
                {
                    Logger.Error(string.Format("Table:: BuildLayout : Failed to get Control definition from table body {0} children. Control Definition is Null", tDefinition.Name), LogType.FileAndServer);
                    continue;
                }
                if (ctrlDefinition is TableRowDefinition)
                {
                    AddRow(ctrlDefinition as TableRowDefinition);
                }
            }
        }

        /// <summary>
        /// Each non-null child of the column definition yields its own template column, and all of
        /// them bind to the same columnIndex. A missing device, factory or controller aborts the
        /// whole method.
        /// </summary>
        private void AddColumn(TableColumnDefinition tableColumnDefinition, int columnIndex)
        {
            foreach (var child in tableColumnDefinition.Children)
            {
                uDPI.Common.ControlDefinition ctrlDefinition = (uDPI.Common.ControlDefinition)child;
                if (ctrlDefinition != null)
                {
                    var dgtc = GetDataGridTemplateColumn(columnIndex);
                    if (dgtc == null)
                    {
                        Logger.Error(string.Format("Table:: AddColumn : Failed to get DataGrid Template column from ColumnIndex {0}. Column Template is Null", columnIndex), LogType.FileAndServer);
                        return;
                    }
                    if (Device == null || Device.ControlFactory == null || Controller == null)
                    {
                        Logger.Error(string.Format("Table:: AddColumn : Failed to Add Column for Column template {0}. Device or Controller is Null", dgtc), LogType.FileAndServer);
                        return;
                    }

                    uDPI.UI.IControl control = Device.ControlFactory.CreateControl(Controller, ctrlDefinition);
                    if (control != null)
                    {
                        // Unless NoTitle is set, the created control itself is shown as the column
                        // header.
                        if (!tableColumnDefinition.NoTitle)
                        {
                            dgtc.Header = control;
                        }

                        // WidthType "star" with Width 2 gives a 2* column. A Width of -1 means
                        // unset and falls back to 150 pixels, as does "star" with -1. The
                        // WidthType comparison is case-sensitive.
                        if (tableColumnDefinition.WidthType == "star" && tableColumnDefinition.Width != -1)
                        {
                            dgtc.Width = new DataGridLength(tableColumnDefinition.Width, DataGridLengthUnitType.Star);
                        }
                        else
                        {
                            dgtc.Width = (tableColumnDefinition.Width != -1) ? tableColumnDefinition.Width : dgtc.Width = 150;
                        }

                        dgtc.IsReadOnly = true;

                        if (!string.IsNullOrEmpty(tableColumnDefinition.Style))
                        {
                            // FindResource throws when the style key cannot be resolved, and a
                            // resource that is not a Style sets CellStyle to null.
                            dgtc.CellStyle = this.FindResource(tableColumnDefinition.Style) as Style;
                        }

                        // A column is added only when the factory created a control for it.
                        this.Columns.Add(dgtc);
                    }
                }
            }
        }
        /// <summary>
        /// All controls from the row's column definitions are flattened into one collection in
        /// order. For example, column definitions holding one and two controls give elements [0],
        /// [1] and [2], which are shown by columns 0, 1 and 2. A row that yields no elements is not
        /// added.
        /// </summary>
        private void AddRow(TableRowDefinition dataGridRowDefinition)
        {
            ObservableCollection<UIElement> uiCollection = new ObservableCollection<UIElement>();
            foreach (var child in dataGridRowDefinition.Children)
            {
                // The explicit cast throws for a child that is not a TableColumnDefinition.
                TableColumnDefinition tableColumnDefinition = (TableColumnDefinition)child;
                if (tableColumnDefinition == null)
                {
                    Logger.Error(string.Format("Table:: AddRow : Failed to get table Column definition from datagrid row definition {0} children. Table Column definition is Null", dataGridRowDefinition.Name), LogType.FileAndServer);
                    continue;
                }
                foreach (var insideChild in tableColumnDefinition.Children)
                {
                    uDPI.Common.ControlDefinition ctrlDefinition = (uDPI.Common.ControlDefinition)insideChild;
                    if (ctrlDefinition == null)
                    {
                        Logger.Error(string.Format("Table:: AddRow : Failed to get Control definition from table column definition {0} children. Control definition is Null", tableColumnDefinition.Name), LogType.FileAndServer);
                        continue;
                    }
                    // Elements the factory returns that are not UIElements are skipped, which
                    // shifts later elements to lower indices.
                    var uiElement = Device.ControlFactory.CreateControl(this.Controller, ctrlDefinition) as UIElement;
                    if (uiElement != null)
                    {
                        uiCollection.Add(uiElement);
                    }
                }
            }
            if (uiCollection != null && uiCollection.Count > 0)
            {
                CustomRows.Add(uiCollection);
            }
        }
        /// <summary>
        /// Collapses the first occurrence of uiElement found across the rows and then stops. The
        /// element stays in CustomRows, so the column indices of the other elements do not change.
        /// </summary>
        public void RefreshLayout(UIElement uiElement)
        {
            if (CustomRows != null)
            {
                foreach (var collections in CustomRows)
                {
                    UIElement uiControl = collections.Where(UI => UI.Equals(uiElement)).FirstOrDefault();
                    if (uiControl != null)
                    {
                        if (this.Dispatcher.CheckAccess())
                        {
                            uiControl.Visibility = Visibility.Collapsed;
                        }
                        else
                        {
                            this.Dispatcher.Invoke(new Action(() =>
                            {
                                uiControl.Visibility = Visibility.Collapsed;
                            }));
                        }
                        break;
                    }

                }
            }
        }
        /// <summary>
        /// Each cell is a ContentControl bound one way to the row item's indexer at columnIndex, so
        /// it shows the UIElement at that position in the row collection, vertically centred.
        /// </summary>
        private DataGridTemplateColumn GetDataGridTemplateColumn(int columnIndex)
        {
            DataGridTemplateColumn dgtc = new DataGridTemplateColumn();

            //New column style
            Binding b = new Binding("[" + columnIndex.ToString() + "]");
            b.Mode = BindingMode.OneWay;

            FrameworkElementFactory textControlAdapter = new FrameworkElementFactory(typeof(ContentControl));
            textControlAdapter.SetBinding(ContentControl.ContentProperty, b);
            textControlAdapter.SetValue(ContentControl.VerticalAlignmentProperty, VerticalAlignment.Center);
            textControlAdapter.SetValue(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center);

            DataTemplate cellTemplate = new DataTemplate();
            cellTemplate.VisualTree = textControlAdapter;

            dgtc.SetValue(DataGridTemplateColumn.IsReadOnlyProperty, true);
            dgtc.CellTemplate = cellTemplate;
            return dgtc;
        }
        public void Dispose()
        {
            // Disposal only drops the Device reference; the controls created into CustomRows and
            // the column headers are left as they are.
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
        public virtual void Dispose(bool disposable)
        {
            if (disposable)
            {
                if (this.Device != null)
                {
                    this.Device = null;
                }
            }
        }

        #endregion

        /// <summary>
        /// Every scroll change reassigns the grid's FontFamily.
        /// </summary>
        private void OnScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            this.FontFamily = new System.Windows.Media.FontFamily("Times New Roman");
        }

        #region IControl Members

        protected System.ComponentModel.PropertyChangedEventHandler _PropertyChanged;
        /// <summary>
        /// Explicit add and remove accessors store handlers in _PropertyChanged, so derived classes
        /// can reach the delegate directly.
        /// </summary>
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged
        {
            add
            {
                _PropertyChanged += value;
            }
            remove
            {
                _PropertyChanged -= value;
            }
        }

        // Create the OnPropertyChanged method to raise the event
        protected void OnPropertyChanged(string info)
        {
            // The event is raised only when at least one handler is attached.
            if (_PropertyChanged != null)
            {
                _PropertyChanged(this, new PropertyChangedEventArgs(info));
            }
        }

        #endregion
    }
}
