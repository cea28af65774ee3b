// 替身：代替 TRTC SDK 的云端实例（ITRTCCloud 单例）与设备管理器，按项目调用处编写。
// 本机没有音视频网络：进退房在本地完成，并像 SDK 一样在自己的回调线程上依次通知；
// 自定义音视频帧经校验后接收（不外发）；设备与屏幕源列表为空数组；
// 不会主动发出错误、设备变化或断线回调。
using System.Diagnostics;
using System.Text.Json;

namespace trtc;

public sealed class ITRTCCloud
{
    private static readonly object InstanceLock = new();
    private static ITRTCCloud? _instance;

    private readonly object _sync = new();
    private readonly List<ITRTCCloudCallback> _callbacks = new();
    // SDK 回调线程：所有回调按调用顺序串行执行，且不在调用方线程上
    private Task _callbackTail = Task.CompletedTask;
    private readonly ITXDeviceManager _deviceManager = new();
    private readonly HashSet<string> _publishTasks = new();
    private readonly HashSet<TRTCVideoStreamType> _customVideoStreams = new();
    private readonly HashSet<string> _warned = new();
    private bool _customAudio;

    private string? _logDir;
    private TRTCLogLevel _logLevel = TRTCLogLevel.TRTCLogLevelWarn;
    private bool _consoleEnabled;
    private ITRTCLogCallback? _logCallback;

    private ITRTCCloud() { }

    public static ITRTCCloud getTRTCShareInstance()
    {
        lock (InstanceLock)
            return _instance ??= new ITRTCCloud();
    }

    public static void destroyTRTCShareInstance()
    {
        ITRTCCloud? old;
        lock (InstanceLock)
        {
            old = _instance;
            _instance = null;
        }
        if (old is null) return;
        lock (old._sync)
        {
            old._callbacks.Clear();
            old._logCallback = null;
        }
    }

    public void addCallback(ITRTCCloudCallback callback)
    {
        lock (_sync)
            if (!_callbacks.Contains(callback)) _callbacks.Add(callback);
    }

    public void removeCallback(ITRTCCloudCallback callback)
    {
        lock (_sync) _callbacks.Remove(callback);
    }

    // ==================== 日志 ====================

    public void setLogDirPath(string path)
    {
        Directory.CreateDirectory(path);
        lock (_sync) _logDir = path;
    }

    public void setLogLevel(TRTCLogLevel level) { lock (_sync) _logLevel = level; }

    public void setConsoleEnabled(bool enabled) { lock (_sync) _consoleEnabled = enabled; }

    public void setLogCallback(ITRTCLogCallback? callback) { lock (_sync) _logCallback = callback; }

    /// <summary>
    /// Returns this assembly's version, or "0.0.0", rather than the SDK's own version string.
    /// </summary>
    public string getSDKVersion() => typeof(ITRTCCloud).Assembly.GetName().Version?.ToString() ?? "0.0.0";

    // ==================== 房间 ====================

    public void enterRoom(ref TRTCParams param, TRTCAppScene scene)
    {
        // Ignores param and scene and always reports success with an elapsed time of at least 1
        // ms. The SDK instead reports a negative error code when entering the room fails.
        var clock = Stopwatch.StartNew();
        // 进房结果：正数为耗时(ms)
        Post(cb => cb.onEnterRoom((int)Math.Max(1, clock.ElapsedMilliseconds)));
    }

    public void exitRoom() => Post(cb => cb.onExitRoom(0));

    // ==================== 本地音频与设置 ====================
    // 替身没有采集、播放与编码链路，以下设置在本机没有可作用的对象。

    public void startLocalAudio(TRTCAudioQuality quality) { }
    public void stopLocalAudio() { }
    public void muteLocalAudio(bool mute) { }
    public void muteLocalVideo(TRTCVideoStreamType streamType, bool mute) { }
    public void enableAudioVolumeEvaluation(bool enable, TRTCAudioVolumeEvaluateParams evaluateParams) { }
    public void setAudioCaptureVolume(int volume) { }
    public void setRemoteAudioVolume(string userId, int volume) { }
    public void startSystemAudioLoopback(string? deviceName) { }
    public void stopSystemAudioLoopback() { }
    public void setSystemAudioLoopbackVolume(uint volume) { }
    public void setVideoEncoderParam(ref TRTCVideoEncParam param) { }
    public void setAudioFrameCallback(ITRTCAudioFrameCallback? callback) { }
    public void setCapturedAudioFrameCallbackFormat(TRTCAudioFrameCallbackFormat format) { }
    public void setLocalProcessedAudioFrameCallbackFormat(TRTCAudioFrameCallbackFormat format) { }
    public void setMixedPlayAudioFrameCallbackFormat(TRTCAudioFrameCallbackFormat format) { }

    /// <summary>JSON：{"api":"...","params":{...}}；格式不对时抛 JsonException / ArgumentException。</summary>
    public void callExperimentalAPI(string jsonStr)
    {
        // Only checks that "api" is a string. The named API is never carried out, whereas the SDK
        // executes it.
        using var doc = JsonDocument.Parse(jsonStr);
        if (!doc.RootElement.TryGetProperty("api", out var api) || api.ValueKind != JsonValueKind.String)
            throw new ArgumentException("callExperimentalAPI 缺少 api 字段", nameof(jsonStr));
    }

    // ==================== 自定义音视频 ====================

    public void enableCustomAudioCapture(bool enable)
    {
        lock (_sync)
        {
            _customAudio = enable;
            _warned.Clear();
        }
    }

    /// <summary>接收一帧 PCM16；未开启自定义采音或长度不对时丢弃并告警一次。</summary>
    public void sendCustomAudioData(TRTCAudioFrame frame)
    {
        bool enabled;
        lock (_sync) enabled = _customAudio;
        if (!enabled)
            WarnOnce("audio-off", "未开启自定义音频采集，sendCustomAudioData 的帧被丢弃");
        else if (frame.data is null || frame.length == 0 || frame.length > frame.data.Length
                 || frame.length % (2 * Math.Max(1u, frame.channel)) != 0)
            WarnOnce("audio-bad", $"音频帧长度无效 length={frame.length} channel={frame.channel}，已丢弃");
    }

    public void enableCustomVideoCapture(TRTCVideoStreamType streamType, bool enable)
    {
        lock (_sync)
        {
            if (enable) _customVideoStreams.Add(streamType);
            else _customVideoStreams.Remove(streamType);
            _warned.Clear();
        }
    }

    /// <summary>接收一帧 I420 / BGRA32 缓冲；未开启该路自定义采集或数据不足时丢弃并告警一次。</summary>
    public void sendCustomVideoData(TRTCVideoStreamType streamType, TRTCVideoFrame frame)
    {
        bool enabled;
        lock (_sync) enabled = _customVideoStreams.Contains(streamType);
        long need = frame.videoFormat == TRTCVideoPixelFormat.TRTCVideoPixelFormat_BGRA32
            ? (long)frame.width * frame.height * 4
            : (long)frame.width * frame.height * 3 / 2;
        if (!enabled)
            WarnOnce("video-off", $"未开启 {streamType} 自定义视频采集，sendCustomVideoData 的帧被丢弃");
        else if (frame.data == IntPtr.Zero || frame.width == 0 || frame.height == 0 || frame.length < need)
            WarnOnce("video-bad", $"视频帧无效 {frame.width}x{frame.height} length={frame.length}，已丢弃");
    }

    // ==================== 远端视频 ====================
    // 本地替身房间里没有远端用户，订阅不会产生画面。

    public void setRemoteVideoRenderCallback(string userId, TRTCVideoStreamType streamType,
        TRTCVideoPixelFormat pixelFormat, TRTCVideoBufferType bufferType, ITRTCVideoRenderCallback? callback) { }
    public void setRemoteVideoStreamType(string userId, TRTCVideoStreamType type) { }
    public void startRemoteView(string userId, TRTCVideoStreamType streamType, object? view) { }
    public void stopRemoteView(string userId, TRTCVideoStreamType streamType) { }

    // ==================== 屏幕源 / 设备 ====================

    /// <summary>替身无法枚举系统屏幕与窗口，返回空数组。</summary>
    public TRTCScreenCaptureSourceInfo[] getScreenCaptureSources(SIZE thumbSize, SIZE iconSize)
        => Array.Empty<TRTCScreenCaptureSourceInfo>();

    public ITXDeviceManager getDeviceManager() => _deviceManager;

    // ==================== 旁路推流任务 ====================

    public void startPublishMediaStream(ref TRTCPublishTarget target, ref TRTCStreamEncoderParam param, ref TRTCStreamMixingConfig config)
    {
        // Makes the taskId locally and always reports code 0, ignoring target, param and config.
        var taskId = Guid.NewGuid().ToString("N");
        lock (_sync) _publishTasks.Add(taskId);
        Post(cb => cb.onStartPublishMediaStream(taskId, 0, "", ""));
    }

    public void updatePublishMediaStream(string taskId, ref TRTCPublishTarget target, ref TRTCStreamEncoderParam param, ref TRTCStreamMixingConfig config)
    {
        bool known;
        lock (_sync) known = _publishTasks.Contains(taskId);
        Post(cb => cb.onUpdatePublishMediaStream(taskId, known ? 0 : -1, known ? "" : "未知的 taskId", ""));
    }

    /// <summary>taskId 为空时停止全部任务。</summary>
    public void stopPublishMediaStream(string taskId)
    {
        string[] stopped;
        lock (_sync)
        {
            stopped = string.IsNullOrEmpty(taskId) ? _publishTasks.ToArray()
                : _publishTasks.Contains(taskId) ? new[] { taskId } : Array.Empty<string>();
            foreach (var id in stopped) _publishTasks.Remove(id);
        }
        foreach (var id in stopped)
            Post(cb => cb.onStopPublishMediaStream(id, 0, "", ""));
    }

    // ==================== 内部 ====================

    /// <summary>排到回调线程上，执行时再取当时已注册的回调（注销后的不再收到）。</summary>
    private void Post(Action<ITRTCCloudCallback> call)
    {
        lock (_sync)
        {
            _callbackTail = _callbackTail.ContinueWith(_ =>
            {
                ITRTCCloudCallback[] targets;
                lock (_sync) targets = _callbacks.ToArray();
                foreach (var cb in targets)
                {
                    try { call(cb); }
                    catch (Exception ex) { Log(TRTCLogLevel.TRTCLogLevelError, "回调异常: " + ex.Message); }
                }
            }, TaskScheduler.Default);
        }
    }

    private void WarnOnce(string key, string text)
    {
        lock (_sync)
            if (!_warned.Add(key)) return;
        Log(TRTCLogLevel.TRTCLogLevelWarn, text);
    }

    private void Log(TRTCLogLevel level, string text)
    {
        string? dir;
        bool console;
        ITRTCLogCallback? callback;
        lock (_sync)
        {
            if (level < _logLevel) return;
            (dir, console, callback) = (_logDir, _consoleEnabled, _logCallback);
        }
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {text}";
        if (console) Console.Error.WriteLine(line);
        if (dir is not null)
        {
            try { File.AppendAllText(Path.Combine(dir, "trtc_standin.log"), line + Environment.NewLine); }
            catch (IOException) { }
        }
        callback?.onLog(text, level, "TRTCStandIn");
    }
}

/// <summary>设备管理器：替身环境没有 SDK 可枚举的设备，列表为空。</summary>
public sealed class ITXDeviceManager
{
    internal ITXDeviceManager() { }

    public TXDeviceInfo[] getDevicesList(TXMediaDeviceType type) => Array.Empty<TXDeviceInfo>();

    public TXDeviceInfo getCurrentDevice(TXMediaDeviceType type) => new() { devicePID = "", deviceName = "" };

    /// <summary>列表为空，任何设备 ID 都选不中：返回 -1。</summary>
    public int setCurrentDevice(TXMediaDeviceType type, string deviceId) => -1;
}
