/*
 * Pulls frames from a camera on its own background thread, converts each BGR frame to BGRA bytes
 * and hands them to the CameraSource, then calls the optional per-frame callback. Start spawns the
 * loop, and Stop clears the running flag and joins the thread. The loop opens the device through a
 * chain of backends, skips a few dark start-up frames and raises the resolution once after the
 * first frame. It paces delivery to 40 ms per frame and reopens the device after long runs of
 * failed reads. Log and OpenFailed are raised on the capture thread, not the caller's thread.
 */
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Threading;
using OpenCvSharp;
using FenlaRex.Diagnostics;
using FenlaRex.Localization;

namespace FenlaRex.Compositor;

/// <summary>
/// 摄像头采集器。用 OpenCvSharp 在独立线程里拉帧，转 BGRA 喂给 <see cref="CameraSource.UpdateFrame"/>。
/// </summary>
public sealed class CameraCapturer : IDisposable
{
    private readonly CameraSource _source;
    private readonly Action? _onFrameCaptured;
    private readonly int _deviceIndex;
    private readonly string? _deviceName;          // 按索引打开失败时按名称打开
    /// <summary>
    /// Start and Stop write this on the caller's thread and the capture loop polls it every
    /// iteration; volatile makes the loop see a cleared flag without a lock.
    /// </summary>
    private volatile bool _isRunning;
    private Thread? _captureThread;
    /// <summary>
    /// The same array is passed to UpdateFrame for every frame and overwritten by the next one; it
    /// is reallocated only when width × height × 4 changes.
    /// </summary>
    private byte[]? _frameBuffer;

    // 升级分辨率时依次尝试的目标分辨率。
    private static readonly (int W, int H)[] PreferredResolutions =
    {
        (1920, 1080),
        (1280, 720),
    };

    public event Action<string>? Log;

    /// <summary>设备打不开或多次重开仍失败时触发。</summary>
    public event Action<string>? OpenFailed;

    public CameraCapturer(CameraSource source, int deviceIndex = 0, string? deviceName = null, Action? onFrameCaptured = null)
    {
        _source = source;
        _deviceIndex = deviceIndex;
        _deviceName = deviceName;
        _onFrameCaptured = onFrameCaptured;
    }

    /// <summary>启动采集线程（幂等；上一线程未退出则拒绝重启）。</summary>
    public void Start()
    {
        if (_isRunning)
        {
            return;
        }

        // A thread still alive here is one whose 2 s join in Stop timed out; starting another loop
        // would put two threads on the same device and the same _frameBuffer.
        if (_captureThread is not null && _captureThread.IsAlive)
        {
            FileLogger.Warn("上一摄像头采集线程尚未退出，拒绝重启");
            return;
        }

        _isRunning = true;
        _captureThread = new Thread(CaptureLoop) { IsBackground = true, Name = "CameraCapturer", Priority = ThreadPriority.AboveNormal };
        _captureThread.Start();
        var devTag = string.IsNullOrWhiteSpace(_deviceName) ? $"index={_deviceIndex}" : _deviceName;
        FileLogger.Info($"摄像头采集: 已开始 ({devTag})");
    }

    /// <summary>停止采集线程（最多等 2s）。</summary>
    public void Stop()
    {
        _isRunning = false;
        if (_captureThread is not null)
        {
            // On timeout the thread reference is kept so that Start sees the live thread and
            // refuses; clearing it would let a second capture loop start.
            if (!_captureThread.Join(2000))
            {
                FileLogger.Warn("摄像头采集线程 2s 内未退出，保留引用拒绝重启");
                return;
            }

            _captureThread = null;
        }

        FileLogger.Info("摄像头采集: 已停止");
    }

    private void CaptureLoop()
    {
        VideoCapture? capture = null;
        try
        {
            var loopSw = Stopwatch.StartNew();
            capture = OpenCapture();

            if (capture is null)
            {
                var msg = I18n.F("Dialog.CameraOpenFailed", _deviceIndex);
                Log?.Invoke(msg);
                FileLogger.Error($"CameraCapturer 无法打开设备 index={_deviceIndex}");
                OpenFailed?.Invoke(msg);
                return;
            }

            // A one-frame buffer is requested so that Read returns a recent frame rather than a
            // queued one; TrySet ignores a backend that rejects the setting.
            TrySet(capture, VideoCaptureProperties.BufferSize, 1);

            var width = (int)capture.Get(VideoCaptureProperties.FrameWidth);
            var height = (int)capture.Get(VideoCaptureProperties.FrameHeight);
            FileLogger.Info($"摄像头采集: 已打开（先出画 {width}x{height}），耗时 {loopSw.ElapsedMilliseconds}ms");

            using var frameBgr = new Mat();
            using var frameBgra = new Mat();

            var firstFrameAcquired = false;
            var resolutionUpgraded = false;
            var blackSkipped = 0;
            var consecutiveFailures = 0;
            var reopenAttempts = 0;

            // 采集帧率稳定化：按 40ms 节拍（25fps）喂帧。
            // 落后超过 -80ms 时复位节拍，设备打开/重开等停顿后仍能纠偏。
            TrySet(capture, VideoCaptureProperties.Fps, 25);
            var pacer = Stopwatch.StartNew();
            var accumulatedMs = 0.0;
            const double FrameBudgetMs = 40.0;

            while (_isRunning)
            {
                try
                {
                    // This runs once, on the iteration after the first frame, so the first picture
                    // appears at the device's default size. A reopen resets resolutionUpgraded, so
                    // the new handle is upgraded again, and FPS is re-applied after the format and
                    // size changes.
                    if (firstFrameAcquired && !resolutionUpgraded && capture is not null)
                    {
                        resolutionUpgraded = true;
                        TryUpgradeResolution(capture, loopSw);
                        TrySet(capture, VideoCaptureProperties.Fps, 25);
                    }

                    // A null capture, left by a failed reopen, is counted like a failed read, so
                    // the same counters drive further reopen attempts.
                    if (capture is null || !capture.Read(frameBgr) || frameBgr.Empty())
                    {
                        Thread.Sleep(firstFrameAcquired ? 10 : 1);

                        // 首帧前的失败不计入"失联"
                        if (firstFrameAcquired && ++consecutiveFailures >= 150)
                        {
                            consecutiveFailures = 0;
                            if (reopenAttempts >= 3)
                            {
                                var gone = I18n.F("Dialog.CameraGone", _deviceIndex);
                                Log?.Invoke(gone);
                                FileLogger.Error(gone);
                                OpenFailed?.Invoke(gone);
                                return;
                            }

                            reopenAttempts++;
                            FileLogger.Warn($"摄像头连续读取失败，尝试重开设备（{reopenAttempts}/3）");
                            // The release is wrapped because the handle may already be broken, and
                            // the 500 ms pause separates the release from the next open.
                            try { capture?.Release(); capture?.Dispose(); } catch { }
                            Thread.Sleep(500);

                            capture = OpenCapture();
                            if (capture is null)
                            {
                                continue;
                            }

                            TrySet(capture, VideoCaptureProperties.BufferSize, 1);
                            TrySet(capture, VideoCaptureProperties.Fps, 25);
                            resolutionUpgraded = false;
                            FileLogger.Info("摄像头采集: 设备已重开");
                        }
                        continue;
                    }

                    // Any good frame resets both counters, so a device that recovers gets a fresh
                    // budget of three reopens.
                    consecutiveFailures = 0;
                    reopenAttempts = 0;

                    // 启动阶段可能只出近黑帧；首帧前最多跳过 3 帧
                    if (!firstFrameAcquired && IsNearlyBlack(frameBgr) && blackSkipped < 3)
                    {
                        blackSkipped++;
                        Thread.Sleep(1);
                        continue;
                    }

                    // Only frames to be shown reach this point: after three dark frames at
                    // start-up the next frame is accepted however dark it is, and brightness is
                    // never checked after the first frame.
                    Cv2.CvtColor(frameBgr, frameBgra, ColorConversionCodes.BGR2BGRA);

                    var w = frameBgra.Width;
                    var h = frameBgra.Height;
                    // A BGRA pixel takes four bytes, so a 1280x720 frame needs 3,686,400 bytes.
                    var byteCount = w * h * 4;

                    if (_frameBuffer is null || _frameBuffer.Length != byteCount)
                    {
                        _frameBuffer = new byte[byteCount];
                    }
                    Marshal.Copy(frameBgra.Data, _frameBuffer, 0, byteCount);

                    _source.UpdateFrame(_frameBuffer, w, h);
                    _onFrameCaptured?.Invoke();

                    if (!firstFrameAcquired)
                    {
                        firstFrameAcquired = true;
                        // The pacing schedule starts at the first delivered frame, so time spent
                        // opening the device and skipping dark frames is not counted as lag.
                        accumulatedMs = pacer.Elapsed.TotalMilliseconds;
                        FileLogger.Info($"摄像头采集: 首帧就绪 {w}x{h}，总耗时 {loopSw.ElapsedMilliseconds}ms");
                    }
                }
                catch (Exception ex)
                {
                    // Per-frame errors write at most one warning per 8000 ms under the
                    // camera-frame key, and Log fires only when that warning is written. The 50 ms
                    // sleep keeps a failing read from spinning, and continue skips the pacing
                    // step.
                    if (FileLogger.WarnThrottled("camera-frame", "摄像头采集错误: " + ex.Message, 8000))
                    {
                        Log?.Invoke(I18n.F("Log.CaptureError", ex.Message));
                    }

                    Thread.Sleep(50);
                    continue;
                }

                // 节拍：每帧累加 40ms 预算，提前则睡到点，落后过多则复位
                if (firstFrameAcquired)
                {
                    // Each delivered frame moves the schedule on by 40 ms. With the schedule at
                    // 400 ms and the clock at 372 ms, wait is 28 and the thread sleeps 28 ms. At
                    // 490 ms wait is −90, below −80, so the schedule restarts from now instead of
                    // bursting frames to catch up. Waits from −80 to 1.5 ms go straight on.
                    accumulatedMs += FrameBudgetMs;
                    var wait = accumulatedMs - pacer.Elapsed.TotalMilliseconds;
                    if (wait > 1.5)
                    {
                        Thread.Sleep((int)wait);
                    }
                    else if (wait < -FrameBudgetMs * 2)
                    {
                        accumulatedMs = pacer.Elapsed.TotalMilliseconds;
                        Thread.Sleep(1);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            FileLogger.Error("摄像头采集线程异常", ex);
            Log?.Invoke(I18n.F("Log.CaptureFault", ex.Message));
        }
        finally
        {
            // The handle is released on every exit path, including the OpenFailed returns and an
            // unexpected exception.
            capture?.Release();
            capture?.Dispose();
        }
    }

    /// <summary>探测更高分辨率；要求实际返回值在目标附近，否则回退到得分最高的有效值。</summary>
    private void TryUpgradeResolution(VideoCapture capture, Stopwatch openSw)
    {
        try
        {
            // The size reported before any change is the baseline score. Each candidate is applied
            // with MJPG requested and kept if the reported size is within 16 pixels of the target;
            // otherwise the best-scoring size seen so far is remembered and re-applied after the
            // loop.
            var origW = (int)capture.Get(VideoCaptureProperties.FrameWidth);
            var origH = (int)capture.Get(VideoCaptureProperties.FrameHeight);
            var bestScore = ScoreResolution(origW, origH);

            TrySet(capture, VideoCaptureProperties.FourCC, FourCC.MJPG);

            foreach (var (w, h) in PreferredResolutions)
            {
                TrySet(capture, VideoCaptureProperties.FrameWidth, w);
                TrySet(capture, VideoCaptureProperties.FrameHeight, h);

                var actualW = (int)capture.Get(VideoCaptureProperties.FrameWidth);
                var actualH = (int)capture.Get(VideoCaptureProperties.FrameHeight);

                if (actualW <= 0 || actualH <= 0)
                {
                    continue;
                }

                if (IsClose(actualW, w) && IsClose(actualH, h))
                {
                    FileLogger.Info($"摄像头采集: 已升级分辨率 {actualW}x{actualH}（+{openSw.ElapsedMilliseconds}ms）");
                    return;
                }

                // 设备不支持目标分辨率、驱动返回它自己的值时，用更好的那个
                if (ScoreResolution(actualW, actualH) > bestScore)
                {
                    bestScore = ScoreResolution(actualW, actualH);
                    origW = actualW;
                    origH = actualH;
                }
            }

            // 回退到当前有效值
            TrySet(capture, VideoCaptureProperties.FrameWidth, origW);
            TrySet(capture, VideoCaptureProperties.FrameHeight, origH);

            var fallbackW = (int)capture.Get(VideoCaptureProperties.FrameWidth);
            var fallbackH = (int)capture.Get(VideoCaptureProperties.FrameHeight);

            if (fallbackW > 0 && fallbackH > 0 && (fallbackW != origW || fallbackH != origH))
            {
                FileLogger.Info($"摄像头采集: 分辨率 {fallbackW}x{fallbackH}");
            }
        }
        catch (Exception ex)
        {
            FileLogger.Warn("摄像头分辨率升级失败: " + ex.Message);
        }
    }

    /// <summary>依次尝试 DSHOW/MSMF 按索引、DSHOW 按名称、ANY 后端打开设备。</summary>
    private VideoCapture? OpenCapture()
    {
        // Attempts run in this order: DSHOW then MSMF by index, DSHOW by device name, then ANY by
        // index. The first handle that reports IsOpened is returned, each unopened handle is
        // disposed before the next try, and null means every attempt failed.
        var apis = new[] { VideoCaptureAPIs.DSHOW, VideoCaptureAPIs.MSMF };

        foreach (var api in apis)
        {
            try
            {
                var capture = new VideoCapture(_deviceIndex, api);
                if (capture.IsOpened())
                {
                    FileLogger.Info($"摄像头采集: 使用后端 {api}, index={_deviceIndex}");
                    return capture;
                }

                capture.Dispose();
            }
            catch (Exception ex)
            {
                FileLogger.Warn($"摄像头打开失败 api={api} index={_deviceIndex}: {ex.Message}");
            }
        }

        // 按设备名打开
        if (!string.IsNullOrWhiteSpace(_deviceName))
        {
            try
            {
                var byName = new VideoCapture("video=" + _deviceName, VideoCaptureAPIs.DSHOW);
                if (byName.IsOpened())
                {
                    FileLogger.Info($"摄像头采集: DSHOW 按名称打开「{_deviceName}」");
                    return byName;
                }

                byName.Dispose();
            }
            catch (Exception ex)
            {
                FileLogger.Warn($"按名称打开摄像头失败 name={_deviceName}: {ex.Message}");
            }
        }

        try
        {
            var capture = new VideoCapture(_deviceIndex, VideoCaptureAPIs.ANY);
            if (capture.IsOpened())
            {
                FileLogger.Info($"摄像头采集: 使用后端 ANY, index={_deviceIndex}");
                return capture;
            }

            capture.Dispose();
        }
        catch (Exception ex)
        {
            FileLogger.Warn($"摄像头打开失败 api=ANY index={_deviceIndex}: {ex.Message}");
        }

        return null;
    }

    /// <summary>按目标画面给实际分辨率打分。采得过高会多耗带宽和 CPU，超出上限的分辨率得分递减。</summary>
    private static long ScoreResolution(int w, int h)
    {
        // Non-positive sizes score long.MinValue, so they can never beat any real baseline.
        if (w <= 0 || h <= 0)
        {
            return long.MinValue;
        }

        // Worked scores: 1920x1080 (2,073,600 px) gets 4,147,200 and 1280x720 (921,600 px) gets
        // 1,843,200. 640x480 gets its pixel count, 307,200. 2560x1440 (3,686,400 px) gets
        // 2,073,600 − 403,200 = 1,670,400, which is below 720p. The long product keeps large sizes
        // from overflowing int.
        var px = (long)w * h;
        // 超出目标画面上限：封顶分数并按超出量递减
        if (px > 2488320L)
        {
            return 1920L * 1080L - (px - 1920L * 1080L) / 4;
        }

        // 接近 1080p 得最高分，其次是接近 720p
        if (px >= 1762560)
        {
            return 1920L * 1080L * 2 - Math.Abs(px - 2073600L);
        }
        if (px >= 783360)
        {
            return 1280L * 720L * 2 - Math.Abs(px - 921600L);
        }

        return px;
    }

    /// <summary>实际值与目标相差不超过容差即视为一致。</summary>
    private static bool IsClose(int actual, int target, int tolerance = 16)
    {
        // With the default tolerance of 16, a reported height of 1088 still matches a 1080 target.
        return Math.Abs(actual - target) <= tolerance;
    }

    /// <summary>忽略设置档位不支持等异常。</summary>
    private static void TrySet(VideoCapture capture, VideoCaptureProperties prop, double value)
    {
        try
        {
            capture.Set(prop, value);
        }
        catch
        {
        }
    }

    /// <summary>中心 8×8 均值近黑视为无效帧</summary>
    private static bool IsNearlyBlack(Mat bgr)
    {
        // Frames smaller than 8x8 count as black, so at start-up they are skipped like dark
        // frames.
        if (bgr.Empty() || bgr.Cols < 8 || bgr.Rows < 8)
        {
            return true;
        }

        // The patch is centred: for 640x480 it starts at (316, 236). The frame counts as black
        // only when all three channel means are under 8.
        var r = new Rect(bgr.Cols / 2 - 4, bgr.Rows / 2 - 4, 8, 8);
        using var center = new Mat(bgr, r);
        var mean = Cv2.Mean(center);
        return mean.Val0 < 8 && mean.Val1 < 8 && mean.Val2 < 8;
    }

    public void Dispose()
    {
        Stop();
        // The buffer is dropped only once the thread has ended; if Stop timed out, the loop may
        // still be writing into it.
        if (_captureThread is null || !_captureThread.IsAlive)
        {
            _frameBuffer = null;
        }
    }
}
