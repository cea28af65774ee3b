// 替身：代替 LiteAV 的直播推流器 V2TXLivePusher（RTMP 推流），只含 CDN 推流子进程（CdnPusherProcess 的 worker）调用的成员。
// 本机没有 RTMP 服务：startPush 校验地址后先回调"连接中"，收到第一帧自定义音视频后回调"连接成功"；
// 帧经校验后计数（不外发）；stopPush 回调"已断开"。回调在推流器自己的线程上按调用顺序执行；不会主动发出推流错误。
namespace liteav;

/// <summary>
/// Only the 1920x1080 value exists here, while the SDK's resolution enum also lists smaller sizes;
/// this stub's sendCustomVideoFrame compares frames with 1920x1080 or 1080x1920 only.
/// </summary>
public enum V2TXLiveVideoResolution { V2TXLiveVideoResolution1920x1080 }
public enum V2TXLiveVideoResolutionMode { V2TXLiveVideoResolutionModeLandscape, V2TXLiveVideoResolutionModePortrait }

public struct V2TXLiveVideoEncoderParam
{
    public V2TXLiveVideoResolution videoResolution;
    public V2TXLiveVideoResolutionMode videoResolutionMode;
    public uint videoFps;
    public uint videoBitrate;
    public uint minVideoBitrate;
}

/// <summary>I420 视频帧（data 指向 length 字节）。</summary>
public struct V2TXLiveVideoFrame
{
    public IntPtr data;
    public int length;
    public int width;
    public int height;
}

/// <summary>PCM16 交错音频帧。</summary>
public struct V2TXLiveAudioFrame
{
    public IntPtr data;
    public int length;
    public int sampleRate;
    public int channel;
}

public interface V2TXLivePusherObserver
{
    void onError(V2TXLiveCode code, string msg);
    void onWarning(int code, string msg);
    void onPushStatusUpdate(V2TXLivePushStatus status, string msg);
}

public sealed class V2TXLivePusher : IDisposable
{
    private readonly object _sync = new();
    private readonly V2TXLivePusherObserver _observer;
    private Task _callbackTail = Task.CompletedTask;
    private V2TXLiveVideoEncoderParam? _quality;
    private bool _customVideo, _customAudio, _pushing, _connected, _videoPaused, _sizeWarned;

    public V2TXLivePusher(V2TXLivePusherObserver observer) => _observer = observer;

    public V2TXLiveCode setVideoQuality(V2TXLiveVideoEncoderParam param)
    {
        if (!Enum.IsDefined(param.videoResolution) || !Enum.IsDefined(param.videoResolutionMode)
            || param.videoFps is 0 or > 60 || param.videoBitrate == 0 || param.minVideoBitrate > param.videoBitrate)
            return V2TXLiveCode.V2TXLIVE_ERROR_INVALID_PARAMETERS;
        lock (_sync) _quality = param;
        return V2TXLiveCode.V2TXLIVE_OK;
    }

    public V2TXLiveCode enableCustomVideoCapture(bool enable) { lock (_sync) _customVideo = enable; return V2TXLiveCode.V2TXLIVE_OK; }

    public V2TXLiveCode enableCustomAudioCapture(bool enable) { lock (_sync) _customAudio = enable; return V2TXLiveCode.V2TXLIVE_OK; }

    /// <summary>地址须为带主机名的 rtmp://；已在推流时拒绝。</summary>
    public V2TXLiveCode startPush(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme != "rtmp" || uri.Host.Length == 0
            || uri.AbsolutePath.Trim('/').Length == 0)
            return V2TXLiveCode.V2TXLIVE_ERROR_INVALID_PARAMETERS;
        lock (_sync)
        {
            if (_pushing) return V2TXLiveCode.V2TXLIVE_ERROR_REFUSED;
            _pushing = true; _connected = false; _sizeWarned = false;
            Post(o => o.onPushStatusUpdate(V2TXLivePushStatus.V2TXLivePushStatusConnecting, "connecting " + uri.Host));
        }
        return V2TXLiveCode.V2TXLIVE_OK;
    }

    public V2TXLiveCode stopPush()
    {
        lock (_sync)
        {
            if (!_pushing) return V2TXLiveCode.V2TXLIVE_OK;
            _pushing = false; _connected = false;
            Post(o => o.onPushStatusUpdate(V2TXLivePushStatus.V2TXLivePushStatusDisconnected, "stopped"));
        }
        return V2TXLiveCode.V2TXLIVE_OK;
    }

    public V2TXLiveCode pauseVideo() { lock (_sync) _videoPaused = true; return V2TXLiveCode.V2TXLIVE_OK; }

    public V2TXLiveCode resumeVideo() { lock (_sync) _videoPaused = false; return V2TXLiveCode.V2TXLIVE_OK; }

    public V2TXLiveCode sendCustomVideoFrame(V2TXLiveVideoFrame frame)
    {
        if (frame.data == IntPtr.Zero || frame.width <= 0 || frame.height <= 0 || (frame.width | frame.height) % 2 != 0
            || frame.length != frame.width * frame.height * 3 / 2)
            return V2TXLiveCode.V2TXLIVE_ERROR_INVALID_PARAMETERS;
        lock (_sync)
        {
            if (!_pushing || !_customVideo || _quality is not { } q) return V2TXLiveCode.V2TXLIVE_ERROR_REFUSED;
            if (_videoPaused) return V2TXLiveCode.V2TXLIVE_OK;
            var (w, h) = q.videoResolutionMode == V2TXLiveVideoResolutionMode.V2TXLiveVideoResolutionModeLandscape ? (1920, 1080) : (1080, 1920);
            if ((frame.width != w || frame.height != h) && !_sizeWarned)
            {
                _sizeWarned = true;
                Post(o => o.onWarning(1, $"输入 {frame.width}x{frame.height} 与编码分辨率 {w}x{h} 不符，将缩放"));
            }
            MarkConnected();
        }
        return V2TXLiveCode.V2TXLIVE_OK;
    }

    public V2TXLiveCode sendCustomAudioFrame(V2TXLiveAudioFrame frame)
    {
        if (frame.data == IntPtr.Zero || frame.sampleRate is not (16000 or 32000 or 44100 or 48000)
            || frame.channel is not (1 or 2) || frame.length <= 0 || frame.length % (2 * frame.channel) != 0)
            return V2TXLiveCode.V2TXLIVE_ERROR_INVALID_PARAMETERS;
        lock (_sync)
        {
            if (!_pushing || !_customAudio) return V2TXLiveCode.V2TXLIVE_ERROR_REFUSED;
            MarkConnected();
        }
        return V2TXLiveCode.V2TXLIVE_OK;
    }

    public void Dispose() => stopPush();

    private void MarkConnected()
    {
        if (_connected) return;
        _connected = true;
        Post(o => o.onPushStatusUpdate(V2TXLivePushStatus.V2TXLivePushStatusConnectSuccess, "connected"));
    }

    // 调用方已持有 _sync：回调排在推流器线程上，按顺序执行
    private void Post(Action<V2TXLivePusherObserver> call) =>
        _callbackTail = _callbackTail.ContinueWith(_ => call(_observer), TaskScheduler.Default);
}
