/*
 * Converts a double into a transform that moves the bound element vertically: a RotateTransform
 * left at angle 0, followed by a TranslateTransform whose Y is the value. A null value gives
 * offset 0, and a value that is not a boxed double throws on the cast. ConvertBack is not
 * supported.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace DeviceASDXXXX.Controls
{
    public class RangeIndicatorLightPositionConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            double position = 0;

            if (value != null)
            {
                position = (double)value;
            }

            var transformGroup = new TransformGroup();
            var rotateTransform = new RotateTransform();
            var translateTransform = new TranslateTransform();

            translateTransform.Y = position;
            
            transformGroup.Children.Add(rotateTransform);
            transformGroup.Children.Add(translateTransform);

            return transformGroup;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }    
}
