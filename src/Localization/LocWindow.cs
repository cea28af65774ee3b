/*
 * Attached properties that set a Window's title from a translation key and keep it in step with
 * language changes, optionally passing it through AppInfo.WindowTitle. Setting either property
 * applies the title at once. The first time for each window, it also subscribes to
 * I18n.LanguageChanged and unsubscribes when the window closes.
 */
using System;
using System.Windows;
using FenlaRex.Services;

namespace FenlaRex.Localization;

/// <summary>让窗口标题跟随语言。版本号属于产品标识，不翻译，拼接进去。</summary>
public static class LocWindow
{
    public static readonly DependencyProperty TitleKeyProperty =
        DependencyProperty.RegisterAttached("TitleKey", typeof(string), typeof(LocWindow),
            new PropertyMetadata(null, OnChanged));

    public static readonly DependencyProperty TitleWithVersionProperty =
        DependencyProperty.RegisterAttached("TitleWithVersion", typeof(bool), typeof(LocWindow),
            new PropertyMetadata(false, OnChanged));

    public static string? GetTitleKey(DependencyObject obj) => (string?)obj.GetValue(TitleKeyProperty);
    public static void SetTitleKey(DependencyObject obj, string? value) => obj.SetValue(TitleKeyProperty, value);

    public static bool GetTitleWithVersion(DependencyObject obj) => (bool)obj.GetValue(TitleWithVersionProperty);
    public static void SetTitleWithVersion(DependencyObject obj, bool value) =>
        obj.SetValue(TitleWithVersionProperty, value);

    /// <summary>
    /// Marks a window that is already subscribed, so setting both properties, or one of them twice,
    /// still adds only one handler.
    /// </summary>
    private static readonly DependencyProperty HookedProperty =
        DependencyProperty.RegisterAttached("Hooked", typeof(bool), typeof(LocWindow),
            new PropertyMetadata(false));

    private static void OnChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not Window window) return;
        Apply(window);

        if (window.GetValue(HookedProperty) is true) return;
        window.SetValue(HookedProperty, true);

        EventHandler handler = (_, _) =>
        {
            // LanguageChanged may be raised off the UI thread, so when needed the update is queued
            // to the window's dispatcher.
            if (window.Dispatcher.CheckAccess()) Apply(window);
            else window.Dispatcher.BeginInvoke(() => Apply(window));
        };
        I18n.LanguageChanged += handler;
        window.Closed += (_, _) => I18n.LanguageChanged -= handler;
    }

    private static void Apply(Window window)
    {
        var key = GetTitleKey(window);
        // With no key, the window keeps whatever title it already has.
        if (string.IsNullOrEmpty(key)) return;
        var title = I18n.T(key);
        if (GetTitleWithVersion(window)) title = AppInfo.WindowTitle(title);
        window.Title = title;
    }
}
