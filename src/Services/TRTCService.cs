/*
 * Wraps the shared TRTC cloud instance. Initialize fetches it, registers this object for room and
 * log callbacks, and sends SDK logs to the app log folder. The public methods then forward room
 * entry and exit, microphone and custom PCM capture, 3A tuning, remote rendering, screen source
 * listing and CDN relay calls, each returning early while the cloud reference is null. SDK
 * callbacks are logged, and most are queued to the WPF dispatcher through PostToUi. The shutdown
 * path runs SuppressCallbacks, ExitRoom, WaitForExitRoom, DetachCallbacks and finally
 * MarkDestroyed; the exit latch and the custom-audio lock keep those steps from racing SDK
 * callbacks and PCM sends.
 */
using System.Runtime.InteropServices;
using System.Windows.Controls;
using System.Windows.Threading;
using FenlaRex.Diagnostics;
using trtc;

namespace FenlaRex.Services;

/// <summary>
/// TRTC SDK 封装服务
/// </summary>
public class TRTCService : ITRTCCloudCallback, ITRTCLogCallback
{
    /// <summary>
    /// Set by Initialize and cleared by MarkDestroyed. Every public entry point tests it for null
    /// and does nothing when it is unset. ApplyAudioProcessProfile and the custom-audio methods
    /// copy it into a local first.
    /// </summary>
    private volatile ITRTCCloud? _cloud;
    /// <summary>
    /// UI dispatcher that PostToUi queues event raises onto, so subscribers run on the UI thread
    /// rather than on SDK callback threads.
    /// </summary>
    private readonly Dispatcher _dispatcher;
    /// <summary>
    /// Written both by caller threads (ExitRoom) and by SDK callbacks (onEnterRoom, onExitRoom),
    /// hence volatile.
    /// </summary>
    private volatile bool _isInRoom;
    // 事实源 = SDK 回调 onExitRoom：
    // ExitRoom() 后 SDK 异步上报 onExitRoom(reason)，回调里才是安全销毁时机
    private volatile bool _exitPending;
    /// <summary>
    /// Starts signalled, so WaitForExitRoom returns at once before any exit. ExitRoom resets it,
    /// and onExitRoom and EnterRoom set it again.
    /// </summary>
    private readonly ManualResetEventSlim _exitRoomDone = new(initialState: true);
    // enableCustomAudioCapture 调用中途销毁会 SIGSEGV：托管侧给这两者加锁
    private readonly object _customAudioLifetime = new();
    // 关闭应用时置位：之后的 SDK 回调只记日志，不再派发到 UI
    private volatile bool _suppressCallbacks;
    /// <summary>
    /// Recorded by EnterRoom; onUserVoiceVolume compares against it to pick the local speaker's
    /// entry out of the volume list.
    /// </summary>
    private volatile string _currentUserId = "";
    /// <summary>
    /// Cached by onNetworkQuality and copied into every UplinkStatsSnapshot built in onStatistics.
    /// </summary>
    private volatile TRTCQuality _lastLocalQuality = TRTCQuality.TRTCQuality_Unknown;
    /// <summary>
    /// Backing field for CustomAudioCaptureEnabled. It is written under _customAudioLifetime but
    /// read without the lock by the property getter.
    /// </summary>
    private volatile bool _customAudioCaptureEnabled;
    /// <summary>
    /// Last quality handed to startLocalAudio. ApplyAudioProcessProfile restarts capture only when
    /// the requested quality differs; for example Default versus Music triggers a restart, and
    /// Music versus Music does not.
    /// </summary>
    private TRTCAudioQuality _currentAudioQuality = TRTCAudioQuality.TRTCAudioQualityDefault;
    /// <summary>
    /// Defaults to MusicMix with music quality; StartLocalAudio reapplies both values whenever the
    /// microphone is opened.
    /// </summary>
    private AudioProcessProfile _currentProcessProfile = AudioProcessProfile.MusicMix;
    private bool _currentMusicQuality = true;
    /// <summary>
    /// Trimmed URL stored by SetPublishRtmpUrl; an empty value means unset, and BuildPublishParams
    /// throws on it.
    /// </summary>
    private string _publishRtmpUrl = "";

    // 幂等写入缓存：与上次下发的档位/质量相同就跳过。
    private bool _processProfileApplied;
    /// <summary>
    /// Both flags start false, so the first ApplyAudioProcessProfile call always pushes settings;
    /// StartLocalAudio clears them to force a re-push.
    /// </summary>
    private bool _qualityApplied;

    /// <summary>切换音频前处理档位：改降噪/增益等级，并按音质档维持对应的采集质量。
    /// 人声保护 = 强降噪(ANS/AGC 100，抑制耳机漏音)；
    /// 音乐混音 = 128kbps 立体声(减弱降噪保住系统音，音乐直播)。
    /// 切档时若麦克风已开（非自定义采音），重新 startLocalAudio 让音质切换生效；
    /// 自定义采音(推流端自控 PCM)不走 TRTC 采集通道，跳过 startLocalAudio。</summary>
    public void ApplyAudioProcessProfile(AudioProcessProfile profile, bool musicQuality)
    {
        // Local copy, so the later startLocalAudio call uses one reference even if _cloud changes
        // meanwhile.
        var cloud = _cloud;
        if (cloud is null) return;
        // Skips the call only when both the profile and the music flag match the last applied pair
        // and both flags are set. For example, VoiceProtect/false twice in a row does nothing the
        // second time, while VoiceProtect/true after that applies again.
        if (_processProfileApplied && _currentProcessProfile == profile
            && _qualityApplied && _currentMusicQuality == musicQuality)
            return;

        // State is recorded before the SDK calls, so a later identical request is skipped even if
        // the calls below fail.
        _currentProcessProfile = profile;
        _currentMusicQuality = musicQuality;
        _processProfileApplied = true;
        _qualityApplied = true;

        // Worked levels: VoiceProtect gives AEC 100, ANS 100, AGC 100; MusicMix gives AEC 100, ANS
        // 40, AGC 60. The 3A step runs even in custom capture mode, replacing the levels
        // StartCustomAudioPipeline set.
        bool voiceProtect = profile == AudioProcessProfile.VoiceProtect;
        const int aecLevel = 100;
        int ansLevel = voiceProtect ? 100 : 40;
        int agcLevel = voiceProtect ? 100 : 60;
        SetAudio3A(true, aecLevel, true, ansLevel, true, agcLevel);

        // 音质档：人声→Speech，音乐→Music
        var quality = musicQuality ? TRTCAudioQuality.TRTCAudioQualityMusic : TRTCAudioQuality.TRTCAudioQualitySpeech;
        // 自定义采音模式下 TRTC 采集通道不出帧（管道由 StartCustomAudioPipeline 启动），
        // 重 start 会复活硬件采集 = 双链路回声；档位仍记下，下次重建管道时生效
        if (!CustomAudioCaptureEnabled && !BlockHardwareMic && _currentAudioQuality != quality)
        {
            // Recorded before the call, so if startLocalAudio throws, the next request for the
            // same quality sees no difference and does not retry. When custom capture or
            // BlockHardwareMic skip this block, the quality is not recorded and a later call will
            // still see it as a change.
            _currentAudioQuality = quality;
            try
            {
                cloud.startLocalAudio(quality);
            }
            catch (Exception ex)
            {
                FileLogger.Warn($"切换音频质量失败 quality={quality}: {ex.Message}");
            }
        }

        // Logs the computed levels whether or not capture was restarted.
        FileLogger.Info(
            $"音频前处理 profile={profile} quality={quality} AEC={aecLevel} ANS={ansLevel} AGC={agcLevel} "
            + $"(3A 只跟系统回环，文件音不参与)");
        Log(voiceProtect
            ? "音频处理: 人声保护（强降噪，抑制耳机漏音）"
            : "音频处理: 音乐混音（128kbps 立体声，减弱降噪保住系统音）");
        // Raised synchronously on the calling thread, not through PostToUi.
        AudioProcessProfileChanged?.Invoke();
    }

    /// <summary>经官方 callExperimentalAPI 开关 3A 并设强度。
    /// 每次调用一条 JSON 都完整带 enable，重复设同样值幂等。</summary>
    private void SetAudio3A(bool enableAec, int aecLevel, bool enableAns, int ansLevel,
        bool enableAgc, int agcLevel)
    {
        // Issues three independent calls; CallExperimentalApi catches its own failures, so one
        // failing API does not stop the other two.
        if (_cloud is null) return;
        CallExperimentalApi("enableAudioAEC", enableAec, aecLevel);
        CallExperimentalApi("enableAudioANS", enableAns, ansLevel);
        CallExperimentalApi("enableAudioAGC", enableAgc, agcLevel);
    }

    /// <summary>callExperimentalAPI 透传：拼出 {api, params{enable, level}} JSON，level 限定 0~100。</summary>
    private void CallExperimentalApi(string api, bool enable, int level)
    {
        if (_cloud is null) return;
        var en = enable ? 1 : 0;
        // Levels outside 0–100 are clamped; for example 150 becomes 100 and -5 becomes 0.
        var lvl = Math.Clamp(level, 0, 100);
        // Doubled braces are literal braces in the interpolated string. For example,
        // enableAudioANS with enable=true and level=40 produces
        // {"api":"enableAudioANS","params":{"enable":1,"level":40}}.
        var json = $"{{\"api\":\"{api}\",\"params\":{{\"enable\":{en},\"level\":{lvl}}}}}";
        try
        {
            // Exceptions are logged as warnings and not rethrown, so callers never see a failed 3A
            // setting.
            _cloud.callExperimentalAPI(json);
        }
        catch (Exception ex)
        {
            FileLogger.Warn($"callExperimentalAPI({api}) 失败: {ex.Message}");
        }
    }

    /// <summary>开启 TRTC 本地音量评估回调（100ms）。仅测试台/开关 ON 时开启</summary>
    public void EnableVolumeEvaluation(bool enable)
    {
        if (_cloud is null) return;
        // When disabled, the interval is 0 and VAD follows the flag; pitch and spectrum
        // calculation are always off.
        var p = new TRTCAudioVolumeEvaluateParams
        {
            interval = (uint)(enable ? 100 : 0),
            enableVadDetection = enable,
            enablePitchCalculation = false,
            enableSpectrumCalculation = false,
        };
        _cloud.enableAudioVolumeEvaluation(enable, p);
    }

    /// <summary>关闭开关 → 停麦克风采集并关闭音量评估</summary>
    public void StopLocalAudio()
    {
        if (_cloud is null) return;
        // Stops capture first, then turns off volume evaluation, so no volume callbacks keep
        // arriving for a closed microphone.
        _cloud.stopLocalAudio();
        EnableVolumeEvaluation(false);
        Log("关闭麦克风");
    }

    public TRTCService(Dispatcher dispatcher)
    {
        _dispatcher = dispatcher;
    }

    /// <summary>
    /// 初始化 SDK
    /// </summary>
    public void Initialize()
    {
        // Shared SDK instance. Registering this object here is what routes every
        // ITRTCCloudCallback method below.
        _cloud = ITRTCCloud.getTRTCShareInstance();
        _cloud.addCallback(this);

        // 将 SDK 日志写入应用日志目录，按 Verbose 决定 SDK 日志级别
        var sdkLogDir = Path.Combine(FileLogger.LogDirectory, "trtc_sdk");
        // CreateDirectory does nothing if the folder already exists, so repeated initialisation is
        // harmless.
        Directory.CreateDirectory(sdkLogDir);
        _cloud.setLogDirPath(sdkLogDir);
        // Verbose mode lets the SDK record warnings and above; otherwise it records errors only.
        // onLog applies its own, separate filter on what reaches the app log.
        _cloud.setLogLevel(FileLogger.Verbose ? TRTCLogLevel.TRTCLogLevelWarn : TRTCLogLevel.TRTCLogLevelError);
        _cloud.setConsoleEnabled(false);
        // Routes SDK log lines to onLog in addition to the SDK's own files.
        _cloud.setLogCallback(this);

        // getSDKVersion is read again just below to pass the version string to UserAgent.
        Log("TRTC SDK 初始化成功, 版本: " + _cloud.getSDKVersion());

        // userAgent 带上 SDK 版本
        UserAgent.SetSdkVersion(_cloud.getSDKVersion());

        Log($"TRTC SDK 日志目录: {sdkLogDir}");
        Log($"应用日志文件: {FileLogger.LogFilePath}");
    }

    /// <summary>TRTC SDK 实例（供调试台等需要直接访问 cloud 的功能使用）</summary>
    public ITRTCCloud? Cloud => _cloud;

    /// <summary>是否已在房间中</summary>
    public bool IsInRoom
    {
        get => _isInRoom;
        private set => _isInRoom = value;
    }

    /// <summary>
    /// 进入房间
    /// </summary>
    public void EnterRoom(uint sdkAppId, uint roomId, string userId, string userSig,
        string streamId, TRTCAppScene scene, TRTCRoleType role)
    {
        // Does nothing and raises no event when the SDK is not initialised.
        if (_cloud is null) return;

        // An empty signature is rejected before any SDK call, so no onEnterRoom callback follows
        // and EnterRoomResult is never raised.
        if (string.IsNullOrEmpty(userSig))
        {
            Log("UserSig 为空，无法进房");
            return;
        }

        // 新一轮房间生命周期：清掉上一轮残留的退房门闩/挂起标志
        // （ExitRoom 并发的第二次调用会置位 _exitPending 且无人清理，会让下轮 WaitForExitRoom 误判）
        _exitPending = false;
        // Re-signals the latch in case a previous ExitRoom never saw its onExitRoom, so a later
        // WaitForExitRoom does not block on a stale exit.
        _exitRoomDone.Set();

        // Stored before entering, so volume callbacks that arrive right after entry can already
        // match the local user.
        _currentUserId = userId;

        var param = new TRTCParams
        {
            sdkAppId = sdkAppId,
            roomId = roomId,
            userId = userId,
            userSig = userSig,
            role = role,
            streamId = streamId,
        };

        Log($"进入房间 - AppId:{sdkAppId} Room:{roomId} User:{userId} StreamId:{streamId} Scene:{scene} Role:{role}");
        // IsInRoom is not set here; it follows the asynchronous onEnterRoom result.
        _cloud.enterRoom(ref param, scene);
    }

    /// <summary>
    /// 退出房间
    /// </summary>
    public void ExitRoom()
    {
        if (_cloud is null) return;
        // A repeated call while an exit is in flight only clears IsInRoom and leaves the latch and
        // the SDK alone.
        if (_exitPending)
        {
            // 重复调用不再触发第二次退房
            IsInRoom = false;
            return;
        }
        _exitPending = true;
        // The latch is reset before exitRoom, so an onExitRoom that fires immediately sets it
        // afterwards and cannot be overwritten by a late reset.
        _exitRoomDone.Reset();
        _cloud.exitRoom();
        // Cleared at once instead of waiting for onExitRoom, so callers see the room as left
        // immediately.
        IsInRoom = false;
        Log("退出房间");
    }

    /// <summary>关闭应用时调用：之后的 SDK 回调（onExitRoom/onDeviceChange 等）只记日志，不再派发到 UI。</summary>
    public void SuppressCallbacks() => _suppressCallbacks = true;

    /// <summary>阻塞等 SDK 上报 onExitRoom（默认 3s 超时上限），避免销毁 SDK 与 onExitRoom 回调竞态。</summary>
    public bool WaitForExitRoom(int timeoutMs = 3000)
    {
        // Returns true at once when no exit is in flight, including before any ExitRoom call.
        if (!_exitPending) return true;
        // Blocks the calling thread for up to timeoutMs; false means onExitRoom did not arrive in
        // time.
        var ok = _exitRoomDone.Wait(timeoutMs);
        if (!ok) FileLogger.Warn($"等待 onExitRoom 超时 ({timeoutMs}ms)，仍将销毁 SDK");
        // Cleared whether or not the wait succeeded, so a second call returns immediately instead
        // of waiting again.
        _exitPending = false;
        return ok;
    }

    /// <summary>注销回调与音频帧回调（必须在 destroyTRTCShareInstance 之前）</summary>
    public void DetachCallbacks()
    {
        // Each detach step swallows its own exception, so a failure in the first still lets the
        // second run and never breaks the shutdown sequence.
        try { _cloud?.setAudioFrameCallback(null); } catch { }
        try { _cloud?.removeCallback(this); } catch { }
    }

    /// <summary>标记 SDK 已销毁：清空 _cloud 引用并关闭自定义采音，防止调用方误用过期引用。</summary>
    public void MarkDestroyed()
    {
        // Shares the lock with EnableCustomAudioCapture and SendCustomAudioPcm. Once this returns,
        // no PCM send is mid-call, and later sends find the cloud null and exit.
        lock (_customAudioLifetime)
        {
            _customAudioCaptureEnabled = false;
            _cloud = null;
        }
    }

    /// <summary>
    /// 静音本地视频（不上行）
    /// </summary>
    public void MuteLocalVideo(bool mute)
    {
        if (_cloud is null) return;
        // Affects only the main (big) stream; other streams are untouched.
        _cloud.muteLocalVideo(TRTCVideoStreamType.TRTCVideoStreamTypeBig, mute);
        Log(mute ? "主路视频已静音（不上行）" : "主路视频已恢复上行（合成画面）");
    }

    /// <summary>
    /// 启用自定义采音（PCM 由管道经 SendCustomAudioPcm 注入）
    /// </summary>
    public void EnableCustomAudioCapture(bool enable)
    {
        // The SDK toggle and the flag update happen under the lifetime lock, so MarkDestroyed
        // cannot null the cloud between them.
        lock (_customAudioLifetime)
        {
            var cloud = _cloud;
            if (cloud is null) return;
            cloud.enableCustomAudioCapture(enable);
            // Set only after the SDK call returns, so an exception leaves the flag at its previous
            // value.
            CustomAudioCaptureEnabled = enable;
        }
        FileLogger.Info($"TRTC enableCustomAudioCapture={enable}");
    }

    /// <summary>
    /// 是否处于自定义采音模式
    /// </summary>
    public bool CustomAudioCaptureEnabled
    {
        // Read by ApplyAudioProcessProfile and StartCustomAudioPipeline to decide whether TRTC's
        // own capture should be restarted.
        get => _customAudioCaptureEnabled;
        private set => _customAudioCaptureEnabled = value;
    }

    /// <summary>
    /// CDN 推流期间禁止走硬件麦（WASAPI 会话已占用设备）
    /// </summary>
    public bool BlockHardwareMic { get; set; }

    /// <summary>
    /// 发送自定义采音 PCM（16bit）
    /// </summary>
    public void SendCustomAudioPcm(byte[] data, int length, int sampleRate, int channels, ulong timestampMs)
    {
        // Holding the lock across the native send keeps MarkDestroyed from clearing the cloud
        // while a frame is being sent.
        lock (_customAudioLifetime)
        {
            var cloud = _cloud;
            // Frames are dropped silently while custom capture is off or after MarkDestroyed.
            if (cloud is null || !_customAudioCaptureEnabled) return;
            // Fewer than 2 bytes is less than one 16-bit sample, so the frame is dropped.
            if (data is null || length < 2) return;
            // length is passed as the byte count of the buffer, and the caller's timestamp is
            // forwarded unchanged.
            var frame = new TRTCAudioFrame
            {
                audioFormat = TRTCAudioFrameFormat.TRTCAudioFrameFormatPCM,
                data = data,
                length = (uint)length,
                sampleRate = (uint)sampleRate,
                channel = (uint)channels,
                timestamp = timestampMs,
                extraData = Array.Empty<byte>(),
                extraDatalength = 0,
            };
            cloud.sendCustomAudioData(frame);
        }
    }

    /// <summary>
    /// 自定义采音管道开播：硬件 WASAPI 麦占用会与 TRTC 混出双重回声
    /// </summary>
    public void StartCustomAudioPipeline()
    {
        // Turns on custom capture only if it is not already enabled, so repeated calls do not
        // toggle the SDK again.
        if (_cloud is null) return;
        if (!CustomAudioCaptureEnabled)
            EnableCustomAudioCapture(true);

        // Always uses Speech quality here, regardless of _currentMusicQuality, and records it so
        // ApplyAudioProcessProfile's comparison stays accurate.
        var quality = TRTCAudioQuality.TRTCAudioQualitySpeech;
        _currentAudioQuality = quality;
        _cloud.startLocalAudio(quality);
        // Unmutes after starting, in case an earlier MuteLocalAudio(true) left the channel muted.
        _cloud.muteLocalAudio(false);
        // 自定义采音：AEC=100、ANS=20，AGC 关闭
        SetAudio3A(true, 100, true, 20, false, 0);
        FileLogger.Info($"TRTC 自定义采音管道已启动 quality={quality} AEC=100 ANS=20 AGC=off");
    }

    /// <summary>
    /// 开启麦克风（能力探针等单电脑调试场景）
    /// </summary>
    public void StartLocalAudio()
    {
        if (_cloud is null) return;
        // While the hardware mic is blocked, nothing is started, including volume evaluation and
        // the profile re-push.
        if (BlockHardwareMic)
        {
            FileLogger.Info("跳过 startLocalAudio：CDN 期间由 WASAPI 混音送推流器");
            return;
        }
        // Trace: with the default music flag, quality is Music. It is recorded before
        // startLocalAudio, so the ApplyAudioProcessProfile call below sees no quality difference
        // and only pushes 3A without restarting capture a second time.
        var quality = _currentMusicQuality ? TRTCAudioQuality.TRTCAudioQualityMusic : TRTCAudioQuality.TRTCAudioQualitySpeech;
        _currentAudioQuality = quality;
        _cloud.startLocalAudio(quality);
        EnableVolumeEvaluation(true);          // 供测试台显示
        // 设备刚启动：强制下发当前策略，3A 与质量一起落地
        _processProfileApplied = false;
        _qualityApplied = false;
        ApplyAudioProcessProfile(_currentProcessProfile, _currentMusicQuality);
        Log($"开启麦克风 quality={quality}");
    }

    /// <summary>
    /// 开启系统音频采集
    /// </summary>
    public void StartSystemAudioLoopback()
    {
        if (_cloud is null) return;
        // Log only records the request; the SDK reports no completion through this class.
        _cloud.startSystemAudioLoopback("");
        Log("开启系统音频采集");
    }

    /// <summary>
    /// 关闭系统音频采集
    /// </summary>
    public void StopSystemAudioLoopback()
    {
        if (_cloud is null) return;
        _cloud.stopSystemAudioLoopback();
        Log("关闭系统音频采集");
    }

    /// <summary>
    /// 设置音频帧回调（安装电平监测）
    /// </summary>
    public void SetupAudioLevelMonitor(AudioLevelMonitor monitor)
    {
        if (_cloud is null) return;

        // The monitor receives all three frame streams configured below. The captured and
        // processed streams are read-write, and the mixed playback stream is read-only.
        _cloud.setAudioFrameCallback(monitor);

        // 采集帧：48kHz 单声道
        var capturedFormat = new TRTCAudioFrameCallbackFormat
        {
            sampleRate = 48000,
            channel = 1,
            samplesPerCall = 480,
            mode = TRTCAudioFrameOperationMode.TRTCAudioFrameOperationModeReadWrite
        };
        // Captured frames are mono at 48 kHz with 480 samples per callback.
        _cloud.setCapturedAudioFrameCallbackFormat(capturedFormat);

        // 3A(AEC/ANS/AGC) 处理后帧
        var processedFormat = new TRTCAudioFrameCallbackFormat
        {
            sampleRate = 48000,
            channel = 2,
            samplesPerCall = 960,
            mode = TRTCAudioFrameOperationMode.TRTCAudioFrameOperationModeReadWrite
        };
        // Processed frames after 3A are stereo at 48 kHz with 960 samples per callback.
        _cloud.setLocalProcessedAudioFrameCallbackFormat(processedFormat);

        // 远端混音播放帧（只读监测）
        var playbackFormat = new TRTCAudioFrameCallbackFormat
        {
            sampleRate = 48000,
            channel = 2,
            samplesPerCall = 960,
            mode = TRTCAudioFrameOperationMode.TRTCAudioFrameOperationModeReadOnly
        };
        // Read-only mode for remote mixed playback, so the monitor only observes it.
        _cloud.setMixedPlayAudioFrameCallbackFormat(playbackFormat);
    }

    // ==================== 音频控制 ====================

    /// <summary>
    /// 静音本地音频
    /// </summary>
    public void MuteLocalAudio(bool mute)
    {
        if (_cloud is null) return;
        _cloud.muteLocalAudio(mute);
    }

    /// <summary>
    /// 设置麦克风采集音量
    /// </summary>
    public void SetAudioCaptureVolume(int volume)
    {
        if (_cloud is null) return;
        // Passed unclamped, unlike the loopback and remote volume setters.
        _cloud.setAudioCaptureVolume(volume);
    }

    /// <summary>
    /// 设置系统音频回环音量（0~150）
    /// </summary>
    public void SetSystemAudioLoopbackVolume(int volume)
    {
        if (_cloud is null) return;
        // Clamped to 0–150 before the unsigned cast; for example 200 becomes 150, and -10 becomes
        // 0 rather than wrapping.
        var v = (uint)Math.Clamp(volume, 0, 150);
        _cloud.setSystemAudioLoopbackVolume(v);
        FileLogger.Info($"系统音频回环音量: {v}");
    }

    /// <summary>
    /// 设置远端用户音量（0~150）
    /// </summary>
    public void SetRemoteAudioVolume(string userId, int volume)
    {
        if (_cloud is null) return;
        // Same 0–150 clamp, passed as int.
        _cloud.setRemoteAudioVolume(userId, Math.Clamp(volume, 0, 150));
    }

    /// <summary>
    /// 启动远端视频播放（自定义渲染回调，BGRA32 缓冲）
    /// </summary>
    public void StartRemoteViewWithCallback(string userId, TRTCVideoStreamType streamType)
    {
        if (_cloud is null) return;
        // A new callback object is created on each call, carrying the subscribed userId and
        // streamType for use in its frame handler.
        var cb = new RemoteRenderCallback(this, userId, streamType);
        _cloud.setRemoteVideoRenderCallback(userId, streamType,
            TRTCVideoPixelFormat.TRTCVideoPixelFormat_BGRA32,
            TRTCVideoBufferType.TRTCVideoBufferType_Buffer,
            cb);
        // 显式请求主路大流
        if (streamType == TRTCVideoStreamType.TRTCVideoStreamTypeBig)
        {
            // Failures are ignored; the view still starts with whatever stream type the SDK picks.
            try { _cloud.setRemoteVideoStreamType(userId, TRTCVideoStreamType.TRTCVideoStreamTypeBig); }
            catch { }
        }
        // No WPF view is passed, so frames reach the app only through the render callback.
        _cloud.startRemoteView(userId, streamType, (Image?)null);
    }

    /// <summary>
    /// 停止远端视频播放并清除渲染回调
    /// </summary>
    public void StopRemoteViewWithCallback(string userId, TRTCVideoStreamType streamType)
    {
        if (_cloud is null) return;
        // Unknown formats plus a null callback unregister rendering before the view stops, so no
        // frame arrives for a stopped view.
        _cloud.setRemoteVideoRenderCallback(userId, streamType, TRTCVideoPixelFormat.TRTCVideoPixelFormat_Unknown, TRTCVideoBufferType.TRTCVideoBufferType_Unknown, null);
        _cloud.stopRemoteView(userId, streamType);
    }

    // ==================== 屏幕捕获 ====================

    /// <summary>
    /// 获取屏幕共享列表（缩略图 160x90、图标 32x32）
    /// </summary>
    public TRTCScreenCaptureSourceInfo[] GetScreenCaptureSources()
    {
        if (_cloud is null) return Array.Empty<TRTCScreenCaptureSourceInfo>();
        // Thumbnails are requested at 160x90 and icons at 32x32.
        var thumbSize = new SIZE { width = 160, height = 90 };
        var iconSize = new SIZE { width = 32, height = 32 };
        return _cloud.getScreenCaptureSources(thumbSize, iconSize);
    }

    // ==================== CDN 推流（单路转推） ====================

    /// <summary>
    /// 保存 RTMP 推流地址（供 StartPublish / 重试复用）
    /// </summary>
    public void SetPublishRtmpUrl(string? rtmpUrl) => _publishRtmpUrl = (rtmpUrl ?? "").Trim();

    /// <summary>开始推流到 CDN（单路转推，非混流）</summary>
    public void StartPublishMediaStream(string? rtmpUrl = null)
    {
        if (_cloud is null) return;
        // Only a non-blank argument replaces the stored URL; a blank or null argument keeps the
        // previously saved one.
        if (!string.IsNullOrWhiteSpace(rtmpUrl)) SetPublishRtmpUrl(rtmpUrl);
        // Throws InvalidOperationException before any SDK call if no URL is stored.
        BuildPublishParams(out var target, out var encoderParam, out var mixingConfig, out var url);

        Log("开始推流到 CDN（单路转推，非混流）");
        FileLogger.Info($"推流参数: mode={target.mode}(BigStreamToCdn 非混流) rtmpUrl={url} " +
            $"enc={encoderParam.videoEncodedWidth}x{encoderParam.videoEncodedHeight}@{encoderParam.videoEncodedFps}fps " +
            $"isInternalLine={target.cdnUrlList[0].isInternalLine}");
        try
        {
            // The result arrives later through onStartPublishMediaStream; returning here means
            // only that the native call came back.
            _cloud.startPublishMediaStream(ref target, ref encoderParam, ref mixingConfig);
            FileLogger.Info("startPublishMediaStream native 调用已返回");
            Log("startPublishMediaStream 调用完成，等待回调");
        }
        catch (Exception ex)
        {
            FileLogger.Error("startPublishMediaStream 抛出托管异常", ex);
            // Logs and rethrows, so callers still see the exception.
            throw;
        }
    }

    /// <summary>
    /// 更新 CDN 旁路任务（重试恢复用 updatePublishMediaStream，不调 stop+start）
    /// taskId 必须非空
    /// </summary>
    public void UpdatePublishMediaStream(string taskId, string? rtmpUrl = null)
    {
        if (_cloud is null) return;
        // Checked before the URL is touched, so a bad taskId leaves the stored URL unchanged.
        if (string.IsNullOrWhiteSpace(taskId))
            throw new InvalidOperationException("UpdatePublishMediaStream 需要有效的 taskId");
        if (!string.IsNullOrWhiteSpace(rtmpUrl)) SetPublishRtmpUrl(rtmpUrl);
        BuildPublishParams(out var target, out var encoderParam, out var mixingConfig, out var url);

        FileLogger.Info($"updatePublishMediaStream taskId={taskId} rtmpUrl={url}");
        Log("更新 CDN 转推任务（重试恢复）");
        try
        {
            // Updates the existing task in place; the outcome arrives through
            // onUpdatePublishMediaStream.
            _cloud.updatePublishMediaStream(taskId, ref target, ref encoderParam, ref mixingConfig);
            FileLogger.Info("updatePublishMediaStream native 调用已返回");
        }
        catch (Exception ex)
        {
            FileLogger.Error("updatePublishMediaStream 抛出托管异常", ex);
            throw;
        }
    }

    private void BuildPublishParams(
        out TRTCPublishTarget target, out TRTCStreamEncoderParam encoderParam,
        out TRTCStreamMixingConfig mixingConfig, out string url)
    {
        // Shared by start and update, so both use the same URL check and the same encoder
        // settings.
        url = ResolvePublishRtmpUrl();
        if (string.IsNullOrWhiteSpace(url))
        {
            Log("推流失败: 未配置有效的 RTMP 推流地址");
            throw new InvalidOperationException("未获取到有效的 RTMP 推流地址，请检查直播间推流配置");
        }

        // Big-stream relay with no compositing; cdnUrlListSize must match the one-element list.
        target = new TRTCPublishTarget
        {
            // 非混流：仅转推已上行的主画面，不做合屏
            mode = TRTCPublishMode.TRTCPublishBigStreamToCdn,
            cdnUrlList = new[]
            {
                new TRTCPublishCdnUrl
                {
                    rtmpUrl = url,
                    // 腾讯 CDN 地址走内部通道
                    isInternalLine = IsTencentCdnUrl(url)
                }
            },
            cdnUrlListSize = 1
        };

        // 1080P25 / 3Mbps 视频编码，48kHz 立体声 128kbps 音频
        encoderParam = new TRTCStreamEncoderParam
        {
            videoEncodedWidth = 1920,
            videoEncodedHeight = 1080,
            videoEncodedFps = 25,
            videoEncodedGop = 3,
            videoEncodedKbps = 3000,
            audioEncodedSampleRate = 48000,
            audioEncodedChannelNum = 2,
            audioEncodedKbps = 128,
            audioEncodedCodecType = 0,
            videoEncodedCodecType = 0
        };

        // Empty arrays rather than null for the layout, audio user and watermark lists; with relay
        // mode nothing is mixed.
        mixingConfig = new TRTCStreamMixingConfig
        {
            backgroundColor = 0,
            videoLayoutList = Array.Empty<TRTCVideoLayout>(),
            audioMixUserList = Array.Empty<TRTCUserParam>(),
            watermarkList = Array.Empty<TRTCWaterMark>()
        };
    }

    /// <summary>
    /// 返回已保存的 RTMP 推流地址；空值守卫见 BuildPublishParams
    /// </summary>
    private string ResolvePublishRtmpUrl() => _publishRtmpUrl;

    /// <summary>判断是否为腾讯 CDN 域名</summary>
    private static bool IsTencentCdnUrl(string? url)
        => !string.IsNullOrEmpty(url)
           && url.Contains("myqcloud.com", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// 停止推流（@param taskId 推流任务 ID）
    /// </summary>
    public void StopPublishMediaStream(string taskId = "")
    {
        if (_cloud is null) return;
        // The default empty taskId is passed through unchanged.
        _cloud.stopPublishMediaStream(taskId);
        Log("停止推流");
    }

    // ==================== ITRTCCloudCallback ====================

    public void onEnterRoom(int result)
    {
        // Only a positive result counts as being in the room; zero and negative results clear the
        // flag.
        IsInRoom = result > 0;
        PostToUi(() => EnterRoomResult?.Invoke(result));
        Log($"onEnterRoom result:{result}");
    }

    public void onExitRoom(int reason)
    {
        // The latch is released before the suppression check, so a shutdown waiting in
        // WaitForExitRoom is freed even when UI events are muted.
        IsInRoom = false;
        // ExitRoom() 的安全收尾门闩：无论 _suppressCallbacks 与否都要触发，
        // 释放正在等待退房的退出流程
        _exitPending = false;
        _exitRoomDone.Set();
        Log($"onExitRoom reason:{reason}");
        // After SuppressCallbacks, only the log line is written and ExitRoomResult is not raised.
        if (_suppressCallbacks) return;
        PostToUi(() => ExitRoomResult?.Invoke(reason));
    }

    public void onRemoteUserEnterRoom(string userId)
    {
        // Each handler below posts to the UI and then logs; PostToUi drops the post during
        // shutdown, but the log line is always written.
        PostToUi(() => RemoteUserEnter?.Invoke(userId));
        Log($"onRemoteUserEnterRoom {userId}");
    }

    public void onRemoteUserLeaveRoom(string userId, int reason)
    {
        PostToUi(() => RemoteUserLeave?.Invoke(userId, reason));
        Log($"onRemoteUserLeaveRoom {userId} reason:{reason}");
    }

    public void onUserVideoAvailable(string userId, bool available)
    {
        PostToUi(() => RemoteUserVideoAvailable?.Invoke(userId, available));
        Log($"onUserVideoAvailable {userId} available:{available}");
    }

    public void onUserAudioAvailable(string userId, bool available)
    {
        PostToUi(() => RemoteUserAudioAvailable?.Invoke(userId, available));
        Log($"onUserAudioAvailable {userId} available:{available}");
    }

    public void onUserSubStreamAvailable(string userId, bool available)
    {
        PostToUi(() => RemoteUserSubStreamAvailable?.Invoke(userId, available));
        Log($"onUserSubStreamAvailable {userId} available:{available}");
    }

    public void onError(TXLiteAVError errCode, string errMsg, IntPtr extraInfo)
    {
        // The enum name is used as the error code string, and a null message becomes empty for
        // subscribers.
        var code = errCode.ToString();
        FileLogger.Error("TRTC onError code=" + code + " msg=" + errMsg);
        PostToUi(() => OnSdkError?.Invoke(code, errMsg ?? ""));
    }

    public void onWarning(TXLiteAVWarning warningCode, string warningMsg, IntPtr extraInfo)
    {
        // 设备类警告只记 info，其余按 code 节流告警
        if (IsBenignTrtcWarning(warningCode))
        {
            FileLogger.Info($"TRTC onWarning code={warningCode} msg={warningMsg}");
            return;
        }
        // Throttled per numeric warning code, using a key such as trtc-warn-<code>, to at most one
        // warning per 15 seconds.
        FileLogger.WarnThrottled($"trtc-warn-{(int)warningCode}", $"TRTC onWarning code={warningCode} msg={warningMsg}", 15_000);
    }

    /// <summary>
    /// Exactly five warnings count as benign: missing or abnormal microphone or speaker devices,
    /// and an occupied microphone.
    /// </summary>
    private static bool IsBenignTrtcWarning(TXLiteAVWarning code) => code switch
    {
        TXLiteAVWarning.WARNING_MICROPHONE_DEVICE_EMPTY
        or TXLiteAVWarning.WARNING_SPEAKER_DEVICE_EMPTY
        or TXLiteAVWarning.WARNING_MICROPHONE_DEVICE_ABNORMAL
        or TXLiteAVWarning.WARNING_SPEAKER_DEVICE_ABNORMAL
        or TXLiteAVWarning.WARNING_MICROPHONE_IS_OCCUPIED => true,   // 设备不可用=无麦设备常态，屏蔽
        _ => false,
    };

    public void onNetworkQuality(TRTCQualityInfo localQuality, TRTCQualityInfo[] remoteQuality, uint remoteQualityCount)
    {
        // The cache is updated on every callback, so the next stats snapshot carries the latest
        // local quality.
        _lastLocalQuality = localQuality.quality;
        // Bad 及以下：节流告警
        if (localQuality.quality >= TRTCQuality.TRTCQuality_Bad)
            FileLogger.WarnThrottled("trtc-local-quality", $"TRTC 本地网络质量较差: {localQuality.quality}", 30_000);
    }

    public void onStatistics(TRTCStatistics statistics)
    {
        // 取主路上行统计（没有则取第一条），投递到 UI 线程
        uint videoKbps = 0;
        uint fps = 0;
        uint width = 0;
        uint height = 0;
        // Null when the SDK gives no local statistics; the snapshot then carries zeros for video
        // fields.
        var local = statistics.localStatisticsArray;
        if (local is not null)
        {
            for (int i = 0; i < local.Length; i++)
            {
                // Takes the first big-stream entry and stops searching.
                if (local[i].streamType == TRTCVideoStreamType.TRTCVideoStreamTypeBig)
                {
                    videoKbps = local[i].videoBitrate;
                    fps = local[i].frameRate;
                    width = local[i].width;
                    height = local[i].height;
                    break;
                }
            }
            // Fallback when no big-stream entry exists or it reports both zero bitrate and zero
            // fps. For example, entries [Big: 0 kbps, 0 fps; Sub: 800 kbps, 15 fps] still take
            // entry 0, not the sub stream.
            if (videoKbps == 0 && fps == 0 && local.Length > 0)
            {
                videoKbps = local[0].videoBitrate;
                fps = local[0].frameRate;
                width = local[0].width;
                height = local[0].height;
            }
        }
        // Holds only values, so the lambda does not keep the SDK statistics arrays alive.
        var snap = new UplinkStatsSnapshot
        {
            Quality = _lastLocalQuality,
            UpLoss = statistics.upLoss,
            Rtt = statistics.rtt,
            VideoBitrateKbps = videoKbps,
            FrameRate = fps,
            Width = width,
            Height = height,
        };
        // Posted once per statistics callback, at whatever rate the SDK reports.
        PostToUi(() => OnUplinkStats?.Invoke(snap));
    }

    /// <summary>上行链路可观测摘要（仅值类型，不持 SDK 数组）</summary>
    public readonly struct UplinkStatsSnapshot
    {
        /// <summary>
        /// Init-only properties; a snapshot cannot change after it is posted to the UI.
        /// </summary>
        public TRTCQuality Quality { get; init; }
        public uint UpLoss { get; init; }
        public uint Rtt { get; init; }
        public uint VideoBitrateKbps { get; init; }
        public uint FrameRate { get; init; }
        public uint Width { get; init; }
        public uint Height { get; init; }
    }

    /// <summary>
    /// Interface members from here through onSpeedTestResult receive their events and do nothing
    /// with them.
    /// </summary>
    public void onSwitchRole(TXLiteAVError errCode, string errMsg) { }

    public void onSwitchRoom(TXLiteAVError errCode, string errMsg) { }

    public void onConnectOtherRoom(string userId, TXLiteAVError errCode, string errMsg) { }

    public void onDisconnectOtherRoom(TXLiteAVError errCode, string errMsg) { }

    public void onFirstVideoFrame(string userId, TRTCVideoStreamType streamType, int width, int height) { }

    public void onFirstAudioFrame(string userId) { }

    public void onSendFirstLocalVideoFrame(TRTCVideoStreamType streamType) { }

    public void onSendFirstLocalAudioFrame() { }

    public void onSpeedTestResult(TRTCSpeedTestResult result) { }

    /// <summary>
    /// Each connection-state handler logs first, then posts its event; after SuppressCallbacks,
    /// only the log remains.
    /// </summary>
    public void onConnectionLost()
    {
        FileLogger.Warn("TRTC onConnectionLost：与云端连接断开");
        PostToUi(() => OnConnectionLost?.Invoke());
    }

    public void onTryToReconnect()
    {
        FileLogger.Info("TRTC onTryToReconnect：正在重连");
        Log("正在重连...");
        PostToUi(() => OnTryToReconnect?.Invoke());
    }

    public void onConnectionRecovery()
    {
        FileLogger.Info("TRTC onConnectionRecovery：连接已恢复");
        Log("连接恢复");
        PostToUi(() => OnConnectionRecovery?.Invoke());
    }

    /// <summary>
    /// Readiness is logged only; no event is raised.
    /// </summary>
    public void onCameraDidReady() => Log("摄像头就绪");

    public void onMicDidReady() => Log("麦克风就绪");

    public void onAudioRouteChanged(TRTCAudioRoute route, TRTCAudioRoute fromRoute) { }

    public void onUserVoiceVolume(TRTCVolumeInfo[] userVolumes, uint userVolumesCount, uint totalVolume)
    {
        // 取本机（userId 为空或为当前用户）的音量作为本地麦克风电平（派发到 UI）
        for (int i = 0; i < (int)userVolumesCount && i < userVolumes.Length; i++)
        {
            var uid = userVolumes[i].userId;
            // An empty userId or the stored current user marks the local entry; only the first
            // match is posted.
            if (string.IsNullOrEmpty(uid) || uid == _currentUserId)
            {
                // Copied into a local so the posted lambda captures the value, not the array.
                uint v = userVolumes[i].volume;
                PostToUi(() => LocalMicVolume?.Invoke(v));
                break;
            }
        }
    }

    public void onDeviceChange(string deviceId, TRTCDeviceType type, TRTCDeviceState state)
    {
        Log($"设备变化 type={type} state={state} id={deviceId}");
        // The change is still logged after suppression starts; only the UI event is skipped.
        if (_suppressCallbacks) return;   // 关闭应用已开始时不通知
        PostToUi(() => DeviceChanged?.Invoke(deviceId, type, state));
    }

    /// <summary>
    /// Device volume, mic/speaker test and custom message callbacks are accepted and ignored.
    /// </summary>
    public void onAudioDeviceCaptureVolumeChanged(int volume, bool muted) { }

    public void onAudioDevicePlayoutVolumeChanged(int volume, bool muted) { }

    public void onTestMicVolume(int volume) { }

    public void onTestSpeakerVolume(int volume) { }

    public void onMissCustomCmdMsg(string userId, int cmdID, int errCode, int missed) { }

    public void onRecvCustomCmdMsg(string userId, int cmdID, int seq, byte[] message, int messageSize) { }

    public void onRecvSEIMsg(string userId, byte[] message, uint messageSize) { }

    /// <summary>
    /// Older publishing callbacks are only logged, with no event raised.
    /// </summary>
    public void onStartPublishing(int errCode, string errMsg) => Log($"onStartPublishing err:{errCode} msg:{errMsg}");

    public void onStopPublishing(int errCode, string errMsg) => Log($"onStopPublishing err:{errCode} msg:{errMsg}");

    public void onSetMixTranscodingConfig(int errCode, string errMsg) { }

    public void onStartPublishMediaStream(string taskId, int errCode, string errMsg, string extraInfo)
    {
        // Subscribers get the taskId here, which UpdatePublishMediaStream and
        // StopPublishMediaStream require later.
        PostToUi(() => OnStartPublishMediaStreamResult?.Invoke(taskId, errCode, errMsg, extraInfo));
        Log($"onStartPublishMediaStream taskId:{taskId} err:{errCode} msg:{errMsg}");
    }

    public void onUpdatePublishMediaStream(string taskId, int errCode, string errMsg, string extraInfo)
    {
        FileLogger.Info($"onUpdatePublishMediaStream taskId={taskId} err={errCode} msg={errMsg}");
        Log($"onUpdatePublishMediaStream taskId:{taskId} err:{errCode} msg:{errMsg}");
        PostToUi(() => OnUpdatePublishMediaStreamResult?.Invoke(taskId, errCode, errMsg, extraInfo));
    }

    /// <summary>
    /// Stop results are not reported to subscribers.
    /// </summary>
    public void onStopPublishMediaStream(string taskId, int errCode, string errMsg, string extraInfo) { }

    public void onCdnStreamStateChanged(string cdnUrl, int state, int errCode, string errMsg, string extraInfo)
    {
        // Maps the raw state number to a log label; any unlisted value is labelled with its
        // number.
        string label = state switch
        {
            0 => "未开始/已结束",
            1 => "正在连接 CDN",
            2 => "CDN 推流中",
            3 => "推流中断，正在恢复",
            4 => "推流失败（连接/恢复超时）",
            5 => "正在断开 CDN",
            _ => $"未知状态({state})",
        };
        FileLogger.Info($"onCdnStreamStateChanged state={state}({label}) code={errCode} msg={errMsg} url={cdnUrl} extra={extraInfo}");
        Log($"CDN推流状态: {label} (code={errCode}) {errMsg}");
        // The raw state number, not the label, is passed to subscribers.
        PostToUi(() => OnCdnStreamStateChanged?.Invoke(cdnUrl, state, errCode, errMsg));
    }

    /// <summary>
    /// Screen capture state changes are logged only.
    /// </summary>
    public void onScreenCaptureStarted() => Log("屏幕共享已开始");

    public void onScreenCapturePaused(int reason) => Log($"屏幕共享暂停 reason:{reason}");

    public void onScreenCaptureResumed(int reason) => Log($"屏幕共享恢复 reason:{reason}");

    public void onScreenCaptureStoped(int reason) => Log($"屏幕共享已停止 reason:{reason}");

    /// <summary>
    /// Snapshots are not handled.
    /// </summary>
    public void onSnapshotComplete(string userId, TRTCVideoStreamType type, byte[] data, uint length,
        uint width, uint height, TRTCVideoPixelFormat format) { }

    // ==================== SDK 日志回调（写入应用日志文件） ====================

    public void onLog(string log, TRTCLogLevel level, string module)
    {
        // 仅 Verbose 时转写 warn 及以上；其余只留 SDK 自身落盘的日志
        if (!FileLogger.Verbose) return;
        // Relies on enum order: below Warn is dropped, and Error and above go to the error log.
        if (level < TRTCLogLevel.TRTCLogLevelWarn) return;
        // Prefixes the SDK module name so mixed logs can be traced to their source.
        var msg = "[TRTC/" + module + "] " + log;
        if (level >= TRTCLogLevel.TRTCLogLevelError)
            FileLogger.Error(msg);
        else
            FileLogger.Warn(msg);
    }

    // ==================== 辅助方法 ====================

    private void Log(string msg) => FileLogger.Info(msg);

    /// <summary>
    /// Runs on SDK callback threads; InvokeAsync queues the action without waiting for the UI
    /// thread.
    /// </summary>
    private void PostToUi(Action action)
    {
        // Checked on every call, so events posted after SuppressCallbacks are dropped.
        if (_suppressCallbacks) return; // 关闭应用已开始时不再派发事件
        // Skips posting once the dispatcher has started shutting down.
        if (_dispatcher.HasShutdownStarted || _dispatcher.HasShutdownFinished) return;
        _dispatcher.InvokeAsync(() =>
        {
            // Subscriber exceptions are logged on the UI thread and do not propagate into the
            // dispatcher.
            try { action(); }
            catch (Exception ex) { FileLogger.Error("TRTC UI 回调异常", ex); }
        });
    }

    /// <summary>
    /// Drives the ANS and AGC levels in ApplyAudioProcessProfile; AEC is 100 for both.
    /// </summary>
    public enum AudioProcessProfile
    {
        /// <summary>人声保护：高强度降噪，抑制耳机漏音</summary>
        VoiceProtect,
        /// <summary>音乐混音：128kbps 立体声 + 减弱降噪，音乐主播用</summary>
        MusicMix,
    }

    /// <summary>
    /// Raised on the UI thread through PostToUi, except RemoteVideoFrame and
    /// AudioProcessProfileChanged.
    /// </summary>
    public event Action<int>? EnterRoomResult;
    public event Action<int>? ExitRoomResult;
    public event Action<string>? RemoteUserEnter;
    public event Action<string, int>? RemoteUserLeave;
    public event Action<string, bool>? RemoteUserVideoAvailable;
    public event Action<string, bool>? RemoteUserAudioAvailable;
    public event Action<string, bool>? RemoteUserSubStreamAvailable;
    public event Action<uint>? LocalMicVolume;
    /// <summary>
    /// Raised directly on the thread that calls onRenderVideoFrame, with a raw pointer to the frame
    /// buffer plus length, width, height and rotation.
    /// </summary>
    public event Action<string, TRTCVideoStreamType, IntPtr, uint, uint, uint, TRTCVideoRotation>? RemoteVideoFrame;
    public event Action<string, int, string, string>? OnStartPublishMediaStreamResult;
    public event Action<string, int, string, string>? OnUpdatePublishMediaStreamResult;
    /// <summary>
    /// Arguments: CDN url, raw state number, error code, message.
    /// </summary>
    public event Action<string, int, int, string>? OnCdnStreamStateChanged;
    public event Action? OnConnectionLost;
    public event Action? OnTryToReconnect;
    public event Action? OnConnectionRecovery;
    /// <summary>SDK 报错(错误码名, 错误信息)</summary>
    public event Action<string, string>? OnSdkError;
    /// <summary>
    /// Carries the latest cached quality together with the per-callback uplink figures.
    /// </summary>
    public event Action<UplinkStatsSnapshot>? OnUplinkStats;
    public event Action<string, TRTCDeviceType, TRTCDeviceState>? DeviceChanged;
    /// <summary>音频前处理档位/质量已切换</summary>
    public event Action? AudioProcessProfileChanged;

    /// <summary>
    /// 远端视频渲染回调：只转发 BGRA32 缓冲帧到 RemoteVideoFrame 事件
    /// </summary>
    private sealed class RemoteRenderCallback : ITRTCVideoRenderCallback
    {
        /// <summary>
        /// Held so frames can be raised through the owning service's RemoteVideoFrame event.
        /// </summary>
        private readonly TRTCService _svc;
        /// <summary>
        /// The subscribed userId is used in the raised event instead of the one the callback
        /// reports.
        /// </summary>
        private readonly string _userId;
        private readonly TRTCVideoStreamType _streamType;

        public RemoteRenderCallback(TRTCService svc, string userId, TRTCVideoStreamType streamType)
        {
            _svc = svc;
            _userId = userId;
            _streamType = streamType;
        }

        public void onRenderVideoFrame(string userId, TRTCVideoStreamType streamType, TRTCVideoFrame frame)
        {
            // Only CPU-buffer BGRA32 frames are forwarded; any other buffer type or pixel format
            // is dropped silently.
            if (frame.bufferType != TRTCVideoBufferType.TRTCVideoBufferType_Buffer) return;
            if (frame.videoFormat != TRTCVideoPixelFormat.TRTCVideoPixelFormat_BGRA32) return;
            // 副路按回调值，其余用订阅时预设的 _streamType
            var effective = streamType == TRTCVideoStreamType.TRTCVideoStreamTypeSub
                ? TRTCVideoStreamType.TRTCVideoStreamTypeSub
                : _streamType;
            try
            {
                // Invoked synchronously; subscriber exceptions are caught and logged so they never
                // reach the SDK render thread.
                _svc.RemoteVideoFrame?.Invoke(_userId, effective, frame.data,
                    frame.length, frame.width, frame.height, frame.rotation);
            }
            catch (Exception ex)
            {
                FileLogger.Error("远端视频帧回调异常", ex);
            }
        }
    }
}
