using FenlaRex.Helpers;
using trtc;

namespace FenlaRex.Services;

/// <summary>
/// 实时接收 TRTC 音频帧回调，做四件事：
/// <para>① onCapturedRawAudioFrame → 计算麦克风<strong>原始</strong>峰值音量（[0,100]）推 UI</para>
/// <para>② onMixedPlayAudioFrame → 计算扬声器 / 声卡输出的<strong>混合</strong>峰值音量（[0,100]）推 UI</para>
/// <para>③ onPlayAudioFrame → 把远端用户音频帧按 userId 分流入 <see cref="CoHostMixer"/> 做连麦混音</para>
/// <para>④ onLocalProcessedAudioFrame → 混入文件音频 / 送本地 CDN 推流</para>
/// </summary>
public class AudioLevelMonitor : ITRTCAudioFrameCallback
{
    /// <summary>为 true 时把采集到的麦克风帧清零后再送 SDK。</summary>
    public volatile bool SilenceMicCapture;

    /// <summary>麦克风<strong>原始</strong>峰值音量变化事件；参数单位 [0, 100]，UI 直接绑定。</summary>
    public event Action<double>? MicRawAudioLevel;

    /// <summary>系统混合后输出峰值音量变化事件；参数单位 [0, 100]，UI 直接绑定。</summary>
    public event Action<double>? SystemPlayAudioLevel;

    /// <summary>连麦混音器：远端帧会按 userId 分流到这里。</summary>
    public CoHostAudioMixer? CoHostMixer { get; set; }

    /// <summary>文件音频混音器：未在本地 CDN 推流时混入发布帧。</summary>
    public FileAudioMixer? FileMixer { get; set; }

    /// <summary>本地 CDN 推流器：接收主播处理后的 PCM。</summary>
    public LocalCdnPusher? CdnPusher { get; set; }

    public void onCapturedRawAudioFrame(TRTCAudioFrame frame)
    {
        if (SilenceMicCapture && frame.data is not null && frame.length > 0)
        {
            // length can exceed the buffer, so it is clamped to data.Length. This keeps
            // Array.Clear from throwing on a short array.
            var n = (int)Math.Min(frame.length, (uint)frame.data.Length);
            // Clears the SDK's own buffer in place. The level is reported as 0, and the peak
            // computation is skipped.
            Array.Clear(frame.data, 0, n);
            MicRawAudioLevel?.Invoke(0);
            return;
        }

        MicRawAudioLevel?.Invoke(AudioLevelHelper.ComputePeakPercent(frame));
    }

    public void onLocalProcessedAudioFrame(TRTCAudioFrame frame)
    {
        // File audio is mixed in only while not pushing to CDN. Mixing runs before SubmitHostPcm,
        // so a pusher that is present but idle receives the mixed frame.
        if (CdnPusher is null || !CdnPusher.IsPushing)
        {
            FileMixer?.MixIntoPublishedFrame(frame);
        }
        CdnPusher?.SubmitHostPcm(frame);
    }

    public void onPlayAudioFrame(TRTCAudioFrame frame, string userId)
    {
        CoHostMixer?.PushRemoteFrame(userId, frame);
    }

    public void onMixedPlayAudioFrame(TRTCAudioFrame frame)
    {
        SystemPlayAudioLevel?.Invoke(AudioLevelHelper.ComputePeakPercent(frame));
    }
}
