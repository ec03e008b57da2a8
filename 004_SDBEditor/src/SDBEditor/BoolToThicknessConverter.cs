/*
 * Maps a bound true to a uniform 2-unit Thickness and anything else to zero; it works one way
 * only.
 */
using System;
using System.Windows.Data;
using System.Windows;
using System.Globalization;

namespace SDBEditor
{
    public class BoolToThicknessConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Non-bool and null values fall through to a zero thickness rather than failing.
            if (value is bool b && b) return new Thickness(2);
            return new Thickness(0);
        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }
}
