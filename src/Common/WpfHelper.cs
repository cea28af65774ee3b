/*
 * Registers two application-wide WPF class handlers once, in the static constructor, so every
 * ComboBox and Slider in the process gets them; EnsureClassHandlers has an empty body and only
 * forces that constructor to run. A closed ComboBox swallows mouse-wheel scrolling. A Slider jumps
 * straight to the clicked point on its track instead of stepping by a page. The slider handler
 * converts the click's X position inside the template's PART_Track into a value, and leaves clicks
 * on the Thumb to normal dragging.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace FenlaRex.Common;

internal static class WpfHelper
{
    /// <summary>
    /// Class handlers stay attached per type for the whole process, so they must be registered
    /// exactly once; the static constructor guarantees that.
    /// </summary>
    static WpfHelper()
    {
        EventManager.RegisterClassHandler(typeof(ComboBox), UIElement.PreviewMouseWheelEvent, new MouseWheelEventHandler(ComboBox_NoScroll));
        EventManager.RegisterClassHandler(typeof(Slider), UIElement.PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler(Slider_ClickToPosition));
    }

    public static void EnsureClassHandlers()
    {
        // 触发静态构造函数执行
    }

    private static void ComboBox_NoScroll(object? sender, MouseWheelEventArgs e)
    {
        if (sender is ComboBox comboBox && !comboBox.IsDropDownOpen)
        {
            e.Handled = true;
        }
    }

    // 点轨道即落值：按点击位置在轨道上的比例换算数值；点 Thumb 本身交给 Thumb 拖动。
    private static void Slider_ClickToPosition(object? sender, MouseButtonEventArgs e)
    {
        if (sender is not Slider slider || slider.ActualWidth <= 0) return;
        if (slider.Template.FindName("PART_Track", slider) is not System.Windows.Controls.Primitives.Track track) return;
        // The check walks up the visual tree from the element that was hit, so a click on the
        // Thumb or any of its children returns here and the Thumb's own drag starts.
        if (IsInsideElement(e.OriginalSource as DependencyObject, track.Thumb)) return;

        var position = e.GetPosition(track);
        if (track.ActualWidth <= 0) return;
        // Example: a click at X=50 on a track 200 wide gives a ratio of 0.25. With Minimum 0 and
        // Maximum 100 that sets the value to 25, or to 75 when IsDirectionReversed is set.
        var ratio = Math.Clamp(position.X / track.ActualWidth, 0, 1);
        if (slider.IsDirectionReversed) ratio = 1 - ratio;

        var newValue = slider.Minimum + ratio * (slider.Maximum - slider.Minimum);
        if (slider.IsSnapToTickEnabled && slider.TickFrequency > 0)
            newValue = Math.Round(newValue / slider.TickFrequency) * slider.TickFrequency;
        slider.Value = Math.Clamp(newValue, slider.Minimum, slider.Maximum);
        e.Handled = true;
    }

    private static bool IsInsideElement(DependencyObject? source, UIElement target)
    {
        for (var current = source; current != null; current = VisualTreeHelper.GetParent(current))
        {
            if (current == target) return true;
        }
        return false;
    }
}
