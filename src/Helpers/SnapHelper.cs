/*
 * Computes snapping for dragging and resizing a rectangle on a canvas. Callers build candidate
 * lines for each axis with BuildSnapLinesX/Y from the canvas size and the other items' bounds.
 * They then pass these lines to SnapMove or SnapResize, together with weak and strong thresholds
 * and, optionally, the line snapped on the previous step. Each candidate within its threshold gets
 * a normalized score, lowered for strong lines and for that sticky line, and the lowest score
 * wins. Results carry the adjusted rect plus the positions of the lines that were hit, for drawing
 * guides; resize results are never under 20 units on a side.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace FenlaRex.Helpers;

/// <summary>来源拖拽吸附计算</summary>
internal static class SnapHelper
{
    /// <summary>
    /// Screen-pixel distances; CanvasThresholdFromScreen turns such a value into canvas units.
    /// </summary>
    public const double DefaultScreenThresholdPx = 22.0;
    public const double StrongScreenThresholdPx = 40.0;
    /// <summary>
    /// ThresholdFor multiplies the threshold of the line the caller reports as currently snapped by
    /// this factor. An edge therefore stays held until it moves farther away than it took to catch
    /// it; a strong threshold of 40 becomes 70.
    /// </summary>
    public const double StickyReleaseFactor = 1.75;
    /// <summary>
    /// Smallest width and height any resize result may have, in canvas units.
    /// </summary>
    private const double MinSize = 20;

    /// <summary>
    /// Divides by the display scale, floored at 0.05 so a zero or negative scale does not divide by
    /// zero; 22 px at scale 2 gives 11, at scale 0 gives 440.
    /// </summary>
    public static double CanvasThresholdFromScreen(double screenPx, double displayScale) =>
        screenPx / Math.Max(0.05, displayScale);

    /// <summary>
    /// Returns 3 + 3n vertical lines for n rectangles. The canvas left and right edges and every
    /// rect's left and right are strong; the canvas center and rect centers are weak. Duplicates
    /// are kept, and passing the dragged item's own bounds would add lines at its current edges.
    /// </summary>
    public static List<SnapLine> BuildSnapLinesX(IEnumerable<Rect> otherBounds, double canvasWidth)
    {
        var lines = new List<SnapLine>
        {
            new() { Position = 0, IsStrong = true },
            new() { Position = canvasWidth * 0.5, IsStrong = false },
            new() { Position = canvasWidth, IsStrong = true },
        };

        foreach (var rect in otherBounds)
        {
            lines.Add(new SnapLine { Position = rect.Left, IsStrong = true });
            lines.Add(new SnapLine { Position = rect.Left + rect.Width * 0.5, IsStrong = false });
            lines.Add(new SnapLine { Position = rect.Right, IsStrong = true });
        }

        return lines;
    }

    /// <summary>
    /// Horizontal-line counterpart of BuildSnapLinesX, using top, vertical center and bottom.
    /// </summary>
    public static List<SnapLine> BuildSnapLinesY(IEnumerable<Rect> otherBounds, double canvasHeight)
    {
        var lines = new List<SnapLine>
        {
            new() { Position = 0, IsStrong = true },
            new() { Position = canvasHeight * 0.5, IsStrong = false },
            new() { Position = canvasHeight, IsStrong = true },
        };

        foreach (var rect in otherBounds)
        {
            lines.Add(new SnapLine { Position = rect.Top, IsStrong = true });
            lines.Add(new SnapLine { Position = rect.Top + rect.Height * 0.5, IsStrong = false });
            lines.Add(new SnapLine { Position = rect.Bottom, IsStrong = true });
        }

        return lines;
    }

    /// <summary>
    /// Moves the rect without resizing it. Each axis snaps independently by testing its near edge,
    /// center and far edge against every line, and the single best pair gives the offset. For
    /// example, Left 98 within threshold of a strong line at 100 shifts X by +2. Each guide list
    /// gets at most one entry.
    /// </summary>
    public static SnapResult SnapMove(
        Rect rect,
        IReadOnlyList<SnapLine> linesX,
        IReadOnlyList<SnapLine> linesY,
        double weakThreshold,
        double strongThreshold,
        double? stickyLineX = null,
        double? stickyLineY = null)
    {
        var guidesX = new List<double>();
        var guidesY = new List<double>();
        // The center is tested too, so an item can center on a weak center line or on another
        // item's edge.
        var edgesX = new[] { rect.Left, rect.Left + rect.Width * 0.5, rect.Right };
        var edgesY = new[] { rect.Top, rect.Top + rect.Height * 0.5, rect.Bottom };

        var offsetX = FindBestOffset(edgesX, linesX, weakThreshold, strongThreshold, stickyLineX, guidesX);
        var offsetY = FindBestOffset(edgesY, linesY, weakThreshold, strongThreshold, stickyLineY, guidesY);

        return new SnapResult
        {
            Rect = new Rect(rect.X + offsetX, rect.Y + offsetY, rect.Width, rect.Height),
            ActiveGuideLinesX = guidesX,
            ActiveGuideLinesY = guidesY,
        };
    }

    /// <summary>
    /// Snaps only the edges the handle moves. With lockAspect and a positive ratio the work goes to
    /// SnapResizeLocked. Otherwise, including a ratio of 0 or less, each moved edge snaps on its
    /// own axis, so a corner handle may hit both an X and a Y line.
    /// </summary>
    public static SnapResult SnapResize(
        Rect rect,
        DragResizeMode mode,
        IReadOnlyList<SnapLine> linesX,
        IReadOnlyList<SnapLine> linesY,
        double weakThreshold,
        double strongThreshold,
        double aspectRatio,
        bool lockAspect,
        double? stickyLineX = null,
        double? stickyLineY = null)
    {
        if (lockAspect && aspectRatio > 0)
            return SnapResizeLocked(rect, mode, linesX, linesY, weakThreshold, strongThreshold, aspectRatio, stickyLineX, stickyLineY);

        var guidesX = new List<double>();
        var guidesY = new List<double>();
        var result = rect;

        // Each SnapMovingEdge call changes only one axis, so in the corner cases the X and Y calls
        // do not affect each other; modes not listed leave the rect as it came.
        switch (mode)
        {
            case DragResizeMode.ResizeE:
                result = SnapMovingEdgeX(result, result.Right, linesX, weakThreshold, strongThreshold, stickyLineX, guidesX, false);
                break;
            case DragResizeMode.ResizeW:
                result = SnapMovingEdgeX(result, result.Left, linesX, weakThreshold, strongThreshold, stickyLineX, guidesX, true);
                break;
            case DragResizeMode.ResizeS:
                result = SnapMovingEdgeY(result, result.Bottom, linesY, weakThreshold, strongThreshold, stickyLineY, guidesY, false);
                break;
            case DragResizeMode.ResizeN:
                result = SnapMovingEdgeY(result, result.Top, linesY, weakThreshold, strongThreshold, stickyLineY, guidesY, true);
                break;
            case DragResizeMode.ResizeNE:
                result = SnapMovingEdgeY(result, result.Top, linesY, weakThreshold, strongThreshold, stickyLineY, guidesY, true);
                result = SnapMovingEdgeX(result, result.Right, linesX, weakThreshold, strongThreshold, stickyLineX, guidesX, false);
                break;
            case DragResizeMode.ResizeNW:
                result = SnapMovingEdgeY(result, result.Top, linesY, weakThreshold, strongThreshold, stickyLineY, guidesY, true);
                result = SnapMovingEdgeX(result, result.Left, linesX, weakThreshold, strongThreshold, stickyLineX, guidesX, true);
                break;
            case DragResizeMode.ResizeSE:
                result = SnapMovingEdgeX(result, result.Right, linesX, weakThreshold, strongThreshold, stickyLineX, guidesX, false);
                result = SnapMovingEdgeY(result, result.Bottom, linesY, weakThreshold, strongThreshold, stickyLineY, guidesY, false);
                break;
            case DragResizeMode.ResizeSW:
                result = SnapMovingEdgeX(result, result.Left, linesX, weakThreshold, strongThreshold, stickyLineX, guidesX, true);
                result = SnapMovingEdgeY(result, result.Bottom, linesY, weakThreshold, strongThreshold, stickyLineY, guidesY, false);
                break;
        }

        // The incoming rect may already be under 20 on a side that found no line; this grows it
        // back while keeping the handle's opposite side in place.
        result = EnforceMinSize(result, mode);
        return new SnapResult { Rect = result, ActiveGuideLinesX = guidesX, ActiveGuideLinesY = guidesY };
    }

    /// <summary>
    /// For corner handles, compares the best score of the moving X edge with that of the moving Y
    /// edge and snaps only the better axis; the other dimension follows from the ratio, and ties go
    /// to X. When neither edge is near a line, both scores are double.MaxValue and X is chosen. X
    /// then finds nothing, so the rect passes through unchanged apart from the minimum size.
    /// </summary>
    private static SnapResult SnapResizeLocked(
        Rect rect,
        DragResizeMode mode,
        IReadOnlyList<SnapLine> linesX,
        IReadOnlyList<SnapLine> linesY,
        double weakThreshold,
        double strongThreshold,
        double aspectRatio,
        double? stickyLineX,
        double? stickyLineY)
    {
        var guidesX = new List<double>();
        var guidesY = new List<double>();

        // Edge handles set one of these flags and corner handles set both; any other mode sets
        // neither, and only EnforceMinSize runs.
        var hasX = mode is DragResizeMode.ResizeNW or DragResizeMode.ResizeNE or DragResizeMode.ResizeE
            or DragResizeMode.ResizeSE or DragResizeMode.ResizeSW or DragResizeMode.ResizeW;
        var hasY = mode is DragResizeMode.ResizeN or DragResizeMode.ResizeNE or DragResizeMode.ResizeNW
            or DragResizeMode.ResizeS or DragResizeMode.ResizeSE or DragResizeMode.ResizeSW;

        var distX = hasX ? FindClosestLineDistance(GetMovingXEdge(rect, mode), linesX, weakThreshold, strongThreshold, stickyLineX) : double.MaxValue;
        var distY = hasY ? FindClosestLineDistance(GetMovingYEdge(rect, mode), linesY, weakThreshold, strongThreshold, stickyLineY) : double.MaxValue;

        var result = rect;
        if (hasX && hasY)
        {
            if (distX <= distY)
                result = ApplyLockedSnapX(result, mode, linesX, weakThreshold, strongThreshold, stickyLineX, aspectRatio, guidesX);
            else
                result = ApplyLockedSnapY(result, mode, linesY, weakThreshold, strongThreshold, stickyLineY, aspectRatio, guidesY);
        }
        else if (hasX)
        {
            result = ApplyLockedSnapX(result, mode, linesX, weakThreshold, strongThreshold, stickyLineX, aspectRatio, guidesX);
        }
        else if (hasY)
        {
            result = ApplyLockedSnapY(result, mode, linesY, weakThreshold, strongThreshold, stickyLineY, aspectRatio, guidesY);
        }

        result = EnforceMinSize(result, mode);
        return new SnapResult { Rect = result, ActiveGuideLinesX = guidesX, ActiveGuideLinesY = guidesY };
    }

    /// <summary>
    /// Snaps the moving vertical edge and rebuilds the rect from the new width: height = width /
    /// ratio, both floored at 20. The rect is anchored at the side or corner opposite the handle,
    /// and E and W keep the vertical center. Example: rect (0,0,100,50), ResizeE, line at 120,
    /// ratio 2 gives width 120, height 60 and top 0 + (50 - 60) / 2 = -5.
    /// </summary>
    private static Rect ApplyLockedSnapX(
        Rect rect,
        DragResizeMode mode,
        IReadOnlyList<SnapLine> linesX,
        double weakThreshold,
        double strongThreshold,
        double? stickyLine,
        double aspectRatio,
        List<double> guides)
    {
        var snapEdge = GetMovingXEdge(rect, mode);
        if (!TryFindSnapLine(snapEdge, linesX, weakThreshold, strongThreshold, stickyLine, out var linePos))
            return rect;
        // The guide is recorded before the rect is rebuilt, so it marks the line even if the 20
        // floor keeps the edge off it.
        guides.Add(linePos);

        var targetWidth = mode switch
        {
            DragResizeMode.ResizeNE or DragResizeMode.ResizeE or DragResizeMode.ResizeSE => Math.Max(MinSize, linePos - rect.Left),
            DragResizeMode.ResizeNW or DragResizeMode.ResizeSW or DragResizeMode.ResizeW => Math.Max(MinSize, rect.Right - linePos),
            _ => rect.Width,
        };
        var targetHeight = Math.Max(MinSize, targetWidth / aspectRatio);

        return mode switch
        {
            DragResizeMode.ResizeE => new Rect(rect.Left, rect.Top + (rect.Height - targetHeight) * 0.5, targetWidth, targetHeight),
            DragResizeMode.ResizeSE => new Rect(rect.Left, rect.Top, targetWidth, targetHeight),
            DragResizeMode.ResizeNE => new Rect(rect.Left, rect.Bottom - targetHeight, targetWidth, targetHeight),
            DragResizeMode.ResizeW => new Rect(rect.Right - targetWidth, rect.Top + (rect.Height - targetHeight) * 0.5, targetWidth, targetHeight),
            DragResizeMode.ResizeSW => new Rect(rect.Right - targetWidth, rect.Top, targetWidth, targetHeight),
            DragResizeMode.ResizeNW => new Rect(rect.Right - targetWidth, rect.Bottom - targetHeight, targetWidth, targetHeight),
            _ => rect,
        };
    }

    /// <summary>
    /// Vertical counterpart of ApplyLockedSnapX: height comes from the snapped top or bottom, width
    /// = height × ratio, and N and S keep the horizontal center.
    /// </summary>
    private static Rect ApplyLockedSnapY(
        Rect rect,
        DragResizeMode mode,
        IReadOnlyList<SnapLine> linesY,
        double weakThreshold,
        double strongThreshold,
        double? stickyLine,
        double aspectRatio,
        List<double> guides)
    {
        var snapEdge = GetMovingYEdge(rect, mode);
        if (!TryFindSnapLine(snapEdge, linesY, weakThreshold, strongThreshold, stickyLine, out var linePos))
            return rect;
        guides.Add(linePos);

        var targetHeight = mode switch
        {
            DragResizeMode.ResizeN or DragResizeMode.ResizeNE or DragResizeMode.ResizeNW => Math.Max(MinSize, rect.Bottom - linePos),
            DragResizeMode.ResizeS or DragResizeMode.ResizeSE or DragResizeMode.ResizeSW => Math.Max(MinSize, linePos - rect.Top),
            _ => rect.Height,
        };
        var targetWidth = Math.Max(MinSize, targetHeight * aspectRatio);

        return mode switch
        {
            DragResizeMode.ResizeS => new Rect(rect.Left + (rect.Width - targetWidth) * 0.5, rect.Top, targetWidth, targetHeight),
            DragResizeMode.ResizeSE => new Rect(rect.Left, rect.Top, targetWidth, targetHeight),
            DragResizeMode.ResizeSW => new Rect(rect.Right - targetWidth, rect.Top, targetWidth, targetHeight),
            DragResizeMode.ResizeN => new Rect(rect.Left + (rect.Width - targetWidth) * 0.5, rect.Bottom - targetHeight, targetWidth, targetHeight),
            DragResizeMode.ResizeNE => new Rect(rect.Left, rect.Bottom - targetHeight, targetWidth, targetHeight),
            DragResizeMode.ResizeNW => new Rect(rect.Right - targetWidth, rect.Bottom - targetHeight, targetWidth, targetHeight),
            _ => rect,
        };
    }

    /// <summary>
    /// Right for east handles, left for west ones, right otherwise; SnapResizeLocked reads it only
    /// when an X edge moves.
    /// </summary>
    private static double GetMovingXEdge(Rect rect, DragResizeMode mode) => mode switch
    {
        DragResizeMode.ResizeNE or DragResizeMode.ResizeE or DragResizeMode.ResizeSE => rect.Right,
        DragResizeMode.ResizeNW or DragResizeMode.ResizeSW or DragResizeMode.ResizeW => rect.Left,
        _ => rect.Right,
    };

    /// <summary>
    /// Top for north handles, bottom for south ones, bottom otherwise.
    /// </summary>
    private static double GetMovingYEdge(Rect rect, DragResizeMode mode) => mode switch
    {
        DragResizeMode.ResizeN or DragResizeMode.ResizeNE or DragResizeMode.ResizeNW => rect.Top,
        DragResizeMode.ResizeS or DragResizeMode.ResizeSE or DragResizeMode.ResizeSW => rect.Bottom,
        _ => rect.Bottom,
    };

    /// <summary>
    /// Snaps one dragged vertical edge while the opposite edge stays put. With moveLeft the right
    /// edge is fixed: left 10, right 110 and a line at 5 give width 105 at X 5. A line beyond the
    /// right edge floors the width at 20, with X at right - 20.
    /// </summary>
    private static Rect SnapMovingEdgeX(Rect rect, double edge, IReadOnlyList<SnapLine> lines,
        double weakThreshold, double strongThreshold, double? stickyLine, List<double> guides, bool moveLeft)
    {
        if (!TryFindSnapLine(edge, lines, weakThreshold, strongThreshold, stickyLine, out var linePos))
            return rect;
        guides.Add(linePos);
        if (moveLeft)
        {
            var w = Math.Max(MinSize, rect.Right - linePos);
            return new Rect(rect.Right - w, rect.Y, w, rect.Height);
        }

        return new Rect(rect.X, rect.Y, Math.Max(MinSize, linePos - rect.Left), rect.Height);
    }

    /// <summary>
    /// Same for a dragged horizontal edge: moveTop keeps the bottom fixed; otherwise the top is
    /// fixed and height = line - top, floored at 20.
    /// </summary>
    private static Rect SnapMovingEdgeY(Rect rect, double edge, IReadOnlyList<SnapLine> lines,
        double weakThreshold, double strongThreshold, double? stickyLine, List<double> guides, bool moveTop)
    {
        if (!TryFindSnapLine(edge, lines, weakThreshold, strongThreshold, stickyLine, out var linePos))
            return rect;
        guides.Add(linePos);
        if (moveTop)
        {
            var h = Math.Max(MinSize, rect.Bottom - linePos);
            return new Rect(rect.X, rect.Bottom - h, rect.Width, h);
        }

        return new Rect(rect.X, rect.Y, rect.Width, Math.Max(MinSize, linePos - rect.Top));
    }

    /// <summary>
    /// Grows any side under 20 up to 20, pinning the sides the handle does not drag. NW keeps right
    /// and bottom, NE left and bottom, SW right and top, W right, N bottom, and the rest keep the
    /// top-left corner. For example, NW on (50,50,10,10) becomes (40,40,20,20).
    /// </summary>
    private static Rect EnforceMinSize(Rect rect, DragResizeMode mode)
    {
        if (rect.Width >= MinSize && rect.Height >= MinSize)
            return rect;

        var width = Math.Max(MinSize, rect.Width);
        var height = Math.Max(MinSize, rect.Height);
        return mode switch
        {
            DragResizeMode.ResizeNW => new Rect(rect.Right - width, rect.Bottom - height, width, height),
            DragResizeMode.ResizeNE => new Rect(rect.Left, rect.Bottom - height, width, height),
            DragResizeMode.ResizeSW => new Rect(rect.Right - width, rect.Top, width, height),
            DragResizeMode.ResizeW => new Rect(rect.Right - width, rect.Y, width, height),
            DragResizeMode.ResizeN => new Rect(rect.X, rect.Bottom - height, width, height),
            _ => new Rect(rect.X, rect.Y, width, height),
        };
    }

    /// <summary>
    /// Picks the strong or weak threshold by line kind and widens it by StickyReleaseFactor when
    /// the line lies within 0.5 of the sticky position; a weak 22 becomes 38.5.
    /// </summary>
    private static double ThresholdFor(SnapLine line, double weakThreshold, double strongThreshold, double? stickyLine)
    {
        var threshold = line.IsStrong ? strongThreshold : weakThreshold;
        if (stickyLine.HasValue && NearlyEqual(stickyLine.Value, line.Position))
            return threshold * StickyReleaseFactor;
        return threshold;
    }

    /// <summary>
    /// Equality within 0.5 canvas units, used to recognize the sticky line among the candidates.
    /// </summary>
    private static bool NearlyEqual(double a, double b, double eps = 0.5) => Math.Abs(a - b) <= eps;

    private static double FindBestOffset(
        IReadOnlyList<double> edges,
        IReadOnlyList<SnapLine> lines,
        double weakThreshold,
        double strongThreshold,
        double? stickyLine,
        List<double> guides)
    {
        double bestOffset = 0;
        double bestScore = double.MaxValue;
        double matchedLine = 0;
        var matched = false;

        foreach (var line in lines)
        {
            var threshold = ThresholdFor(line, weakThreshold, strongThreshold, stickyLine);
            foreach (var edge in edges)
            {
                var dist = Math.Abs(line.Position - edge);
                if (dist > threshold)
                    continue;

                // Max(1, …) keeps a threshold below 1, including 0, from dividing by zero or
                // inflating the score.
                var score = dist / Math.Max(1, threshold);
                if (line.IsStrong)
                    score *= 0.72;
                if (stickyLine.HasValue && NearlyEqual(stickyLine.Value, line.Position))
                    score *= 0.55;

                // Strict less-than keeps the first pair in list order on ties.
                if (score < bestScore)
                {
                    bestScore = score;
                    bestOffset = line.Position - edge;
                    matchedLine = line.Position;
                    matched = true;
                }
            }
        }

        // Only the winning line becomes a guide, and only when something matched.
        if (matched)
            guides.Add(matchedLine);

        return bestOffset;
    }

    /// <summary>
    /// Returns the lowest normalized score among lines within threshold of one edge, or
    /// double.MaxValue when none qualifies; the value is a score, not a raw distance. The sticky
    /// line gets the widened threshold but not the 0.55 factor. SnapResizeLocked compares these
    /// values between axes.
    /// </summary>
    private static double FindClosestLineDistance(double edge, IReadOnlyList<SnapLine> lines,
        double weakThreshold, double strongThreshold, double? stickyLine)
    {
        var best = double.MaxValue;
        foreach (var line in lines)
        {
            var threshold = ThresholdFor(line, weakThreshold, strongThreshold, stickyLine);
            var dist = Math.Abs(line.Position - edge);
            if (dist > threshold)
                continue;
            var score = dist / Math.Max(1, threshold);
            if (line.IsStrong)
                score *= 0.72;
            if (score < best)
                best = score;
        }

        return best;
    }

    /// <summary>
    /// Single-edge version of the FindBestOffset search: outputs the winning line's position and
    /// reports whether any line was within threshold; linePos is 0 when it returns false.
    /// </summary>
    private static bool TryFindSnapLine(double edge, IReadOnlyList<SnapLine> lines,
        double weakThreshold, double strongThreshold, double? stickyLine, out double linePos)
    {
        linePos = 0;
        var bestScore = double.MaxValue;
        var found = false;
        foreach (var line in lines)
        {
            var threshold = ThresholdFor(line, weakThreshold, strongThreshold, stickyLine);
            var dist = Math.Abs(line.Position - edge);
            if (dist > threshold)
                continue;
            var score = dist / Math.Max(1, threshold);
            if (line.IsStrong)
                score *= 0.72;
            if (stickyLine.HasValue && NearlyEqual(stickyLine.Value, line.Position))
                score *= 0.55;
            if (score < bestScore)
            {
                bestScore = score;
                linePos = line.Position;
                found = true;
            }
        }

        return found;
    }
}
