/*
 * Draws meeting-grid tiles in two ways: with a WPF DrawingContext for the on-screen preview, and
 * straight into an OpenCV BGRA Mat canvas for the composited output. RefreshChrome uses WPF
 * rendering to turn each source's name bar and avatar placeholder into BGRA byte arrays, which it
 * caches on the source's MeetingChrome. The Mat-side blits then copy those bytes, so the per-frame
 * path never touches WPF objects. Both paths fit video inside its cell with aspect kept by
 * ContainRect, after an optional crop taken from the source's content UV range, and fall back to
 * the avatar placeholder when the camera is off or no frame exists.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using OpenCvSharp;
using FenlaRex.Localization;
using Point = System.Windows.Point;
using Rect = System.Windows.Rect;

namespace FenlaRex.Compositor;

/// <summary>
/// 会议格子手绘：深灰底 + 空位占位；名字条预渲染到正式画布；
/// 头像/关麦占位缓存为小位图 BLIT（不与视频 UI 线程前台竞争）。
/// </summary>
public static class MeetingTileRenderer
{
    /// <summary>
    /// These colors serve both paths; the Mat path writes them as B, G, R, A because the canvas is
    /// BGRA.
    /// </summary>
    public static readonly System.Windows.Media.Color CanvasColor = System.Windows.Media.Color.FromRgb(0x08, 0x08, 0x0E);
    public static readonly System.Windows.Media.Color CellColor    = System.Windows.Media.Color.FromRgb(0x2A, 0x2A, 0x36);
    public static readonly System.Windows.Media.Color BorderColor  = System.Windows.Media.Color.FromRgb(0x5A, 0x5A, 0x70);
    public static readonly System.Windows.Media.Color NameBarColor = System.Windows.Media.Color.FromRgb(0x16, 0x16, 0x1E);
    public static readonly System.Windows.Media.Color CaptionColor = System.Windows.Media.Color.FromRgb(0xAA, 0xAA, 0xB8);

    /// <summary>
    /// Frozen brushes are immutable, so one static instance can be shared by every draw call and
    /// thread.
    /// </summary>
    private static readonly SolidColorBrush CellBrush    = Freeze(CellColor);
    private static readonly SolidColorBrush CanvasBrush  = Freeze(CanvasColor);
    private static readonly SolidColorBrush NameShadowBrush = Freeze(System.Windows.Media.Color.FromArgb(0xA0, 0x00, 0x00, 0x00));
    private static readonly SolidColorBrush BorderBrush  = Freeze(BorderColor);
    private static readonly SolidColorBrush WhiteBrush   = Freeze(System.Windows.Media.Colors.White);
    private static readonly SolidColorBrush CaptionBrush = Freeze(CaptionColor);
    private static readonly Pen CellPen = FreezePen(BorderBrush, 2);

    private static readonly Typeface TitleFace = new(
        new System.Windows.Media.FontFamily("Microsoft YaHei UI"),
        FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);
    private static readonly Typeface CaptionFace = new(
        new System.Windows.Media.FontFamily("Microsoft YaHei UI"),
        FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);

    /// <summary>
    /// ColorFor picks one of these eight entries by hashing the label, so each label keeps the same
    /// avatar color.
    /// </summary>
    private static readonly System.Windows.Media.Color[] AvatarPalette =
    {
        System.Windows.Media.Color.FromRgb(0x3D, 0x7E, 0xFF),
        System.Windows.Media.Color.FromRgb(0x13, 0xC2, 0xC2),
        System.Windows.Media.Color.FromRgb(0x52, 0xC4, 0x1A),
        System.Windows.Media.Color.FromRgb(0xFA, 0xAD, 0x14),
        System.Windows.Media.Color.FromRgb(0xF7, 0x59, 0xAB),
        System.Windows.Media.Color.FromRgb(0x72, 0x2E, 0xD1),
        System.Windows.Media.Color.FromRgb(0xFA, 0x54, 0x1C),
        System.Windows.Media.Color.FromRgb(0x2F, 0x54, 0xEB),
    };

    public const double CornerRadius = 14;
    /// <summary>
    /// Part of the RefreshChrome cache key: a cached MeetingChrome whose Rev differs is rebuilt, so
    /// raising this value forces every source to rasterize again.
    /// </summary>
    private const int ChromeRev = 5;

    /// <summary>多人会议无设备时，格子之外的整片背景（预览/录制/虚拟摄像头同一张会议画布）。</summary>
    public static void DrawCanvasBackground(DrawingContext dc, Rect canvasRect)
    {
        dc.DrawRectangle(CanvasBrush, null, canvasRect);
    }

    public static void DrawEmptyCell(DrawingContext dc, Rect cell)
    {
        // Cells under 2 px in either direction draw nothing.
        if (cell.Width < 2 || cell.Height < 2)
        {
            return;
        }
        dc.DrawRoundedRectangle(CellBrush, CellPen, cell, CornerRadius, CornerRadius);
    }

    public static void FillCanvas(Mat canvas)
    {
        // Alpha is 255 so the whole canvas starts opaque; the null mask fills every pixel.
        canvas.SetTo(new Scalar(CanvasColor.B, CanvasColor.G, CanvasColor.R, 255), null);
    }

    public static void FillEmptyCell(Mat canvas, Rect cell)
    {
        FillRect(canvas, cell, CellColor);
    }

    /// <summary>等比 contain 到格子内(黑边由画布底色呈现)。</summary>
    public static Rect ContainRect(Rect cell, double contentW, double contentH)
    {
        // Degenerate cell or content returns the cell itself, which stretches the content to fill
        // it.
        if (cell.Width < 1 || cell.Height < 1 || contentW < 1 || contentH < 1)
        {
            return cell;
        }
        // Example: cell 400×300, content 1920×1080 gives scale min(0.208, 0.278) = 0.208, size
        // 400×225, and a vertical offset of (300−225)/2 = 37.5.
        double scale = Math.Min(cell.Width / contentW, cell.Height / contentH);
        double w = contentW * scale;
        double h = contentH * scale;
        return new Rect(cell.X + (cell.Width - w) / 2, cell.Y + (cell.Height - h) / 2, w, h);
    }

    public static double NameFontSize(double cellW, double cellH)
    {
        // Font is 6.5% of the shorter side clamped to 18..36; a 480×270 cell gives 17.55, so 18,
        // and a 1920×1080 cell gives 70.2, so 36.
        return Math.Clamp(Math.Min(cellW, cellH) * 0.065, 18, 36);
    }

    public static int NameOverlayHeight(double cellW, double cellH)
    {
        double font = NameFontSize(cellW, cellH);
        // The bar is the font size plus 18 px, at least 32; a font of 18 gives a 36 px bar.
        return Math.Max(32, (int)Math.Round(font + 18));
    }

    private static void DrawNameOverlay(DrawingContext dc, Rect box, string label, double fontSize)
    {
        // A blank label falls back to a fixed default caption.
        string text = string.IsNullOrWhiteSpace(label) ? "连麦用户" : label;
        // Text is limited to one line of the box width minus 24 (12 px each side, at least 8) and
        // trimmed with an ellipsis.
        var ft = new FormattedText(
            text,
            CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight,
            TitleFace,
            fontSize,
            WhiteBrush,
            1.0)
        {
            MaxTextWidth = Math.Max(8, box.Width - 24),
            MaxLineCount = 1,
            Trimming = TextTrimming.CharacterEllipsis
        };
        // Same text in translucent black, drawn 1 px down and right before the white text so the
        // name stays readable on bright video.
        var shadow = new FormattedText(
            text,
            CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight,
            TitleFace,
            fontSize,
            NameShadowBrush,
            1.0)
        {
            MaxTextWidth = Math.Max(8, box.Width - 24),
            MaxLineCount = 1,
            Trimming = TextTrimming.CharacterEllipsis
        };
        double x = box.X + 12;
        // The baseline sits 10 px above the bottom of the box.
        double y = box.Y + box.Height - ft.Height - 10;
        dc.DrawText(shadow, new Point(x + 1, y + 1));
        dc.DrawText(ft, new Point(x, y));
    }

    public static void DrawPreview(DrawingContext dc, Rect cell, SourceItem source, ImageSource? video, int videoW, int videoH)
    {
        if (cell.Width < 2 || cell.Height < 2)
        {
            return;
        }
        // Clipping to the rounded cell makes video corners follow the cell's rounding; it must be
        // matched by the Pop at the end.
        var clip = new RectangleGeometry(cell, CornerRadius, CornerRadius);
        dc.PushClip(clip);
        dc.DrawRoundedRectangle(CellBrush, CellPen, cell, CornerRadius, CornerRadius);
        if (!source.CameraOff && video is not null && videoW > 0 && videoH > 0)
        {
            // The content UV range gives the visible part of the frame; its pixel size (at least
            // 1) sets the aspect used by ContainRect.
            source.GetContentUv(out double u0, out double v0, out double u1, out double v1);
            double cw = Math.Max(1, videoW * (u1 - u0));
            double ch = Math.Max(1, videoH * (v1 - v0));
            Rect dest = ContainRect(cell, cw, ch);
            // With a crop, the brush Viewbox selects the UV region in relative units and Fill
            // stretches it into dest, which already has the crop's aspect, so the image keeps its
            // proportions.
            if (source.HasCrop)
            {
                var brush = new ImageBrush(video)
                {
                    Viewbox = new Rect(u0, v0, Math.Max(0.01, u1 - u0), Math.Max(0.01, v1 - v0)),
                    ViewboxUnits = BrushMappingMode.RelativeToBoundingBox,
                    Stretch = Stretch.Fill,
                };
                dc.DrawRectangle(brush, null, dest);
            }
            else
            {
                dc.DrawImage(video, dest);
            }
        }
        else
        {
            // Reached when the camera is off or no usable frame was passed.
            DrawPlaceholderPreview(dc, cell, source.OverlayLabel, source.CameraOff);
        }
        dc.Pop();
    }

    public static void RefreshChrome(SourceItem source)
    {
        // Tile size is measured against a fixed 1920×1080 canvas rect and rounded to whole pixels,
        // at least 2.
        Rect bounds = source.GetBounds(new Rect(0, 0, 1920, 1080));
        int cw = Math.Max(2, (int)Math.Round(bounds.Width));
        int ch = Math.Max(2, (int)Math.Round(bounds.Height));
        string label = string.IsNullOrWhiteSpace(source.OverlayLabel) ? source.Name : source.OverlayLabel;
        var chrome = source.MeetingChrome;
        // The cached chrome is reused only if revision, size, label and camera state all match;
        // any change rebuilds both bitmaps.
        if (chrome is not null
            && chrome.Rev == ChromeRev
            && chrome.CellW == cw
            && chrome.CellH == ch
            && chrome.Label == label
            && chrome.CameraOff == source.CameraOff)
        {
            return;
        }
        double nameFont = NameFontSize(cw, ch);
        int nameBarH = NameOverlayHeight(cw, ch);
        // The name bar is rasterized at the full cell width so BlitName can place it at the cell's
        // left edge.
        var (nameBgra, nameW, nameH) = Rasterize(cw, nameBarH, dc =>
        {
            DrawNameOverlay(dc, new Rect(0, 0, cw, nameBarH), label, nameFont);
        });

        // Example for 480×270: avatarD = round(270·0.28) = 76 (clamped to 64..220), phH = 124 with
        // the camera off or 92 otherwise, and phW = max(92, min(480, 420)) = 420.
        int avatarD = Math.Clamp((int)Math.Round(Math.Min(cw, ch) * 0.28), 64, 220);
        int phH = avatarD + (source.CameraOff ? 48 : 16);
        int phW = Math.Max(avatarD + 16, Math.Min(cw, 420));
        var (phBgra, phW2, phH2) = Rasterize(phW, phH, dc =>
        {
            // Filling with the cell color first makes the placeholder fully opaque, so BlitTile
            // can copy it with BlitOpaque instead of blending.
            dc.DrawRectangle(CellBrush, null, new Rect(0, 0, phW, phH));
            DrawPlaceholderPreview(dc, new Rect(0, 0, phW, phH), label, source.CameraOff);
        });
        // A new chrome object replaces the old one whole; BlitTile and BlitName only read it.
        source.MeetingChrome = new MeetingTileChrome
        {
            CellW = cw, CellH = ch, Label = label, CameraOff = source.CameraOff,
            NameBarBgra = nameBgra, NameBarW = nameW, NameBarH = nameH,
            PlaceholderBgra = phBgra, PlaceholderW = phW2, PlaceholderH = phH2,
            Rev = ChromeRev,
        };
    }

    /// <summary>视频 BLIT（热路径）。</summary>
    public static void BlitTile(Mat canvas, SourceItem source, Rect cell, Mat? video, int videoW, int videoH)
    {
        if (cell.Width < 2 || cell.Height < 2)
        {
            return;
        }
        // 格子底色直接 memcpy，避免每格分配「空心 Rect 矩阵」给 SetTo 按掩码复制（CPU 很重）。
        FillRect(canvas, cell, CellColor);
        // The video branch returns, so the placeholder is drawn only when the camera is off or no
        // frame exists.
        if (!source.CameraOff && video is not null && videoW > 0 && videoH > 0)
        {
            BlitContained(canvas, video, videoW, videoH, cell, source);
            return;
        }
        var chrome = source.MeetingChrome;
        // Without cached chrome the cell stays plain cell color.
        if (chrome is not null)
        {
            // The placeholder is centered on the cell; offsets can be negative, and
            // CopyMatToCanvas clips only against the canvas edges.
            int px = (int)Math.Round(cell.X + (cell.Width - chrome.PlaceholderW) / 2);
            int py = (int)Math.Round(cell.Y + (cell.Height - chrome.PlaceholderH) / 2);
            BlitOpaque(canvas, chrome.PlaceholderBgra, chrome.PlaceholderW, chrome.PlaceholderH, px, py);
        }
    }

    /// <summary>名字条（预渲染 BGRA BLIT）。</summary>
    public static void BlitName(Mat canvas, SourceItem source, Rect cell)
    {
        var chrome = source.MeetingChrome;
        if (chrome is null || chrome.NameBarW <= 0 || chrome.NameBarH <= 0)
        {
            return;
        }
        int dx = (int)Math.Round(cell.X);
        // The bar is bottom-aligned to the cell and starts at its left edge.
        int dy = (int)Math.Round(cell.Y + cell.Height - chrome.NameBarH);
        // RenderTargetBitmap output is premultiplied, so the bar is blended, which keeps the video
        // visible around the text.
        BlitPremultiplied(canvas, chrome.NameBarBgra, chrome.NameBarW, chrome.NameBarH, dx, dy);
    }

    private static void DrawPlaceholderPreview(DrawingContext dc, Rect area, string label, bool cameraOff)
    {
        // Circle diameter is 36% of the shorter side clamped to 56..200, and the center is raised
        // 10 px to leave room for the caption.
        double d = Math.Clamp(Math.Min(area.Width, area.Height) * 0.36, 56, 200);
        var center = new Point(area.X + area.Width / 2, area.Y + area.Height / 2 - 10);
        // The avatar brush is built and frozen on every call, with its color taken from the label
        // hash.
        SolidColorBrush avatarBrush = Freeze(ColorFor(label));
        dc.DrawEllipse(avatarBrush, null, center, d / 2, d / 2);
        var letter = new FormattedText(
            Initial(label),
            CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight,
            TitleFace,
            d * 0.42,
            WhiteBrush,
            1.0);
        dc.DrawText(letter, new Point(center.X - letter.Width / 2, center.Y - letter.Height / 2));
        // The caption below the circle appears only when the camera is off.
        if (!cameraOff)
        {
            return;
        }
        double fontSize = Math.Clamp(d * 0.26, 18, 30);
        var cap = new FormattedText(
            I18n.T("Source.CameraOff"),
            CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight,
            CaptionFace,
            fontSize,
            CaptionBrush,
            1.0);
        // The caption is centered horizontally, 10 px below the circle.
        dc.DrawText(cap, new Point(center.X - cap.Width / 2, center.Y + d / 2 + 10));
    }

    private static void BlitContained(Mat canvas, Mat video, int sw, int sh, Rect cell, SourceItem source)
    {
        Mat? cropped = null;
        try
        {
            Mat src = video;
            int w = sw;
            int h = sh;
            // Example: sw = 1920, u0 = 0.25, u1 = 0.75 gives x0 = 480, x1 = 1440, w = 960; the
            // clamps keep the region inside the frame and at least 1 px wide and tall.
            if (source.HasCrop && sw > 1 && sh > 1)
            {
                source.GetContentUv(out double u0, out double v0, out double u1, out double v1);
                int x0 = Math.Clamp((int)Math.Floor(u0 * sw), 0, sw - 1);
                int y0 = Math.Clamp((int)Math.Floor(v0 * sh), 0, sh - 1);
                int x1 = Math.Clamp((int)Math.Ceiling(u1 * sw), x0 + 1, sw);
                int y1 = Math.Clamp((int)Math.Ceiling(v1 * sh), y0 + 1, sh);
                w = x1 - x0;
                h = y1 - y0;
                // This Mat is an ROI header over the video's pixels; the finally block releases
                // only the header.
                cropped = new Mat(video, new OpenCvSharp.Rect(x0, y0, w, h));
                src = cropped;
            }
            Rect dest = ContainRect(cell, w, h);
            int dx = (int)Math.Round(dest.X);
            int dy = (int)Math.Round(dest.Y);
            int dw = Math.Max(1, (int)Math.Round(dest.Width));
            int dh = Math.Max(1, (int)Math.Round(dest.Height));
            using var resized = new Mat();
            // Shrinking in either direction selects Area, otherwise Lanczos4.
            InterpolationFlags interp = (dw < w || dh < h)
                ? InterpolationFlags.Area      // 缩小：AREA 抑制邻近采样高光闪烁（同源相机多次 Resize）
                : InterpolationFlags.Lanczos4; // 放大：Lanczos4 保持锐度
            Cv2.Resize(src, resized, new OpenCvSharp.Size(dw, dh), 0, 0, interp);
            CopyMatToCanvas(canvas, resized, dx, dy);
        }
        finally
        {
            cropped?.Dispose();
        }
    }

    /// <summary>不透明内容（整格填满）直接 memcpy。</summary>
    private static void FillRect(Mat canvas, Rect cell, System.Windows.Media.Color color)
    {
        // Floor and ceiling widen the rect to whole pixels so fractional cell edges are fully
        // covered.
        int x = (int)Math.Floor(cell.X);
        int y = (int)Math.Floor(cell.Y);
        int w = Math.Max(1, (int)Math.Ceiling(cell.X + cell.Width) - x);
        int h = Math.Max(1, (int)Math.Ceiling(cell.Y + cell.Height) - y);
        if (!Clip(canvas, ref x, ref y, ref w, ref h))
        {
            return;
        }
        using var roi = new Mat(canvas, new OpenCvSharp.Rect(x, y, w, h));
        // SetTo on the ROI writes straight into the canvas memory.
        roi.SetTo(new Scalar(color.B, color.G, color.R, 255), null);
    }

    private static void BlitOpaque(Mat canvas, byte[] bgra, int w, int h, int dx, int dy)
    {
        // A byte array shorter than w·h·4 is ignored rather than read past its end.
        if (w <= 0 || h <= 0 || bgra.Length < w * h * 4)
        {
            return;
        }
        using var src = new Mat(h, w, MatType.CV_8UC4);
        // A freshly allocated Mat is continuous, so one flat copy fills it row by row.
        Marshal.Copy(bgra, 0, src.Data, w * h * 4);
        CopyMatToCanvas(canvas, src, dx, dy);
    }

    /// <summary>预乘 BGRA 按 alpha 叠加到画布，透明像素保持背景不变。</summary>
    private static unsafe void BlitPremultiplied(Mat canvas, byte[] bgra, int srcW, int srcH, int dx, int dy)
    {
        if (srcW <= 0 || srcH <= 0 || bgra.Length < srcW * srcH * 4)
        {
            return;
        }
        // Clipping moves the source start and shrinks the copy so only the part inside the canvas
        // is touched.
        int srcStride = srcW * 4;
        int sx0 = 0, sy0 = 0, w = srcW, h = srcH;
        if (dx < 0) { sx0 = -dx; w -= sx0; dx = 0; }
        if (dy < 0) { sy0 = -dy; h -= sy0; dy = 0; }
        if (dx + w > canvas.Width) { w = canvas.Width - dx; }
        if (dy + h > canvas.Height) { h = canvas.Height - dy; }
        if (w <= 0 || h <= 0)
        {
            return;
        }
        // Pixels are addressed directly, which assumes an 8-bit 4-channel canvas; Step gives the
        // real row pitch.
        byte* dst0 = (byte*)canvas.Data.ToPointer();
        int dstStep = (int)canvas.Step();
        fixed (byte* sp = bgra)
        {
            for (int row = 0; row < h; row++)
            {
                byte* s = sp + (sy0 + row) * srcStride + sx0 * 4;
                byte* d = dst0 + (dy + row) * dstStep + dx * 4;
                for (int col = 0; col < w; col++)
                {
                    int a = s[3];
                    if (a == 0)
                    {
                        // 透明不改背景
                    }
                    else if (a >= 255)
                    {
                        d[0] = s[0]; d[1] = s[1]; d[2] = s[2]; d[3] = 255;
                    }
                    else
                    {
                        // Premultiplied "over": d = s + d·(255−a)/255. Example: a = 128, s = 100,
                        // d = 200 gives 200·127/255 = 99, so 199.
                        int inv = 255 - a;
                        d[0] = (byte)(s[0] + d[0] * inv / 255);
                        d[1] = (byte)(s[1] + d[1] * inv / 255);
                        d[2] = (byte)(s[2] + d[2] * inv / 255);
                        // Canvas alpha is always set opaque after blending.
                        d[3] = 255;
                    }
                    s += 4;
                    d += 4;
                }
            }
        }
    }

    private static void CopyMatToCanvas(Mat canvas, Mat src, int dx, int dy)
    {
        int sw = src.Width;
        int sh = src.Height;
        int sx = 0, sy = 0;
        // Same clipping as BlitPremultiplied; both ROIs cover the same visible width and height.
        if (dx < 0) { sx = -dx; sw -= sx; dx = 0; }
        if (dy < 0) { sy = -dy; sh -= sy; dy = 0; }
        if (dx + sw > canvas.Width) { sw = canvas.Width - dx; }
        if (dy + sh > canvas.Height) { sh = canvas.Height - dy; }
        if (sw <= 0 || sh <= 0)
        {
            return;
        }
        using var roiSrc = new Mat(src, new OpenCvSharp.Rect(sx, sy, sw, sh));
        using var roiDst = new Mat(canvas, new OpenCvSharp.Rect(dx, dy, sw, sh));
        roiSrc.CopyTo(roiDst);
    }

    private static bool Clip(Mat canvas, ref int x, ref int y, ref int w, ref int h)
    {
        // Negative x or y shrink the width or height by the overhang; a false result means nothing
        // is left to fill.
        if (x < 0) { w += x; x = 0; }
        if (y < 0) { h += y; y = 0; }
        if (x + w > canvas.Width) { w = canvas.Width - x; }
        if (y + h > canvas.Height) { h = canvas.Height - y; }
        return w > 0 && h > 0;
    }

    /// <summary>WPF 不支持后台线程 BitmapImage；在 UI 线程预渲染为 BGRA 字节。</summary>
    private static (byte[] Bgra, int W, int H) Rasterize(int width, int height, Action<DrawingContext> draw)
    {
        // Sizes under 2 are raised to 2.
        width = Math.Max(2, width);
        height = Math.Max(2, height);
        var vis = new DrawingVisual();
        // Ideal layout with grayscale antialiasing keeps text free of subpixel color fringes once
        // it is blitted onto other backgrounds.
        TextOptions.SetTextFormattingMode(vis, TextFormattingMode.Ideal);
        TextOptions.SetTextRenderingMode(vis, TextRenderingMode.Grayscale);
        TextOptions.SetTextHintingMode(vis, TextHintingMode.Fixed);
        using (DrawingContext dc = vis.RenderOpen())
        {
            draw(dc);
        }
        // 96 DPI maps one unit to one pixel; Pbgra32 yields premultiplied BGRA, which
        // BlitPremultiplied expects.
        var rtb = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        RenderOptions.SetBitmapScalingMode(rtb, BitmapScalingMode.HighQuality);
        rtb.Render(vis);
        int stride = width * 4;
        // Rows are packed with no padding, so stride is width·4.
        var px = new byte[stride * height];
        rtb.CopyPixels(px, stride, 0);
        return (px, width, height);
    }

    private static string Initial(string label)
    {
        if (string.IsNullOrWhiteSpace(label))
        {
            return "?";
        }
        // Uses the first UTF-16 character after trimming, in upper case.
        return label.Trim().Substring(0, 1).ToUpperInvariant();
    }

    private static System.Windows.Media.Color ColorFor(string key)
    {
        int hash = 0;
        if (!string.IsNullOrEmpty(key))
        {
            foreach (char ch in key)
            {
                // Multiply-by-31 string hash; unchecked lets it wrap on overflow.
                hash = unchecked(hash * 31 + ch);
            }
        }
        // The uint cast makes the index non-negative even when the hash is negative.
        int idx = (int)((uint)hash % (uint)AvatarPalette.Length);
        return AvatarPalette[idx];
    }

    private static SolidColorBrush Freeze(System.Windows.Media.Color c)
    {
        var b = new SolidColorBrush(c);
        b.Freeze();
        return b;
    }

    private static Pen FreezePen(Brush brush, double thickness)
    {
        var p = new Pen(brush, thickness);
        p.Freeze();
        return p;
    }
}
