/*
 * Each Start bumps a generation counter, stops the previous worker, and publishes the new one
 * under _sync only if no Stop arrived in the meantime. Worker callbacks compare their captured
 * generation with the current one before raising events. Video frames and CDN audio are dropped
 * silently while no worker is published, so callers need no ordering with StartAsync. The mix
 * thread is controlled only by StartWasapiMix and StopWasapiMix; Stop leaves it running.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using FenlaRex.Compositor;
using FenlaRex.Diagnostics;
using FenlaRex.Helpers;
using liteav;
using trtc;

namespace FenlaRex.Services;

/// <summary>
/// 本机 RTMP 推流：每一代一个 <see cref="CdnPusherProcess"/> 编码子进程（Initialize → Start → 帧队列），
/// 合成画面经 <see cref="IComposedFrameSink"/> 送入；麦克风与系统声音由 WASAPI 采集，按 MixerLevels 的音量混音，
/// 再混入文件音频后作为 TRTC 自定义音频上行（连麦房间听到的即是它）。
/// 送 CDN 的音频取 TRTC 3A 处理后的主播 PCM（<see cref="SubmitHostPcm"/>），再混入连麦嘉宾；SDK 未回帧时直接用本地混音。
/// 子进程的状态与错误带上代号（<see cref="WorkerGeneration"/>）转发，过期代的回调由订阅方丢弃。
/// 本文件不依赖 WPF（测试按链接编译）；与 TRTCService、AudioMixer 的接线在 LocalCdnPusher.App.cs。
/// </summary>
public sealed partial class LocalCdnPusher : IComposedFrameSink, IDisposable
{
    /// <summary>
    /// 48000 / 50 = 960 frames per 20 ms tick; at stereo 16-bit that is 960 × 2 × 2 = 3840 bytes.
    /// </summary>
    private const int MixRate = 48000, MixChannels = 2, MixFrames = MixRate / 50; // 20 ms
    private const int MixBytes = MixFrames * MixChannels * 2;
    // 3A 处理后的主播 PCM 超过此时长未到达，即改用本地混音送 CDN
    private const long HostPcmStaleMs = 200;

    private readonly object _sync = new();
    private CdnPusherProcess? _worker;
    private long _generation;
    private long _stoppedGeneration; // Stop 时的代号：启动中的那一代被停掉后不再接管
    private volatile bool _videoPaused;
    /// <summary>
    /// Holds the TickCount64 of the last SubmitHostPcm. It starts at 0, so MixOnce treats host PCM
    /// as stale and sends the local mix until host PCM arrives.
    /// </summary>
    private long _hostPcmTick;

    private WasapiPcmRing? _micRing, _systemRing;
    private Thread? _mixThread;
    private volatile bool _mixRunning;

    public event Action<long, V2TXLivePushStatus, string>? StatusChanged;
    public event Action<long, V2TXLiveCode, string>? ErrorOccurred;
    /// <summary>每次混音的麦克风峰值 [0, 100]（开播时 TRTC 麦克风已停，电平表取自这里）。</summary>
    public event Action<double>? MicLevel;

    public long WorkerGeneration => Interlocked.Read(ref _generation);
    public string Url { get; private set; } = "";
    public bool IsPushing => Volatile.Read(ref _worker) != null;
    public bool MicEnabled { get; set; }
    public bool SystemEnabled { get; set; }
    public CoHostAudioMixer? CoHostMixer { get; set; }

    /// <summary>起一个新代的编码子进程并开始推流；返回 <see cref="V2TXLiveCode"/>（0 成功）。</summary>
    public Task<int> StartAsync(string url) => Task.Run(() => Start(url));

    private int Start(string url)
    {
        // This Stop records the old generation, so it cannot veto the one about to be created.
        Stop();
        long generation = Interlocked.Increment(ref _generation);
        CdnPusherProcess worker;
        try
        {
            // The callbacks capture this generation and drop events once a newer Start or a Stop
            // has replaced or cleared the worker.
            worker = new CdnPusherProcess(
                (status, msg) => { if (IsCurrent(generation)) StatusChanged?.Invoke(generation, status, msg); },
                (code, msg) => { if (IsCurrent(generation)) ErrorOccurred?.Invoke(generation, code, msg); },
                warning => FileLogger.Warn("RTMP 编码子进程告警: " + warning));
        }
        catch (Exception ex)
        {
            FileLogger.Error("RTMP 编码子进程启动失败", ex);
            return (int)V2TXLiveCode.V2TXLIVE_ERROR_FAILED;
        }

        lock (_sync)
        {
            // A Stop that ran after the increment but before publishing recorded this very
            // generation, so the worker is discarded rather than revived.
            if (_stoppedGeneration == generation)
            {
                FileLogger.Warn($"本机 RTMP 启动中已被停止 generation={generation}");
                worker.Dispose();
                return (int)V2TXLiveCode.V2TXLIVE_ERROR_FAILED;
            }
            _worker = worker;
        }
        int code;
        try
        {
            code = worker.Initialize((int)V2TXLiveVideoResolution.V2TXLiveVideoResolution1920x1080,
                (int)V2TXLiveVideoResolutionMode.V2TXLiveVideoResolutionModeLandscape, 25, 3000, 1200);
            // Carries a pause that was set while no worker existed into the new worker before it
            // starts pushing.
            if (code == 0 && _videoPaused) code = worker.SetVideoPaused(true);
            if (code == 0) code = worker.Start(url);
        }
        catch (Exception ex)
        {
            FileLogger.Error("RTMP 编码子进程初始化失败", ex);
            code = (int)V2TXLiveCode.V2TXLIVE_ERROR_FAILED;
        }
        if (code != 0)
        {
            FileLogger.Warn($"本机 RTMP 启动失败 code={code} generation={generation}");
            // Stop unpublishes and disposes the worker, so a failed start leaves IsPushing false.
            Stop();
            return code;
        }
        Url = url;
        FileLogger.Info($"本机 RTMP 已启动 generation={generation} pid={worker.ProcessId}");
        return code;
    }

    /// <summary>停掉并回收当前编码子进程（采集与混音保持）。</summary>
    public void Stop()
    {
        CdnPusherProcess? worker;
        lock (_sync)
        {
            worker = _worker;
            _worker = null;
            Url = "";
            _stoppedGeneration = WorkerGeneration;
        }
        // Teardown runs outside the lock so a slow worker shutdown does not hold _sync.
        if (worker is null) return;
        try { worker.Stop(); } catch (Exception ex) { FileLogger.Warn("RTMP 编码子进程停止推流失败: " + ex.Message); }
        try { worker.Dispose(); } catch (Exception ex) { FileLogger.Error("RTMP 编码子进程回收失败", ex); }
    }

    public void SetVideoPaused(bool paused)
    {
        // Stored even without a worker, so the next Start applies it.
        _videoPaused = paused;
        var worker = Volatile.Read(ref _worker);
        if (worker is null) return;
        try { worker.SetVideoPaused(paused); }
        catch (Exception ex) { FileLogger.Warn("RTMP 暂停/恢复视频失败: " + ex.Message); }
    }

    public void OnComposedI420(nint i420, int size, int width, int height, ulong ptsMs)
    {
        if (_videoPaused || Volatile.Read(ref _worker) is not { } worker) return;
        try { worker.QueueVideo(i420, size, width, height); }
        catch (Exception) { } // 子进程故障已经由 ErrorOccurred 报出
    }

    /// <summary>TRTC 3A 处理后的主播 PCM：复制后混入连麦嘉宾送 CDN（原帧仍归 SDK 发往房间）。</summary>
    public void SubmitHostPcm(TRTCAudioFrame frame)
    {
        if (frame.data is null || frame.length == 0 || !IsPushing) return;
        // Copies no more than the array holds, even if frame.length claims more.
        int length = (int)Math.Min(frame.length, (uint)frame.data.Length);
        // Refreshing the tick suppresses MixOnce's local-mix path to the CDN for the next 200 ms.
        Interlocked.Exchange(ref _hostPcmTick, Environment.TickCount64);
        var pcm = new byte[length];
        Buffer.BlockCopy(frame.data, 0, pcm, 0, length);
        QueueCdnAudio(pcm, length, (int)frame.sampleRate, (int)Math.Max(1u, frame.channel));
    }

    /// <summary>开始 WASAPI 采集（麦克风按设备 ID，系统声音为进程排除回环）与 20 ms 混音线程。</summary>
    public void StartWasapiMix(string micPid)
    {
        StopWasapiMix();
        _micRing = new WasapiPcmRing();
        _systemRing = new WasapiPcmRing();
        // Failures are only logged; the mix thread starts regardless.
        if (!_micRing.StartMic(micPid)) FileLogger.Warn("CDN 混音: 麦克风采集未启动");
        if (!_systemRing.StartLoopback()) FileLogger.Warn("CDN 混音: 系统声音采集未启动");
        _mixRunning = true;
        _mixThread = new Thread(MixLoop) { IsBackground = true, Name = "CdnAudioMix" };
        _mixThread.Start();
        FileLogger.Info("CDN 混音已启动（WASAPI 麦克风 + 系统声音）");
    }

    public void StopWasapiMix()
    {
        _mixRunning = false;
        // Waits up to one second for the loop to see _mixRunning false before the rings it reads
        // are disposed.
        _mixThread?.Join(1000);
        _mixThread = null;
        _micRing?.Dispose();
        _systemRing?.Dispose();
        _micRing = _systemRing = null;
    }

    public void Dispose()
    {
        StopWasapiMix();
        Stop();
    }

    /// <summary>
    /// Requires both the current generation and a published worker, so callbacks that arrive after
    /// Stop are dropped too.
    /// </summary>
    private bool IsCurrent(long generation) => generation == WorkerGeneration && Volatile.Read(ref _worker) != null;

    private void MixLoop()
    {
        var mic = _micRing;
        var system = _systemRing;
        var pcm = new byte[MixBytes];
        var clock = Stopwatch.StartNew();
        long next = 0;
        while (_mixRunning)
        {
            // Deadline pacing: next advances 20 ms per tick from the stopwatch, so the sleep
            // absorbs mix cost and ticks average 20 ms.
            long wait = next - clock.ElapsedMilliseconds;
            // If a tick runs 150 ms late, wait is -150 and next resets to now, so a single frame
            // goes out instead of a burst of about seven.
            if (wait > 0) Thread.Sleep((int)wait);
            else if (wait < -100) next = clock.ElapsedMilliseconds; // 落后过多（系统卡顿）时不补发
            next += 20;
            try { MixOnce(pcm, mic, system, (ulong)clock.ElapsedMilliseconds); }
            catch (Exception ex) { FileLogger.WarnThrottled("cdn-mix", "CDN 混音异常: " + ex.Message); }
        }
    }

    private void MixOnce(byte[] pcm, WasapiPcmRing? mic, WasapiPcmRing? system, ulong timestampMs)
    {
        // Each tick starts from silence, and the sources below are mixed into this buffer in turn.
        Array.Clear(pcm);
        var samples = MemoryMarshal.Cast<byte, short>(pcm.AsSpan());
        int mic256 = 0, system256 = 0;
        // The gains start at 0 and stay there when the partial hook has no body, which silences
        // mic and system audio.
        ReadMixerGains(ref mic256, ref system256);
        if (MicEnabled && mic is not null) MicLevel?.Invoke(AudioLevelHelper.PeakToPercent(mic.MixInto(samples, MixFrames, mic256)));
        if (SystemEnabled && system is not null) system.MixInto(samples, MixFrames, system256);
        FileAudioMixer.Instance.MixIntoPcm(pcm, MixBytes, MixRate, MixChannels);

        // The room always receives the local mix, even while host PCM feeds the CDN.
        SendToRoom(pcm, MixBytes, timestampMs);
        if (Environment.TickCount64 - Interlocked.Read(ref _hostPcmTick) > HostPcmStaleMs)
            QueueCdnAudio(pcm, MixBytes, MixRate, MixChannels); // 送入时即复制，下一帧才清空
    }

    private void QueueCdnAudio(byte[] pcm, int length, int rate, int channels)
    {
        if (Volatile.Read(ref _worker) is not { } worker) return;
        // Mixes co-host audio into the caller's buffer in place, at the caller's rate and channel
        // count.
        CoHostMixer?.MixIntoPcm(pcm, length, (uint)rate, (uint)channels);
        // Pinned so the address given to the worker stays fixed during QueueAudio; it is freed in
        // finally even if QueueAudio throws.
        var handle = GCHandle.Alloc(pcm, GCHandleType.Pinned);
        try { worker.QueueAudio(handle.AddrOfPinnedObject(), length, rate, channels); }
        catch (Exception) { } // 子进程故障已经由 ErrorOccurred 报出
        finally { handle.Free(); }
    }

    /// <summary>麦克风 / 系统声音的混音增益（/256），取自 <c>MixerLevels</c>（见 LocalCdnPusher.App.cs）。</summary>
    partial void ReadMixerGains(ref int mic256, ref int system256);

    /// <summary>本地混音作为 TRTC 自定义音频上行（见 LocalCdnPusher.App.cs）。</summary>
    partial void SendToRoom(byte[] pcm, int length, ulong timestampMs);
}
