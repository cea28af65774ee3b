/*
 * Formats a localized pattern, named by the converter parameter, with the multibinding's values.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace FenlaRex.Localization;

/// <summary>多值绑定格式化：参数 key 为带占位符的格式串。</summary>
public sealed class LocFormatConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        // The first value is not passed as a format argument, so it only triggers reformatting
        // when it changes. A single value gives an empty argument list.
        var args = new object[Math.Max(0, values.Length - 1)];
        for (var i = 1; i < values.Length; i++) args[i - 1] = values[i];
        return I18n.F(parameter as string ?? "", args);
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
