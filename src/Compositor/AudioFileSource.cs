/*
 * Plays an audio file as a canvas source with no visual content, reading it through an NAudio
 * AudioFileReader that is handed to a FilePcmPump. Audio is meant to play only while the item is
 * visible and not paused by the user, and ApplyEffectivePlayback pushes that state into the pump
 * and the shared gate whenever either one changes. LoadFile rebuilds the reader and pump and
 * starts a 200 ms dispatcher timer that reports the playback position. The reader and pump are
 * swapped under _audioLock, which the pump also receives. Position flows both ways: setting
 * MediaPositionSeconds causes a seek, unless the timer or SeekMedia set it while raising a guard
 * flag.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.Versioning;
using System.Threading;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using NAudio.Wave;
using FenlaRex.Diagnostics;
using FenlaRex.Localization;

namespace FenlaRex.Compositor;

public partial class AudioFileSource : SourceItem, IMediaTransport
 {
    public string MediaPositionText => VideoFileSource.FormatMediaTime(MediaPositionSeconds);
    public string MediaDurationText => VideoFileSource.FormatMediaTime(MediaDurationSeconds);
    // 音频文件路径
    [ObservableProperty] private string _filePath = "";

    // NAudio 播放
    private AudioFileReader? _audioFileReader;
    /// <summary>
    /// Shared with the pump. It guards replacing the reader, seeking, and reading the position.
    /// </summary>
    private readonly object _audioLock = new();

    // 播放门控
    private readonly ManualResetEventSlim _playGate = new(false); // 默认暂停，可见后启动播放
    /// <summary>
    /// Built with the lock, the gate and ShouldPlay, so the pump can check the effective play state
    /// itself.
    /// </summary>
    private FilePcmPump? _pcmPump;
    /// <summary>
    /// The user's pause choice, kept apart from visibility. ShouldPlay combines the two.
    /// </summary>
    private volatile bool _userPaused;
    [ObservableProperty] private bool _isMediaPlaying;

    // NAudio 进度监控
    private System.Windows.Threading.DispatcherTimer? _progressTimer;
    /// <summary>
    /// Raised while the timer or SeekMedia writes MediaPositionSeconds, so the change hook does not
    /// turn that write into another seek.
    /// </summary>
    private bool _updatingPositionFromTimer;

    [ObservableProperty] private double _mediaPositionSeconds;
    [ObservableProperty] private double _mediaDurationSeconds;

    public AudioFileSource() : base(SourceType.AudioFile, I18n.T("Source.AudioFile"))
    {
        X = 20;
        Y = 20;
        Width = 200;
        Height = 60;
    }

    /// <summary>
    /// A new file clears any earlier pause. ReleasePlayer must run first because EnsurePlayer
    /// returns early while a reader and pump exist, which would keep the old file loaded.
    /// </summary>
    public void LoadFile(string path)
    {
        FilePath = path;
        Name = System.IO.Path.GetFileName(path);
        _userPaused = false;
        ReleasePlayer();
        EnsurePlayer();
        if (IsVisible)
        {
            ApplyEffectivePlayback();
        }

        // 启动进度监控定时器
        StartProgressTimer();
    }

    public bool IsPlayerReady => _pcmPump != null && _audioFileReader != null;

    /// <summary>
    /// Only flips the pause choice. A hidden item stays silent even when this unpauses it.
    /// </summary>
    public void ToggleMediaPlayPause()
    {
        _userPaused = !_userPaused;
        ApplyEffectivePlayback();
    }

    /// <summary>
    /// The target is clamped to the known duration: with 120 s, asking for 130 gives 120 and asking
    /// for -5 gives 0. A failed seek is ignored.
    /// </summary>
    public void SeekMedia(double seconds)
    {
        if (MediaDurationSeconds > 0)
            seconds = Math.Clamp(seconds, 0, MediaDurationSeconds);
        else
            seconds = Math.Max(0, seconds);

        if (_audioFileReader == null) EnsurePlayer();

        lock (_audioLock)
        {
            if (_audioFileReader == null) return;
            try
            {
                var target = TimeSpan.FromSeconds(seconds);
            // Also clamps to the reader's own length, which covers the case where
            // MediaDurationSeconds is still 0.
            if (_audioFileReader.TotalTime > TimeSpan.Zero && target > _audioFileReader.TotalTime)
                target = _audioFileReader.TotalTime;
            _audioFileReader.CurrentTime = target;
            }
            catch
            {
            }
        }
        _pcmPump?.Flush();
        // The flag stops OnMediaPositionSecondsChanged from calling SeekMedia again when the
        // position is written.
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

    /// <summary>
    /// Does nothing if the player is already open or there is no path. If opening fails, the error
    /// is logged and everything is released, so IsPlayerReady stays false.
    /// </summary>
    private void EnsurePlayer()
    {
        if (_pcmPump != null && _audioFileReader != null) return;
        if (string.IsNullOrEmpty(FilePath)) return;

        try
        {
            ReleasePlayer();
            var reader = new AudioFileReader(FilePath);
            var pump = new FilePcmPump(_audioLock, _playGate, ShouldPlay, loop: true);
            pump.Volume = Volume;
            pump.SetStream(reader);

            lock (_audioLock)
            {
                _audioFileReader = reader;
                _pcmPump = pump;
                // The duration is updated only when the reader reports a positive length, so an
                // unknown length leaves the old value in place.
                if (reader.TotalTime > TimeSpan.Zero)
                {
                    MediaDurationSeconds = reader.TotalTime.TotalSeconds;
                }
            }

            // The pump starts only after both fields are set under the lock.
            pump.Start();
        }
        catch (Exception ex)
        {
            FileLogger.Warn($"[AudioFileSource] 打开失败: {ex.Message}");
            ReleasePlayer();
        }
    }

    private void ApplyEffectivePlayback()
    {
        EnsurePlayer();
        try
        {
            if (ShouldPlay())
            {
                _pcmPump?.SetPlaying(true);
                // The gate is set and reset in step with the pump's playing flag.
                _playGate.Set();
                IsMediaPlaying = true;
            }
            else
            {
                _pcmPump?.SetPlaying(false);
                _playGate.Reset();
                IsMediaPlaying = false;
            }
        }
        catch { }
    }

    private void StartProgressTimer()
    {
        StopProgressTimer();
        // Falls back to the current thread's dispatcher when there is no WPF Application.
        var dispatcher = Application.Current?.Dispatcher ?? System.Windows.Threading.Dispatcher.CurrentDispatcher;
        _progressTimer = new System.Windows.Threading.DispatcherTimer(
            System.Windows.Threading.DispatcherPriority.Background,
            dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(200)
        };
        _progressTimer.Tick += (_, _) =>
        {
            lock (_audioLock)
            {
                if (_audioFileReader == null) return;
                // The audible position is the reader position minus the pump's queued audio. For
                // example, a reader at 10.0 s with 300 ms queued gives 9.7 s, and results below 0
                // are raised to 0.
                double consumed = _audioFileReader.CurrentTime.TotalSeconds - (_pcmPump?.QueuedMilliseconds ?? 0) / 1000.0;
                if (consumed < 0) consumed = 0;
                if (MediaDurationSeconds > 0)
                    consumed = Math.Clamp(consumed, 0, MediaDurationSeconds);
                // Changes under 50 ms are skipped, so the bound position does not churn on every
                // tick.
                if (Math.Abs(consumed - MediaPositionSeconds) < 0.05) return;
                _updatingPositionFromTimer = true;
                MediaPositionSeconds = consumed;
                _updatingPositionFromTimer = false;
            }
        };
        _progressTimer.Start();
    }

    private void StopProgressTimer()
    {
        if (_progressTimer == null) return;
        _progressTimer.Stop();
        _progressTimer = null;
    }

    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        // A change of visibility re-evaluates playback, so hiding the item pauses it and showing
        // it resumes it unless the user paused.
        if (e.PropertyName == nameof(IsVisible))
        {
            ApplyEffectivePlayback();
        }
    }

    private void Stop()
    {
        StopProgressTimer();
        ReleasePlayer();
        try
        {
            _playGate.Reset();
        }
        catch { }
        IsMediaPlaying = false;
    }

    private void ReleasePlayer()
    {
        // The pump is disposed outside the lock, and the reader is then disposed under it.
        _pcmPump?.Dispose();
        _pcmPump = null;

        lock (_audioLock)
        {
            _audioFileReader?.Dispose();
            _audioFileReader = null;
        }
    }

    // === SourceItem 实现 ===

    public override Rect GetBounds(Rect canvasRect)
    {
        if (Width > 0 && Height > 0)
            return new Rect(X, Y, Width, Height);
        // Used when either size is not positive.
        return new Rect(X, Y, 200, 60);  // 默认尺寸
    }

    public override void Render(System.Windows.Media.DrawingContext dc, Rect canvasRect)
    {
        // 音频文件源没有可视内容，保留 API 一致性。
    }

    protected override void OnVolumeChangedCore(int value)
    {
        if (_pcmPump != null)
            _pcmPump.Volume = value;
    }

    /// <summary>
    /// The gate is disposed last, because Stop still resets it.
    /// </summary>
    public override void Dispose()
    {
        Stop();
        try { _playGate.Dispose(); } catch { }
    }
}
