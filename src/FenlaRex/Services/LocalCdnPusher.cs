using trtc;

namespace FenlaRex.Services;

/// <summary>
/// 本地 CDN 推流器（RTMP 经 worker 进程）。
/// 本文件暂只含 <see cref="AudioLevelMonitor"/> 用到的两个成员；推流 worker、采集与混音由推流部分补全。
/// </summary>
public sealed class LocalCdnPusher
{
    /// <summary>正在经 worker 推流：此时文件音频由推流器自行混入，不再混进 TRTC 发布帧。</summary>
    public bool IsPushing { get; private set; }

    /// <summary>主播经 3A 处理后的 PCM：推流时与文件音频、连麦音频混合后送 worker；未推流时忽略。</summary>
    public void SubmitHostPcm(TRTCAudioFrame frame)
    {
        // 推流部分补全：推流时与文件音频、连麦音频混合后送 worker
    }
}
