/*
 * Shows a bound element only when its value equals the converter parameter, and turns Visible back
 * into true. Equality is static object.Equals, so type and value must both match; any mismatch
 * gives Hidden, which still reserves layout space.
 */
using System;
using System.Windows.Data;
using System.Windows;
using System.Globalization;

namespace RensaTo.GUI.Converters
{
    public class StringToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter,
            CultureInfo culture)
        {
            //Returns visible if value is same as parameter
            return Equals(value, parameter) ? Visibility.Visible : Visibility.Hidden;
        }

        public object ConvertBack(object value, Type targetType, object parameter,
            CultureInfo culture)
        {
            return value.Equals(Visibility.Visible);
        }
    }
}
