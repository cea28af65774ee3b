/*
 * Measures the level of a decoded 16-bit PCM frame. ScanFrame finds the largest absolute sample
 * and counts the samples above a threshold. ComputePeakPercent passes that peak to PeakToPercent
 * to get a 0–100 bar value.
 */
using System;
using trtc;

namespace FenlaRex.Helpers;

/// <summary>
/// 扫描解码后 PCM（Int16）峰值，用于判断对端在说话。
/// </summary>
internal static class AudioLevelHelper
{
    public static void ScanFrame(
        TRTCAudioFrame frame,
        out int peak,
        out long aboveThreshold,
        out long sampleCount,
        int threshold = 32)
    {
        peak = 0;
        aboveThreshold = 0;
        sampleCount = 0;

        if (frame.data == null || frame.length == 0)
            return;

        // Uses the smaller of the declared length and the buffer size. Halving drops an odd
        // trailing byte, so 1921 bytes gives 960 samples.
        var byteLen = (int)Math.Min(frame.length, (uint)frame.data.Length);
        var sampleN = byteLen / 2;
        if (sampleN <= 0)
            return;

        sampleCount = sampleN;
        var samples = PcmMath.AsSamples(frame.data, byteLen);
        var pk = 0;
        long hot = 0;
        for (var i = 0; i < samples.Length; i++)
        {
            int v = samples[i];
            // Widening to int before negating lets -32768 become 32768 without overflow.
            var a = v < 0 ? -v : v;
            if (a > pk) pk = a;
            if (a > threshold) hot++;
        }

        peak = pk;
        aboveThreshold = hot;
    }

    /// <summary>
    /// Dividing by 327.67 maps full scale 32767 to 100, so a peak of 3000 gives about 9.2.
    /// </summary>
    public static double PeakToPercent(int peak)
    {
        // 对话 PCM 峰值常在 300–3000，约 1%–9% 进度条
        return Math.Clamp(peak / 327.67, 0, 100);
    }

    /// <summary>帧内 PCM 峰值 → 进度条 0–100。</summary>
    public static double ComputePeakPercent(TRTCAudioFrame frame)
    {
        ScanFrame(frame, out var peak, out _, out _, threshold: 32);
        return PeakToPercent(peak);
    }
}
