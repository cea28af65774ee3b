/*
 * Supplies bodies for LocalCdnPusher's partial hooks. Mixer gains are read on every 20 ms mix, and
 * the finished mix goes to TRTC as custom audio at the pusher's fixed rate and channel count.
 */
using FenlaRex.Compositor;

namespace FenlaRex.Services;

/// <summary>LocalCdnPusher 与 App 侧（TRTCService、AudioMixer，二者依赖 WPF）的接线；测试不链接本文件。</summary>
public sealed partial class LocalCdnPusher
{
    /// <summary>本地混音经它作为 TRTC 自定义音频上行。</summary>
    public TRTCService? TrtcCustom { get; set; }

    /// <summary>麦克风 / 系统声音的音量与静音。</summary>
    public AudioMixer? MixerLevels { get; set; }

    partial void ReadMixerGains(ref int mic256, ref int system256)
    {
        if (MixerLevels is not { } levels) return;
        // A muted source gets gain 0. Otherwise volume 100 maps to 100*150/100*256/100 = 384,
        // which is 1.5× the 256 unity, and 50 maps to 192.
        mic256 = levels.MicMuted ? 0 : Gain256(levels.MicVolume);
        system256 = levels.ScreenAudioMuted ? 0 : Gain256(levels.ScreenAudioVolume);
    }

    partial void SendToRoom(byte[] pcm, int length, ulong timestampMs) =>
        TrtcCustom?.SendCustomAudioPcm(pcm, length, MixRate, MixChannels, timestampMs);

    // 与 TRTC 采集音量同一映射：界面 0–100 → SDK 0–150（100 为原声），再换成 /256 增益
    private static int Gain256(int uiVolume) => Math.Clamp(uiVolume, 0, 100) * 150 / 100 * 256 / 100;
}
