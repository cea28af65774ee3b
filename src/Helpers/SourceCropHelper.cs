/*
 * Turns a handle drag on a source into a crop instead of a scale. The dragged side's crop fraction
 * changes by the drag distance divided by the source's full, uncropped size. The item is then
 * resized and moved so the opposite side stays where it was. Everything is computed from the
 * drag-start state plus the total dx and dy, so repeated calls during one drag do not accumulate.
 */
using FenlaRex.Compositor;

namespace FenlaRex.Helpers;

/// <summary>子画面拖拽 = 裁剪</summary>
internal static class SourceCropHelper
{
    /// <summary>
    /// Floor for the item's width and height on the canvas.
    /// </summary>
    private const double MinSize = 20;
    /// <summary>可见比例下限，避免裁成 0</summary>
    private const double MinVisible = 0.05;

    /// <summary>
    /// Crop fractions count from each side of the full source. Example: width 200 with crops L 0, R
    /// 0.5 shows half the source, so the full source spans 400 units. ResizeW with dx 40 then sets
    /// left to 0.1, width becomes 160 and X moves by 40, leaving the right edge in place.
    /// </summary>
    public static void ApplyCrop(
        SourceItem source,
        DragResizeMode mode,
        double origX,
        double origY,
        double origW,
        double origH,
        double origCropL,
        double origCropT,
        double origCropR,
        double origCropB,
        double dx,
        double dy)
    {
        if (!source.SupportsCrop || origW < 1 || origH < 1)
            return;

        var origVisW = Math.Max(MinVisible, 1 - origCropL - origCropR);
        var origVisH = Math.Max(MinVisible, 1 - origCropT - origCropB);
        var scaleX = origW / origVisW;
        var scaleY = origH / origVisH;

        var left = origCropL;
        var top = origCropT;
        var right = origCropR;
        var bottom = origCropB;

        // Left is clamped first and right against the new left, likewise top before bottom; each
        // handle touches at most one side per axis, so only one side of each pair changes.
        if (AffectsLeft(mode))
            left = ClampCropSide(origCropL + dx / scaleX, origCropR);
        if (AffectsRight(mode))
            right = ClampCropSide(origCropR - dx / scaleX, left);
        if (AffectsTop(mode))
            top = ClampCropSide(origCropT + dy / scaleY, origCropB);
        if (AffectsBottom(mode))
            bottom = ClampCropSide(origCropB - dy / scaleY, top);

        var newVisW = Math.Max(MinVisible, 1 - left - right);
        var newVisH = Math.Max(MinVisible, 1 - top - bottom);
        var newW = Math.Max(MinSize, scaleX * newVisW);
        var newH = Math.Max(MinSize, scaleY * newVisH);

        var newX = origX + (left - origCropL) * scaleX;
        var newY = origY + (top - origCropT) * scaleY;

        source.SetCrop(left, top, right, bottom);
        source.X = newX;
        source.Y = newY;
        source.SetSize(newW, newH);
    }

    /// <summary>
    /// Limits one side to [0, 0.95 - opposite] so at least 5% stays visible; a negative opposite
    /// counts as 0, and an opposite above 0.95 pins this side at 0.
    /// </summary>
    private static double ClampCropSide(double value, double opposite)
    {
        var maxSide = Math.Max(0, 0.95 - Math.Max(0, opposite));
        return Math.Clamp(value, 0, maxSide);
    }

    private static bool AffectsLeft(DragResizeMode mode) =>
        mode is DragResizeMode.ResizeW or DragResizeMode.ResizeNW or DragResizeMode.ResizeSW;

    private static bool AffectsRight(DragResizeMode mode) =>
        mode is DragResizeMode.ResizeE or DragResizeMode.ResizeNE or DragResizeMode.ResizeSE;

    private static bool AffectsTop(DragResizeMode mode) =>
        mode is DragResizeMode.ResizeN or DragResizeMode.ResizeNW or DragResizeMode.ResizeNE;

    private static bool AffectsBottom(DragResizeMode mode) =>
        mode is DragResizeMode.ResizeS or DragResizeMode.ResizeSE or DragResizeMode.ResizeSW;
}
