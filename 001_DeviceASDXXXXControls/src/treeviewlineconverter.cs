/*
 * Returns true for a TreeViewItem that is the last container of its parent, for example index 2 of
 * 3 items.
 */
using System;
using System.Windows.Data;
using System.Windows.Controls;

namespace DeviceASDXXXX.Controls
{
    public class TreeViewLineConverter : IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter,
            System.Globalization.CultureInfo culture)
        {
            var item = (TreeViewItem)value;
            var itemsControl = ItemsControl.ItemsControlFromItemContainer(item);
            return itemsControl.ItemContainerGenerator.IndexFromContainer(item) == itemsControl.Items.Count - 1;
        }

        public object ConvertBack(object value, Type targetType, object parameter,
            System.Globalization.CultureInfo culture)
        {
            // Returns false, so nothing is converted back.
            return false;
        }

        #endregion
    }
}
