/*
 * Drives MicAudioProcessor's noise gate and AGC with synthetic 10 ms blocks at 48 kHz, each with a
 * fixed RMS and one constant sample value. The gate test learns a noise floor, opens on a loud
 * block, holds, then closes after long quiet. The AGC test feeds loud input and then quiet speech,
 * checks that the gain settles inside fixed bounds, and checks that amplified output clamps to the
 * 16-bit range.
 */
using FenlaRex.Services;
using Xunit;

namespace FenlaRex.Tests;

/// <summary>麦克风噪声门与 AGC 的规则（WasapiPcmRing 逐块调 UpdateGate、逐样本调 ProcessFrame）。</summary>
public class MicAudioProcessorTests
{
    /// <summary>模拟一个 10 ms 采集块：先按 RMS 更新门，再处理 480 个样本，返回最后一个输出样本。</summary>
    private static short Block(MicAudioProcessor p, double rms, short sample)
    {
        p.UpdateGate(rms);
        short l = sample, r = sample;
        // 480 samples is 10 ms at 48000 Hz.
        for (int i = 0; i < 480; i++)
        {
            // ProcessFrame rewrites l and r in place, so both are reset to the input before every
            // call.
            l = r = sample;
            p.ProcessFrame(ref l, ref r);
        }
        return l;
    }

    [Fact]
    public void GateOpensAboveThresholdAndClosesBelowAfterHold()
    {
        var p = new MicAudioProcessor(48000);
        // Twenty blocks of 0.002 RMS give 200 ms of steady noise for the floor to settle on.
        for (int i = 0; i < 20; i++) Block(p, 0.002, 1000);
        Assert.InRange(p.NoiseFloor, 0.0019, 0.0021);
        Assert.True(p.OpenThreshold > 0.002);
        Assert.True(Block(p, 0.002, 1000) < 100, "底噪被门压低");

        Assert.True(Block(p, 0.05, 10000) > 8000, "人声开门");
        Assert.True(p.GateGain > 0.8);

        Assert.True(Block(p, 0.002, 10000) > 8000, "保持期内不立即关门");
        // Fifty more quiet blocks (500 ms) outlast the hold time, so the gate gain falls off.
        for (int i = 0; i < 50; i++) Block(p, 0.002, 10000);
        Assert.True(p.GateGain < 0.1);
        Assert.True(Block(p, 0.002, 10000) < 1000);
    }

    [Fact]
    public void AgcGainStaysBoundedAndOutputSaturates()
    {
        var p = new MicAudioProcessor(48000);
        // Two seconds at 0.8 RMS pull the AGC gain down to about 0.5.
        for (int i = 0; i < 200; i++) Block(p, 0.8, 20000);
        Assert.InRange(p.AgcGain, 0.5, 0.55);

        // Reset clears the learned state, so the gain built up in the loud phase does not carry
        // into the quiet phase.
        p.Reset();
        for (int i = 0; i < 400; i++)
        {
            // Noise blocks alternate with quiet 0.01 RMS speech blocks, so the gate keeps opening
            // and the AGC can raise the gain.
            Block(p, 0.001, 0);
            Block(p, 0.01, 100);
        }
        Assert.InRange(p.AgcGain, 3.9, 4.0);
        // With AgcGain near 4, a 20000 sample would pass 32767, so the output pins at
        // short.MaxValue (and at short.MinValue for the negative sample).
        Assert.Equal(short.MaxValue, Block(p, 0.01, 20000));
        Assert.Equal(short.MinValue, Block(p, 0.01, -20000));
    }
}
