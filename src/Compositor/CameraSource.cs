/*
 * Keeps the latest camera frame as BGRA bytes under _lock and serves it two ways: CopyBgraFrame
 * copies it into a caller's buffer, and Render draws it through a WriteableBitmap. UpdateFrame
 * replaces the frame and increments _frameVersion. Render rewrites the bitmap only when that
 * version differs from _uploadedFrameVersion, which is reset to -1 when the bitmap is recreated or
 * mirroring is toggled. Mirroring is applied on the way out, so both consumers see the same
 * flipped image.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;

namespace FenlaRex.Compositor;

/// <summary>摄像头画面源。</summary>
public partial class CameraSource : SourceItem
{
    [ObservableProperty]
    private bool _isMirrored = true;

    private byte[]? _frameData;
    private int _frameWidth;
    private int _frameHeight;
    /// <summary>
    /// Incremented on every UpdateFrame and compared with _uploadedFrameVersion, where -1 means the
    /// bitmap must be rewritten.
    /// </summary>
    private long _frameVersion;
    private long _uploadedFrameVersion;
    private WriteableBitmap? _bitmap;
    /// <summary>
    /// Render's snapshot of the frame, so WritePixels can run after the lock is released.
    /// </summary>
    private byte[]? _renderCopy;
    /// <summary>水平镜像时供 BlockCopy 的中间缓冲（避免 src==dst）。</summary>
    private byte[]? _flipScratch;
    private readonly object _lock = new();

    public CameraSource() : base(SourceType.Camera, Localization.I18n.T("Common.Camera")) { }

    public override bool RequiresContinuousRender => true;

    /// <summary>预览与直传都使用本缓冲；镜像摄像头“所见即所得”。</summary>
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
            // Buffers at least this long are reused, so callers must read width and height rather
            // than buffer.Length; for example, 1280x720 needs 3,686,400 bytes.
            var len = width * height * 4;
            if (buffer == null || buffer.Length < len)
                buffer = new byte[len];
            if (IsMirrored)
                FlipBgraHorizontal(_frameData, buffer, width, height);
            else
                Buffer.BlockCopy(_frameData, 0, buffer, 0, len);
            return true;
        }
    }

    public void UpdateFrame(byte[] data, int width, int height)
    {
        lock (_lock)
        {
            var len = width * height * 4;
            // If data is shorter than len, the copy below stops early and the tail keeps the
            // previous frame's bytes.
            if (_frameData == null || _frameData.Length != len)
                _frameData = new byte[len];
            Buffer.BlockCopy(data, 0, _frameData, 0, Math.Min(len, data.Length));
            _frameWidth = width;
            _frameHeight = height;
            _frameVersion++;
        }
        // A zero-size frame leaves _frameData empty, so CopyBgraFrame and Render report no frame,
        // and the item's dimensions stay unchanged.
        if (width > 0 && height > 0)
        {
            SetNativeDimensions(width, height);
            ApplyFirstFrameAspect(width, height);
        }
    }

    public override Rect GetBounds(Rect canvasRect)
    {
        if (Width > 0 && Height > 0)
            return new Rect(X, Y, Width, Height);
        return new Rect(X, Y, 320, 180);
    }

    public override void Render(DrawingContext dc, Rect canvasRect)
    {
        byte[] imageData;
        int w, h;
        long version;
        bool mirror;
        Rect bounds;
        lock (_lock)
        {
            if (_frameData == null || _frameWidth <= 0 || _frameHeight <= 0)
            {
                // Before the first frame arrives, a meeting tile still draws its preview without
                // an image.
                if (MeetingTile)
                    MeetingTileRenderer.DrawPreview(dc, GetBounds(canvasRect), this, null, 0, 0);
                return;
            }
            w = _frameWidth;
            h = _frameHeight;
            version = _frameVersion;
            mirror = IsMirrored;
            var len = w * h * 4;
            if (_renderCopy == null || _renderCopy.Length != len)
                _renderCopy = new byte[len];
            if (_uploadedFrameVersion != version)
            {
                if (mirror)
                    FlipBgraHorizontal(_frameData, _renderCopy, w, h);
                else
                    Buffer.BlockCopy(_frameData, 0, _renderCopy, 0, len);
            }
            imageData = _renderCopy;
        }

        // A size change replaces the bitmap, and setting -1 forces the upload below even if the
        // version already matches.
        if (_bitmap == null || _bitmap.PixelWidth != w || _bitmap.PixelHeight != h)
        {
            _bitmap = new WriteableBitmap(w, h, 96, 96, PixelFormats.Bgra32, null);
            _uploadedFrameVersion = -1;
        }

        if (_uploadedFrameVersion != version)
        {
            // If WritePixels throws, nothing is drawn and the version stays stale, so the next
            // Render retries.
            try
            {
                _bitmap.WritePixels(new Int32Rect(0, 0, w, h), imageData, w * 4, 0);
                _uploadedFrameVersion = version;
            }
            catch { return; }
        }

        bounds = GetBounds(canvasRect);
        if (MeetingTile)
        {
            MeetingTileRenderer.DrawPreview(dc, bounds, this, _bitmap, w, h);
            return;
        }
        DrawCroppedImage(dc, _bitmap, bounds);
    }

    /// <summary>
    /// 按行做水平翻转（列 col → W-1-col），避免跨行搬运导致预览错位。
    /// </summary>
    private void FlipBgraHorizontal(byte[] src, byte[] dst, int width, int height)
    {
        var stride = width * 4;
        var n = stride * height;
        if (src.Length < n || dst.Length < n || width <= 0 || height <= 0)
            return;

        byte[] s = src;
        // Flipping in place would overwrite right-half pixels before they are read, so the source
        // is first copied into _flipScratch.
        if (ReferenceEquals(src, dst))
        {
            if (_flipScratch == null || _flipScratch.Length < n)
                _flipScratch = new byte[n];
            Buffer.BlockCopy(src, 0, _flipScratch, 0, n);
            s = _flipScratch;
        }

        for (var y = 0; y < height; y++)
        {
            var rowStart = y * stride;
            for (var x = 0; x < width; x++)
            {
                var sx = x;
                // Example for width 4: columns 0, 1, 2 and 3 land at 3, 2, 1 and 0, and each
                // pixel's four bytes move together within their row.
                var dx = width - 1 - x;
                var si = rowStart + sx * 4;
                var di = rowStart + dx * 4;
                dst[di] = s[si];
                dst[di + 1] = s[si + 1];
                dst[di + 2] = s[si + 2];
                dst[di + 3] = s[si + 3];
            }
        }
    }

    partial void OnIsMirroredChanged(bool value)
    {
        // Makes the next Render recopy and re-upload the current frame in the new orientation
        // without waiting for a new frame.
        _uploadedFrameVersion = -1;
    }
}
