/*
 * Mixes 16-bit PCM from any number of sources into outgoing audio buffers. Register hands out an
 * id backed by a Slot, a fixed 48 kHz stereo ring buffer. PushPcm16 fills the slot, converting
 * mono input and other rates. MixIntoPcm drains every playing slot, applies its gain, maps frames
 * to the buffer's rate and channel count, and adds them in with 16-bit clamping. Each slot's Sync
 * lock guards its ring and counters, and pushes are ignored until SetPlaying(id, true).
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Threading;
using FenlaRex.Helpers;

namespace FenlaRex.Services;

public sealed class FileAudioMixer
{
    public static FileAudioMixer Instance { get; } = new();

    public const int OutputSampleRate = 48000;
    public const int OutputChannels = 2;
    /// <summary>
    /// 9600 frames, i.e. 200 ms at 48 kHz; writing beyond this discards the oldest queued frames.
    /// </summary>
    public const int CapacityFrames = OutputSampleRate / 5;
    public const int TargetQueuedSamples = OutputSampleRate * 3 / 100 * OutputChannels;

    private const int MixGainNum = 256;
    private const int MixGainDen = 256;
    /// <summary>
    /// Volume is a percentage: SetVolume clamps it to 0..200 and turns it into a gain of
    /// volume/100.
    /// </summary>
    public const int MaxVolume = 200;

    private readonly ConcurrentDictionary<int, Slot> _slots = new();
    private int _lastMixPeak;
    private int _lastMixFrames;
    private int _nextId;
    public int LastMixPeak => _lastMixPeak;
    public int LastMixFrames => _lastMixFrames;

    /// <summary>
    /// True only if some slot is playing, whereas HasActiveMix is true for any registered slot.
    /// </summary>
    public bool HasPlayingMix
    {
        get
        {
            foreach (var kv in _slots)
                if (kv.Value.Playing)
                    return true;
            return false;
        }
    }

    /// <summary>
    /// Raised synchronously on the calling thread after Register, a successful Unregister, or an
    /// actual change of playing state.
    /// </summary>
    public event Action? ActiveChanged;

    public bool HasActiveMix => !_slots.IsEmpty;

    public int Register()
    {
        // Atomic increment keeps ids unique under concurrent registration; the first id is 1.
        var id = Interlocked.Increment(ref _nextId);
        _slots[id] = new Slot();
        ActiveChanged?.Invoke();
        return id;
    }

    public void Unregister(int id)
    {
        if (_slots.TryRemove(id, out var slot))
        {
            // A mix pass that still reaches the removed slot sees Playing false and skips it.
            slot.Playing = false;
            ActiveChanged?.Invoke();
        }
    }

    public void SetPlaying(int id, bool playing)
    {
        if (!_slots.TryGetValue(id, out var slot)) return;
        if (slot.Playing == playing) return;
        slot.Playing = playing;
        // Stopping discards queued audio but subtracts the unplayed frames from PushedFrames, so
        // GetPresentedFrames keeps its value; Flush instead zeroes everything.
        if (!playing)
            lock (slot.Sync) slot.Clear(resetPresented: false);
        ActiveChanged?.Invoke();
    }

    public void Flush(int id)
    {
        if (!_slots.TryGetValue(id, out var slot)) return;
        lock (slot.Sync) slot.Clear(resetPresented: true);
    }

    public void ResetPresented(int id)
    {
        if (!_slots.TryGetValue(id, out var slot)) return;
        // Setting PushedFrames to the queued count makes GetPresentedFrames return 0 without
        // discarding queued audio.
        lock (slot.Sync) slot.PushedFrames = slot.Count;
    }

    public void SetVolume(int id, int volume)
    {
        if (!_slots.TryGetValue(id, out var slot)) return;
        if (volume < 0) volume = 0;
        else if (volume > MaxVolume) volume = MaxVolume;

        lock (slot.Sync)
        {
            // Example: volume 150 gives 38400 / 25600 = 1.5; the default gain in Slot is 25600 /
            // 25600, i.e. unity.
            slot.GainNum = MixGainNum * volume;
            slot.GainDen = MixGainDen * 100;
        }
    }

    public int GetQueuedSamples(int id)
    {
        if (!_slots.TryGetValue(id, out var slot)) return 0;
        lock (slot.Sync) return slot.Count;
    }

    public long GetPresentedFrames(int id)
    {
        if (!_slots.TryGetValue(id, out var slot)) return 0;
        // Pushed minus queued frames; frames dropped by ring overflow leave Count without lowering
        // PushedFrames, so they count here as presented.
        lock (slot.Sync) return Math.Max(0, slot.PushedFrames - slot.Count);
    }

    public bool WasMixedRecently(int id, int maxAgeMs)
    {
        if (!_slots.TryGetValue(id, out var slot)) return false;
        // LastMixTick is written under the slot lock in MixIntoPcm but read here without it, so
        // the 64-bit value is read atomically.
        var tick = Interlocked.Read(ref slot.LastMixTick);
        if (tick == 0) return false;
        var age = Environment.TickCount64 - tick;
        return age >= 0 && age <= maxAgeMs;
    }

    public void PushPcm16(int id, short[] samples, int sampleCount, uint sampleRate, uint channels)
    {
        if (!_slots.TryGetValue(id, out var slot) || !slot.Playing) return;
        if (samples == null || sampleCount <= 0) return;
        var count = Math.Min(sampleCount, samples.Length);
        if (count <= 0) return;

        lock (slot.Sync)
        {
            var ch = channels == 0 ? 1u : channels;
            // A rate of 0 counts as 48 kHz and a channel count of 0 as mono. This test parses as
            // (rate is 0 or 48000) && ch >= 2. Samples are then taken as interleaved pairs, and an
            // odd trailing sample is ignored: 961 samples become 480 frames.
            if (sampleRate is 0 or OutputSampleRate && ch >= 2)
            {
                var frames = count / 2;
                slot.WriteInterleaved(samples.AsSpan(0, frames * 2), frames);
                return;
            }

            if (sampleRate is 0 or OutputSampleRate)
            {
                slot.WriteMonoDuplicated(samples.AsSpan(0, count));
                return;
            }

            PushResampledFallback(slot, samples, count, sampleRate, ch);
        }
    }

    public void MixIntoPublishedFrame(trtc.TRTCAudioFrame frame)
    {
        if (frame.data == null || frame.length == 0) return;
        MixIntoPcm(frame.data, (int)Math.Min(frame.length, (uint)frame.data.Length),
            frame.sampleRate, frame.channel == 0 ? 1u : frame.channel);
    }

    public void MixIntoPcm(byte[] pcm, int dstBytes, uint dstRate, uint dstCh)
    {
        if (pcm == null || dstBytes < sizeof(short)) return;
        dstCh = dstCh == 0 ? 1u : dstCh;
        if (dstBytes > pcm.Length) dstBytes = pcm.Length;
        // Odd trailing bytes are cut off and the bytes are reinterpreted as shorts in place, so
        // mixing writes straight into pcm.
        var dst = MemoryMarshal.Cast<byte, short>(pcm.AsSpan(0, dstBytes - dstBytes % sizeof(short)));
        var dstFrames = dst.Length / (int)dstCh;
        if (dstFrames <= 0) return;

        var mixRate = dstRate == 0 ? (uint)OutputSampleRate : dstRate;
        var mixFrames = dstFrames;
        // mixFrames is how many 48 kHz ring frames cover the buffer's duration, e.g. 160 frames at
        // 16 kHz become 480.
        if (mixRate != OutputSampleRate)
            mixFrames = (int)Math.Round(dstFrames * (double)OutputSampleRate / mixRate);
        if (mixFrames <= 0) return;

        var peak = 0;
        var countedFrames = 0;
        foreach (var kv in _slots)
        {
            var slot = kv.Value;
            if (!slot.Playing) continue;

            lock (slot.Sync)
            {
                Interlocked.Exchange(ref slot.LastMixTick, Environment.TickCount64);
                // A slot holding fewer frames than needed fills only the start of the buffer; the
                // rest keeps its original samples.
                var n = Math.Min(mixFrames, slot.Count);
                var gNum = slot.GainNum;
                var gDen = slot.GainDen;
                // Every read frame is consumed even if it maps to no destination frame: with 480
                // into 160, i = 2 writes d = 0 while i = 0 and 1 write nothing; with 480 into 960,
                // each i writes two.
                for (var i = 0; i < n; i++)
                {
                    slot.ReadFrame(out var l, out var r);
                    // Gain is applied in 64-bit to avoid overflow; the result may exceed the
                    // 16-bit range and is clamped only when added in MixFrame.
                    var gl = (int)((long)l * gNum / gDen);
                    var gr = (int)((long)r * gNum / gDen);
                    // 48 kHz 环内第 i 帧落到目标采样率的对应帧（降采样取一、升采样重复）
                    for (var d = (int)((long)i * dstFrames / mixFrames); d < (int)((long)(i + 1) * dstFrames / mixFrames); d++)
                        MixFrame(dst, dstCh, d, gl, gr);
                    // Peak is taken after gain and before clamping.
                    var al = Math.Abs(gl);
                    var ar = Math.Abs(gr);
                    if (al > peak) peak = al;
                    if (ar > peak) peak = ar;
                    countedFrames++;
                }
            }
        }
        // Both values span all playing slots of the latest mix pass and are 0 after a pass in
        // which no slot had data.
        _lastMixPeak = peak;
        _lastMixFrames = countedFrames;
    }

    private static void MixFrame(Span<short> dst, uint dstCh, int frame, int left, int right)
    {
        if (dstCh == 1)
        {
            dst[frame] = PcmMath.Clamp16(dst[frame] + (left + right) / 2);
            return;
        }
        var o = frame * (int)dstCh;
        dst[o] = PcmMath.Clamp16(dst[o] + left);
        dst[o + 1] = PcmMath.Clamp16(dst[o + 1] + right);
    }

    private static void PushResampledFallback(Slot slot, short[] samples, int count, uint sampleRate, uint ch)
    {
        // ratio is source frames per output frame, e.g. 44100 Hz steps 0.91875 each time, and
        // 24000 Hz steps 0.5, turning 480 input frames into 960.
        var ratio = sampleRate / (double)OutputSampleRate;
        var totalFrames = ch >= 2 ? count / 2 : count;
        var stepFrames = ratio;
        var pos = slot.SrcPhase;
        while (pos < totalFrames)
        {
            var i0 = (int)pos;
            var i1 = i0 + 1;
            if (i0 >= totalFrames) i0 = totalFrames - 1;
            if (i1 >= totalFrames) i1 = totalFrames - 1;
            var frac = pos - i0;

            GetFrame(samples, ch, i0, out var l0, out var r0);
            GetFrame(samples, ch, i1, out var l1, out var r1);
            slot.WriteFrame(Lerp(l0, l1, frac), Lerp(r0, r1, frac));
            pos += stepFrames;
        }
        // Carries the overshoot past the chunk's end, a value in [0, step), so the next chunk
        // continues on the same grid.
        slot.SrcPhase = pos - totalFrames;
    }

    private static void GetFrame(short[] samples, uint ch, int frame, out short left, out short right)
    {
        if (ch >= 2)
        {
            var o = frame * 2;
            left = samples[o];
            right = samples[o + 1];
            return;
        }
        left = right = samples[frame];
    }

    private static short Lerp(short a, short b, double t) =>
        (short)(a + (b - a) * t);

    /// <summary>
    /// Ring holds interleaved stereo samples; ReadPos and WritePos are sample indices advancing by
    /// two, while Count, PushedFrames and capacity are in frames.
    /// </summary>
    private sealed class Slot
    {
        public readonly object Sync = new();
        public readonly short[] Ring = new short[CapacityFrames * OutputChannels];
        public int ReadPos;
        public int WritePos;
        public int Count;
        public long PushedFrames;
        public long LastMixTick;
        public volatile bool Playing;
        public int GainNum = MixGainNum * 100;
        public int GainDen = MixGainDen * 100;
        public double SrcPhase;

        public void Clear(bool resetPresented)
        {
            if (resetPresented) { PushedFrames = 0; LastMixTick = 0; }
            else PushedFrames = Math.Max(0, PushedFrames - Count);
            ReadPos = 0; WritePos = 0; Count = 0;
            SrcPhase = 0;
        }

        public void WriteInterleaved(ReadOnlySpan<short> src, int frames)
        {
            // Makes room first by advancing ReadPos over the oldest frames, then copies in up to
            // two pieces when the write wraps past the ring's end.
            DropOldest(frames);
            var samples = frames * OutputChannels;
            var first = Math.Min(samples, Ring.Length - WritePos);
            src.Slice(0, first).CopyTo(Ring.AsSpan(WritePos, first));
            if (first < samples)
                src.Slice(first).CopyTo(Ring.AsSpan(0, samples - first));
            WritePos = (WritePos + samples) % Ring.Length;
            Count += frames;
            PushedFrames += frames;
        }

        public void WriteMonoDuplicated(ReadOnlySpan<short> mono)
        {
            for (var i = 0; i < mono.Length; i++)
                WriteFrame(mono[i], mono[i]);
        }

        public void WriteFrame(short left, short right)
        {
            DropOldest(1);
            Ring[WritePos] = left;
            Ring[WritePos + 1] = right;
            WritePos = (WritePos + OutputChannels) % Ring.Length;
            Count += 1;
            PushedFrames += 1;
        }

        public void ReadFrame(out short left, out short right)
        {
            left = Ring[ReadPos];
            right = Ring[ReadPos + 1];
            ReadPos = (ReadPos + OutputChannels) % Ring.Length;
            Count--;
        }

        private void DropOldest(int framesToAdd)
        {
            // Example: 9590 queued plus 20 new exceeds 9600, so the 10 oldest frames are skipped.
            var drop = Count + framesToAdd - CapacityFrames;
            if (drop <= 0) return;
            ReadPos = (ReadPos + drop * OutputChannels) % Ring.Length;
            Count -= drop;
        }
    }
}
