/*
 * XAML markup extension that turns a translation key into a one-way binding on
 * I18n.Current.Revision. The converter ignores the bound number and looks the key up again, so
 * every language switch refreshes the text.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Markup;

namespace FenlaRex.Localization;

/// <summary>XAML 标记：<c>Text="{loc:Tr Key=Catalog.Recommended}"</c>。</summary>
[MarkupExtensionReturnType(typeof(string))]
public sealed class TrExtension : MarkupExtension
{
    /// <summary>
    /// Can be set to null from markup, in which case the binding carries an empty key instead.
    /// </summary>
    public string Key { get; set; } = "";

    public TrExtension() { }

    public TrExtension(string key) => Key = key;

    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        var binding = new Binding(nameof(I18n.Revision))
        {
            Source = I18n.Current,
            Mode = BindingMode.OneWay,
            Converter = TrConverter.Instance,
            ConverterParameter = Key ?? ""
        };

        // Style Setter 里直接返回 Binding 实例："绑定 Revision，转换器现场查译文"。
        if (serviceProvider.GetService(typeof(System.Windows.Markup.IProvideValueTarget)) is System.Windows.Markup.IProvideValueTarget pvt
            && pvt.TargetObject is System.Windows.Setter)
        {
            return binding;
        }

        // Outside a Setter, the binding is attached to the target property right away.
        return binding.ProvideValue(serviceProvider);
    }

    /// <summary>
    /// Holds no state, so one shared instance serves every binding.
    /// </summary>
    private sealed class TrConverter : IValueConverter
    {
        public static readonly TrConverter Instance = new();

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
            I18n.T(parameter as string ?? "");

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
            throw new NotSupportedException();
    }
}
