/*
 * Receives decoded BGRA frames from the RTC callback and serves them to the compositor and
 * preview. UpdateRemoteFrame accepts at most one frame per 40 ms, rotates it when needed, copies
 * it into _back and then swaps _back with _front under _lock. Readers (Render, CopyBgraFrame,
 * TryCopyPreview) copy _front into their own buffers while holding _lock and do their slower work
 * after releasing it. _ingestLock serializes ingest with Dispose, and _frameVersion, raised on
 * every swap or camera-off, lets Render skip uploads to its WriteableBitmap when nothing changed.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using trtc;
using OpenCvSharp;
using Rect = System.Windows.Rect;

namespace FenlaRex.Compositor;

/// <summary>
/// 远端 RTC 视频源：接收 BGRA 帧
/// </summary>
public class RemoteVideoSource : SourceItem
{
    public string RemoteUserId { get; }

    /// <summary>是否是屏幕分享</summary>
    public bool IsScreenShare { get; }

    /// <summary>
    /// _front is only read by renderers and _back only written by ingest; they trade places under
    /// _lock.
    /// </summary>
    private byte[]? _front;
    private byte[]? _back;
    private int _frameWidth;
    private int _frameHeight;
    /// <summary>
    /// Last size reported through SetNativeDimensions, so it is reported only when it changes.
    /// </summary>
    private int _lastNativeW;
    private int _lastNativeH;
    /// <summary>
    /// Tick of the last accepted frame, used by the 40 ms throttle.
    /// </summary>
    private long _lastIngestTick;
    private volatile bool _disposed;
    private readonly object _lock = new();
    private readonly object _ingestLock = new();

    // 渲染线程复制上次 WPF 上传版本，避免每帧重建 WriteableBitmap。
    private WriteableBitmap? _bitmap;
    /// <summary>
    /// Render and TryCopyPreview each keep their own copy buffer so neither overwrites the other's
    /// data.
    /// </summary>
    private byte[]? _renderCopy;
    private byte[]? _previewCopy;
    /// <summary>
    /// _uploadedFrameVersion set to -1 forces the next Render to upload whatever frame exists.
    /// </summary>
    private long _frameVersion;
    private long _uploadedFrameVersion;

    // 用于旋转的临时 Mat，复用避免频繁分配
    private Mat? _rotateMat;

    public RemoteVideoSource(string userId, string displayName, bool isScreenShare = false)
        : base(SourceType.RemoteVideo, string.IsNullOrWhiteSpace(displayName) ? $"连麦 {userId}" : displayName)
    {
        RemoteUserId = userId;
        IsScreenShare = isScreenShare;
        // 远端默认有原生尺寸（会议画布多格时不要用 1920×1080，否则整屏只剩一格）。
        Width = 480;
        Height = 270;
        LockAspectRatio = false;
    }

    public override bool RequiresContinuousRender => false;

    /// <summary>关/开视频时同步隐藏位图，避免新旧态混画。</summary>
    public void SetCameraOff(bool off)
    {
        CameraOff = off;
        if (off)
        {
            // Clearing _front and bumping the version makes every reader fall back to the
            // placeholder at once.
            lock (_lock)
            {
                _front = null;
                _frameWidth = 0;
                _frameHeight = 0;
                _frameVersion++;
            }
            _bitmap = null;
            _uploadedFrameVersion = -1;
        }
        // Meeting tiles rebuild their chrome so the placeholder gains or loses the camera-off
        // caption.
        if (MeetingTile)
        {
            MeetingTileRenderer.RefreshChrome(this);
        }
    }

    /// <summary>
    /// TRTC remote frame is a fresh unmanaged buffer valid only until OnRenderVideoFrame returns.
    /// Wrap it as header-only Mat (no full clone), drop frames under a UI throttle, then one memcpy to the shared back buffer.
    /// </summary>
    public void UpdateRemoteFrame(IntPtr data, uint length, uint width, uint height, TRTCVideoRotation rotation = TRTCVideoRotation.TRTCVideoRotation0)
    {
        if (_disposed)
        {
            return;
        }
        if (CameraOff || data == IntPtr.Zero || width == 0 || height == 0)
        {
            return;
        }
        int ww = (int)width;
        int hh = (int)height;
        int outLen = ww * hh * 4;
        // Buffers shorter than width·height·4 bytes are dropped.
        if (length < outLen)
        {
            return;
        }
        lock (_ingestLock)
        {
            if (_disposed)
            {
                return;
            }
            long now = Environment.TickCount64;
            int minMs = Math.Max(1, 40); // 约 ≤25Hz：窗口/GPU 下不拖 RTC 解码与锁
            // Frame version 0 means no frame yet, so the first frame always passes; later frames
            // within 40 ms of the last accepted one are dropped.
            if (_frameVersion > 0 && now - _lastIngestTick < minMs)
            {
                return;
            }
            _lastIngestTick = now;
            // Wraps the caller's buffer without copying; it is valid only until this method
            // returns.
            using var wrap = Mat.FromPixelData(hh, ww, MatType.CV_8UC4, data, 0);
            Mat src = wrap;
            // 90° and 270° rotations swap width and height, so outW and outH come from the result.
            if (rotation is TRTCVideoRotation.TRTCVideoRotation90 or TRTCVideoRotation.TRTCVideoRotation180 or TRTCVideoRotation.TRTCVideoRotation270)
            {
                _rotateMat ??= new Mat();
                var flags = rotation switch
                {
                    TRTCVideoRotation.TRTCVideoRotation90 => RotateFlags.Rotate90Clockwise,
                    TRTCVideoRotation.TRTCVideoRotation270 => RotateFlags.Rotate90Counterclockwise,
                    _ => RotateFlags.Rotate180,
                };
                Cv2.Rotate(wrap, _rotateMat, flags);
                src = _rotateMat;
            }
            int outW = src.Width;
            int outH = src.Height;
            int copyLen = outW * outH * 4;
            // Marshal.Copy reads one flat block, so a non-continuous Mat is cloned into continuous
            // memory first.
            if (!src.IsContinuous())
            {
                using var cloned = src.Clone();
                CopyMatToBack(cloned, copyLen);
            }
            else
            {
                CopyMatToBack(src, copyLen);
            }

            lock (_lock)
            {
                // 双缓冲：渲染使用 _front，RTC 只能码写 _back；避免 WPF 5ms 采样时角色互换被拉伸。
                (_front, _back) = (_back, _front);
                // After the swap, _back holds the previous front, which is null on the first frame
                // or too small after a size change.
                if (_back is null || _back.Length < copyLen)
                {
                    _back = new byte[copyLen];
                }
                _frameWidth = outW;
                _frameHeight = outH;
                _frameVersion++;
            }
            // Size changes are reported outside _lock but still under _ingestLock.
            if (outW != _lastNativeW || outH != _lastNativeH)
            {
                _lastNativeW = outW;
                _lastNativeH = outH;
                SetNativeDimensions(outW, outH);
            }
        }
    }

    private void CopyMatToBack(Mat mat, int outLen)
    {
        if (_back is null || _back.Length < outLen)
        {
            _back = new byte[outLen];
        }
        Marshal.Copy(mat.Data, _back, 0, outLen);
    }

    /// <summary>
    /// Reuses the caller's buffer when it is large enough; returns false with zero size when the
    /// camera is off or no frame exists.
    /// </summary>
    public override bool CopyBgraFrame(ref byte[] buffer, out int width, out int height)
    {
        lock (_lock)
        {
            if (CameraOff || _front is null || _frameWidth <= 0 || _frameHeight <= 0)
            {
                width = 0;
                height = 0;
                return false;
            }
            width = _frameWidth;
            height = _frameHeight;
            int len = width * height * 4;
            if (buffer is null || buffer.Length < len)
            {
                buffer = new byte[len];
            }
            System.Buffer.BlockCopy(_front, 0, buffer, 0, len);
            return true;
        }
    }

    public override Rect GetBounds(Rect canvasRect)
    {
        if (Width > 0 && Height > 0)
        {
            return new Rect(X, Y, Width, Height);
        }
        // A non-positive size falls back to 480×270 at the current position.
        return new Rect(X, Y, 480, 270);
    }

    public override void Render(DrawingContext dc, Rect canvasRect)
    {
        Rect bounds = GetBounds(canvasRect);

        if (CameraOff)
        {
            MeetingTileRenderer.DrawPreview(dc, bounds, this, null, 0, 0);
            return;
        }

        // 从 _front 取快照（只读）
        byte[]? frameData;
        int frameW;
        int frameH;
        long frameVersion;
        lock (_lock)
        {
            if (_front is null || _frameWidth <= 0 || _frameHeight <= 0)
            {
                MeetingTileRenderer.DrawPreview(dc, bounds, this, null, 0, 0);
                return;
            }
            frameW = _frameWidth;
            frameH = _frameHeight;
            frameVersion = _frameVersion;
            int copyLen = frameW * frameH * 4;
            // The copy buffer is reallocated when the frame size changes.
            if (_renderCopy is null || _renderCopy.Length != copyLen)
            {
                _renderCopy = new byte[copyLen];
            }
            // An already uploaded version is not copied again; the stale buffer is then not
            // written to the bitmap either.
            if (_uploadedFrameVersion != frameVersion)
            {
                System.Buffer.BlockCopy(_front, 0, _renderCopy, 0, copyLen);
            }
            frameData = _renderCopy;
        }

        // A size change forces a new bitmap and marks it as not yet uploaded.
        if (_bitmap is null || _bitmap.PixelWidth != frameW || _bitmap.PixelHeight != frameH)
        {
            _bitmap = new WriteableBitmap(frameW, frameH, 96, 96, PixelFormats.Bgra32, null);
            _uploadedFrameVersion = -1;
        }

        if (_uploadedFrameVersion != frameVersion)
        {
            try
            {
                _bitmap.WritePixels(
                    new System.Windows.Int32Rect(0, 0, frameW, frameH),
                    frameData,
                    frameW * 4,
                    0);
                // Recorded only after a successful write, so a failed upload is retried on the
                // next render.
                _uploadedFrameVersion = frameVersion;
            }
            catch
            {
                // WPF DirectX 渲染线程切换竞争；跳过本帧即可，避免 UI 崩溃
                return;
            }
        }

        // WPF: 绘制时裁剪
        if (MeetingTile)
        {
            // Meeting tiles get rounded, contained drawing; other layouts use the base class crop
            // drawing.
            MeetingTileRenderer.DrawPreview(dc, bounds, this, _bitmap, frameW, frameH);
            return;
        }
        DrawCroppedImage(dc, _bitmap, bounds);
    }

    public override void Dispose()
    {
        // Setting _disposed under _ingestLock lets an in-flight frame finish before _rotateMat is
        // released; later frames return at the first check.
        lock (_ingestLock)
        {
            _disposed = true;
            _rotateMat?.Dispose();
            _rotateMat = null;
        }
        lock (_lock)
        {
            _front = null;
            _back = null;
            _renderCopy = null;
            _previewCopy = null;
        }
        _bitmap = null;
    }

    /// <summary>
    /// 主预览线程：把 _front 当前帧 memcpy 到 SourcePreviewItem 自己的 WriteableBitmap，
    /// 避免和 ThumbnailTimer(5ms) 中的 BitmapSource.Copy(_front) 竞争 _lock。
    /// 返回 false 表示尺寸变化，调用方需重建 target。
    /// </summary>
    public bool TryCopyPreview(ref WriteableBitmap? bitmap)
    {
        // Returns false both when no frame is available and when WritePixels throws; a size change
        // replaces the caller's bitmap through the ref parameter.
        int frameW, frameH;
        lock (_lock)
        {
            if (CameraOff || _front is null || _frameWidth <= 0 || _frameHeight <= 0)
            {
                return false;
            }
            frameW = _frameWidth;
            frameH = _frameHeight;
            int copyLen = frameW * frameH * 4;
            // The preview buffer only grows, so it may be larger than the current frame.
            if (_previewCopy is null || _previewCopy.Length < copyLen)
            {
                _previewCopy = new byte[copyLen];
            }
            System.Buffer.BlockCopy(_front, 0, _previewCopy, 0, copyLen);
        }

        if (bitmap is null || bitmap.PixelWidth != frameW || bitmap.PixelHeight != frameH)
        {
            bitmap = new WriteableBitmap(frameW, frameH, 96, 96, PixelFormats.Bgra32, null);
        }
        try
        {
            bitmap.WritePixels(new System.Windows.Int32Rect(0, 0, frameW, frameH), _previewCopy!, frameW * 4, 0);
            return true;
        }
        catch
        {
            return false;
        }
    }
}
