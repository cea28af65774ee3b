/*
 * Applies a handle drag to a source's position and size, either freely or keeping a
 * width-to-height ratio. Every result is computed from the position and size at drag start plus
 * the total drag offset, so the caller passes the same originals for the whole gesture. The side
 * or corner opposite the handle stays fixed, except that edge handles under a ratio lock keep the
 * center of the other axis. No side goes below 20 units.
 */
using FenlaRex.Compositor;

namespace FenlaRex.Helpers;

/// <summary>移动窗口子画面 resize（自由 / 比例锁定）</summary>
internal static class SourceResizeHelper
{
    private const double MinSize = 20;

    /// <summary>
    /// The ratio path needs lockAspect, the source's support for it and a positive ratio; otherwise
    /// the drag falls back to free resizing.
    /// </summary>
    public static void ApplyResize(
        SourceItem source,
        DragResizeMode mode,
        double origX,
        double origY,
        double origW,
        double origH,
        double dx,
        double dy,
        double aspectRatio,
        bool lockAspect)
    {
        if (lockAspect && source.SupportsAspectRatioLock && aspectRatio > 0)
        {
            ApplyProportionalResize(source, mode, origX, origY, origW, origH, dx, dy, aspectRatio);
            return;
        }

        ApplyFreeResize(source, mode, origX, origY, origW, origH, dx, dy);
    }

    /// <summary>
    /// Each dimension follows its own axis delta and is floored at 20; west and north handles then
    /// set X or Y to the fixed far edge minus the new size. Example: NW with origX 100, origW 200
    /// and dx 50 gives width 150 at X 150. With dx 190 the width floors at 20 at X 280, and the
    /// right edge stays at 300 in both cases.
    /// </summary>
    private static void ApplyFreeResize(SourceItem source, DragResizeMode mode, double origX, double origY,
        double origW, double origH, double dx, double dy)
    {
        switch (mode)
        {
            case DragResizeMode.ResizeSE:
            {
                var w = Math.Max(MinSize, origW + dx);
                var h = Math.Max(MinSize, origH + dy);
                source.SetSize(w, h);
                break;
            }
            case DragResizeMode.ResizeNW:
            {
                var w = Math.Max(MinSize, origW - dx);
                var h = Math.Max(MinSize, origH - dy);
                source.X = origX + origW - w;
                source.Y = origY + origH - h;
                source.SetSize(w, h);
                break;
            }
            case DragResizeMode.ResizeNE:
            {
                var w = Math.Max(MinSize, origW + dx);
                var h = Math.Max(MinSize, origH - dy);
                source.Y = origY + origH - h;
                source.SetSize(w, h);
                break;
            }
            case DragResizeMode.ResizeSW:
            {
                var w = Math.Max(MinSize, origW - dx);
                var h = Math.Max(MinSize, origH + dy);
                source.X = origX + origW - w;
                source.SetSize(w, h);
                break;
            }
            // Edge handles change only one dimension, through the Width or Height setter instead
            // of SetSize.
            case DragResizeMode.ResizeN:
            {
                var h = Math.Max(MinSize, origH - dy);
                source.Y = origY + origH - h;
                source.Height = h;
                break;
            }
            case DragResizeMode.ResizeS:
            {
                source.Height = Math.Max(MinSize, origH + dy);
                break;
            }
            case DragResizeMode.ResizeE:
            {
                source.Width = Math.Max(MinSize, origW + dx);
                break;
            }
            case DragResizeMode.ResizeW:
            {
                var w = Math.Max(MinSize, origW - dx);
                source.X = origX + origW - w;
                source.Width = w;
                break;
            }
        }
    }

    /// <summary>
    /// Routes each handle to a helper whose flags name the sides that stay fixed: SE keeps left and
    /// top, NW right and bottom, E the left edge, N the bottom edge.
    /// </summary>
    private static void ApplyProportionalResize(SourceItem source, DragResizeMode mode, double origX, double origY,
        double origW, double origH, double dx, double dy, double ratio)
    {
        switch (mode)
        {
            case DragResizeMode.ResizeSE:
                SetSizeFromCorner(source, origX, origY, origW, origH, dx, dy, ratio, fixedLeft: true, fixedTop: true);
                break;
            case DragResizeMode.ResizeNW:
                SetSizeFromCorner(source, origX, origY, origW, origH, dx, dy, ratio, fixedLeft: false, fixedTop: false);
                break;
            case DragResizeMode.ResizeNE:
                SetSizeFromCorner(source, origX, origY, origW, origH, dx, dy, ratio, fixedLeft: true, fixedTop: false);
                break;
            case DragResizeMode.ResizeSW:
                SetSizeFromCorner(source, origX, origY, origW, origH, dx, dy, ratio, fixedLeft: false, fixedTop: true);
                break;
            case DragResizeMode.ResizeE:
                SetSizeFromHorizontalEdge(source, origX, origY, origW, origH, dx, ratio, fromLeft: true);
                break;
            case DragResizeMode.ResizeW:
                SetSizeFromHorizontalEdge(source, origX, origY, origW, origH, dx, ratio, fromLeft: false);
                break;
            case DragResizeMode.ResizeS:
                SetSizeFromVerticalEdge(source, origX, origY, origW, origH, dy, ratio, fromTop: true);
                break;
            case DragResizeMode.ResizeN:
                SetSizeFromVerticalEdge(source, origX, origY, origW, origH, dy, ratio, fromTop: false);
                break;
        }
    }

    /// <summary>
    /// Width follows dx alone and height is width / ratio. If that height drops under 20, it is set
    /// to 20 and width is recomputed: ratio 2, origW 200 and dx -170 give 30 × 15, raised to 40 ×
    /// 20. X and Y are then chosen so the corner opposite the handle keeps its original position.
    /// </summary>
    private static void SetSizeFromCorner(SourceItem source, double origX, double origY, double origW, double origH,
        double dx, double dy, double ratio, bool fixedLeft, bool fixedTop)
    {
        var newW = fixedLeft ? Math.Max(MinSize, origW + dx) : Math.Max(MinSize, origW - dx);
        var newH = newW / ratio;

        if (newH < MinSize)
        {
            newH = MinSize;
            newW = newH * ratio;
        }

        if (fixedLeft)
        {
            source.X = origX;
            source.Y = fixedTop ? origY : origY + (origH - newH);
        }
        else
        {
            source.X = origX + (origW - newW);
            source.Y = fixedTop ? origY : origY + (origH - newH);
        }

        source.SetSize(newW, newH);
    }

    /// <summary>
    /// Width follows dx and height = width / ratio with its own floor of 20; the item stays
    /// vertically centered on its original middle. With fromLeft the left edge stays, otherwise the
    /// right edge does.
    /// </summary>
    private static void SetSizeFromHorizontalEdge(SourceItem source, double origX, double origY, double origW, double origH,
        double dx, double ratio, bool fromLeft)
    {
        var newW = fromLeft ? Math.Max(MinSize, origW + dx) : Math.Max(MinSize, origW - dx);
        var newH = Math.Max(MinSize, newW / ratio);
        source.SetSize(newW, newH);
        source.Y = origY + (origH - newH) / 2;
        source.X = fromLeft ? origX : origX + (origW - newW);
    }

    /// <summary>
    /// Vertical counterpart: height follows dy, width = height × ratio, and the item stays
    /// horizontally centered; fromTop keeps the top edge, otherwise the bottom.
    /// </summary>
    private static void SetSizeFromVerticalEdge(SourceItem source, double origX, double origY, double origW, double origH,
        double dy, double ratio, bool fromTop)
    {
        var newH = fromTop ? Math.Max(MinSize, origH + dy) : Math.Max(MinSize, origH - dy);
        var newW = Math.Max(MinSize, newH * ratio);
        source.SetSize(newW, newH);
        source.X = origX + (origW - newW) / 2;
        source.Y = fromTop ? origY : origY + (origH - newH);
    }
}
