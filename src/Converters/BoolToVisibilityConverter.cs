/*
 * WPF binding converter that turns a boxed true into Visible and anything else, including null or
 * false, into Collapsed; ConvertBack gives true only for Visible.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace FenlaRex.Converters;

public class BoolToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is true ? Visibility.Visible : Visibility.Collapsed;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is Visibility v && v == Visibility.Visible;
}
