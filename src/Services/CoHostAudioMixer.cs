/*
 * Mixes remote co-host audio into an outgoing 16-bit PCM buffer. PushRemoteFrame turns each user's
 * frame into mono, measures its level to drive a per-user noise gate and AGC, resamples it to 48
 * kHz with a windowed sinc and appends it to that user's ring buffer. MixIntoPcm later drains
 * every unmuted slot, scales samples by a fixed 5/4 gain and the AGC and gate gains, and adds them
 * with saturation into the caller's buffer, resampling linearly when the target rate is not 48
 * kHz. Each slot's state is guarded by its own lock; the mix side uses TryEnter, so a slot busy
 * with a push is skipped for that call instead of blocking.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Threading;
using trtc;
using FenlaRex.Diagnostics;
using FenlaRex.Helpers;

namespace FenlaRex.Services;

public sealed class CoHostAudioMixer
{
    private const int RingRate = 48000;
    /// <summary>
    /// 24000 mono samples, i.e. half a second at 48 kHz; older audio is overwritten once a slot
    /// holds this much.
    /// </summary>
    private const int CapacitySamples = RingRate / 2;
    /// <summary>
    /// Fixed mix boost of 5/4 = 1.25, applied in integer arithmetic before the AGC and gate gains.
    /// </summary>
    private const int MixGainNum = 5;
    private const int MixGainDen = 4;
    private const double AgcTargetRms = 0.15;
    private const double AgcMaxGain = 25.0;
    private const double AgcUpRate = 0.04;
    private const double AgcDownRate = 0.40;
    private const double SpeechFactor = 2.0;
    private const double NoiseFloorMin = 0.0001;
    private const int NoiseFloorWindow = 100;
    private const double GateFloor = 0.05;
    private const int GateHoldPackets = 8;
    private const double GateReleaseStep = 0.15;
    /// <summary>
    /// 1440 frames = 30 ms at 48 kHz, the length of the linear fade-out after a slot runs dry.
    /// </summary>
    private const int FadeFrames = 1440;
    private const int SincHalfWidth = 8;
    /// <summary>
    /// The gate is on unless the variable, trimmed, is exactly "0"; an unset variable counts as
    /// "1".
    /// </summary>
    private static readonly bool NoiseGateEnabled =
        (System.Environment.GetEnvironmentVariable("IXRANIX_CDHOST_GATE") ?? "1").Trim() != "0";

    private readonly ConcurrentDictionary<string, Slot> _slots = new();
    private readonly ConcurrentDictionary<string, byte> _muted = new();
    private long _receivedFrames;

    public long ReceivedFrames => Interlocked.Read(ref _receivedFrames);
    public int SlotCount => _slots.Count;
    /// <summary>
    /// True when any unmuted slot holds buffered samples. Slots whose lock is held elsewhere are
    /// skipped, so this can read false while a push is in progress.
    /// </summary>
    public bool HasActiveMix
    {
        get
        {
            foreach (var pair in _slots)
            {
                if (_muted.ContainsKey(pair.Key)) continue;
                if (!Monitor.TryEnter(pair.Value.Sync)) continue;
                try
                {
                    if (pair.Value.Count > 0) return true;
                }
                finally
                {
                    Monitor.Exit(pair.Value.Sync);
                }
            }
            return false;
        }
    }
    public double LastAgcGain { get; private set; } = 1.0;
    public double LastGateGain { get; private set; } = 1.0;

    /// <summary>
    /// Mute state is kept apart from slots, so a user can be muted before any frame arrives and
    /// stays muted after their slot is replaced.
    /// </summary>
    public void SetMuted(string userId, bool muted)
    {
        if (string.IsNullOrEmpty(userId)) return;
        if (muted) _muted[userId] = 1;
        else _muted.TryRemove(userId, out _);
    }

    public void RemoveUser(string userId)
    {
        if (string.IsNullOrEmpty(userId)) return;
        _slots.TryRemove(userId, out _);
        _muted.TryRemove(userId, out _);
    }

    public void Clear()
    {
        _slots.Clear();
        _muted.Clear();
    }

    /// <summary>
    /// Every call is counted in ReceivedFrames, including frames that are then dropped as empty or
    /// muted.
    /// </summary>
    public void PushRemoteFrame(string userId, TRTCAudioFrame frame)
    {
        Interlocked.Increment(ref _receivedFrames);
        if (string.IsNullOrEmpty(userId) || frame.data == null || frame.length == 0) return;
        if (_muted.ContainsKey(userId)) return;

        // Uses the smaller of the declared length and the array size, so a length larger than the
        // buffer cannot read past it.
        int byteLength = (int)System.Math.Min(frame.length, (uint)frame.data.Length);
        if (byteLength < 2) return;

        // A zero channel count or sample rate is read as mono or 48 kHz.
        var channels = frame.channel == 0 ? 1u : frame.channel;
        var sampleRate = frame.sampleRate == 0 ? (uint)RingRate : frame.sampleRate;
        var src = PcmMath.AsSamples(frame.data, byteLength);
        int stride = (int)channels;
        int srcFrames = src.Length / System.Math.Max(1, stride);
        if (srcFrames <= 0) return;

        var slot = _slots.GetOrAdd(userId, _ => new Slot());
        lock (slot.Sync)
        {
            // A change of rate or channel count resets the slot, discarding buffered audio and the
            // gate and AGC history.
            if (slot.SrcRate != sampleRate || slot.SrcChannels != channels)
                slot.Reset(sampleRate, channels);
            // The downmix sign is chosen before the RMS, so level measurement and storage use the
            // same mono signal.
            slot.UpdateDownmix(src, stride, channels, srcFrames);
            double rms = ComputeRms(src, stride, channels, srcFrames, slot.DownmixSign);
            slot.UpdateAgc(rms);
            slot.Push(src, stride, channels, srcFrames);
            slot.UpdatedTick = System.Environment.TickCount64;
        }
    }

    public int LastMixedSamples { get; private set; }
    public int LastMixedPeak { get; private set; }

    /// <summary>
    /// Reports per-call statistics: the number of frames mixed, the largest mixed amplitude, the
    /// highest AGC gain and the lowest gate gain across slots; all reset to neutral at the start of
    /// each call. An odd trailing byte is ignored, and only the first two destination channels are
    /// written.
    /// </summary>
    public void MixIntoPcm(byte[] pcm, int dstBytes, uint dstRate, uint dstCh)
    {
        LastMixedSamples = 0;
        LastMixedPeak = 0;
        LastAgcGain = 1.0;
        LastGateGain = 1.0;

        if (pcm is null || dstBytes < 2) return;
        dstCh = dstCh == 0 ? 1u : dstCh;
        if (dstBytes > pcm.Length) dstBytes = pcm.Length;

        var dst = MemoryMarshal.Cast<byte, short>(pcm.AsSpan(0, dstBytes - dstBytes % 2));
        int dstFrames = dst.Length / (int)dstCh;
        if (dstFrames <= 0) return;

        var effectiveRate = dstRate == 0 ? (uint)RingRate : dstRate;
        bool dstNeedResample = effectiveRate != RingRate;
        // Source samples advanced per output frame; with a 16 kHz target the ratio is 3.0, so
        // every third 48 kHz sample is used.
        double ratio = dstNeedResample ? (double)RingRate / effectiveRate : 1.0;

        foreach (var pair in _slots)
        {
            if (_muted.ContainsKey(pair.Key)) continue;
            var slot = pair.Value;
            if (!Monitor.TryEnter(slot.Sync)) continue;
            try
            {
                if (slot.Count <= 0 && slot.FadeRemain <= 0) continue;
                LastMixedSamples += MixOneSlot(slot, dst, dstCh, dstFrames, dstNeedResample, ratio, out var peak);
                if (peak > LastMixedPeak) LastMixedPeak = peak;
                if (slot.AgcGain > LastAgcGain) LastAgcGain = slot.AgcGain;
                if (slot.GateGain < LastGateGain) LastGateGain = slot.GateGain;
            }
            finally
            {
                Monitor.Exit(slot.Sync);
            }
        }
    }

    private static int MixOneSlot(Slot slot, Span<short> dst, uint dstCh, int dstFrames, bool dstNeedResample, double ratio, out int peak)
    {
        peak = 0;
        int mixed = 0;
        // Gains are in 1/256 fixed point: 256..6400 covers 1.0..25.0, matching AgcMaxGain.
        var gain = System.Math.Clamp((int)System.Math.Round(slot.AgcGain * 256), 256, 6400);
        var gate = NoiseGateEnabled ? (int)System.Math.Round(slot.GateGain * 256) : 256;

        // At 48 kHz the ring is consumed sample by sample. When it empties, the last sample ramps
        // linearly to zero over FadeFrames calls: FadeLevel 800 with FadeRemain 720 gives 400.
        if (!dstNeedResample)
        {
            for (int i = 0; i < dstFrames; i++)
            {
                int sample;
                if (slot.Count > 0)
                {
                    sample = slot.Read();
                    slot.FadeLevel = sample;
                    slot.FadeRemain = FadeFrames;
                }
                else if (slot.FadeRemain > 0)
                {
                    sample = (int)(slot.FadeLevel * slot.FadeRemain / FadeFrames);
                    slot.FadeRemain--;
                }
                else
                {
                    break;
                }
                // Example: sample 1000, AGC gain 2.0 (512), gate open (256): 1000*5/4 = 1250,
                // *512/256 = 2500, *256/256 = 2500.
                var value = sample * MixGainNum / MixGainDen * gain / 256 * gate / 256;
                var abs = value < 0 ? -value : value;
                if (abs > peak) peak = abs;
                MixInto(dst, dstCh, i, value);
                mixed++;
            }
        }
        else
        {
            // Linear interpolation between adjacent ring samples, read without consuming; the
            // consumed amount is discarded afterwards.
            double srcPos = 0;
            while (mixed < dstFrames)
            {
                int i0 = (int)srcPos;
                if (i0 >= slot.Count) break;
                // At the last buffered sample the pair collapses to one point, so nothing past
                // Count is read.
                int i1 = i0 + 1 < slot.Count ? i0 + 1 : i0;
                double frac = srcPos - i0;
                var a = slot.Peek(i0);
                var b = slot.Peek(i1);
                int sample = (int)(a + (b - a) * frac);
                var value = sample * MixGainNum / MixGainDen * gain / 256 * gate / 256;
                var abs = value < 0 ? -value : value;
                if (abs > peak) peak = abs;
                MixInto(dst, dstCh, mixed, value);
                srcPos += ratio;
                mixed++;
            }
            // Drops the source span the call covered, e.g. 320 frames at ratio 3.0 removes 960
            // samples, limited to what is buffered even when fewer frames were mixed.
            int removed = System.Math.Min(slot.Count, (int)System.Math.Round(dstFrames * ratio));
            slot.Discard(removed);
        }
        return mixed;
    }

    /// <summary>
    /// Mono is the first sample, or the first two channels averaged as (L+R)/2 or (L-R)/2 depending
    /// on the sign, truncating toward zero.
    /// </summary>
    private static int SampleMono(ReadOnlySpan<short> src, int stride, uint srcCh, int frame, int sign)
    {
        if (srcCh == 1) return src[frame];
        int i = frame * stride;
        return (src[i] + sign * src[i + 1]) / 2;
    }

    /// <summary>
    /// Returns RMS as a fraction of full scale, sampling about 256 points per frame to keep the
    /// cost bounded.
    /// </summary>
    private static double ComputeRms(ReadOnlySpan<short> src, int stride, uint srcCh, int frames, int sign)
    {
        if (frames <= 0) return 0;
        int step = frames > 256 ? frames / 256 : 1;
        double sum = 0;
        int count = 0;
        for (int i = 0; i < frames; i += step)
        {
            int m = SampleMono(src, stride, srcCh, i, sign);
            sum += (double)m * m;
            count++;
        }
        return count == 0 ? 0 : System.Math.Sqrt(sum / count) / 32768.0;
    }

    /// <summary>
    /// The same mono value goes to left and right, each clamped to the 16-bit range.
    /// </summary>
    private static void MixInto(Span<short> dst, uint dstCh, int frame, int sample)
    {
        if (dstCh == 1)
        {
            dst[frame] = PcmMath.Clamp16(dst[frame] + sample);
            return;
        }

        int dstIndex = frame * (int)dstCh;
        dst[dstIndex] = PcmMath.Clamp16(dst[dstIndex] + sample);
        dst[dstIndex + 1] = PcmMath.Clamp16(dst[dstIndex + 1] + sample);
    }

    private sealed class Slot
    {
        public readonly object Sync = new();
        public readonly short[] Ring = new short[CapacitySamples];
        public int ReadPos, WritePos, Count;
        public uint SrcRate = (uint)RingRate;
        public uint SrcChannels = 1;
        public int DownmixSign = 1;
        public double AgcGain = 1.0;
        public double GateGain = 1.0;
        public double NoiseFloor = NoiseFloorMin;
        private readonly double[] _rmsWin = new double[NoiseFloorWindow];
        public long UpdatedTick;
        public int FadeRemain;
        public float FadeLevel;
        private int _gateHold;
        private int _rmsWinIdx;
        private int _rmsWinFill;
        private double _srcPhase;
        private readonly short[] _tail = new short[SincHalfWidth * 2];
        private int _tailCount;

        /// <summary>
        /// Compares mid (L+R) and side (L-R) energy. When side exceeds 1024 and is over four times
        /// mid, the channels are largely opposite in phase and (L+R)/2 would cancel, so the sign
        /// flips; it returns only when mid exceeds twice side, and this gap keeps it from toggling
        /// between frames.
        /// </summary>
        public void UpdateDownmix(ReadOnlySpan<short> src, int stride, uint srcCh, int frames)
        {
            if (srcCh < 2 || frames <= 0) { DownmixSign = 1; return; }
            double mid = 0, side = 0;
            int step = frames > 256 ? frames / 256 : 1;
            int n = 0;
            for (int i = 0; i < frames; i += step)
            {
                int j = i * stride;
                var l = src[j];
                var r = src[j + 1];
                int m = (l + r) / 2;
                int s = (l - r) / 2;
                mid += (double)m * m;
                side += (double)s * s;
                n++;
            }
            if (n == 0) return;
            mid /= n;
            side /= n;
            if (DownmixSign == 1)
            {
                if (side > 1024 && side > mid * 4)
                {
                    DownmixSign = -1;
                    FileLogger.Info($"连麦下混切换为反相 (L-R)/2：midE={mid:F0} sideE={side:F0}");
                }
            }
            else
            {
                if (mid > side * 2)
                {
                    DownmixSign = 1;
                    FileLogger.Info($"连麦下混恢复为同相 (L+R)/2：midE={mid:F0} sideE={side:F0}");
                }
            }
        }

        /// <summary>
        /// The noise floor is the lowest RMS among the last 100 pushes, no lower than 0.0001; a
        /// push is speech when its RMS is at least twice that. The very first push therefore never
        /// counts as speech.
        /// </summary>
        public void UpdateAgc(double rms)
        {
            _rmsWin[_rmsWinIdx] = rms;
            _rmsWinIdx = (_rmsWinIdx + 1) % _rmsWin.Length;
            if (_rmsWinFill < _rmsWin.Length) _rmsWinFill++;
            double floor = double.MaxValue;
            for (int i = 0; i < _rmsWinFill; i++)
                if (_rmsWin[i] < floor) floor = _rmsWin[i];
            NoiseFloor = System.Math.Max(NoiseFloorMin, floor);
            var thr = NoiseFloor * SpeechFactor;

            bool speech = rms >= thr;
            // Speech opens the gate at once; after 8 quiet pushes it closes in steps of 0.15 down
            // to 0.05, e.g. 1.0, 0.85, ..., 0.1, 0.05.
            if (speech)
            {
                _gateHold = GateHoldPackets;
                GateGain = 1.0;
            }
            else if (_gateHold > 0)
            {
                _gateHold--;
            }
            else if (GateGain > GateFloor)
            {
                GateGain = System.Math.Max(GateFloor, GateGain - GateReleaseStep);
            }

            // AGC moves only on speech, toward 0.15/rms limited to 1..25. At rms 0.03 the target
            // is 5, and from 1.0 the first step gives 1.16; lowering uses the faster 0.40 rate.
            if (!speech) return;
            double desired = AgcTargetRms / rms;
            desired = System.Math.Min(desired, AgcMaxGain);
            if (desired < 1.0) desired = 1.0;
            double rate = desired < AgcGain ? AgcDownRate : AgcUpRate;
            AgcGain += (desired - AgcGain) * rate;
        }

        public void Reset(uint srcRate, uint srcCh)
        {
            SrcRate = srcRate;
            SrcChannels = srcCh;
            ReadPos = WritePos = Count = 0;
            FadeRemain = 0;
            _srcPhase = 0;
            _tailCount = 0;
            DownmixSign = 1;
            NoiseFloor = NoiseFloorMin;
            _rmsWinIdx = 0;
            _rmsWinFill = 0;
            System.Array.Clear(_rmsWin);
            AgcGain = 1.0;
            GateGain = 1.0;
            _gateHold = 0;
        }

        /// <summary>
        /// Every write goes through DropOldest, so a full ring loses its oldest sample rather than
        /// growing.
        /// </summary>
        public void Write(short sample)
        {
            DropOldest(1);
            Ring[WritePos] = sample;
            WritePos = (WritePos + 1) % Ring.Length;
            Count++;
        }

        /// <summary>
        /// Rate conversion to 48 kHz with a 16-tap Blackman-windowed sinc (taps -7..8). Weights are
        /// normalized by their sum, so a constant input comes out unchanged even near edges.
        /// </summary>
        public void Push(ReadOnlySpan<short> src, int stride, uint srcCh, int srcFrames)
        {
            if (SrcRate == (uint)RingRate)
            {
                for (int i = 0; i < srcFrames; i++)
                    Write((short)SampleMono(src, stride, srcCh, i, DownmixSign));
                return;
            }

            double ratio = (double)SrcRate / RingRate;
            // Example: 440 frames at 44.1 kHz give ceil(478.9) = 479 outputs.
            int outFrames = (int)System.Math.Ceiling(srcFrames * (double)RingRate / SrcRate);
            if (outFrames <= 0) return;

            for (int i = 0; i < outFrames; i++)
            {
                double srcPos = _srcPhase + i * ratio;
                int center = (int)srcPos;
                double frac = srcPos - center;
                double sum = 0.0, wsum = 0.0;
                for (int k = -SincHalfWidth + 1; k <= SincHalfWidth; k++)
                {
                    int sIdx = center + k;
                    double t = k - frac;
                    double w = Sinc(t) * Blackman(t / SincHalfWidth);
                    if (w == 0.0) continue;
                    int s = GetSample(src, stride, srcCh, sIdx, srcFrames);
                    sum += s * w;
                    wsum += w;
                }
                if (wsum != 0.0) sum /= wsum;
                Write(PcmMath.Clamp16((int)sum));
            }

            // Carries the fractional position across frames: 479*0.91875 - 440 = 0.08125, so the
            // next frame starts that far in.
            _srcPhase += outFrames * ratio - srcFrames;

            // Keeps up to 16 mono samples of this frame so the next one can use them for taps at
            // negative indices.
            _tailCount = System.Math.Min(SincHalfWidth * 2, srcFrames);
            for (int i = 0; i < _tailCount; i++)
            {
                int idx = srcFrames - _tailCount + i;
                _tail[i] = (short)SampleMono(src, stride, srcCh, idx, DownmixSign);
            }
        }

        /// <summary>
        /// Index -1 maps to the last kept sample of the previous frame; positions before that read
        /// zero, and positions past the end repeat the frame's last sample.
        /// </summary>
        private int GetSample(ReadOnlySpan<short> src, int stride, uint srcCh, int idx, int srcFrames)
        {
            if (idx >= 0 && idx < srcFrames)
                return SampleMono(src, stride, srcCh, idx, DownmixSign);
            if (idx < 0)
            {
                int ti = _tailCount + idx;
                if (ti >= 0 && ti < _tailCount) return _tail[ti];
                return 0;
            }
            return SampleMono(src, stride, srcCh, srcFrames - 1, DownmixSign);
        }

        private static double Sinc(double x)
        {
            if (x == 0.0) return 1.0;
            double px = System.Math.PI * x;
            return System.Math.Sin(px) / px;
        }

        /// <summary>
        /// Maps x in [-1,1] to u in [0,1]; the window is 1.0 at x = 0 and 0 at both ends.
        /// </summary>
        private static double Blackman(double x)
        {
            if (System.Math.Abs(x) > 1.0) return 0.0;
            double u = (x + 1.0) * 0.5;
            return 0.42 - 0.5 * System.Math.Cos(2 * System.Math.PI * u) + 0.08 * System.Math.Cos(4 * System.Math.PI * u);
        }

        public short Read()
        {
            short value = Ring[ReadPos];
            ReadPos = (ReadPos + 1) % Ring.Length;
            Count--;
            return value;
        }

        /// <summary>
        /// Does not check Count; callers keep the offset below it.
        /// </summary>
        public short Peek(int offset) => Ring[(ReadPos + offset) % Ring.Length];

        /// <summary>
        /// Clamps to Count, so asking for more than is buffered just empties the ring.
        /// </summary>
        public void Discard(int n)
        {
            if (n <= 0) return;
            if (n > Count) n = Count;
            ReadPos = (ReadPos + n) % Ring.Length;
            Count -= n;
        }

        private void DropOldest(int framesToAdd)
        {
            int overflow = Count + framesToAdd - CapacitySamples;
            if (overflow <= 0) return;
            ReadPos = (ReadPos + overflow) % Ring.Length;
            Count -= overflow;
        }
    }
}
