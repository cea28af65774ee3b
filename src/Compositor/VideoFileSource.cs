/*
 * Plays a video file as a canvas source. A background thread reads frames with OpenCV, paces them
 * against a pausable stopwatch clock and keeps the latest BGRA frame under a lock for Render and
 * CopyBgraFrame. The audio track of the same file is opened with NAudio and fed through a
 * FilePcmPump that shares _audioLock and _playGate; the decode loop seeks it again whenever it
 * drifts from the clock. Playback runs only while the source is visible and the user has not
 * paused it. ApplyEffectivePlayback keeps the clock, the pump and the gate in step whenever either
 * condition changes. A 200 ms dispatcher timer copies the clock into MediaPositionSeconds, and
 * other writes to that property become seeks.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using NAudio.Wave;
using OpenCvSharp;
using FenlaRex.Diagnostics;
using FenlaRex.Localization;
using Rect = System.Windows.Rect;

namespace FenlaRex.Compositor;

/// <summary>
/// 视频文件源：OpenCvSharp VideoCapture 在独立线程按媒体时钟解码，转 BGRA 供合成器；
/// 音轨与音频文件源一样经 <see cref="FilePcmPump"/> 进入文件混音。播完从头循环。
/// </summary>
public partial class VideoFileSource : SourceItem, IMediaTransport
{
    /// <summary>
    /// Both strings are computed on each read; OnMediaPositionSecondsChanged and
    /// OnMediaDurationSecondsChanged raise their change notifications.
    /// </summary>
    public string MediaPositionText => FormatMediaTime(MediaPositionSeconds);
    public string MediaDurationText => FormatMediaTime(MediaDurationSeconds);

    [ObservableProperty] private string _filePath = "";
    [ObservableProperty] private bool _isMediaPlaying;
    /// <summary>
    /// Works in both directions: timer and seek updates are marked with _updatingPositionFromTimer,
    /// and any other write, such as a slider binding, is treated as a seek request.
    /// </summary>
    [ObservableProperty] private double _mediaPositionSeconds;
    [ObservableProperty] private double _mediaDurationSeconds;

    /// <summary>有新解码帧时触发（解码线程）。</summary>
    public event Action? FrameUpdated;

    // 画面
    private byte[]? _frameData;
    private int _frameWidth;
    private int _frameHeight;
    /// <summary>
    /// Incremented by the decode thread on each published frame; Render compares it with
    /// _uploadedFrameVersion to skip both the copy and the upload when nothing is new.
    /// </summary>
    private long _frameVersion;
    private long _uploadedFrameVersion;
    private WriteableBitmap? _bitmap;
    /// <summary>
    /// A snapshot taken under the lock, so WritePixels can run outside _lock without blocking the
    /// decode thread.
    /// </summary>
    private byte[]? _renderCopy;
    /// <summary>
    /// Guards _frameData, its size and _frameVersion between the decode thread and the readers.
    /// </summary>
    private readonly object _lock = new();

    // 解码线程
    private Thread? _decodeThread;
    private volatile bool _decoding;
    /// <summary>
    /// NaN means no seek is pending. SeekMedia writes a value and the decode loop takes it with
    /// Interlocked.Exchange, so each request is handled once; if several writes arrive between two
    /// reads, only the last one is used.
    /// </summary>
    private double _seekRequest = double.NaN;

    // 媒体时钟（秒）：画面按它出帧，暂停时停走
    private readonly Stopwatch _clock = new();
    /// <summary>
    /// The media position is _clockBase plus the stopwatch's elapsed time; SetClock resets both
    /// together.
    /// </summary>
    private double _clockBase;
    private readonly object _clockLock = new();

    // 音轨
    private AudioFileReader? _audioReader;
    private readonly object _audioLock = new();
    /// <summary>
    /// Set while playing. The paused decode loop and the pump wait on it, so resuming wakes them at
    /// once instead of after a polling delay.
    /// </summary>
    private readonly ManualResetEventSlim _playGate = new(false);
    private FilePcmPump? _pcmPump;
    /// <summary>
    /// Volatile because the decode thread reads it through ShouldPlay.
    /// </summary>
    private volatile bool _userPaused;

    private System.Windows.Threading.DispatcherTimer? _progressTimer;
    private bool _updatingPositionFromTimer;

    public VideoFileSource() : base(SourceType.VideoFile, I18n.T("Source.VideoFile")) { }

    public override bool RequiresContinuousRender => true;

    /// <summary>秒数格式化为 mm:ss，满一小时为 h:mm:ss。</summary>
    public static string FormatMediaTime(double seconds)
    {
        // NaN, infinite and negative values show as zero. Examples: 65 s gives "01:05", and 3725.9
        // s is floored to 3725 and gives "1:02:05".
        if (!double.IsFinite(seconds) || seconds < 0)
            seconds = 0;
        var t = TimeSpan.FromSeconds(Math.Floor(seconds));
        return t.TotalHours >= 1
            ? $"{(int)t.TotalHours}:{t.Minutes:00}:{t.Seconds:00}"
            : $"{t.Minutes:00}:{t.Seconds:00}";
    }

    public void LoadFile(string path)
    {
        FilePath = path;
        Name = System.IO.Path.GetFileName(path);
        _userPaused = false;
        // The previous decode thread and audio pump are stopped before a new capture is opened.
        ReleasePlayer();

        VideoCapture? capture = null;
        try
        {
            capture = new VideoCapture(path);
            if (!capture.IsOpened())
            {
                capture.Dispose();
                FileLogger.Warn($"[VideoFileSource] 无法打开视频: {path}");
                return;
            }
        }
        catch (Exception ex)
        {
            capture?.Dispose();
            FileLogger.Warn($"[VideoFileSource] 打开失败: {ex.Message}");
            return;
        }

        double fps = capture.Get(VideoCaptureProperties.Fps);
        // A reported frame rate that is not finite or falls outside 1–240 is replaced by 25, which
        // is also used for pacing. For example, 750 frames at 25 fps gives a duration of 30 s.
        if (!double.IsFinite(fps) || fps < 1 || fps > 240)
            fps = 25;
        double frames = capture.Get(VideoCaptureProperties.FrameCount);
        MediaDurationSeconds = frames > 0 ? frames / fps : 0;

        OpenAudio(path);
        // When the container reports no frame count, the audio length is used as the duration, if
        // there is one.
        if (MediaDurationSeconds <= 0 && _audioReader != null)
            MediaDurationSeconds = _audioReader.TotalTime.TotalSeconds;
        // The clock starts at 0 stopped; ApplyEffectivePlayback starts it if the source is
        // visible, or a later change of IsVisible does.
        SetClock(0, running: false);
        _decoding = true;
        // The capture now belongs to the thread, which releases and disposes it when the loop
        // ends.
        _decodeThread = new Thread(() => DecodeLoop(capture, fps)) { IsBackground = true, Name = "VideoFileDecode" };
        _decodeThread.Start();

        if (IsVisible)
            ApplyEffectivePlayback();
        StartProgressTimer();
    }

    public void ToggleMediaPlayPause()
    {
        // Only the user pause is toggled; actual playback still also requires the source to be
        // visible.
        _userPaused = !_userPaused;
        ApplyEffectivePlayback();
    }

    public void SeekMedia(double seconds)
    {
        // Example: with a duration of 120 s, a seek to 150 goes to 120; with an unknown duration,
        // only negative values are corrected.
        seconds = MediaDurationSeconds > 0
            ? Math.Clamp(seconds, 0, MediaDurationSeconds)
            : Math.Max(0, seconds);
        // The clock is moved first so that the timer and the decode loop's pacing see the new
        // position right away; then the frame seek is queued and the audio is moved.
        SetClock(seconds, ShouldPlay());
        Volatile.Write(ref _seekRequest, seconds);
        SeekAudio(seconds);
        // Stops the property-changed hook from treating this write as another user seek.
        _updatingPositionFromTimer = true;
        MediaPositionSeconds = seconds;
        _updatingPositionFromTimer = false;
    }

    partial void OnMediaPositionSecondsChanged(double value)
    {
        OnPropertyChanged(nameof(MediaPositionText));
        if (_updatingPositionFromTimer) return;
        SeekMedia(value);
    }

    partial void OnMediaDurationSecondsChanged(double value)
    {
        OnPropertyChanged(nameof(MediaDurationText));
    }

    private bool ShouldPlay() => IsVisible && !_userPaused;

    private double ClockSeconds()
    {
        lock (_clockLock)
            return _clockBase + _clock.Elapsed.TotalSeconds;
    }

    private void SetClock(double seconds, bool running)
    {
        lock (_clockLock)
        {
            _clockBase = seconds;
            _clock.Reset();
            if (running) _clock.Start();
        }
    }

    /// <summary>
    /// Stopwatch Start and Stop keep the elapsed time, so resuming continues from the paused
    /// position; only SetClock resets it.
    /// </summary>
    private void ApplyEffectivePlayback()
    {
        bool play = ShouldPlay();
        lock (_clockLock)
        {
            if (play) _clock.Start();
            else _clock.Stop();
        }
        try
        {
            _pcmPump?.SetPlaying(play);
            if (play) _playGate.Set();
            else _playGate.Reset();
        }
        catch { }
        // Stays false when no decode thread exists, for example after the file failed to open,
        // even if playback is otherwise allowed.
        IsMediaPlaying = play && _decodeThread != null;
    }

    // ==================== 音轨 ====================

    private void OpenAudio(string path)
    {
        try
        {
            var reader = new AudioFileReader(path);
            // 循环由画面统一掌控（播完一起回到开头），音轨读尽即停
            var pump = new FilePcmPump(_audioLock, _playGate, ShouldPlay, loop: false);
            pump.Volume = Volume;
            pump.SetStream(reader);
            // Published under _audioLock because SeekAudio, SyncAudio and ReleasePlayer read the
            // reader under the same lock.
            lock (_audioLock)
            {
                _audioReader = reader;
                _pcmPump = pump;
            }
            pump.Start();
        }
        catch (Exception ex)
        {
            // Without a usable audio track, _pcmPump stays null, and audio seeks and syncing then
            // do nothing.
            FileLogger.Info($"[VideoFileSource] 无可用音轨: {ex.Message}");
        }
    }

    private void SeekAudio(double seconds)
    {
        var pump = _pcmPump;
        if (pump == null) return;
        lock (_audioLock)
        {
            if (_audioReader == null) return;
            try
            {
                var target = TimeSpan.FromSeconds(seconds);
                // Targets past the end are moved to the end of the audio.
                if (_audioReader.TotalTime > TimeSpan.Zero && target > _audioReader.TotalTime)
                    target = _audioReader.TotalTime;
                _audioReader.CurrentTime = target;
            }
            catch
            {
            }
        }
        // Flushing drops PCM that was queued at the old position, so it does not play after the
        // seek; the pump is then re-enabled if playback should continue.
        pump.Flush();
        if (ShouldPlay())
            pump.SetPlaying(true);
    }

    /// <summary>音轨正被混音送出且与画面时钟相差超过 0.3s 时，把音轨对齐到画面。</summary>
    private void SyncAudio(double videoSeconds)
    {
        var pump = _pcmPump;
        // Syncing happens only while the mixer has consumed audio within the last 500 ms;
        // otherwise the queue level says nothing about what is being heard.
        if (pump == null || !pump.IsConsumedRecently(500)) return;
        double audioSeconds;
        lock (_audioLock)
        {
            // Once the video is past the end of the audio, there is nothing to align.
            if (_audioReader == null || videoSeconds >= _audioReader.TotalTime.TotalSeconds) return;
            // The audible position is estimated as the reader position minus the queued audio.
            // Example: a reader at 10.4 s with 300 ms queued gives 10.1 s; with video at 10.5 s
            // the gap of 0.4 s is over 0.3 s, so the audio is seeked.
            audioSeconds = _audioReader.CurrentTime.TotalSeconds - pump.QueuedMilliseconds / 1000.0;
        }
        if (Math.Abs(audioSeconds - videoSeconds) > 0.3)
            SeekAudio(videoSeconds);
    }

    // ==================== 画面解码 ====================

    private void DecodeLoop(VideoCapture capture, double fps)
    {
        double frameSeconds = 1.0 / fps;
        double lastSync = 0;
        // Starting one frame before 0 lets a first timestamp of 0 pass the increasing-time check.
        double lastFrameTime = -frameSeconds;
        int dropped = 0;
        bool showNext = true;   // 首帧与跳转后的第一帧立即出画（暂停时也更新）
        bool anyFrameSinceRestart = false;
        try
        {
            using var bgr = new Mat();
            using var bgra = new Mat();
            while (_decoding)
            {
                double seek = Interlocked.Exchange(ref _seekRequest, double.NaN);
                if (!double.IsNaN(seek))
                {
                    capture.Set(VideoCaptureProperties.PosMsec, seek * 1000.0);
                    // Moving back to one frame before the target lets the first timestamp after
                    // the seek be accepted, even when it is earlier than the last frame shown.
                    lastFrameTime = seek - frameSeconds;
                    showNext = true;
                }

                // When paused with no forced frame, the thread waits on the gate for at most 50
                // ms, so seek requests and a stop are still noticed.
                if (!showNext && !ShouldPlay())
                {
                    _playGate.Wait(50);
                    continue;
                }

                if (!capture.Read(bgr) || bgr.Empty())
                {
                    // A file that gives no frame at all since the last restart ends the thread,
                    // instead of restarting from the beginning forever.
                    if (!anyFrameSinceRestart)
                    {
                        FileLogger.Warn($"[VideoFileSource] 解码不到画面: {FilePath}");
                        return;
                    }
                    // 播完：画面、时钟、音轨一起回到开头
                    anyFrameSinceRestart = false;
                    capture.Set(VideoCaptureProperties.PosFrames, 0);
                    lastFrameTime = -frameSeconds;
                    SetClock(0, ShouldPlay());
                    SeekAudio(0);
                    continue;
                }
                anyFrameSinceRestart = true;

                // 帧时间取解码器的时间戳；后端不给时按帧率递推
                double frameTime = capture.Get(VideoCaptureProperties.PosMsec) / 1000.0;
                // The negated comparison also catches NaN. Example at 25 fps: if the last frame
                // was at 1.00 s and the backend reports 0, the frame is placed at 1.04 s.
                if (!(frameTime > lastFrameTime))
                    frameTime = lastFrameTime + frameSeconds;
                lastFrameTime = frameTime;
                double now = ClockSeconds();
                // Example at 25 fps (0.04 s a frame): with the clock at 2.00 s, a frame at 1.90 s
                // is below 1.92 and is dropped; after five drops in a row, the next frame is shown
                // anyway.
                if (!showNext)
                {
                    // 落后两帧以上：只解码不出画，追上时钟（连续最多丢 5 帧，解码跟不上时仍出画）
                    if (frameTime < now - 2 * frameSeconds && dropped < 5)
                    {
                        dropped++;
                        continue;
                    }
                    dropped = 0;
                    // Sleeps in steps of 1–20 ms until the clock reaches the frame's time. Because
                    // pausing stops the clock, a pause during this wait keeps the thread here
                    // until playback resumes, a seek arrives or decoding stops.
                    while (_decoding && double.IsNaN(Volatile.Read(ref _seekRequest)) && frameTime > ClockSeconds())
                        Thread.Sleep(Math.Clamp((int)((frameTime - ClockSeconds()) * 1000), 1, 20));
                    // A frame that was waited on is thrown away if decoding stopped or a seek
                    // arrived in the meantime.
                    if (!_decoding || !double.IsNaN(Volatile.Read(ref _seekRequest)))
                        continue;
                }
                showNext = false;

                // OpenCV frames are 3-channel BGR; the conversion adds an opaque alpha channel for
                // the BGRA consumers.
                Cv2.CvtColor(bgr, bgra, ColorConversionCodes.BGR2BGRA);
                PublishFrame(bgra);
                FrameUpdated?.Invoke();

                // Audio is checked at most every 0.5 s of clock time, and also right away when the
                // clock has gone backwards after a loop or a seek.
                if (now - lastSync > 0.5 || now < lastSync)
                {
                    lastSync = now;
                    SyncAudio(now);
                }
            }
        }
        catch (Exception ex)
        {
            FileLogger.Error("视频解码线程异常", ex);
        }
        finally
        {
            capture.Release();
            capture.Dispose();
        }
    }

    private void PublishFrame(Mat bgra)
    {
        int w = bgra.Width, h = bgra.Height;
        lock (_lock)
        {
            var len = w * h * 4;
            if (_frameData == null || _frameData.Length != len)
                _frameData = new byte[len];
            // Copies exactly w × h × 4 bytes from the Mat, which gives tightly packed BGRA rows
            // for the readers.
            Marshal.Copy(bgra.Data, _frameData, 0, len);
            _frameWidth = w;
            _frameHeight = h;
            _frameVersion++;
        }
        SetNativeDimensions(w, h);
        ApplyFirstFrameAspect(w, h);
    }

    private void StartProgressTimer()
    {
        StopProgressTimer();
        // Without a WPF Application, the timer uses the dispatcher of the current thread.
        var dispatcher = Application.Current?.Dispatcher ?? System.Windows.Threading.Dispatcher.CurrentDispatcher;
        _progressTimer = new System.Windows.Threading.DispatcherTimer(
            System.Windows.Threading.DispatcherPriority.Background, dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(200)
        };
        _progressTimer.Tick += (_, _) =>
        {
            double pos = ClockSeconds();
            if (MediaDurationSeconds > 0)
                pos = Math.Clamp(pos, 0, MediaDurationSeconds);
            // Changes under 50 ms are ignored, so a paused clock does not cause a property
            // notification every 200 ms.
            if (Math.Abs(pos - MediaPositionSeconds) < 0.05) return;
            _updatingPositionFromTimer = true;
            MediaPositionSeconds = pos;
            _updatingPositionFromTimer = false;
        };
        _progressTimer.Start();
    }

    private void StopProgressTimer()
    {
        _progressTimer?.Stop();
        _progressTimer = null;
    }

    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        // Visibility is part of ShouldPlay, so a change of IsVisible pauses or resumes the clock,
        // the pump and the gate.
        if (e.PropertyName == nameof(IsVisible))
            ApplyEffectivePlayback();
    }

    protected override void OnVolumeChangedCore(int value)
    {
        if (_pcmPump != null)
            _pcmPump.Volume = value;
    }

    private void ReleasePlayer()
    {
        _decoding = false;
        // Waits up to 2 s for the thread; the reference is cleared whether or not it ended.
        if (_decodeThread is not null && !_decodeThread.Join(2000))
            FileLogger.Warn("视频解码线程 2s 内未退出");
        _decodeThread = null;

        // The pump is disposed before the reader it reads from is disposed.
        _pcmPump?.Dispose();
        _pcmPump = null;
        lock (_audioLock)
        {
            _audioReader?.Dispose();
            _audioReader = null;
        }
    }

    // ==================== SourceItem ====================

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
            // The caller's buffer is replaced only when it is too small, so it may be longer than
            // the frame; only the first width × height × 4 bytes are valid.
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
        // Before a size is set, the source takes up a 640 × 360 area at its position.
        return new Rect(X, Y, 640, 360);
    }

    public override void Render(DrawingContext dc, Rect canvasRect)
    {
        byte[] imageData;
        int w, h;
        long version;
        lock (_lock)
        {
            if (_frameData == null || _frameWidth <= 0 || _frameHeight <= 0)
                return;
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
            // A new bitmap holds no pixels yet, so the current frame must be uploaded again
            // whatever its version.
            _uploadedFrameVersion = -1;
        }

        if (_uploadedFrameVersion != version)
        {
            try
            {
                _bitmap.WritePixels(new Int32Rect(0, 0, w, h), imageData, w * 4, 0);
                _uploadedFrameVersion = version;
            }
            catch { return; }
        }

        DrawCroppedImage(dc, _bitmap, GetBounds(canvasRect));
    }

    public override void Dispose()
    {
        StopProgressTimer();
        ReleasePlayer();
        // Dispose stops the timer before the player, so no tick reads a clock that is being torn
        // down.
        IsMediaPlaying = false;
        try { _playGate.Dispose(); } catch { }
    }
}
