// Stand-in for WPFToolkit's DataGrid (Microsoft.Windows.Controls): the grid and its column types hand on to WPF's own DataGrid.
using W = System.Windows.Controls;

namespace Microsoft.Windows.Controls
{
    /// <summary>
    /// The WPF Toolkit's own DataGrid is a separate control built on MultiSelector, not a subclass
    /// of WPF's DataGrid.
    /// </summary>
    public class DataGrid : W.DataGrid { }

    public class DataGridTemplateColumn : W.DataGridTemplateColumn { }

    public enum DataGridLengthUnitType { Auto, Pixel, SizeToCells, SizeToHeader, Star }

    public struct DataGridLength
    {
        private readonly W.DataGridLength _Length;
        public DataGridLength(double value, DataGridLengthUnitType type) { _Length = new W.DataGridLength(value, (W.DataGridLengthUnitType)type); }
        public double Value { get { return _Length.Value; } }
        public DataGridLengthUnitType UnitType { get { return (DataGridLengthUnitType)_Length.UnitType; } }
        public static implicit operator W.DataGridLength(DataGridLength l) { return l._Length; }
        public static implicit operator DataGridLength(double v) { return new DataGridLength(v, DataGridLengthUnitType.Pixel); }
    }
}
