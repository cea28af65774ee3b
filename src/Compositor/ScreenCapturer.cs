/*
 * Captures a monitor area or a single window on a background thread using GDI, copies each frame
 * into a reused BGRA buffer and passes it to a ScreenSource. ResolveCaptureBounds computes the
 * rectangle that the constructor receives. For windows the loop reads the window rectangle again
 * on every tick, so a resize creates a new DIB and triggers the geometry callback. Start and Stop
 * come in pairs, and Stop waits at most two seconds. SetPerformanceMode can be called at any time
 * because the loop reads the volatile interval on every tick. The finally block frees the GDI
 * handles when the thread ends.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using trtc;
using FenlaRex.Diagnostics;
using FenlaRex.Localization;

namespace FenlaRex.Compositor;

/// <summary>
/// 屏幕/窗口采集器。GDI 在独立线程里按节拍抓取显示器区域（BitBlt）或窗口（PrintWindow），
/// 转 BGRA 喂给 <see cref="ScreenSource.UpdateFrame"/>；采集尺寸变化时回报新像素尺寸。
/// </summary>
public sealed class ScreenCapturer : IDisposable
{
    /// <summary>开播/进房时与推流同为 25fps；仅本地预览时 12fps。</summary>
    private const int PerformanceFrameMs = 40;
    /// <summary>
    /// 83 ms gives about 12 frames per second (1000 / 83 ≈ 12.05); 40 ms gives 25.
    /// </summary>
    private const int IdleFrameMs = 83;

    private readonly ScreenSource _source;
    /// <summary>
    /// A window handle when _isWindow is set; otherwise the monitor identifier described on
    /// ResolveCaptureBounds.
    /// </summary>
    private readonly IntPtr _sourceId;
    private readonly bool _isWindow;
    /// <summary>
    /// Screen captures always use this fixed rectangle; window captures replace it on every tick
    /// with the current window rectangle.
    /// </summary>
    private readonly Int32Rect _screenBounds;
    private readonly Action _requestRender;
    private readonly Action<int, int> _onCaptureGeometryChanged;
    /// <summary>
    /// Written from the caller's thread and read by the capture thread when it schedules each tick.
    /// </summary>
    private volatile int _frameMs = IdleFrameMs;
    private volatile bool _isRunning;
    private Thread? _captureThread;
    /// <summary>
    /// One array is reused for every frame and reallocated only when the byte length changes.
    /// </summary>
    private byte[]? _frameBuffer;
    /// <summary>
    /// Starts at the constructor size, so a first frame of that size does not trigger the geometry
    /// callback.
    /// </summary>
    private int _reportedW;
    private int _reportedH;

    /// <summary>
    /// Raised on the capture thread, not on the UI thread.
    /// </summary>
    public event Action<string>? Log;

    public ScreenCapturer(ScreenSource source, IntPtr sourceId, bool isWindow, Int32Rect captureBounds,
        Action requestRender, Action<int, int> onCaptureGeometryChanged)
    {
        _source = source;
        _sourceId = sourceId;
        _isWindow = isWindow;
        _screenBounds = captureBounds;
        _requestRender = requestRender;
        _onCaptureGeometryChanged = onCaptureGeometryChanged;
        _reportedW = captureBounds.Width;
        _reportedH = captureBounds.Height;
    }

    /// <summary>采集区域（屏幕坐标）：窗口取窗口矩形，屏幕取显示器矩形（sourceId 为显示器句柄或序号，否则主屏）。</summary>
    public static Int32Rect ResolveCaptureBounds(TRTCScreenCaptureSourceInfo source)
    {
        // If GetWindowRect fails, Int32Rect.Empty is returned, and the loop skips any zero-size
        // area.
        if (source.type == TRTCScreenCaptureSourceType.TRTCScreenCaptureSourceTypeWindow)
            return GetWindowRect(source.sourceId, out var wr) ? wr.ToInt32Rect() : Int32Rect.Empty;

        // GetMonitorInfo requires cbSize to be filled in before the call.
        var info = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
        if (GetMonitorInfo(source.sourceId, ref info))
            return info.rcMonitor.ToInt32Rect();

        // If sourceId is not a valid monitor handle, it is treated as a zero-based index in
        // enumeration order. For example, 1 with two monitors gives the second one, while a
        // main-screen source or an index out of range falls back to the monitor containing (0,0),
        // or the primary monitor.
        var monitors = new List<IntPtr>();
        EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, (h, _, _, _) => { monitors.Add(h); return true; }, IntPtr.Zero);
        long index = source.sourceId.ToInt64();
        var monitor = !source.isMainScreen && index >= 0 && index < monitors.Count
            ? monitors[(int)index]
            : MonitorFromPoint(default, MONITOR_DEFAULTTOPRIMARY);
        return GetMonitorInfo(monitor, ref info) ? info.rcMonitor.ToInt32Rect() : Int32Rect.Empty;
    }

    /// <summary>开播/进房时提高采集帧率，与推流节拍一致。</summary>
    public void SetPerformanceMode(bool highPerformance)
    {
        _frameMs = highPerformance ? PerformanceFrameMs : IdleFrameMs;
    }

    /// <summary>启动采集线程（幂等；上一线程未退出则拒绝重启）。</summary>
    public void Start()
    {
        // A capture that is already running makes Start a no-op.
        if (_isRunning)
            return;
        // A thread left behind by a Stop that timed out is still alive; starting a second one
        // would give two loops publishing into the same source.
        if (_captureThread is { IsAlive: true })
        {
            FileLogger.Warn("上一屏幕采集线程尚未退出，拒绝重启");
            return;
        }

        _isRunning = true;
        _captureThread = new Thread(CaptureLoop) { IsBackground = true, Name = "ScreenCapturer" };
        _captureThread.Start();
        FileLogger.Info($"屏幕采集: 已开始 ({(_isWindow ? "窗口" : "屏幕")} {_source.CaptureSourceName})");
    }

    /// <summary>停止采集线程（最多等 2s）。</summary>
    public void Stop()
    {
        // The flag is cleared first so the loop exits at its next check; that can take up to one
        // sleep of about one frame interval.
        _isRunning = false;
        if (_captureThread is not null)
        {
            // On timeout the thread reference is kept on purpose, so Start keeps refusing until
            // the old thread has actually ended.
            if (!_captureThread.Join(2000))
            {
                FileLogger.Warn("屏幕采集线程 2s 内未退出，保留引用拒绝重启");
                return;
            }
            _captureThread = null;
        }
        FileLogger.Info("屏幕采集: 已停止");
    }

    private void CaptureLoop()
    {
        // Declared outside the try block so that the finally block can release whatever was
        // created before a failure.
        IntPtr screenDc = IntPtr.Zero, memDc = IntPtr.Zero, dib = IntPtr.Zero, oldBmp = IntPtr.Zero, bits = IntPtr.Zero;
        int dibW = 0, dibH = 0;
        bool windowGoneLogged = false;
        try
        {
            // GetDC with a null window returns a device context for the whole screen, and BitBlt
            // reads from it in screen coordinates.
            screenDc = GetDC(IntPtr.Zero);
            memDc = CreateCompatibleDC(screenDc);
            var pacer = Stopwatch.StartNew();
            // nextMs is an absolute schedule measured from pacer; it is not a delay measured from
            // the end of the previous frame.
            double nextMs = 0;

            while (_isRunning)
            {
                try
                {
                    var bounds = _screenBounds;
                    bool canCapture = true;
                    if (_isWindow)
                    {
                        // Once the window has closed, the warning is logged a single time, and no
                        // later tick publishes anything.
                        if (!IsWindow(_sourceId))
                        {
                            if (!windowGoneLogged)
                                FileLogger.Warn($"屏幕采集: 窗口已关闭「{_source.CaptureSourceName}」");
                            windowGoneLogged = true;
                            canCapture = false;
                        }
                        else if (IsIconic(_sourceId) || !GetWindowRect(_sourceId, out var wr))
                            canCapture = false; // 最小化时保留最后一帧
                        else
                            bounds = wr.ToInt32Rect();
                    }

                    int w = bounds.Width, h = bounds.Height;
                    if (canCapture && w > 0 && h > 0)
                    {
                        // The DIB is rebuilt only when the size changes. The old bitmap is
                        // selected back into the memory DC first, because GDI cannot delete a
                        // bitmap that is still selected into a DC.
                        if (w != dibW || h != dibH)
                        {
                            if (oldBmp != IntPtr.Zero) SelectObject(memDc, oldBmp);
                            if (dib != IntPtr.Zero) DeleteObject(dib);
                            var bmi = new BITMAPINFOHEADER
                            {
                                biSize = Marshal.SizeOf<BITMAPINFOHEADER>(),
                                biWidth = w,
                                biHeight = -h, // 自上而下
                                biPlanes = 1,
                                biBitCount = 32,
                            };
                            // bits points to the DIB pixels: top-down rows of w × 4 bytes with no
                            // padding, since 32-bit rows are already 4-byte aligned.
                            dib = CreateDIBSection(screenDc, ref bmi, 0, out bits, IntPtr.Zero, 0);
                            oldBmp = SelectObject(memDc, dib);
                            dibW = w;
                            dibH = h;
                        }

                        // PrintWindow with PW_RENDERFULLCONTENT asks the window to draw its own
                        // content, so covered parts are captured too; BitBlt copies what is on
                        // screen at the bounds, and CAPTUREBLT includes layered windows.
                        bool ok = _isWindow
                            ? PrintWindow(_sourceId, memDc, PW_RENDERFULLCONTENT)
                            : BitBlt(memDc, 0, 0, w, h, screenDc, bounds.X, bounds.Y, SRCCOPY | CAPTUREBLT);
                        // bits stays zero if CreateDIBSection failed, and in that case nothing is
                        // published.
                        if (ok && bits != IntPtr.Zero)
                        {
                            PublishFrame(bits, w, h);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // WarnThrottled writes at most once per 8 s for this key, and the Log event
                    // fires only when it does, so a failing loop does not flood the UI log.
                    if (FileLogger.WarnThrottled("screen-frame", "屏幕采集错误: " + ex.Message, 8000))
                        Log?.Invoke(I18n.F("Log.ScreenCaptureError", ex.Message));
                }

                // At 40 ms, tick n is due at 40n ms. If 35 ms have passed when 40 is due, the
                // thread sleeps 5 ms. A wait of 1.5 ms or less skips the sleep. Running more than
                // two intervals late (80 ms here) resets the schedule to now instead of capturing
                // a burst of frames to catch up.
                nextMs += _frameMs;
                var wait = nextMs - pacer.Elapsed.TotalMilliseconds;
                if (wait > 1.5)
                    Thread.Sleep((int)wait);
                else if (wait < -_frameMs * 2)
                    nextMs = pacer.Elapsed.TotalMilliseconds;
            }
        }
        catch (Exception ex)
        {
            // Reached mainly when setting up the DCs fails; the thread then ends after the cleanup
            // in finally.
            FileLogger.Error("屏幕采集线程异常", ex);
            Log?.Invoke(I18n.F("Log.ScreenCaptureFault", ex.Message));
        }
        finally
        {
            // Handles are released in the reverse order of creation: deselect the bitmap, delete
            // it, delete the memory DC, then release the screen DC.
            if (oldBmp != IntPtr.Zero) SelectObject(memDc, oldBmp);
            if (dib != IntPtr.Zero) DeleteObject(dib);
            if (memDc != IntPtr.Zero) DeleteDC(memDc);
            if (screenDc != IntPtr.Zero) ReleaseDC(IntPtr.Zero, screenDc);
        }
    }

    private void PublishFrame(IntPtr bits, int w, int h)
    {
        // For example, 1920 × 1080 × 4 = 8,294,400 bytes.
        var len = w * h * 4;
        if (_frameBuffer is null || _frameBuffer.Length != len)
            _frameBuffer = new byte[len];
        Marshal.Copy(bits, _frameBuffer, 0, len);
        // GDI 不写 alpha：置为不透明
        for (var i = 3; i < len; i += 4)
            _frameBuffer[i] = 255;

        // The frame is handed over before the geometry callback and the render request, so both
        // already see the new pixels; both calls run on the capture thread.
        _source.UpdateFrame(_frameBuffer, w, h);
        if (w != _reportedW || h != _reportedH)
        {
            _reportedW = w;
            _reportedH = h;
            _onCaptureGeometryChanged(w, h);
        }
        _requestRender();
    }

    public void Dispose()
    {
        // The buffer is dropped only if Stop actually joined the thread; a thread still running
        // may still write into it.
        Stop();
        if (_captureThread is null)
            _frameBuffer = null;
    }

    // ==================== Win32 ====================

    private const int SRCCOPY = 0x00CC0020;
    private const int CAPTUREBLT = 0x40000000;
    private const uint PW_RENDERFULLCONTENT = 2;
    private const uint MONITOR_DEFAULTTOPRIMARY = 1;

    [StructLayout(LayoutKind.Sequential)]
    private struct RECT
    {
        public int Left, Top, Right, Bottom;
        /// <summary>
        /// Widths and heights are clamped at 0, so an inverted rectangle becomes an empty one.
        /// </summary>
        public Int32Rect ToInt32Rect() => new(Left, Top, Math.Max(0, Right - Left), Math.Max(0, Bottom - Top));
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct POINT
    {
        public int X, Y;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MONITORINFO
    {
        public int cbSize;
        public RECT rcMonitor;
        public RECT rcWork;
        public uint dwFlags;
    }

    /// <summary>
    /// Compression is left at 0 (BI_RGB, uncompressed), and the negative height set in the loop
    /// makes the DIB top-down.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct BITMAPINFOHEADER
    {
        public int biSize;
        public int biWidth;
        public int biHeight;
        public short biPlanes;
        public short biBitCount;
        public int biCompression;
        public int biSizeImage;
        public int biXPelsPerMeter;
        public int biYPelsPerMeter;
        public int biClrUsed;
        public int biClrImportant;
    }

    /// <summary>
    /// Only used for the synchronous EnumDisplayMonitors call, so the delegate needs to live no
    /// longer than that call.
    /// </summary>
    private delegate bool MonitorEnumProc(IntPtr hMonitor, IntPtr hdc, IntPtr rect, IntPtr data);

    [DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr hWnd, out RECT rect);
    [DllImport("user32.dll")] private static extern bool IsWindow(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern bool PrintWindow(IntPtr hWnd, IntPtr hdc, uint flags);
    [DllImport("user32.dll")] private static extern bool GetMonitorInfo(IntPtr hMonitor, ref MONITORINFO info);
    [DllImport("user32.dll")] private static extern IntPtr MonitorFromPoint(POINT pt, uint flags);
    [DllImport("user32.dll")] private static extern bool EnumDisplayMonitors(IntPtr hdc, IntPtr clip, MonitorEnumProc proc, IntPtr data);
    [DllImport("user32.dll")] private static extern IntPtr GetDC(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern int ReleaseDC(IntPtr hWnd, IntPtr hdc);
    [DllImport("gdi32.dll")] private static extern IntPtr CreateCompatibleDC(IntPtr hdc);
    [DllImport("gdi32.dll")] private static extern bool DeleteDC(IntPtr hdc);
    [DllImport("gdi32.dll")] private static extern IntPtr SelectObject(IntPtr hdc, IntPtr obj);
    [DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr obj);
    [DllImport("gdi32.dll")] private static extern bool BitBlt(IntPtr dst, int x, int y, int w, int h, IntPtr src, int sx, int sy, int rop);
    [DllImport("gdi32.dll")]
    private static extern IntPtr CreateDIBSection(IntPtr hdc, ref BITMAPINFOHEADER bmi, uint usage, out IntPtr bits, IntPtr section, uint offset);
}
