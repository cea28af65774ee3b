/*
 * Renders a text label into a BGRA bitmap that serves both as the output frame and as the preview
 * image. Each styling property change calls QueueRasterize, which marks the raster dirty and runs
 * Rasterize on the dispatcher thread, or inline when there is no application dispatcher. Rasterize
 * swaps in the new pixels, preview bitmap and size together under _rasterLock. CopyBgraFrame and
 * Render only read that cache, and Render falls back to vector text until a raster exists.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;

namespace FenlaRex.Compositor;

/// <summary>文字画面源。</summary>
public partial class TextSource : SourceItem
{
    [ObservableProperty]
    private string _text = Localization.I18n.T("Source.Text");

    [ObservableProperty]
    private double _fontSize = 36;

    [ObservableProperty]
    private string _fontColor = "#FFFFFF";

    [ObservableProperty]
    private string _bgColor = "#00000000";

    [ObservableProperty]
    private bool _bold;

    public TextSource() : base(SourceType.Text, Localization.I18n.T("Source.Text"))
    {
        // Default position for a new text item; rasterization is queued at once so a first frame
        // exists without waiting for a property change.
        X = 20;
        Y = 20;
        QueueRasterize();
    }

    public override bool HasPerPixelAlpha => true;

    private readonly object _rasterLock = new();

    /// <summary>仅在变更时重栅格化，避免每帧 RenderTargetBitmap。</summary>
    private volatile bool _rasterDirty = true;

    public override bool CopyBgraFrame(ref byte[]? buffer, out int width, out int height)
    {
        // Off the dispatcher thread the re-render is only posted, so this call usually returns the
        // previous cached pixels; any exception while scheduling is swallowed.
        if (_rasterDirty)
        {
            try
            {
                var d = Application.Current?.Dispatcher;
                if (d != null && !d.CheckAccess())
                    d.BeginInvoke(new Action(Rasterize), DispatcherPriority.Background);
                else
                    Rasterize();
            }
            catch { }
        }
        lock (_rasterLock)
        {
            if (_bgraCache == null || _bgraWidth <= 0 || _bgraHeight <= 0)
            {
                width = height = 0;
                return false;
            }
            width = _bgraWidth;
            height = _bgraHeight;
            var len = width * height * 4;
            if (buffer == null || buffer.Length < len)
                buffer = new byte[len];
            Buffer.BlockCopy(_bgraCache, 0, buffer, 0, len);
            return true;
        }
    }

    private byte[]? _bgraCache;

    /// <summary>预栅格化位图，供预览渲染。</summary>
    private WriteableBitmap? _previewBitmap;

    private int _bgraWidth;
    private int _bgraHeight;

    private FormattedText CreateFormattedText()
    {
        var weight = Bold ? FontWeights.Bold : FontWeights.Normal;
        Color fg;
        try
        {
            fg = (Color)ColorConverter.ConvertFromString(FontColor)!;
        }
        catch
        {
            fg = Colors.White;
        }
        return new FormattedText(
            Text ?? "",
            System.Globalization.CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight,
            new Typeface(new FontFamily("Microsoft YaHei"), FontStyles.Normal, weight, FontStretches.Normal),
            FontSize,
            new SolidColorBrush(fg),
            96);
    }

    public override Rect GetBounds(Rect canvasRect)
    {
        // Empty text gets a placeholder 50 wide and FontSize+4 high, for example 40 at the default
        // size of 36.
        if (string.IsNullOrEmpty(Text))
            return new Rect(X, Y, 50, FontSize + 4);

        // 优先使用栅格化结果的实际尺寸
        lock (_rasterLock)
        {
            if (_bgraWidth > 0 && _bgraHeight > 0)
                return new Rect(X, Y, _bgraWidth, _bgraHeight);
        }

        // Before the first raster exists, the size is computed the same way Rasterize does, so the
        // bounds do not jump once it finishes.
        var ft = CreateFormattedText();
        return new Rect(X, Y, Math.Ceiling(ft.Width) + 8, Math.Ceiling(ft.Height) + 4);
    }

    public override void Render(DrawingContext dc, Rect canvasRect)
    {
        if (string.IsNullOrEmpty(Text))
            return;

        // 优先使用预栅格化 BGRA 位图（与输出数据一致）
        WriteableBitmap? bmp;
        int bw, bh;
        lock (_rasterLock)
        {
            bmp = _previewBitmap;
            bw = _bgraWidth;
            bh = _bgraHeight;
        }
        if (bmp != null && bw > 0 && bh > 0)
        {
            // Drawn at the raster's own pixel size; Width and Height play no part here.
            dc.DrawImage(bmp, new Rect(X, Y, bw, bh));
            return;
        }

        // 回退：DrawingContext 矢量绘制（栅格化尚未就绪时）
        var ft = CreateFormattedText();
        Color bg;
        try
        {
            bg = (Color)ColorConverter.ConvertFromString(BgColor)!;
        }
        catch
        {
            bg = Colors.Transparent;
        }

        // Fully transparent backgrounds, such as the default "#00000000", skip the rectangle.
        if (bg.A > 0)
        {
            var bgRect = new Rect(X, Y, ft.Width + 8, ft.Height + 4);
            dc.DrawRectangle(new SolidColorBrush(bg), null, bgRect);
        }

        // The 4,2 offset splits the +8 and +4 margins evenly around the text.
        dc.DrawText(ft, new Point(X + 4, Y + 2));
    }

    /// <summary>排队一次栅格化请求，确保在 UI 线程执行。</summary>
    private void QueueRasterize()
    {
        _rasterDirty = true;
        var d = Application.Current?.Dispatcher;
        if (d == null)
        {
            Rasterize();
            return;
        }
        // On the dispatcher thread Rasterize runs inline, so the cache is already updated when
        // QueueRasterize returns.
        if (d.CheckAccess())
            Rasterize();
        else
            d.BeginInvoke(new Action(Rasterize), DispatcherPriority.Background);
    }

    private void Rasterize()
    {
        // Empty text clears the cache, so CopyBgraFrame reports no frame and Render draws nothing.
        if (string.IsNullOrEmpty(Text))
        {
            lock (_rasterLock)
            {
                _bgraCache = null;
                _previewBitmap = null;
                _bgraWidth = 0;
                _bgraHeight = 0;
                _rasterDirty = false;
            }
            return;
        }

        // On any failure the old cache stays in place and the dirty flag stays set, so the next
        // CopyBgraFrame retries.
        try
        {
            var ft = CreateFormattedText();
            // 尺寸 = FormattedText 宽 + 边距，与 GetBounds 一致
            int w = Math.Max(1, (int)Math.Ceiling(ft.Width) + 8);
            int h = Math.Max(1, (int)Math.Ceiling(ft.Height) + 4);

            // 用 DrawingVisual 渲染（无需 UIElement 在视觉树中挂载）
            var drawing = new DrawingVisual();
            using (var dc = drawing.RenderOpen())
            {
                Color bg;
                try { bg = (Color)ColorConverter.ConvertFromString(BgColor)!; }
                catch { bg = Colors.Transparent; }
                if (bg.A > 0)
                    dc.DrawRectangle(new SolidColorBrush(bg), null, new Rect(0, 0, w, h));
                dc.DrawText(ft, new Point(4, 2));
            }

            // The render target is premultiplied Pbgra32, and converting it to Bgra32 gives
            // straight alpha, the same format the cache and the preview bitmap use.
            var rtb = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
            rtb.Render(drawing);
            var bmp32 = new FormatConvertedBitmap(rtb, PixelFormats.Bgra32, null, 0);
            bmp32.Freeze();

            // 仅抓取 BGRA 像素
            var pixels = new byte[w * h * 4];
            bmp32.CopyPixels(pixels, w * 4, 0);

            // 构建预览用 WriteableBitmap
            var wb = new WriteableBitmap(w, h, 96, 96, PixelFormats.Bgra32, null);
            wb.WritePixels(new Int32Rect(0, 0, w, h), pixels, w * 4, 0);
            // Frozen so that Render can draw it from whichever thread reads the field.
            wb.Freeze();

            // All four fields change together under the lock, so readers never pair new pixels
            // with an old size.
            lock (_rasterLock)
            {
                _bgraCache = pixels;
                _previewBitmap = wb;
                _bgraWidth = w;
                _bgraHeight = h;
                _rasterDirty = false;
            }
        }
        catch
        {
            // 失败时保留 dirty，下次取帧时重试
            _rasterDirty = true;
        }
    }

    partial void OnTextChanged(string value) => QueueRasterize();
    partial void OnFontSizeChanged(double value)
    {
        // Clamps to 18–200: setting 10 assigns 18, which re-enters this handler with an in-range
        // value and rasterizes once, while setting 36 rasterizes directly.
        var sz = Math.Clamp(value, 18, 200);
        if (Math.Abs(sz - value) > 0.01)
        {
            FontSize = sz;
            // Clamp 赋值会再次进入本方法，第二次栅格化即可
            return;
        }
        QueueRasterize();
    }
    partial void OnFontColorChanged(string value) => QueueRasterize();
    partial void OnBgColorChanged(string value) => QueueRasterize();
    partial void OnBoldChanged(bool value) => QueueRasterize();
}
