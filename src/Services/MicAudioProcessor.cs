/*
 * Two stages share one state. Per block, UpdateGate moves the noise floor, the gate target and the
 * AGC gain. Per sample, ProcessFrame eases GateGain toward that target with one-pole smoothing and
 * multiplies by AgcGain. Reset restores the closed, unprimed state and also runs from the
 * constructor.
 */
using FenlaRex.Helpers;

namespace FenlaRex.Services;

/// <summary>
/// 麦克风噪声门 + 自动增益（AGC），由 <see cref="WasapiPcmRing"/> 驱动：
/// 每个采集块先以块 RMS 调 <see cref="UpdateGate"/>（跟踪底噪、判定开关门、调整 AGC），
/// 再对块内每个样本调 <see cref="ProcessFrame"/>（平滑后的门增益 × AGC 增益）。
/// </summary>
sealed class MicAudioProcessor
{
    private const double NoiseFloorMin = 0.0005;  // 约 -66 dBFS
    private const double NoiseFloorMax = 0.03;    // 底噪上限：持续大声也不会把门槛抬到人声之上
    private const double FloorRise = 1.01;        // 底噪每块缓升 1%；更低的 RMS 立即拉低
    private const double OpenFactor = 3.0;        // 开门阈值 = 底噪 × 3
    private const double CloseFactor = 0.6;       // 关门阈值 = 开门阈值 × 0.6（迟滞）
    private const int HoldBlocks = 15;            // 低于关门阈值后仍保持开门的块数
    private const double ClosedGain = 0.05;       // 关门后的残留增益（约 -26 dB）
    private const double AgcTargetRms = 0.1;      // 人声目标 RMS（约 -20 dBFS）
    private const double AgcMinGain = 0.5;
    private const double AgcMaxGain = 4.0;
    private const double AgcUpRate = 0.02;        // 慢升
    private const double AgcDownRate = 0.2;       // 快降
    private const double AttackSeconds = 0.005;
    private const double ReleaseSeconds = 0.08;

    private readonly double _attack;
    private readonly double _release;
    private bool _primed;
    private bool _open;
    private int _hold;
    private double _gateTarget;

    public MicAudioProcessor(int sampleRate)
    {
        // These are per-sample one-pole coefficients. At 48 kHz, attack spans 240 samples, giving
        // 1 − e^(−1/240) ≈ 0.0042, and release spans 3840 samples, giving about 0.00026.
        _attack = 1 - Math.Exp(-1.0 / (AttackSeconds * sampleRate));
        _release = 1 - Math.Exp(-1.0 / (ReleaseSeconds * sampleRate));
        Reset();
    }

    /// <summary>当前（平滑后）门增益：开门 1，关门 <see cref="ClosedGain"/>。</summary>
    public double GateGain { get; private set; }
    public double AgcGain { get; private set; }
    public double NoiseFloor { get; private set; }
    public double OpenThreshold => NoiseFloor * OpenFactor;

    public void Reset()
    {
        _primed = false;
        _open = false;
        _hold = 0;
        _gateTarget = ClosedGain;
        GateGain = ClosedGain;
        AgcGain = 1.0;
        NoiseFloor = NoiseFloorMin;
    }

    /// <summary>按一个采集块的 RMS（0..1，单声道）更新底噪、门状态与 AGC。</summary>
    public void UpdateGate(double rms)
    {
        // 底噪：首块直接取值；之后遇更低 RMS 立即下落，否则缓升
        double floor = !_primed || rms < NoiseFloor ? rms : NoiseFloor * FloorRise;
        _primed = true;
        NoiseFloor = Math.Clamp(floor, NoiseFloorMin, NoiseFloorMax);

        // Example: a floor of 0.01 gives open 0.03 and close 0.018. Blocks between 0.018 and 0.03
        // keep the gate open without spending hold. The gate closes only after 15 blocks below
        // 0.018 since the last block at or above 0.03.
        if (rms >= OpenThreshold)
        {
            _open = true;
            _hold = HoldBlocks;
        }
        else if (_open && rms < OpenThreshold * CloseFactor && --_hold <= 0)
        {
            _open = false;
        }
        _gateTarget = _open ? 1.0 : ClosedGain;

        // AGC 只在人声块上调整，静音段不拉高底噪
        if (rms < OpenThreshold) return;
        // Example: rms 0.05 wants 2.0, so gain rises from 1.0 to 1.02 in one block. rms 0.4 wants
        // 0.25, clamped to 0.5, so gain falls from 1.0 to 0.9.
        double desired = Math.Clamp(AgcTargetRms / rms, AgcMinGain, AgcMaxGain);
        double rate = desired < AgcGain ? AgcDownRate : AgcUpRate;
        AgcGain += (desired - AgcGain) * rate;
    }

    /// <summary>对一个样本帧施加门增益与 AGC 增益（饱和截断）。</summary>
    public void ProcessFrame(ref short left, ref short right)
    {
        // Rising toward the target uses the fast attack coefficient; falling uses the slower
        // release.
        GateGain += (_gateTarget - GateGain) * (_gateTarget > GateGain ? _attack : _release);
        double gain = GateGain * AgcGain;
        // Both channels share one gain, and each product is rounded and saturated to 16 bits.
        left = PcmMath.Clamp16((int)Math.Round(left * gain));
        right = PcmMath.Clamp16((int)Math.Round(right * gain));
    }
}
