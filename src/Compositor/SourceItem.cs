/*
 * Holds one compositor source's position, size, crop, aspect ratio and visibility state, and keeps
 * them consistent. Width and Height edits pass through the generated change hooks into
 * SyncHeightFromWidth and SyncWidthFromHeight, which hold the displayed size to ContentAspectRatio
 * while LockAspectRatio is on. The _syncingSize flag is raised around each programmatic size write
 * so those hooks leave the pair alone. Native pixel size arrives through SetDisplaySizeFromNative,
 * SyncCaptureGeometry or ApplyFirstFrameAspect, which record it, seed AspectRatio once per
 * _aspectRatioInitialized cycle and may rebuild the slot.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Windows;
using System.Windows.Media;

namespace FenlaRex.Compositor;

/// <summary>
/// Base class for a compositor source (caption, video, image, etc.)
/// </summary>
public partial class SourceItem : ObservableObject
{
    /// <summary>
    /// Shared by all instances; the constructor increments it atomically, so the first source gets
    /// Id 1 and each later one the next integer.
    /// </summary>
    private static int _nextId = 0;
    public const int MaxVolume = 200;   // 最大 200

    /// <summary>
    /// 覆盖音量变更时的额外处理（例如将音量映射到音频管线）。
    /// </summary>
    protected virtual void OnVolumeChangedCore(int value)
    {
    }

    /// <summary>
    /// Position and displayed size in canvas pixels. A zero Width or Height means unsized, and
    /// GetBounds then falls back to the whole canvas rect.
    /// </summary>
    [ObservableProperty] private double _x, _y, _width, _height;
    [ObservableProperty] private int _zOrder;
    private bool _meetingTile;
    /// <summary>
    /// 布局由外部统一管理（相机画质优化器等），此时禁止用户拖拽把手改尺寸。
    /// 会议多宫格格子会自动锁定，无需额外设置。
    /// </summary>
    private bool _layoutManaged;
    /// <summary>
    /// 摄像头已断开：保持布局槽位（历史宽高不变），仅渲染侧停止贴帧避免冻结末帧误导主播。
    /// 会议多宫格格子显示“对方未开启摄像头”，普通源不绘制任何矩形壳。
    /// </summary>
    private volatile bool _cameraOff;
    /// <summary>
    /// Plain field, so assigning it raises no change notification.
    /// </summary>
    public MeetingTileChrome? MeetingChrome;

    public int Id { get; }
    public SourceType Type { get; }
    public bool IsTextType => Type == SourceType.Text;
    public bool IsColorType => Type == SourceType.Color;
    public bool IsImageType => Type == SourceType.Image;
    public bool IsVideoFileType => Type == SourceType.VideoFile;
    public bool IsAudioFileType => Type == SourceType.AudioFile;
    public bool IsRemoteVideoType => Type == SourceType.RemoteVideo;

    /// <summary>Text sources auto-size to content and don't support manual resize.</summary>
    public bool IsResizable => Type != SourceType.Text && !IsRemoteVideoType;

    /// <summary>Whether this source type supports manual size override (crop vs scale).</summary>
    public bool HasManualSize => Type != SourceType.Text && !IsRemoteVideoType;

    /// <summary>Whether this source type can maintain its native aspect ratio while resizing.</summary>
    public bool SupportsAspectRatioLock => Type is SourceType.Camera or SourceType.Screen
        or SourceType.Image or SourceType.VideoFile or SourceType.RemoteVideo;

    /// <summary>Live sources and still images can return to their native pixel size.</summary>
    public bool SupportsNativeSizeReset => Type is
        SourceType.Camera or SourceType.Screen or SourceType.Image or
        SourceType.VideoFile or SourceType.RemoteVideo;

    /// <summary>
    /// Same five types as SupportsNativeSizeReset; text, color and audio sources have no pixel
    /// frame to crop.
    /// </summary>
    public bool SupportsCrop => Type is
        SourceType.Camera or SourceType.Screen or SourceType.Image or
        SourceType.VideoFile or SourceType.RemoteVideo;

    public bool SupportsOpacity => Type != SourceType.AudioFile && !IsRemoteVideoType;

    public bool SupportsVolume => Type == SourceType.AudioFile || Type == SourceType.VideoFile;

    /// <summary>
    /// 离屏录制时需参与持续渲染的源（例如摄像背景相机长期无采集帧）。
    /// </summary>
    public virtual bool RequiresContinuousRender => false;

    /// <summary>
    /// 将当前源内容复制为 BGRA 像素（用于 NDI 发射等）。
    /// </summary>
    /// <returns>成功时 <paramref name="width"/> / <paramref name="height"/> 为有效尺寸。</returns>
    public virtual bool CopyBgraFrame(ref byte[] buffer, out int width, out int height)
    {
        // The base source has no pixels, so it reports failure with zero dimensions and leaves
        // buffer untouched.
        width = 0;
        height = 0;
        return false;
    }

    /// <summary>
    /// 源像素是否自带 alpha；默认 false。
    /// </summary>
    public virtual bool HasPerPixelAlpha => false;

    /// <summary>
    /// Written only through SetNativeDimensions, which ignores non-positive values; zero means not
    /// yet known.
    /// </summary>
    public double NativeWidth { get; private set; }
    public double NativeHeight { get; private set; }

    /// <summary>
    /// Example: a camera whose NativeWidth is still 0 cannot reset, even though its type supports
    /// it.
    /// </summary>
    public bool CanResetToNativeSize => SupportsNativeSizeReset &&
                                        NativeWidth > 0d &&
                                        NativeHeight > 0d;

    /// <summary>
    /// IsLayoutLocked is computed from this flag, so it is notified too; the equality check
    /// suppresses redundant notifications.
    /// </summary>
    public bool MeetingTile
    {
        get => _meetingTile;
        set
        {
            if (_meetingTile == value)
                return;
            _meetingTile = value;
            OnPropertyChanged(nameof(MeetingTile));
            OnPropertyChanged(nameof(IsLayoutLocked));
        }
    }

    public bool LayoutManaged
    {
        get => _layoutManaged;
        set
        {
            if (_layoutManaged == value)
                return;
            _layoutManaged = value;
            OnPropertyChanged(nameof(LayoutManaged));
            OnPropertyChanged(nameof(IsLayoutLocked));
        }
    }

    /// <summary>
    /// Raises no PropertyChanged; readers poll the value instead of subscribing.
    /// </summary>
    public bool CameraOff
    {
        get => _cameraOff;
        set => _cameraOff = value;   // 原子 bool 写入；渲染线程下一帧读到
    }

    /// <summary>
    /// Crop values at or below 0.0005 count as none, so float residue does not force the ImageBrush
    /// path.
    /// </summary>
    public bool HasCrop => CropLeft > 0.0005 || CropTop > 0.0005 ||
                           CropRight > 0.0005 || CropBottom > 0.0005;

    /// <summary>
    /// Ratio of the visible cropped area. Example: native 1920x1080 with CropLeft and CropRight
    /// 0.25 gives (1920*0.5)/(1080*1) ≈ 0.889. Visible fractions are floored at 0.01; without
    /// native size it scales AspectRatio, else returns 1.0.
    /// </summary>
    public double ContentAspectRatio
    {
        get
        {
            double visibleWidth = Math.Max(0.01, 1.0 - CropLeft - CropRight);
            double visibleHeight = Math.Max(0.01, 1.0 - CropTop - CropBottom);
            if (NativeWidth > 0 && NativeHeight > 0)
                return (NativeWidth * visibleWidth) / (NativeHeight * visibleHeight);
            if (AspectRatio > 0)
                return (AspectRatio * visibleWidth) / visibleHeight;
            return 1.0;
        }
    }

    /// <summary>
    /// Keeps at least 0.02 of span per axis. Example: CropLeft 0.99 clamps u0 to 0.98 and forces u1
    /// to 1.0.
    /// </summary>
    public virtual void GetContentUv(out double u0, out double v0, out double u1, out double v1)
    {
        u0 = Math.Clamp(CropLeft, 0.0, 0.98);
        v0 = Math.Clamp(CropTop, 0.0, 0.98);
        u1 = Math.Clamp(1.0 - CropRight, u0 + 0.02, 1.0);
        v1 = Math.Clamp(1.0 - CropBottom, v0 + 0.02, 1.0);
    }

    public void ClearCrop()
    {
        CropLeft = 0;
        CropTop = 0;
        CropRight = 0;
        CropBottom = 0;
    }

    /// <summary>
    /// Negatives become 0, then each axis pair is scaled down proportionally so at most 95% is
    /// cropped. Example: left 0.6 and right 0.6 sum to 1.2, scale 0.95/1.2 leaves 0.475 each.
    /// </summary>
    public void SetCrop(double left, double top, double right, double bottom)
    {
        left = Math.Max(0, left);
        top = Math.Max(0, top);
        right = Math.Max(0, right);
        bottom = Math.Max(0, bottom);
        if (left + right > 0.95)
        {
            double scale = 0.95 / Math.Max(0.0001, left + right);
            left *= scale;
            right *= scale;
        }
        if (top + bottom > 0.95)
        {
            double scale = 0.95 / Math.Max(0.0001, top + bottom);
            top *= scale;
            bottom *= scale;
        }
        CropLeft = left;
        CropTop = top;
        CropRight = right;
        CropBottom = bottom;
    }

    /// <summary>
    /// One-way flag that only this class can read and nothing here clears. Afterwards
    /// ApplyFirstFrameAspect and SyncCaptureGeometry only record native size and never resize.
    /// </summary>
    public void KeepRestoredDisplaySize() => _keepRestoredDisplaySize = true;

    /// <summary>
    /// 相机源：<see cref="KeepRestoredDisplaySize"/> 只绑定原生像素，<b>保留已恢复的显示 Width/Height</b>
    /// （无 _syncingSize，不触发 SyncGeometry 自动锁比）。
    /// 其余源：首帧按原生比例初始化宽高比，锁比时同步调整显示尺寸。
    /// </summary>
    public void ApplyFirstFrameAspect(int width, int height)
    {
        // A bad frame size cannot overwrite the known native size.
        if (width <= 0 || height <= 0)
            return;

        if (_keepRestoredDisplaySize)
        {
            SetNativeDimensions(width, height);
            if (!_aspectRatioInitialized)
                InitializeAspectRatio(width, height);
            _firstFrameAspectApplied = true;
            _appliedAspectW = width;
            _appliedAspectH = height;
            return;
        }

        // Frames within 1 pixel of the last applied size are skipped, so per-frame calls cost
        // nothing until the resolution really changes.
        if (_firstFrameAspectApplied &&
            Math.Abs(_appliedAspectW - width) < 2 &&
            Math.Abs(_appliedAspectH - height) < 2)
        {
            return;
        }

        // Recorded before dispatching, so frames that arrive before the queued update runs are
        // already filtered out.
        _firstFrameAspectApplied = true;
        _appliedAspectW = width;
        _appliedAspectH = height;

        // Without a current WPF Application, the update runs inline on the calling thread.
        if (System.Windows.Application.Current?.Dispatcher is not { } dispatcher)
        {
            ApplyFirstFrameAspectCore(width, height);
            return;
        }

        // Size writes raise bound notifications, so they run on the UI thread: directly when
        // already there, otherwise queued with BeginInvoke.
        if (dispatcher.CheckAccess())
            ApplyFirstFrameAspectCore(width, height);
        else
            dispatcher.BeginInvoke(() => ApplyFirstFrameAspectCore(width, height));
    }

    private void ApplyFirstFrameAspectCore(int width, int height)
    {
        SetNativeDimensions(width, height);
        // Clearing the flag makes InitializeAspectRatio replace the old ratio with this frame's.
        _aspectRatioInitialized = false;
        InitializeAspectRatio(width, height);
        if (LockAspectRatio)
            ApplyLockedAspectRatio();
    }

    public bool IsLayoutLocked =>
        MeetingTile || LayoutManaged || Type == SourceType.RemoteVideo;

    public void InitializeAspectRatio(double nativeWidth, double nativeHeight)
    {
        // Only the first valid call after the flag is cleared takes effect, and types without
        // ratio lock never seed one.
        if (!SupportsAspectRatioLock || nativeWidth <= 0 || nativeHeight <= 0 ||
            _aspectRatioInitialized)
        {
            return;
        }

        AspectRatio = nativeWidth / nativeHeight;
        _aspectRatioInitialized = true;
    }

    public void ApplyLockedAspectRatio()
    {
        if (!SupportsAspectRatioLock)
            return;
        // Needs either a seeded ratio or a known native size before ContentAspectRatio is trusted.
        if (!_aspectRatioInitialized &&
            (NativeWidth <= 0 || NativeHeight <= 0))
        {
            return;
        }
        double ratio = ContentAspectRatio;
        if (ratio <= 0)
            return;

        // Width is the anchor; Width is derived from Height only when Width is unset. Example:
        // Width 640 at ratio 16/9 gives Height 360.
        _syncingSize = true;
        if (Width > 0)
            Height = Math.Max(1, Width / ratio);
        else if (Height > 0)
            Width = Math.Max(1, Height * ratio);
        _syncingSize = false;
    }

    public void ResetToNativeSize()
    {
        // Locked layouts are never reset. Crop is cleared first so the native size shows the full
        // frame.
        if (!CanResetToNativeSize || IsLayoutLocked)
            return;
        ClearCrop();
        X = 0;
        Y = 0;
        _syncingSize = true;
        Width = NativeWidth;
        Height = NativeHeight;
        _syncingSize = false;
    }

    protected void SetNativeDimensions(double nativeWidth, double nativeHeight)
    {
        // Non-positive values keep the previous native size.
        if (nativeWidth <= 0 || nativeHeight <= 0)
            return;
        NativeWidth = nativeWidth;
        NativeHeight = nativeHeight;
    }

    public void SetDisplaySizeFromNative(
        double nativeWidth,
        double nativeHeight,
        double maxWidth,
        double maxHeight,
        double maxScale = 1.0,
        bool initAspectRatio = true)
    {
        if (nativeWidth <= 0 || nativeHeight <= 0)
            return;

        SetNativeDimensions(nativeWidth, nativeHeight);
        if (initAspectRatio)
            InitializeAspectRatio(nativeWidth, nativeHeight);

        // Fits the native size inside the max box, capped at maxScale when it is positive.
        // Example: 1920x1080 into 1280x720 scales by 0.667 to 1280x720. A 640x480 source would get
        // 1.5, capped to 1.0.
        double scale = Math.Min(maxWidth / nativeWidth, maxHeight / nativeHeight);
        if (maxScale > 0 && scale > maxScale)
            scale = maxScale;

        // Both values are already consistent, so the guard stops the lock hooks from adjusting
        // them mid-write.
        _syncingSize = true;
        Width = nativeWidth * scale;
        Height = nativeHeight * scale;
        _syncingSize = false;
    }

    public void SyncCaptureGeometry(
        int nativeWidth,
        int nativeHeight,
        int maxWidth,
        int maxHeight)
    {
        if (nativeWidth <= 0 || nativeHeight <= 0)
            return;

        // 相机 keep 模式（含 _firstFrameAspectApplied 后仍守卫）：绝不缩放 Width/Height。
        if (_keepRestoredDisplaySize)
        {
            SetNativeDimensions(nativeWidth, nativeHeight);
            if (!_aspectRatioInitialized)
                InitializeAspectRatio(nativeWidth, nativeHeight);
            return;
        }

        // Rebuilds only on the first call or when the ratio drifts more than 0.02. Example:
        // 1280x720 to 1920x1080 keeps 1.778 and is left alone, while 640x480 at 1.333 rebuilds.
        double nativeRatio = (double)nativeWidth / nativeHeight;
        bool ratioChanged = _aspectRatioInitialized &&
                            Math.Abs(AspectRatio - nativeRatio) > 0.02;

        // 拍摄比例变化时按新比例重建槽位。
        if (_aspectRatioInitialized && !ratioChanged)
            return;

        _aspectRatioInitialized = false;
        SetDisplaySizeFromNative(
            nativeWidth,
            nativeHeight,
            maxWidth,
            maxHeight,
            initAspectRatio: true);
    }

    /// <summary>
    /// The guard disables the change hooks, so both values are stored exactly as given, without
    /// aspect correction.
    /// </summary>
    public void SetSize(double width, double height)
    {
        _syncingSize = true;
        Width = width;
        Height = height;
        _syncingSize = false;
    }

    private void SyncHeightFromWidth(double width)
    {
        // Runs for binding or user edits only; it raises the guard itself so setting Height does
        // not re-enter SyncWidthFromHeight.
        if (_syncingSize || !LockAspectRatio || !SupportsAspectRatioLock)
            return;
        if (!_aspectRatioInitialized &&
            (NativeWidth <= 0 || NativeHeight <= 0))
        {
            return;
        }
        double ratio = ContentAspectRatio;
        if (ratio <= 0)
            return;

        _syncingSize = true;
        Height = Math.Max(1, width / ratio);
        _syncingSize = false;
    }

    private void SyncWidthFromHeight(double height)
    {
        // Mirror of SyncHeightFromWidth for Height edits; Width is floored at 1 pixel.
        if (_syncingSize || !LockAspectRatio || !SupportsAspectRatioLock)
            return;
        if (!_aspectRatioInitialized &&
            (NativeWidth <= 0 || NativeHeight <= 0))
        {
            return;
        }
        double ratio = ContentAspectRatio;
        if (ratio <= 0)
            return;

        _syncingSize = true;
        Width = Math.Max(1, height * ratio);
        _syncingSize = false;
    }

    public void EnsureSizeFromBounds(Rect canvasRect)
    {
        // Only fills in a missing size; sized sources keep their geometry.
        if (Width > 0 && Height > 0)
            return;

        // With the base GetBounds, an unsized source takes the whole canvas rect.
        var bounds = GetBounds(canvasRect);
        if (bounds.Width <= 0 || bounds.Height <= 0)
            return;

        _syncingSize = true;
        Width = bounds.Width;
        Height = bounds.Height;
        _syncingSize = false;

        // Seeds the ratio from these bounds unless one is already set.
        InitializeAspectRatio(bounds.Width, bounds.Height);
    }

    [ObservableProperty] private int _volume = 100;
    [ObservableProperty] private string _name = "";
    [ObservableProperty] private bool _isVisible = true;
    [ObservableProperty] private double _opacity = 1.0;
    /// <summary>
    /// Turning the lock on later reshapes the size at once through OnLockAspectRatioChanged.
    /// </summary>
    [ObservableProperty] private bool _lockAspectRatio = true;
    public string OverlayLabel { get; set; } = "";
    /// <summary>
    /// Native width over height once seeded, otherwise 1.0; only InitializeAspectRatio changes it.
    /// </summary>
    public double AspectRatio { get; private set; } = 1.0;
    [ObservableProperty] private double _cropLeft;
    [ObservableProperty] private double _cropTop;
    [ObservableProperty] private double _cropRight;
    [ObservableProperty] private double _cropBottom;
    /// <summary>
    /// Raised around programmatic size writes so the Width/Height hooks skip aspect syncing.
    /// </summary>
    private bool _syncingSize;
    private bool _aspectRatioInitialized;
    private bool _firstFrameAspectApplied;
    private int _appliedAspectW;
    private int _appliedAspectH;
    private bool _keepRestoredDisplaySize;

    public SourceItem(SourceType type, string name)
    {
        // Interlocked keeps Ids unique when sources are created on several threads.
        Id = System.Threading.Interlocked.Increment(ref _nextId);
        Type = type;
        Name = name;
    }

    /// <summary>Returns source bounds in canvas-pixel coordinates.</summary>
    public virtual Rect GetBounds(Rect canvasRect)
    {
        if (Width > 0 && Height > 0)
            return new Rect(X, Y, Width, Height);

        return canvasRect;
    }

    /// <summary>Render this source onto the canvas using the given drawing context.</summary>
    public virtual void Render(DrawingContext dc, Rect canvasRect) { }

    /// <summary>
    /// Draw an image into <paramref name="destRect"/>, applying the source crop.
    /// </summary>
    protected void DrawCroppedImage(DrawingContext dc, ImageSource image, Rect destRect)
    {
        // Frozen images cannot take attached property changes, so the scaling hint is set only on
        // unfrozen ones.
        if (image != null && !image.IsFrozen)
            RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);

        // Without crop the image is drawn directly, with no ImageBrush allocated.
        if (!HasCrop)
        {
            dc.DrawImage(image, destRect);
            return;
        }

        GetContentUv(out double u0, out double v0, out double u1, out double v1);
        // The relative Viewbox selects the cropped region, and Fill stretches it to destRect
        // whatever its shape.
        var brush = new ImageBrush(image)
        {
            Viewbox = new Rect(u0, v0, Math.Max(0.01, u1 - u0), Math.Max(0.01, v1 - v0)),
            ViewboxUnits = BrushMappingMode.RelativeToBoundingBox,
            Stretch = Stretch.Fill
        };
        RenderOptions.SetBitmapScalingMode(brush, BitmapScalingMode.HighQuality);
        dc.DrawRectangle(brush, null, destRect);
    }

    public virtual void Dispose() { }

    partial void OnVolumeChanged(int value) => OnVolumeChangedCore(value);

    /// <summary>
    /// Width and Height edits feed the aspect lock; the sync methods return at once while
    /// _syncingSize is raised.
    /// </summary>
    partial void OnWidthChanged(double value) => SyncHeightFromWidth(value);

    partial void OnHeightChanged(double value) => SyncWidthFromHeight(value);

    partial void OnLockAspectRatioChanged(bool value)
    {
        // Only turning the lock on reshapes the size; turning it off keeps the current size.
        if (value && SupportsAspectRatioLock)
            ApplyLockedAspectRatio();
    }
}
