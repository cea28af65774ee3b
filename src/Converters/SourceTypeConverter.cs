/*
 * Shows or hides an element based on a SourceItem, with the converter parameter naming the check
 * to apply: either a specific source type or a capability flag of the source. For example,
 * parameter "Image" gives Visible only for an image source, and "HasVolume" gives Visible when
 * SupportsVolume is true.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using FenlaRex.Compositor;

namespace FenlaRex.Converters
{
    /// <summary>
    /// 源类型到可见性的转换器
    /// </summary>
    public class SourceTypeConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A value that is not a SourceItem, a missing or non-string parameter, or an
            // unrecognised name gives Collapsed. Names are matched case-sensitively.
            if (value is SourceItem source && parameter is string typeName)
            {
                bool visible = typeName switch
                {
                    "Text" => source.Type == SourceType.Text,
                    "Color" => source.Type == SourceType.Color,
                    "Image" => source.Type == SourceType.Image,
                    "Camera" => source.Type == SourceType.Camera,
                    "Screen" => source.Type == SourceType.Screen,
                    "VideoFile" => source.Type == SourceType.VideoFile,
                    "AudioFile" => source.Type == SourceType.AudioFile,
                    "Resizable" => source.IsResizable,
                    "HasSize" => source.HasManualSize,
                    "HasOpacity" => source.SupportsOpacity,
                    "HasVolume" => source.SupportsVolume,
                    "AspectRatioLock" => source.SupportsAspectRatioLock,
                    _ => false
                };
                return visible ? Visibility.Visible : Visibility.Collapsed;
            }
            return Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The conversion is one-way only, and converting back throws.
            throw new NotSupportedException();
        }
    }
}
