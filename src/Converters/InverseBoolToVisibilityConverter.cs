/*
 * Maps a bool to Visibility inversely, so an element is hidden while a flag is true. Any input
 * that is not a bool yields Collapsed.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace FenlaRex.Converters
{
    /// <summary>
    /// 布尔值到 Visibility 的反向转换器
    /// true -> Collapsed, false -> Visible
    /// </summary>
    public class InverseBoolToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is bool boolValue)
            {
                return boolValue ? Visibility.Collapsed : Visibility.Visible;
            }
            return Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only Collapsed maps back to true, so Hidden gives false, as does any value that is
            // not a Visibility.
            if (value is Visibility visibility)
            {
                return visibility == Visibility.Collapsed;
            }
            return false;
        }
    }
}
