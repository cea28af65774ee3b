/*
 * Applies a danmaku font size to the preview overlay from a three-entry table, indexed by the
 * saved settings value. It runs at construction and again on each ApplyFontSize call.
 */
using System.Windows.Controls;
using FenlaRex.Models;

namespace FenlaRex.Controls;

/// <summary>预览画面上的弹幕叠加层。</summary>
public partial class DanmakuOverlay : UserControl
{
    // 与系统设置中的字号选项一致：小 / 中 / 大
    internal static readonly double[] FontSizes = { 14, 16, 20 };

    public DanmakuOverlay()
    {
        InitializeComponent();
        ApplyFontSize();
    }

    /// <summary>按 AppSettings.DanmakuFontSizeIndex 应用弹幕字号（设置保存后由主窗口调用）。</summary>
    public void ApplyFontSize()
    {
        var idx = AppSettings.Current.DanmakuFontSizeIndex;
        // An out-of-range index falls back to the small size: index 2 gives 20, while -1 or 3
        // gives 14.
        FontSize = idx >= 0 && idx < FontSizes.Length ? FontSizes[idx] : FontSizes[0];
    }
}
