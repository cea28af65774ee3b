/*
 * Composes a fixed 1920x1080 scene from an ordered list of sources and shows it in a 960x540 WPF
 * bitmap. It can also push the scene as I420 video through TRTC custom capture and to an optional
 * CDN sink. When not pushing, a background-priority dispatcher timer redraws the preview with a
 * DrawingVisual. When pushing, a dedicated thread composes each frame with OpenCV, hands a
 * downscaled BGRA copy to the timer through a lock-guarded buffer, then converts and sends the
 * frame. The source list is shared by both paths and guarded by _sourcesLock, and the management
 * methods keep remote videos pinned at the front and renumber ZOrder. Redraw requests travel as
 * the volatile _renderPending flag, and SceneLayoutChanged is raised only through
 * NotifySceneLayoutChanged, which runs handlers on the dispatcher thread.
 */
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using OpenCvSharp;
using trtc;
using FenlaRex.Diagnostics;
using FenlaRex.Localization;
using Rect = System.Windows.Rect;
using Size = OpenCvSharp.Size;

namespace FenlaRex.Compositor;

/// <summary>
/// 高画质视频合成器
/// - 使用 DrawingVisual 自绘（高质量文字）
/// </summary>
public class VideoCompositor
{
    /// <summary>
    /// At 25 fps the push loop targets one frame every 40 ms, and the same value is given to the
    /// encoder so pacing and encoder settings agree.
    /// </summary>
    private const uint PushFps = 25;
    /// <summary>
    /// Target bitrate in kbps, used with the minimum below when custom capture is enabled.
    /// </summary>
    private const uint PushBitrateKbps = 3000;
    private const uint PushMinBitrateKbps = 1200;
    /// <summary>
    /// Drives both the idle preview timer (1000.0/12 ≈ 83.3 ms) and the push-side throttle on
    /// preview copies (integer 1000/12 = 83 ms).
    /// </summary>
    private const int PreviewFps = 12;

    /// <summary>
    /// Index 0 is the top of the stack: ReindexZOrder gives it the largest ZOrder, and remote
    /// videos are kept in the leading slots.
    /// </summary>
    private readonly ObservableCollection<SourceItem> _sources = new();
    /// <summary>
    /// Guards every read and reorder of _sources; the push thread and preview take array snapshots
    /// under it instead of iterating the collection while the UI mutates it.
    /// </summary>
    private readonly object _sourcesLock = new();
    private readonly DrawingVisual _drawingVisual = new();
    private readonly DispatcherTimer _previewTimer;
    private readonly System.Windows.Threading.Dispatcher _dispatcher;

    private WriteableBitmap? _previewBitmap;
    private int _previewWidth;
    private int _previewHeight;

    private ITRTCCloud? _cloud;
    private volatile bool _isPushingToTrtc;
    /// <summary>
    /// Set from any thread that wants the preview redrawn; the preview path clears it after writing
    /// the bitmap, except while a visible source needs continuous rendering.
    /// </summary>
    private volatile bool _renderPending;
    /// <summary>交互预览：停手后请求一次 WPF 全分辨率刷新</summary>
    private volatile bool _interactivePreview;
    /// <summary>
    /// Coalesces UI events during interaction: only one dispatcher flush is queued at a time, and
    /// the queued action clears this flag when it runs.
    /// </summary>
    private bool _interactiveFlushScheduled;
    /// <summary>
    /// Starts set so that Dispose and StartPushThread see no loop running before the first push; it
    /// is reset on thread start and set in PushLoop's finally block.
    /// </summary>
    private readonly ManualResetEventSlim _pushLoopStopped = new(true);
    /// <summary>
    /// Flipped after each pushed frame to alternate between the two unmanaged I420 buffers; only
    /// the push thread touches it.
    /// </summary>
    private bool _useI420A = true;
    /// <summary>
    /// Per-source scratch BGRA buffers keyed by source Id, passed by ref to CopyBgraFrame so each
    /// source's buffer is reused across frames; entries are dropped in RemoveSource and Dispose.
    /// </summary>
    private readonly ConcurrentDictionary<int, byte[]> _frameBuffers = new();
    private readonly object _previewLock = new();
    /// <summary>
    /// Starts true and is updated on every pushed frame; a change in value raises
    /// SceneLayoutChanged.
    /// </summary>
    private volatile bool _previewContainsImageText = true;

    public ObservableCollection<SourceItem> Sources => _sources;
    public WriteableBitmap? PreviewSurface => _previewBitmap;
    /// <summary>
    /// The canvas size is fixed; the I420 buffer size and the preview scale factors are derived
    /// from it.
    /// </summary>
    public int CanvasWidth => 1920;
    public int CanvasHeight => 1080;
    public bool IsPushingToTrtc => _isPushingToTrtc;
    /// <summary>推流预览帧是否已含图片/文字（供预览窗本地二次绘制判定）。</summary>
    public bool PreviewContainsImageText => _previewContainsImageText;

    /// <summary>同一合成帧同步给 CDN 航道（推流开启或航道运行时由调用方决定）。</summary>
    public IComposedFrameSink? CdnVideoSink { get; set; }

    public bool IsInteractivePreview => _interactivePreview;

    /// <summary>推流时合成线程写入的 BGRA 预览帧（Lock：<c>_previewLock</c>）。</summary>
    private byte[]? _previewBgra;
    /// <summary>
    /// UI-thread copy of _previewBgra, so WritePixels runs outside _previewLock and the push thread
    /// is not held up by WPF.
    /// </summary>
    private byte[]? _previewUiCopy;
    /// <summary>
    /// Scratch pixels read back from _wpfRtb in the idle path; reallocated only when too small.
    /// </summary>
    private byte[]? _wpfPreviewPixels;
    private RenderTargetBitmap? _wpfRtb;
    /// <summary>
    /// Environment.TickCount64 value before which the push thread skips copying into the preview
    /// buffer.
    /// </summary>
    private long _nextPreviewCopyTick;
    /// <summary>
    /// Lazily created 1920x1080 CV_8UC4 canvas, reused for every pushed frame.
    /// </summary>
    private Mat? _canvasMat;
    /// <summary>
    /// Shared scratch for the resized or solid-colour layer in BlitSource; recreated only when its
    /// size or type no longer matches.
    /// </summary>
    private Mat? _resizeMat;
    private Mat? _previewMat;

    /// <summary>
    /// Unmanaged I420 buffers of _i420Size bytes each; Dispose frees them only after the push loop
    /// has signalled that it stopped.
    /// </summary>
    private nint _i420PtrA;
    private nint _i420PtrB;
    private readonly int _i420Size;

    // ==================== 推流 / 合成时钟 ====================
    private Thread? _pushThread;
    /// <summary>
    /// Cleared by StopPushThread to end PushLoop; the loop also exits when _isPushingToTrtc goes
    /// false.
    /// </summary>
    private volatile bool _pushThreadRunning;
    /// <summary>
    /// Read by both the push thread and the preview. _meetingEmptyCells is only ever replaced by a
    /// new array, so readers iterate a stable snapshot.
    /// </summary>
    private volatile bool _meetingBackdrop;
    /// <summary>会议模式：空格子区域（画布坐标），预览与推流共用。</summary>
    private volatile Rect[] _meetingEmptyCells = Array.Empty<Rect>();

    /// <summary>
    /// 推流帧时间戳时钟（毫秒），保证发送的 timestamp 单调递增。
    /// </summary>
    private Stopwatch? _pushPtsClock;
    /// <summary>
    /// Last timestamp sent, reset to 0 on each push-thread start.
    /// </summary>
    private ulong _lastPushPtsMs;

    public event Action<string>? Log;

    /// <summary>
    /// 合成画面布局已变时在 UI 线程触发。
    /// </summary>
    public event Action? SceneLayoutChanged;

    /// <summary>
    /// Must run on the UI thread: the current dispatcher is captured here and used for all later
    /// marshalling, and the preview timer and bitmap belong to it.
    /// </summary>
    public VideoCompositor()
    {
        _dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
        // 1920*1080*3/2 = 3,110,400 bytes: a full-size Y plane of 2,073,600 bytes plus
        // quarter-size U and V planes of 518,400 bytes each.
        _i420Size = CanvasWidth * CanvasHeight * 3 / 2;
        _i420PtrA = Marshal.AllocHGlobal(_i420Size);
        _i420PtrB = Marshal.AllocHGlobal(_i420Size);

        _previewWidth = 960;
        // A width of 960 gives 960*1080/1920 = 540 rows, keeping the canvas's 16:9 shape at half
        // size.
        _previewHeight = (int)Math.Round(_previewWidth * CanvasHeight / (double)CanvasWidth);
        _previewBitmap = new WriteableBitmap(_previewWidth, _previewHeight, 96, 96, PixelFormats.Bgra32, null);
        // Both preview buffers hold 960*540*4 = 2,073,600 bytes of BGRA.
        _previewBgra = new byte[_previewWidth * _previewHeight * 4];
        _previewUiCopy = new byte[_previewWidth * _previewHeight * 4];

        _previewTimer = new DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(1000.0 / PreviewFps) // 空闲/非推流预览 12fps，低 CPU
        };
        _previewTimer.Tick += OnPreviewTick;

        RenderOptions.SetBitmapScalingMode(_drawingVisual, BitmapScalingMode.HighQuality);
    }
    /// <summary>
    /// 会议模式：整幅画面改为会议风底图，
    /// <paramref name="emptyCells"/> 为空格子区域（画布坐标）。
    /// </summary>
    public void SetMeetingBackdrop(bool enabled, System.Collections.Generic.IReadOnlyList<System.Windows.Rect> emptyCells)
    {
        // A null or empty list becomes the shared empty array; otherwise the cells are copied, so
        // later edits to the caller's list do not affect rendering.
        _meetingBackdrop = enabled;
        _meetingEmptyCells = emptyCells == null || emptyCells.Count == 0
            ? Array.Empty<Rect>()
            : emptyCells.ToArray();
        RequestRender();
        NotifySceneLayoutChanged();
    }

    public void RequestRender() => _renderPending = true;

    /// <summary>
    /// 在 UI 线程触发 SceneLayoutChanged。
    /// </summary>
    public void NotifySceneLayoutChanged()
    {
        // Off the UI thread the call re-queues itself at Render priority and returns, so handlers
        // only run on the dispatcher thread.
        if (!_dispatcher.CheckAccess())
        {
            _dispatcher.BeginInvoke(new Action(NotifySceneLayoutChanged),
                System.Windows.Threading.DispatcherPriority.Render);
            return;
        }
        SceneLayoutChanged?.Invoke();
    }

    /// <summary>
    /// 交互预览（拖拽/缩放）：期间定时器不刷新，由 RequestInteractiveFlush 合并刷新；
    /// 退出时标记需要重绘。
    /// </summary>
    public void SetInteractivePreview(bool enabled)
    {
        // Repeating the current value does nothing, so neither a flush nor a layout notification
        // is triggered twice.
        if (_interactivePreview == enabled) return;
        _interactivePreview = enabled;

        // Entering interaction queues an immediate flush; leaving it marks the preview dirty so
        // the next timer tick redraws.
        if (enabled)
            RequestInteractiveFlush();
        else
            _renderPending = true;

        // Listeners hear about the mode change only while pushing; in the idle path no
        // notification is sent.
        if (_isPushingToTrtc)
            NotifySceneLayoutChanged();
    }

    /// <summary>交互预览中由 UI 事件回调：合并为一次刷新。</summary>
    public void RequestInteractiveFlush()
    {
        // Outside interactive mode the request falls back to a plain dirty flag for the timer.
        if (!_interactivePreview)
        {
            _renderPending = true;
            return;
        }
        if (_interactiveFlushScheduled)
            return;

        // Many UI events before the dispatcher runs collapse into this one queued draw. The queued
        // action rechecks the mode because interaction may have ended in between.
        _interactiveFlushScheduled = true;
        _dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Render,
            new Action(() =>
            {
                _interactiveFlushScheduled = false;
                if (!_interactivePreview)
                    return;
                RenderWpfPreview();
                _renderPending = false;
            }));
    }

    public void SetPerformanceMode(bool highPerformance)
    {
        _previewTimer.Interval = TimeSpan.FromMilliseconds(1000.0 / PreviewFps);
    }

    public void Start()
    {
        _previewTimer.Start();
    }

    public void Stop()
    {
        _previewTimer.Stop();
        // Stopping waits up to 2 s for the push loop to signal that it has ended.
        StopPushThread();
    }

    /// <summary>
    /// 停止预览与推流线程，释放各源、I420 非托管缓冲与 OpenCV Mat。
    /// 推流线程未退出时不释放缓冲（线程仍可能在写缓冲）。
    /// </summary>
    public void Dispose()
    {
        // Clearing the push flag first lets PushLoop end even if StopPushThread's wait times out.
        _isPushingToTrtc = false;
        Stop();
        // 各源自带的解码 / 文件音频线程随之停止（文件音频混音器是进程级单例，退出登录后不应再混入下一会话）
        SourceItem[] sources;
        // Disposing a snapshot taken under the lock avoids holding _sourcesLock while each source
        // shuts down.
        lock (_sourcesLock) sources = _sources.ToArray();
        foreach (var source in sources) source.Dispose();
        if (!_pushLoopStopped.IsSet)
        {
            FileLogger.Warn("合成器释放: 推流线程仍未退出，跳过释放合成缓冲");
            return;
        }

        // Zeroing each pointer after freeing makes a second Dispose skip the free.
        if (_i420PtrA != 0) { Marshal.FreeHGlobal(_i420PtrA); _i420PtrA = 0; }
        if (_i420PtrB != 0) { Marshal.FreeHGlobal(_i420PtrB); _i420PtrB = 0; }
        _canvasMat?.Dispose();
        _canvasMat = null;
        _resizeMat?.Dispose();
        _resizeMat = null;
        _previewMat?.Dispose();
        _previewMat = null;
        _frameBuffers.Clear();
    }

    /// <summary>
    /// 设置用于自定义视频推流的 TRTC 实例。
    /// </summary>
    public void SetCloud(ITRTCCloud cloud)
    {
        _cloud = cloud;
    }

    /// <summary>
    /// Returns false only when the push thread could not be started; disabling always returns true.
    /// </summary>
    public bool EnableTrtcPush(bool enable)
    {
        FileLogger.Info($"VideoCompositor.EnableTrtcPush({enable})");
        if (!enable)
        {
            // The flag goes false before the thread is stopped, so the loop's while condition
            // fails on its next check.
            _isPushingToTrtc = false;
            StopPushThread();
            if (_cloud != null) ApplyCustomBigStreamCapture(false);
            RequestRender();
            NotifySceneLayoutChanged();
            return true;
        }

        // 先开启云端自定义视频采集，以便驱动 sendCustomVideoData
        ApplyCustomBigStreamCapture(true);
        // The flag must be set before the thread starts, because PushLoop exits at once if it
        // reads false.
        _isPushingToTrtc = true;

        if (!StartPushThread())
        {
            // The rollback clears both the flag and custom capture, so capture is not left enabled
            // with no thread feeding it.
            _isPushingToTrtc = false;
            ApplyCustomBigStreamCapture(false);
            FileLogger.Error("合成器: 推流线程未能启动，已取消自定义采集");
            Log?.Invoke(I18n.T("Log.CompositorStartFailed"));
            RequestRender();
            NotifySceneLayoutChanged();
            return false;
        }
        FileLogger.Info($"合成器: OpenCV 推流线程已启动 {CanvasWidth}x{CanvasHeight}@{PushFps}fps");
        RequestRender();
        NotifySceneLayoutChanged();
        return true;
    }

    private void ApplyCustomBigStreamCapture(bool enable)
    {
        // Without a cloud this does nothing, and ComposePushFrame then skips every frame.
        if (_cloud is not { } cloud) return;
        if (enable)
        {
            FileLogger.Info("调用 enableCustomVideoCapture(Big, true)");
            cloud.enableCustomVideoCapture(TRTCVideoStreamType.TRTCVideoStreamTypeBig, true);
            // The encoder is fixed to landscape 1920x1080 with resolution adaptation off, matching
            // the width and height sent with every frame.
            var encParam = new TRTCVideoEncParam
            {
                videoResolution = TRTCVideoResolution.TRTCVideoResolution_1920_1080,
                resMode = TRTCVideoResolutionMode.TRTCVideoResolutionModeLandscape,
                videoFps = PushFps,
                videoBitrate = PushBitrateKbps,
                minVideoBitrate = PushMinBitrateKbps,
                enableAdjustRes = false,
            };
            cloud.setVideoEncoderParam(ref encParam);
            FileLogger.Info($"编码参数: {CanvasWidth}x{CanvasHeight}@{PushFps}fps {PushBitrateKbps}kbps (min {PushMinBitrateKbps})");
        }
        else
        {
            FileLogger.Info("调用 enableCustomVideoCapture(Big, false)");
            cloud.enableCustomVideoCapture(TRTCVideoStreamType.TRTCVideoStreamTypeBig, false);
        }
    }

    private bool StartPushThread()
    {
        // An already running loop counts as success, and no second thread is created.
        if (_pushThreadRunning) return true;
        // A previous thread that is still alive, for example after a StopPushThread timeout, gets
        // another 2 s. If it is alive after that, the restart is refused so two loops never send
        // at once.
        if (_pushThread is { IsAlive: true })
        {
            FileLogger.Warn("上一推流线程尚未退出，再等待 2 秒");
            _pushLoopStopped.Wait(2000);
            if (_pushThread.IsAlive)
            {
                FileLogger.Warn("上一推流线程仍未退出，放弃本次重启以免双线程同时推流");
                return false;
            }
        }
        _pushThread = null;
        // Reset before the start so Stop and Dispose see the loop as running until its finally
        // block sets the event.
        _pushLoopStopped.Reset();
        _pushThreadRunning = true;
        // The pts clock and the last pts restart with each thread, so timestamps count
        // milliseconds since this push began.
        _pushPtsClock = Stopwatch.StartNew();
        _lastPushPtsMs = 0;
        _pushThread = new Thread(PushLoop)
        {
            IsBackground = true,
            Name = "TrtcPushCompose",
            Priority = ThreadPriority.Normal,
        };
        _pushThread.Start();
        return true;
    }

    private void StopPushThread()
    {
        // The flag alone ends the loop; this method never joins or aborts the thread and only
        // waits on the event.
        _pushThreadRunning = false;
        if (!_pushLoopStopped.Wait(2000))
        {
            FileLogger.Warn("推流线程 2s 内未退出，暂缓释放 I420 缓冲");
        }
        // A thread that is still alive stays referenced so StartPushThread can detect it.
        if (_pushThread is not null && !_pushThread.IsAlive)
            _pushThread = null;
        // Dropping the clock makes any late frame from a lingering loop compute timestamp 0, which
        // the monotonic check still raises past the last value.
        _pushPtsClock = null;
    }

    private void PushLoop()
    {
        try
        {
        // Deadline-based pacing: nextTickMs grows by exactly 40 ms per frame. Short frames sleep
        // off the remainder, and a frame that runs a little long is made up by shorter sleeps
        // afterwards instead of drifting.
        double frameIntervalMs = 1000.0 / PushFps;
        var wallClock = Stopwatch.StartNew();
        double nextTickMs = 0;
        while (_pushThreadRunning && _isPushingToTrtc)
        {
            try
            {
                ComposePushFrame();
            }
            catch (Exception ex)
            {
                FileLogger.Error("推流合成错误", ex);
            }

            nextTickMs += frameIntervalMs;
            double waitMs = nextTickMs - wallClock.Elapsed.TotalMilliseconds;
            // Waits of 1.5 ms or less are not slept, and the next frame starts at once.
            if (waitMs > 1.5)
            {
                Thread.Sleep((int)waitMs);
            }
            else if (waitMs < -frameIntervalMs * 2)
            {
                // More than two frames (80 ms) behind, the schedule resets to now instead of
                // bursting frames to catch up. Example: nextTick 40 ms with 130 ms elapsed gives
                // -90 ms, so nextTick becomes 130 and the next target is 170.
                nextTickMs = wallClock.Elapsed.TotalMilliseconds;
                Thread.Sleep(1);
            }
        }
        }
        finally
        {
            // Set in finally so StopPushThread, StartPushThread and Dispose are released even if
            // something outside the per-frame catch throws.
            _pushLoopStopped.Set();
        }
    }

    /// <summary>
    /// 推流线程单帧：绘制 → 预览 → I420 → sendCustomVideoData → CDN 航道。
    /// </summary>
    private void ComposePushFrame()
    {
        // Without a cloud nothing is drawn, so the preview buffer is not refreshed either.
        if (_cloud == null) return;
        int width = CanvasWidth;
        int height = CanvasHeight;
        _canvasMat ??= new Mat(height, width, MatType.CV_8UC4);

        if (_meetingBackdrop)
        {
            MeetingTileRenderer.FillCanvas(_canvasMat);
            foreach (var cell in _meetingEmptyCells)
                MeetingTileRenderer.FillEmptyCell(_canvasMat, cell);
        }
        else
        {
            // The canvas is cleared to opaque black with alpha 255, so later blends start from a
            // fully opaque background.
            _canvasMat.SetTo(new Scalar(0, 0, 0, 255));
        }

        SourceItem[] composeOrdered;
        lock (_sourcesLock)
        {
            composeOrdered = SourcesInComposeOrder();
        }

        // 图片/文字都在最上层时，先取预览帧，再叠加到推流画面
        bool deferImageText = CanDeferImageText(composeOrdered);
        // The first pass draws everything except deferred image and text in compose order, so the
        // preview copy taken next lacks them when deferring.
        foreach (var source in composeOrdered)
        {
            if (!source.IsVisible) continue;
            if (deferImageText && (source is ImageSourceItem || source is TextSource)) continue;
            if (source.MeetingTile)
                BlitMeetingTile(_canvasMat, source);
            else
                BlitSource(_canvasMat, source);
        }

        UpdatePreviewFromCanvas(_canvasMat);
        // The flag tells the preview window whether the copy it shows already includes the image
        // and text layers.
        SetPreviewContainsImageText(!deferImageText);

        // Drawing image and text on top after the copy gives the same stacking as a single pass,
        // because CanDeferImageText confirmed that only audio files lie above them.
        if (deferImageText)
        {
            foreach (var source in composeOrdered)
            {
                if (!source.IsVisible) continue;
                if (source is not ImageSourceItem && source is not TextSource) continue;
                if (source.MeetingTile)
                    BlitMeetingTile(_canvasMat, source);
                else
                    BlitSource(_canvasMat, source);
            }
        }

        // Tile name labels are drawn last, above every source including the deferred image and
        // text.
        foreach (var source in composeOrdered)
        {
            if (!source.IsVisible || !source.MeetingTile) continue;
            var bounds = source.GetBounds(new Rect(0, 0, width, height));
            MeetingTileRenderer.BlitName(_canvasMat, source, bounds);
        }

        // Consecutive frames use different unmanaged buffers, so the buffer handed out this frame
        // is not written again until two frames later.
        nint i420 = _useI420A ? _i420PtrA : _i420PtrB;
        _useI420A = !_useI420A;
        BgraI420Converter.Convert(_canvasMat.Data, width, height, i420);

        // Timestamps are forced strictly increasing: if the clock reads 1000 ms and the last frame
        // was stamped 1000, this frame is sent as 1001.
        ulong ptsMs = (ulong)(_pushPtsClock != null ? Math.Max(0L, _pushPtsClock.ElapsedMilliseconds) : 0L);
        if (ptsMs <= _lastPushPtsMs)
            ptsMs = _lastPushPtsMs + 1;
        _lastPushPtsMs = ptsMs;

        var frame = new TRTCVideoFrame
        {
            videoFormat = TRTCVideoPixelFormat.TRTCVideoPixelFormat_I420,
            bufferType = TRTCVideoBufferType.TRTCVideoBufferType_Buffer,
            data = i420,
            length = (uint)_i420Size,
            width = (uint)width,
            height = (uint)height,
            timestamp = ptsMs,
            rotation = TRTCVideoRotation.TRTCVideoRotation0,
        };
        _cloud.sendCustomVideoData(TRTCVideoStreamType.TRTCVideoStreamTypeBig, frame);
        // The CDN sink receives the same buffer, size and timestamp as the TRTC frame.
        CdnVideoSink?.OnComposedI420(i420, _i420Size, width, height, ptsMs);
    }

    /// <summary>可见的图片/文字之后只剩图片/文字或音频文件时，可推迟到预览帧之后再叠加。</summary>
    private static bool CanDeferImageText(SourceItem[] composeOrdered)
    {
        // Walks compose order from bottom to top. Once a visible image or text has been seen, any
        // later visible source other than an audio file would be drawn over it, so deferring is
        // refused. Example: video, image, text, audio file gives true; image, video gives false;
        // no image or text at all gives true.
        bool seenImageText = false;
        foreach (var source in composeOrdered)
        {
            if (!source.IsVisible) continue;
            if (source is ImageSourceItem || source is TextSource)
                seenImageText = true;
            else if (seenImageText && source.Type != SourceType.AudioFile)
                return false;
        }
        return true;
    }

    private void SetPreviewContainsImageText(bool value)
    {
        // Only a real change raises SceneLayoutChanged, so the per-frame call does not flood
        // listeners.
        if (_previewContainsImageText == value) return;
        _previewContainsImageText = value;
        NotifySceneLayoutChanged();
    }

    private void BlitMeetingTile(Mat canvas, SourceItem source)
    {
        // Tiles with a rectangle under one pixel in either direction are skipped.
        var bounds = source.GetBounds(new Rect(0, 0, canvas.Width, canvas.Height));
        if (bounds.Width < 1 || bounds.Height < 1) return;

        Mat? video = null;
        int vw = 0, vh = 0;
        // With the camera off no frame is fetched, and the tile renderer receives a null Mat with
        // size 0x0.
        if (!source.CameraOff)
        {
            _frameBuffers.TryGetValue(source.Id, out var bgraBuf);
            if (source.CopyBgraFrame(ref bgraBuf, out vw, out vh) && vw > 0 && vh > 0)
            {
                _frameBuffers[source.Id] = bgraBuf!;
                // The Mat is disposed in the finally block once the tile is drawn.
                video = Mat.FromPixelData(vh, vw, MatType.CV_8UC4, bgraBuf!);
            }
        }
        try
        {
            MeetingTileRenderer.BlitTile(canvas, source, bounds, video, vw, vh);
        }
        finally
        {
            video?.Dispose();
        }
    }

    private void BlitSource(Mat canvas, SourceItem source)
    {
        var bounds = source.GetBounds(new Rect(0, 0, canvas.Width, canvas.Height));
        if (bounds.Width < 1 || bounds.Height < 1) return;

        // 计算源图元需要覆盖画布的哪些像素（与 RenderWpfPreview 的 bounds 裁剪一致）
        double drawLeft = Math.Max(0, bounds.X);
        double drawTop = Math.Max(0, bounds.Y);
        double drawRight = Math.Min(canvas.Width, bounds.X + bounds.Width);
        double drawBottom = Math.Min(canvas.Height, bounds.Y + bounds.Height);
        if (drawRight - drawLeft < 1 || drawBottom - drawTop < 1) return;

        // Floor and ceiling widen the destination to whole pixels so partial edges are covered,
        // and the result is then clamped to the canvas.
        int dstX0 = (int)Math.Floor(drawLeft);
        int dstY0 = (int)Math.Floor(drawTop);
        int dstW = Math.Max(1, (int)Math.Ceiling(drawRight) - dstX0);
        int dstH = Math.Max(1, (int)Math.Ceiling(drawBottom) - dstY0);
        if (dstX0 + dstW > canvas.Width) dstW = canvas.Width - dstX0;
        if (dstY0 + dstH > canvas.Height) dstH = canvas.Height - dstY0;
        if (dstW <= 0 || dstH <= 0) return;

        // 计算源图元的 UV 局部区域（被裁剪的部分）
        source.GetContentUv(out double baseUvX0, out double baseUvY0, out double baseUvX1, out double baseUvY1);
        // The UVs shrink in proportion to the clipped part. With bounds X=-100, width 400 and full
        // UV 0..1, drawLeft is 0, so uvX0 = 100/400 = 0.25 and the first quarter of the source is
        // skipped.
        double uvX0 = baseUvX0 + (drawLeft - bounds.X) / bounds.Width * (baseUvX1 - baseUvX0);
        double uvY0 = baseUvY0 + (drawTop - bounds.Y) / bounds.Height * (baseUvY1 - baseUvY0);
        double uvX1 = baseUvX0 + (drawRight - bounds.X) / bounds.Width * (baseUvX1 - baseUvX0);
        double uvY1 = baseUvY0 + (drawBottom - bounds.Y) / bounds.Height * (baseUvY1 - baseUvY0);

        if (source is ColorSource colorSource)
        {
            // 纯色：直接按漏出区域读对应颜色
            var clr = ParseColor(colorSource.ColorHex);
            // Opacity combines the source's setting with the colour's own alpha: 0.8 opacity and
            // alpha 128 give 0.8*128/255 ≈ 0.40. At or below 0.001 nothing is drawn, and at 0.99
            // or above the colour is written opaque.
            double effectiveOpacity = Math.Clamp(source.Opacity, 0, 1) * (clr.A / 255.0);
            if (effectiveOpacity <= 0.001) return;

            // The ROI shares the canvas memory, so writes through it land directly in the canvas.
            using var dstRoi = new Mat(canvas, new OpenCvSharp.Rect(dstX0, dstY0, dstW, dstH));

            if (effectiveOpacity >= 0.99)
            {
                dstRoi.SetTo(new Scalar(clr.B, clr.G, clr.R, 255));
                return;
            }

            _resizeMat ??= new Mat();
            if (_resizeMat.Rows != dstH || _resizeMat.Cols != dstW || _resizeMat.Type() != MatType.CV_8UC4)
                _resizeMat.Create(dstH, dstW, MatType.CV_8UC4);
            // The layer is filled fully opaque, and the translucency comes only from the opacity
            // argument, with per-pixel alpha off.
            _resizeMat.SetTo(new Scalar(clr.B, clr.G, clr.R, 255));

            AlphaBlendBgra(_resizeMat, dstRoi, effectiveOpacity, usePerPixelAlpha: false);
            return;
        }

        _frameBuffers.TryGetValue(source.Id, out var bgraBuf);
        // When there is no frame or the size is not positive, the source is skipped for this frame
        // and the canvas keeps what lies below.
        if (!source.CopyBgraFrame(ref bgraBuf, out int w, out int h) || w <= 0 || h <= 0)
            return;

        // Whatever buffer CopyBgraFrame left in bgraBuf is stored back under the source Id so the
        // next frame reuses it.
        _frameBuffers[source.Id] = bgraBuf!;

        using var srcFull = Mat.FromPixelData(h, w, MatType.CV_8UC4, bgraBuf!);

        // Continuing the example, a source 800 wide gives srcX0 = floor(0.25*800) = 200. The
        // clamps below keep at least one source pixel in each direction even when the UV span
        // rounds to nothing.
        int srcX0 = (int)Math.Floor(uvX0 * w);
        int srcY0 = (int)Math.Floor(uvY0 * h);
        int srcX1 = (int)Math.Ceiling(uvX1 * w);
        int srcY1 = (int)Math.Ceiling(uvY1 * h);
        srcX0 = Math.Clamp(srcX0, 0, w - 1);
        srcY0 = Math.Clamp(srcY0, 0, h - 1);
        srcX1 = Math.Clamp(srcX1, srcX0 + 1, w);
        srcY1 = Math.Clamp(srcY1, srcY0 + 1, h);
        int srcW = srcX1 - srcX0;
        int srcH = srcY1 - srcY0;

        using var srcRoi = new Mat(srcFull, new OpenCvSharp.Rect(srcX0, srcY0, srcW, srcH));
        _resizeMat ??= new Mat();
        // Equal sizes are copied straight; otherwise HqResize scales the cropped source to the
        // destination size.
        if (srcW == dstW && srcH == dstH)
        {
            srcRoi.CopyTo(_resizeMat);
        }
        else
        {
            HqResize.To(srcRoi, _resizeMat, dstW, dstH);
        }

        using var dstRoiFinal = new Mat(canvas, new OpenCvSharp.Rect(dstX0, dstY0, dstW, dstH));
        double opacitySingle = Math.Clamp(source.Opacity, 0, 1);
        // An opacity at or below 0.001 draws nothing.
        if (opacitySingle <= 0.001) return;
        // Blending runs when the source has per-pixel alpha or opacity under 0.99. Otherwise the
        // resized pixels overwrite the canvas region, alpha included.
        bool needsBlend = source.HasPerPixelAlpha || opacitySingle < 0.99;
        if (needsBlend)
        {
            AlphaBlendBgra(_resizeMat, dstRoiFinal, opacitySingle, source.HasPerPixelAlpha);
        }
        else
        {
            _resizeMat.CopyTo(dstRoiFinal);
        }
    }

    /// <summary>
    /// BGRA 带 alpha 融合：dst = src * alpha + dst * (1 - alpha)；
    /// 以整数运算，避免转浮点 Mat 的分配。
    /// src/dst 必须为 4 通道且尺寸一致；非连续内存时改走 OpenCV 实现。
    /// </summary>
    private static unsafe void AlphaBlendBgra(Mat src, Mat dst, double opacity, bool usePerPixelAlpha)
    {
        // A size mismatch returns with dst unchanged.
        if (src.Width != dst.Width || src.Height != dst.Height) return;
        // ROIs cut from the 1920-wide canvas are not continuous unless they span its full width or
        // a single row, so partial-width regions take the OpenCV route.
        if (!src.IsContinuous() || !dst.IsContinuous())
        {
            AlphaBlendBgraOpenCv(src, dst, opacity, usePerPixelAlpha);
            return;
        }
        int count = src.Width * src.Height;
        var srcPtr = (byte*)src.Data;
        var dstPtr = (byte*)dst.Data;
        // Opacity becomes an integer in 0..255. With per-pixel alpha it is scaled by the source
        // alpha with rounding: alpha 128 at opacity 0.5 (128) gives (128*128+127)/255 = 64.
        int opIntAll = (int)Math.Round(Math.Clamp(opacity, 0, 1) * 255.0);
        for (int i = 0; i < count; i++)
        {
            int off = i * 4;
            int alpha = usePerPixelAlpha ? (srcPtr[off + 3] * opIntAll + 127) / 255 : opIntAll;
            // Fully transparent pixels leave dst untouched, and fully opaque ones copy src.
            if (alpha <= 0) continue;
            if (alpha >= 255)
            {
                dstPtr[off + 0] = srcPtr[off + 0];
                dstPtr[off + 1] = srcPtr[off + 1];
                dstPtr[off + 2] = srcPtr[off + 2];
                dstPtr[off + 3] = 255;
                continue;
            }
            // Each channel is mixed with rounding: src 200 over dst 100 at alpha 64 gives
            // (200*64+100*191+127)/255 = 125. The output alpha is forced to 255, keeping the
            // canvas opaque.
            int ia = 255 - alpha;
            dstPtr[off + 0] = (byte)((srcPtr[off + 0] * alpha + dstPtr[off + 0] * ia + 127) / 255);
            dstPtr[off + 1] = (byte)((srcPtr[off + 1] * alpha + dstPtr[off + 1] * ia + 127) / 255);
            dstPtr[off + 2] = (byte)((srcPtr[off + 2] * alpha + dstPtr[off + 2] * ia + 127) / 255);
            dstPtr[off + 3] = 255;
        }
    }

    /// <summary>
    /// Performs the same blend in float. Channels are split, and alpha is built as a 0..1 float
    /// plane from either source alpha times opacity or the constant opacity. Each colour channel
    /// becomes src*alpha + dst*(1-alpha), and the channels are merged back into dst with alpha 255.
    /// </summary>
    private static void AlphaBlendBgraOpenCv(Mat src, Mat dst, double opacity, bool usePerPixelAlpha)
    {
        Mat[]? srcChs = null, dstChs = null;
        try
        {
            srcChs = Cv2.Split(src);
            dstChs = Cv2.Split(dst);
            using var alpha = new Mat();
            if (usePerPixelAlpha)
            {
                srcChs[3].ConvertTo(alpha, MatType.CV_32FC1, opacity / 255.0, 0);
            }
            else
            {
                alpha.Create(src.Rows, src.Cols, MatType.CV_32FC1);
                alpha.SetTo(new Scalar(opacity));
            }
            using var invAlpha = new Mat();
            Cv2.Subtract(new Scalar(1), alpha, invAlpha);
            for (int ch = 0; ch < 3; ch++)
            {
                using var srcF = new Mat();
                using var dstF = new Mat();
                srcChs[ch].ConvertTo(srcF, MatType.CV_32FC1, 1.0, 0);
                dstChs[ch].ConvertTo(dstF, MatType.CV_32FC1, 1.0, 0);
                Cv2.Multiply(srcF, alpha, srcF);
                Cv2.Multiply(dstF, invAlpha, dstF);
                Cv2.Add(srcF, dstF, dstF);
                dstF.ConvertTo(dstChs[ch], MatType.CV_8UC1, 1.0, 0);
            }
            dstChs[3].SetTo(new Scalar(255));
            // Merge writes into dst's existing memory because size and type already match, so for
            // an ROI the canvas region itself is updated.
            Cv2.Merge(dstChs, dst);
        }
        finally
        {
            // Split allocates new Mats for every channel, and all of them are disposed here even
            // if a step throws.
            if (srcChs != null) foreach (var m in srcChs) m.Dispose();
            if (dstChs != null) foreach (var m in dstChs) m.Dispose();
        }
    }

    /// <summary>将 canvas (1920x1080) 转换为预览 BGRA 帧 — 同尺寸时直接内存拷贝</summary>
    private void UpdatePreviewFromCanvas(Mat canvas)
    {
        if (_previewBgra == null) return;
        long now = Environment.TickCount64;
        // Throttled to at most one copy per 83 ms. At 25 fps, a copy at 0 ms allows the next at 83
        // ms, so the frames at 40 and 80 ms are skipped and the frame at 120 ms is copied.
        if (now < _nextPreviewCopyTick) return;
        _nextPreviewCopyTick = now + 1000 / Math.Max(1, PreviewFps);
        int size = _previewWidth * _previewHeight * 4;
        lock (_previewLock)
        {
            if (_previewBgra == null || _previewBgra.Length < size) return;
            // With a 1920x1080 canvas and a 960x540 preview, area interpolation halves each
            // dimension before the copy.
            if (canvas.Width == _previewWidth && canvas.Height == _previewHeight && canvas.IsContinuous())
            {
                Marshal.Copy(canvas.Data, _previewBgra, 0, size);
            }
            else
            {
                _previewMat ??= new Mat();
                Cv2.Resize(canvas, _previewMat, new Size(_previewWidth, _previewHeight), 0, 0, InterpolationFlags.Area);
                Marshal.Copy(_previewMat.Data, _previewBgra, 0, size);
            }
        }
        // Marks the preview dirty so the next timer tick writes the new copy.
        _renderPending = true;
    }

    private void OnPreviewTick(object? sender, EventArgs e)
    {
        // During interaction the timer does nothing, and RequestInteractiveFlush does the drawing.
        if (_interactivePreview)
            return;

        if (_isPushingToTrtc)
        {
            if (!_renderPending || _previewBitmap == null || _previewBgra == null || _previewUiCopy == null)
                return;
            try
            {
                int size = _previewWidth * _previewHeight * 4;
                // The data is copied out under the lock and WritePixels then works from the
                // private copy, so the push thread waits at most for one memory copy.
                lock (_previewLock)
                {
                    System.Buffer.BlockCopy(_previewBgra, 0, _previewUiCopy, 0, size);
                }
                _previewBitmap.WritePixels(
                    new Int32Rect(0, 0, _previewWidth, _previewHeight),
                    _previewUiCopy, _previewWidth * 4, 0);
                _renderPending = false;
            }
            catch (Exception ex)
            {
                FileLogger.Error("预览刷新错误", ex);
            }
            return;
        }

        // The idle path redraws only when asked or when a visible source needs continuous
        // rendering.
        if (!_renderPending && !NeedsContinuousRender) return;
        RenderWpfPreview();
    }

    /// <summary>有可见源需要持续刷新时，预览按定时器持续重绘。</summary>
    private bool NeedsContinuousRender
    {
        get
        {
            lock (_sourcesLock)
            {
                return _sources.Any(s => s.IsVisible && s.RequiresContinuousRender);
            }
        }
    }

    private void RenderWpfPreview()
    {
        var canvasBounds = new Rect(0, 0, CanvasWidth, CanvasHeight);
        // Both factors are 0.5 for 960x540, so sources draw in canvas coordinates and the
        // transform scales them down.
        double scaleX = _previewWidth / (double)CanvasWidth;
        double scaleY = _previewHeight / (double)CanvasHeight;

        try
        {
            using (var dc = _drawingVisual.RenderOpen())
            {
                dc.PushTransform(new ScaleTransform(scaleX, scaleY));

                if (_meetingBackdrop)
                {
                    MeetingTileRenderer.DrawCanvasBackground(dc, canvasBounds);
                    foreach (var r in _meetingEmptyCells)
                        MeetingTileRenderer.DrawEmptyCell(dc, r);
                }
                else
                    dc.DrawRectangle(Brushes.Black, null, canvasBounds);
                // Clipping to the canvas keeps parts of sources past the edge out of the preview,
                // matching the crop in BlitSource.
                dc.PushClip(new RectangleGeometry(canvasBounds));

                SourceItem[] sourcesCopy;
                lock (_sourcesLock)
                {
                    sourcesCopy = SourcesInComposeOrder();
                }

                foreach (var source in sourcesCopy)
                {
                    if (!source.IsVisible) continue;

                    // Image and text sources are not drawn into this bitmap.
                    if (source is ImageSourceItem || source is TextSource)
                        continue;

                    // Partial opacity wraps only this source's drawing and is popped right after
                    // it.
                    if (source.Opacity < 1.0)
                    {
                        dc.PushOpacity(source.Opacity);
                        source.Render(dc, canvasBounds);
                        dc.Pop();
                    }
                    else
                    {
                        source.Render(dc, canvasBounds);
                    }
                }
                // The two pops undo the clip and then the scale transform, in reverse of the order
                // they were pushed.
                dc.Pop();
                dc.Pop();
            }

            // The render target is reused and only cleared unless the preview size changed.
            if (_wpfRtb == null || _wpfRtb.PixelWidth != _previewWidth || _wpfRtb.PixelHeight != _previewHeight)
                _wpfRtb = new RenderTargetBitmap(_previewWidth, _previewHeight, 96, 96, PixelFormats.Pbgra32);
            else
                _wpfRtb!.Clear();
            _wpfRtb.Render(_drawingVisual);

            int stride = _previewWidth * 4;
            int bytes = stride * _previewHeight;
            if (_wpfPreviewPixels == null || _wpfPreviewPixels.Length < bytes)
                _wpfPreviewPixels = new byte[bytes];
            // RenderTargetBitmap yields premultiplied Pbgra32 bytes, which are written unchanged
            // into the Bgra32 preview bitmap.
            _wpfRtb.CopyPixels(_wpfPreviewPixels, stride, 0);
            _previewBitmap!.WritePixels(
                new Int32Rect(0, 0, _previewWidth, _previewHeight),
                _wpfPreviewPixels, stride, 0);

            // While continuous sources are visible the flag is kept, so the next tick draws again.
            if (!NeedsContinuousRender)
                _renderPending = false;
        }
        catch (Exception ex)
        {
            FileLogger.Error("合成器预览错误", ex);
            Log?.Invoke(I18n.F("Log.PreviewError", ex.Message));
        }
    }

    /// <summary>非推流、非交互时立即重绘一次预览。</summary>
    private void FlushIdlePreviewNow()
    {
        // Only the idle path redraws immediately; while pushing, the push thread feeds the
        // preview, and while interacting, the interactive flush does.
        if (_isPushingToTrtc || _interactivePreview)
            return;
        if (!_dispatcher.CheckAccess())
        {
            _dispatcher.BeginInvoke(new Action(FlushIdlePreviewNow),
                System.Windows.Threading.DispatcherPriority.Render);
            return;
        }
        RenderWpfPreview();
    }

    /// <summary>
    /// Any string the WPF ColorConverter rejects falls back to opaque black.
    /// </summary>
    private static System.Windows.Media.Color ParseColor(string hex)
    {
        try
        {
            return (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex);
        }
        catch
        {
            return System.Windows.Media.Colors.Black;
        }
    }

    #region Source Management

    /// <summary>
    /// Remote videos go to index 0. Any other source goes right after the leading remote videos, at
    /// the top of the non-remote ones: [R1, A, B] plus C gives [R1, C, A, B].
    /// </summary>
    public void AddSource(SourceItem source)
    {
        lock (_sourcesLock)
        {
            if (source.Type == SourceType.RemoteVideo)
            {
                _sources.Insert(0, source);
            }
            else
            {
                int idx = 0;
                while (idx < _sources.Count && _sources[idx].Type == SourceType.RemoteVideo)
                    idx++;
                _sources.Insert(idx, source);
            }
            ReindexZOrder();
        }
        // Flushing right away lets the idle preview show the change without waiting for the next
        // tick.
        RequestRender();
        FlushIdlePreviewNow();
        NotifySceneLayoutChanged();
    }

    public void RemoveSource(SourceItem source)
    {
        lock (_sourcesLock)
        {
            _sources.Remove(source);
            // The cached frame buffer is dropped inside the lock, and the source is disposed after
            // the lock is released.
            _frameBuffers.TryRemove(source.Id, out _);
            ReindexZOrder();
        }
        source.Dispose();
        RequestRender();
        FlushIdlePreviewNow();
        NotifySceneLayoutChanged();
    }

    public void MoveSourceUp(SourceItem source)
    {
        lock (_sourcesLock)
        {
            int index = _sources.IndexOf(source);
            // Index 0 cannot move up. A non-remote source moved above a remote video is put back
            // below it by the pinning in ReindexZOrder.
            if (index > 0)
            {
                _sources.Move(index, index - 1);
                ReindexZOrder();
            }
        }
        RequestRender();
        NotifySceneLayoutChanged();
    }

    public void MoveSourceDown(SourceItem source)
    {
        lock (_sourcesLock)
        {
            int index = _sources.IndexOf(source);
            if (index >= 0 && index < _sources.Count - 1)
            {
                _sources.Move(index, index + 1);
                ReindexZOrder();
            }
        }
        RequestRender();
        NotifySceneLayoutChanged();
    }

    public void MoveSourceToIndex(SourceItem source, int newIndex)
    {
        lock (_sourcesLock)
        {
            int index = _sources.IndexOf(source);
            // Out-of-range indexes or an unknown source return without any render request or
            // notification.
            if (index < 0 || newIndex < 0 || newIndex >= _sources.Count)
                return;
            if (index == newIndex)
                return;

            _sources.Move(index, newIndex);
            ReindexZOrder();
        }
        RequestRender();
        NotifySceneLayoutChanged();
    }

    public void BringToFront(SourceItem source)
    {
        lock (_sourcesLock)
        {
            int index = _sources.IndexOf(source);
            if (index < 0) return;

            // Non-remote sources go to the first non-remote slot rather than index 0, so remote
            // videos stay on top; a remote video goes to index 0.
            int targetIndex = 0;
            if (source.Type != SourceType.RemoteVideo)
            {
                while (targetIndex < _sources.Count &&
                       _sources[targetIndex].Type == SourceType.RemoteVideo)
                    targetIndex++;
            }

            if (index != targetIndex)
                _sources.Move(index, targetIndex);
            ReindexZOrder();
        }
        RequestRender();
        NotifySceneLayoutChanged();
    }

    public void SendToBack(SourceItem source)
    {
        lock (_sourcesLock)
        {
            int index = _sources.IndexOf(source);
            // A source that is already last, or not found, does not move. A remote video moved
            // here is pulled back among the leading remote videos, after any others, by
            // ReindexZOrder.
            if (index >= 0 && index < _sources.Count - 1)
            {
                _sources.Move(index, _sources.Count - 1);
                ReindexZOrder();
            }
        }
        RequestRender();
        NotifySceneLayoutChanged();
    }

    private void ReindexZOrder()
    {
        // ZOrder counts down from the top: with three sources, indexes 0, 1 and 2 get ZOrder 2, 1
        // and 0.
        PinRemoteVideosToFront();
        int total = _sources.Count;
        for (int i = 0; i < total; i++)
            _sources[i].ZOrder = total - 1 - i;
    }

    private void PinRemoteVideosToFront()
    {
        // Builds the target order with remote videos first while keeping each group's current
        // relative order, then moves each item into its slot in turn.
        var remotes = _sources.OrderBy(s => s.Type == SourceType.RemoteVideo ? 0 : 1)
                              .ThenBy(s => _sources.IndexOf(s))
                              .ToList();
        for (int i = 0; i < remotes.Count; i++)
        {
            int cur = _sources.IndexOf(remotes[i]);
            // Items already in their slot are not moved.
            if (cur != i)
                _sources.Move(cur, i);
        }
    }

    /// <summary>
    /// Compose order runs from bottom to top: non-remote sources by ascending ZOrder, then remote
    /// videos. Later entries are drawn over earlier ones, so remote videos end up above everything
    /// else. Both callers hold _sourcesLock while calling it.
    /// </summary>
    private SourceItem[] SourcesInComposeOrder() =>
        _sources
            .OrderBy(s => s.Type == SourceType.RemoteVideo ? 1 : 0)
            .ThenBy(s => s.ZOrder)
            .ToArray();

    #endregion
}
