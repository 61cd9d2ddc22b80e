/*
 * Turns a bound Color into a RadialGradientBrush. A fixed grey stop at the centre (offset 0, the
 * default) blends out to the given color at offset 0.982, which also fills the rest of the radius.
 * The value must be a boxed Color, or the cast throws. ConvertBack is not supported.
 */
using System;
using System.Windows.Data;
using System.Windows.Media;

namespace DeviceASDXXXX.Controls
{
    public class BackgroundColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var color = (Color)value;

            var brush = new RadialGradientBrush();
            brush.GradientStops.Add(new GradientStop()
            {
                Offset = 0.982,
                Color = color
            });

            brush.GradientStops.Add(new GradientStop()
            {
                Color = Color.FromArgb(255, 175, 178, 176)
            });

            return brush;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
