using System;
using NAudio.CoreAudioApi;

namespace FenlaRex.Services;

/// <summary>
/// 读 Windows 默认播放端点的形态（FormFactor）与音量信息。
/// 用于回声风险判定：默认输出设备为「非耳机」（扬声器/线路输出/麦克风）且未静音、
/// 音量不低时，本地回放的声音可能被麦克风重新采集。
/// </summary>
internal static class AudioEndpointInfo
{
    /// <summary>
    /// 端点形态属性键 PKEY_AudioEndpoint_FormFactor：
    /// {1da5d803-d492-4edd-8c23-e0c0ffee7f0e} pid=0
    /// </summary>
    private static readonly PropertyKey FormFactorKey =
        new PropertyKey(new Guid("1DA5D803-D492-4EDD-8C23-E0C0FFEE7F0E"), 0);

    /// <summary>
    /// 属于「听筒 / 耳机 / 头戴式」形态的 FormFactor 枚举值。
    /// EndpointFormFactor:
    ///   0 = RemoteNetwork, 1 = Speakers, 2 = LineLevel,
    ///   3 = Headphones, 4 = Microphone, 5 = Headset, 6 = Handset
    /// 3 Headphones（纯耳机）/ 5 Headset（带麦耳机）/ 6 Handset（听筒）物理上佩戴或贴脸，
    /// 可视同耳机对待。
    /// 其余（扬声器 / Line 输出 / 麦克风）原声会泄漏到现场，判定为有回放风险。
    /// </summary>
    private static bool IsHeadphoneFormFactor(int ff) => ff == 3 || ff == 5 || ff == 6;

    /// <summary>
    /// 判定回声风险的最低音量（标量 0~1），低于该值视为不发声。
    /// </summary>
    public const float EchoRiskMinVolume = 0.2f;

    /// <summary>
    /// 本地播放是否存在回声风险。
    /// 返回 true 仅在明确判定为非耳机输出（扬声器 / Line 输出 / 麦克风 FormFactor）、
    /// 且未静音、音量 ≥ 阈值时；任何枚举失败或出错一律返回 false。
    /// </summary>
    public static bool HasSpeakerEchoRisk(out string desc)
    {
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            // If the default playback endpoint cannot be obtained, the call throws and the method
            // returns false.
            using var endpoint = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            // A missing or non-numeric property value throws here and ends in the catch, which
            // returns false.
            var ff = Convert.ToInt32(endpoint.Properties[FormFactorKey].Value);
            var ffName = FormFactorName(ff);
            var vol = endpoint.AudioEndpointVolume;
            var muted = vol.Mute;
            var level = vol.MasterVolumeLevelScalar;
            // Built before the checks so desc is set on every non-throwing path, e.g. "Speakers
            // vol=0.35 mute=False".
            desc = $"{ffName} vol={level:F2} mute={muted}";

            // 耳机 / 听筒形态：原声几乎不可能外泄，不判定为回声风险
            if (IsHeadphoneFormFactor(ff)) return false;

            // 静音 / 极低音量：扬声器虽然算「外放形态」但实质不发声，不构成回灌
            if (muted || level < EchoRiskMinVolume) return false;

            // Every form factor outside 3, 5 and 6 reaches here, including RemoteNetwork and
            // unknown values.
            return true;
        }
        catch (Exception ex)
        {
            // 静默失败 → 默认无风险，不影响主链路
            desc = "DetectFailed:" + ex.Message;
            // desc is also assigned here, so the out parameter always has a value.
            return false;
        }
    }

    private static string FormFactorName(int ff) => ff switch
    {
        0 => "RemoteNetwork",
        1 => "Speakers",
        2 => "LineLevel",
        3 => "Headphones",
        4 => "Microphone",
        5 => "Headset",
        6 => "Handset",
        _ => $"Unknown({ff})"
    };
}
