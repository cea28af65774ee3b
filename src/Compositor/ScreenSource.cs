/*
 * Keeps the latest screen or window capture frame as BGRA bytes under _lock and serves it both as
 * a raw copy through CopyBgraFrame and as a drawn image through Render. UpdateFrame stores each
 * frame and increments _frameVersion. Render re-uploads into its WriteableBitmap only when that
 * version differs from the one last uploaded or the bitmap was recreated. Frames pass through
 * unflipped.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace FenlaRex.Compositor;

/// <summary>屏幕/窗体画面源。</summary>
public class ScreenSource : SourceItem
{
    private byte[]? _frameData;
    private int _frameWidth;
    private int _frameHeight;
    private long _frameVersion;
    /// <summary>
    /// Version last written into _bitmap, where -1 marks the bitmap as stale.
    /// </summary>
    private long _uploadedFrameVersion;
    private WriteableBitmap? _bitmap;
    /// <summary>
    /// Snapshot taken under the lock so WritePixels can run outside it.
    /// </summary>
    private byte[]? _renderCopy;
    private readonly object _lock = new();

    /// <summary>采集源显示名。</summary>
    public string CaptureSourceName { get; set; } = "";

    public ScreenSource() : base(SourceType.Screen, Localization.I18n.T("Source.ScreenShare")) { }

    public bool CaptureIsWindow { get; set; }
    public bool CaptureIsMainScreen { get; set; }

    public override bool RequiresContinuousRender => true;

    public override bool CopyBgraFrame(ref byte[]? buffer, out int width, out int height)
    {
        lock (_lock)
        {
            if (_frameData == null || _frameWidth <= 0 || _frameHeight <= 0)
            {
                width = height = 0;
                return false;
            }
            width = _frameWidth;
            height = _frameHeight;
            var len = width * height * 4;
            // Buffers at least len bytes long are reused as they are, so callers must rely on
            // width and height; for example, a 1920x1080 frame needs 8,294,400 bytes.
            if (buffer == null || buffer.Length < len)
                buffer = new byte[len];
            Buffer.BlockCopy(_frameData, 0, buffer, 0, len);
            return true;
        }
    }

    public override Rect GetBounds(Rect canvasRect)
    {
        if (Width > 0 && Height > 0)
            return new Rect(X, Y, Width, Height);
        return canvasRect;
    }

    public void UpdateFrame(byte[] data, int width, int height)
    {
        lock (_lock)
        {
            var len = width * height * 4;
            if (_frameData == null || _frameData.Length != len)
                _frameData = new byte[len];
            // Math.Min stops the copy at the end of a short data array, and any bytes beyond it
            // keep the previous frame's content.
            Buffer.BlockCopy(data, 0, _frameData, 0, Math.Min(len, data.Length));
            _frameWidth = width;
            _frameHeight = height;
            _frameVersion++;
        }
        // A zero-size frame is stored, so CopyBgraFrame reports no frame, but the native
        // dimensions stay unchanged.
        if (width > 0 && height > 0)
            SetNativeDimensions(width, height);
    }

    public override void Render(DrawingContext dc, Rect canvasRect)
    {
        byte[] imageData;
        int w, h;
        long version;

        lock (_lock)
        {
            if (_frameData == null || _frameWidth <= 0 || _frameHeight <= 0)
            {
                if (MeetingTile)
                    MeetingTileRenderer.DrawPreview(dc, GetBounds(canvasRect), this, null, 0, 0);
                return;
            }
            w = _frameWidth;
            h = _frameHeight;
            version = _frameVersion;
            var len = w * h * 4;
            if (_renderCopy == null || _renderCopy.Length != len)
                _renderCopy = new byte[len];
            if (_uploadedFrameVersion != version)
                Buffer.BlockCopy(_frameData, 0, _renderCopy, 0, len);
            imageData = _renderCopy;
        }

        if (_bitmap == null || _bitmap.PixelWidth != w || _bitmap.PixelHeight != h)
        {
            _bitmap = new WriteableBitmap(w, h, 96, 96, PixelFormats.Bgra32, null);
            // Setting -1 forces the upload below after the bitmap is replaced for a new size.
            _uploadedFrameVersion = -1;
        }

        if (_uploadedFrameVersion != version)
        {
            // A failed WritePixels skips drawing and leaves the version stale, so the next Render
            // retries.
            try
            {
                _bitmap.WritePixels(new Int32Rect(0, 0, w, h), imageData, w * 4, 0);
                _uploadedFrameVersion = version;
            }
            catch { return; }
        }

        var bounds = GetBounds(canvasRect);
        if (MeetingTile)
        {
            MeetingTileRenderer.DrawPreview(dc, bounds, this, _bitmap, w, h);
            return;
        }

        // 1:1 不裁切：像素级采样最近邻，避免 Fant/插值软化边缘
        var nativeUnscaled = !HasCrop && Math.Abs(bounds.Width - w) <= 1.0 && Math.Abs(bounds.Height - h) <= 1.0;
        // Example: with no crop, a 1920x1080 frame drawn into bounds of 1920.6 by 1079.5 counts as
        // unscaled and uses nearest neighbour, while drawing it at 1280x720 switches to
        // high-quality scaling.
        RenderOptions.SetBitmapScalingMode(_bitmap, nativeUnscaled ? BitmapScalingMode.NearestNeighbor : BitmapScalingMode.HighQuality);
        DrawCroppedImage(dc, _bitmap, bounds);
    }
}
