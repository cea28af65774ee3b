/*
 * Snapping data: a guide line at a canvas coordinate with a strong flag, and a result pairing the
 * snapped rectangle with the X and Y guides it hit.
 */
using System.Windows;

namespace FenlaRex.Helpers;

/// <summary>吸附参考线（画布坐标）；强线为画布边缘与其他源的边。</summary>
public sealed class SnapLine
{
    public double Position { get; init; }
    public bool IsStrong { get; init; }
}

/// <summary>吸附结果：吸附后的矩形与当前命中的参考线。</summary>
public sealed class SnapResult
{
    public Rect Rect { get; init; }
    /// <summary>
    /// Empty by default, so a result with no active guides can be read without null checks.
    /// </summary>
    public IReadOnlyList<double> ActiveGuideLinesX { get; init; } = Array.Empty<double>();
    public IReadOnlyList<double> ActiveGuideLinesY { get; init; } = Array.Empty<double>();
}
