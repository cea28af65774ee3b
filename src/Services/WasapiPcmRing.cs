/*
 * Captures either a microphone or system audio through NAudio's WASAPI classes, converts every
 * buffer to 48 kHz stereo 16-bit frames, and keeps the newest 120 ms in a ring. MixInto drains
 * that ring by adding the samples into a caller's buffer. Capture buffers arrive through OnData
 * for WasapiCapture or through a lambda for ProcessLoopbackCapture, and both paths end in
 * PushConverted, which resamples and calls WriteFrame under _sync; MixInto takes the same lock.
 * Every start path runs Stop first, which releases the previous capture and clears the ring and
 * resampling phase, so one source feeds an instance at a time.
 */
using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using FenlaRex.Helpers;
using FenlaRex.Diagnostics;

namespace FenlaRex.Services;

/// <summary>
/// 纯托管 WASAPI PCM 环形缓冲。
/// 采集 → 统一 48 kHz / 2ch / short → 写入 _ring；由 <see cref="MixInto"/> 取出混音。
/// 线程安全（锁）。
/// </summary>
sealed class WasapiPcmRing : IDisposable
{
    public const int OutputRate = 48000;
    public const int OutputChannels = 2;
    private const int CapacityFrames = 5760; // 120 ms @ 48 kHz

    private readonly object _sync = new();
    private WasapiCapture? _capture;
    private ProcessLoopbackCapture? _processLoopback;
    private volatile WaveFormat? _format;
    // 交错入队索引（Left, Right, Left, Right …）。队内始终是 2 通道 48 kHz 的交错 short 流。
    private readonly short[] _ring = new short[CapacityFrames * 2];
    private readonly MicAudioProcessor _micProcessor = new(OutputRate);
    private int _read, _write, _count;
    private volatile bool _started;
    /// <summary>
    /// True only on the microphone path, where it switches on gate measurement, the L/R downmix and
    /// MicAudioProcessor in WriteFrame.
    /// </summary>
    private volatile bool _dualMono;

    // 增量采样器状态：_srcPos 跨回调连续维持 48k 目标帧在源采样上的相位。
    private double _srcPos;
    private int _lastInFrames;

    // 诊断：采集状态与麦克风门控 / AGC 状态。
    public bool IsStarted => _started;
    public int QueuedFrames { get { lock (_sync) return _count; } }
    public int LastInputFrames => _lastInFrames;
    public double GateGain => _micProcessor.GateGain;
    public double MicAgcGain => _micProcessor.AgcGain;
    public double NoiseFloor => _micProcessor.NoiseFloor;
    public double GateOpenThreshold => _micProcessor.OpenThreshold;

    /// <summary>麦克风：指定或默认采集设备 → 48kHz 双声道（左右相同）入队。</summary>
    public bool StartMic(string deviceId)
    {
        _dualMono = true;
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            MMDevice dev;
            // An explicit id that cannot be opened falls back to the default multimedia capture
            // endpoint; with no id, the multimedia default is tried first and the console default
            // second.
            if (!string.IsNullOrWhiteSpace(deviceId))
            {
                try { dev = enumerator.GetDevice(deviceId); }
                catch (Exception ex)
                {
                    FileLogger.Warn("WasapiPcmRing 指定麦失败，改用默认多媒体设备: " + ex.Message);
                    dev = enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Multimedia);
                }
            }
            else
            {
                try { dev = enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Multimedia); }
                catch { dev = enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Console); }
            }

            // 记录端点音量与静音状态，便于排查。
            try
            {
                using var epVol = dev.AudioEndpointVolume;
                FileLogger.Info($"WasapiPcmRing mic device=\"{dev.FriendlyName}\" " +
                        $"endpointVol={epVol.MasterVolumeLevelScalar:F2} mute={epVol.Mute}");
            }
            catch (Exception ex)
            {
                FileLogger.Info("WasapiPcmRing 读取麦端点音量失败: " + ex.Message);
            }

            // Any exception up to here, including a fallback endpoint lookup that throws, is
            // caught below and reported as false.
            return TryStartMicOnDevice(dev);
        }
        catch (Exception ex)
        {
            FileLogger.Warn("WasapiPcmRing 麦克风启动失败: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// 系统音频：优先使用排除当前进程树的进程回环，避免嘉宾监听被数字回采。
    /// 不支持该 API 时退回端点回环。
    /// </summary>
    public bool StartLoopback()
    {
        Stop();
        _dualMono = false;
        try
        {
            var cap = new ProcessLoopbackCapture();
            // This capture passes its own Format to PushConverted, so it goes through neither
            // OnData nor _format.
            cap.DataAvailable += (data, len) => PushConverted(data, len, cap.Format);
            cap.Failed += ex => FileLogger.Error("系统音频进程排除采集中断", ex);
            cap.Start();
            _processLoopback = cap;
            _started = true;
            FileLogger.Info("系统音频采集已启动：排除当前进程树，嘉宾监听不会被数字回采");
            return true;
        }
        catch (Exception ex)
        {
            _processLoopback?.Dispose();
            _processLoopback = null;
            FileLogger.Warn($"进程排除采集不可用（{ex.Message}），退回端点回环；建议佩戴耳机，避免嘉宾监听被回采");
            try
            {
                return StartCaptureOnce(new WasapiLoopbackCapture(), "loopback");
            }
            catch (Exception ex2)
            {
                FileLogger.Warn("WasapiPcmRing 系统回环启动失败: " + ex2.Message);
                return false;
            }
        }
    }

    /// <summary>
    /// 将环形队中的样本按 gain256/256 混入 <paramref name="dstInterleaved"/>（长度 ≥ 2×dstFrames，2ch 交错）。
    /// 返回本次取出样本（增益前）的峰值。
    /// </summary>
    public int MixInto(Span<short> dstInterleaved, int dstFrames, int gain256)
    {
        if (gain256 <= 0 || dstFrames <= 0) return 0;
        int peak = 0;
        lock (_sync)
        {
            // When the ring holds fewer frames than requested, the tail of the destination is left
            // untouched, so an underrun adds nothing instead of stale data.
            int frames = Math.Min(dstFrames, _count);
            for (int i = 0; i < frames; i++)
            {
                int l = _ring[_read], r = _ring[_read + 1];
                int al = l < 0 ? -l : l, ar = r < 0 ? -r : r;
                if (al > peak) peak = al;
                if (ar > peak) peak = ar;
                // Gain is a fixed-point factor over 256: gain256 128 turns a queued 1000 into 500
                // before it is added and the sum is clamped to 16 bits, while the returned peak
                // uses the values before gain.
                int ml = (l * gain256) / 256, mr = (r * gain256) / 256;
                int di = i * 2;
                dstInterleaved[di] = PcmMath.Clamp16(dstInterleaved[di] + ml);
                dstInterleaved[di + 1] = PcmMath.Clamp16(dstInterleaved[di + 1] + mr);
                _read = (_read + 2) % _ring.Length;
                _count--;
            }
            // 消费侧掉队：丢弃超过 60 ms 的积压，优先实时性。
            if (_count > (CapacityFrames / 2))
            {
                // If 4000 frames remain after mixing, the 1120 oldest are dropped, leaving 2880
                // (60 ms) queued.
                int drop = _count - (CapacityFrames / 2);
                _read = (_read + drop * 2) % _ring.Length;
                _count -= drop;
            }
        }
        return peak;
    }

    public void Dispose() => Stop();

    // ================= 采集启动 =================

    private bool TryStartMicOnDevice(MMDevice dev)
    {
        WaveFormat? mix = null;
        try
        {
            // If the mix format cannot be read, the native-format attempts are skipped and only
            // the fixed formats are tried.
            using (var client = dev.AudioClient)
                mix = client.MixFormat;
        }
        catch { }

        // Formats are tried in order, exclusive before shared, and the first that starts wins; a
        // 44.1 kHz mix format is tried first as "ex-native-44k" and last as "sh-mix".
        var attempts = new List<(AudioClientShareMode Mode, WaveFormat Fmt, string Tag)>();
        if (mix != null && mix.SampleRate > 0)
            attempts.Add((AudioClientShareMode.Exclusive, mix, $"ex-native-{mix.SampleRate / 1000}k"));
        attempts.Add((AudioClientShareMode.Exclusive, WaveFormat.CreateIeeeFloatWaveFormat(OutputRate, 2), "ex-48k-s"));
        attempts.Add((AudioClientShareMode.Exclusive, WaveFormat.CreateIeeeFloatWaveFormat(OutputRate, 1), "ex-48k-m"));
        attempts.Add((AudioClientShareMode.Exclusive, WaveFormat.CreateIeeeFloatWaveFormat(44100, 2), "ex-44k-s"));
        attempts.Add((AudioClientShareMode.Exclusive, WaveFormat.CreateIeeeFloatWaveFormat(16000, 1), "ex-16k-m"));
        attempts.Add((AudioClientShareMode.Shared, WaveFormat.CreateIeeeFloatWaveFormat(OutputRate, 2), "sh-48k-s"));
        attempts.Add((AudioClientShareMode.Shared, WaveFormat.CreateIeeeFloatWaveFormat(OutputRate, 1), "sh-48k-m"));
        if (mix != null) attempts.Add((AudioClientShareMode.Shared, mix, "sh-mix"));

        foreach (var a in attempts)
        {
            WasapiCapture? cap = null;
            try
            {
                // Event-driven capture with a 20 ms buffer; share mode and format are set here,
                // before StartCaptureOnce starts recording.
                cap = new WasapiCapture(dev, true, 20);
                cap.ShareMode = a.Mode;
                cap.WaveFormat = a.Fmt;
                if (StartCaptureOnce(cap, "mic " + a.Tag)) return true;
            }
            catch (Exception ex)
            {
                FileLogger.Info("WasapiPcmRing mic " + a.Tag + " 不可用: " + ex.Message);
                try { cap?.Dispose(); } catch { }
            }
        }
        FileLogger.Warn("WasapiPcmRing 麦克风各采样格式均无法打开");
        return false;
    }

    /// <summary>启动一次采集；成功则接管并返回 true。</summary>
    private bool StartCaptureOnce(WasapiCapture capture, string tag)
    {
        try
        {
            // Stop first releases whatever was running and empties the ring, so frames in a new
            // format never mix with frames queued from the old one.
            Stop();
            _capture = capture;
            capture.DataAvailable += OnData;
            // _format has to be set before recording starts, because OnData drops buffers while it
            // is null.
            _format = capture.WaveFormat;
            capture.StartRecording();
            _started = true;
            FileLogger.Info($"WasapiPcmRing {tag} format={_format.SampleRate}Hz ch={_format.Channels} " +
                    $"{_format.Encoding} bits={_format.BitsPerSample} share={capture.ShareMode}");
            return true;
        }
        catch (Exception ex)
        {
            FileLogger.Info("WasapiPcmRing " + tag + " 启动失败: " + ex.Message);
            try { capture.DataAvailable -= OnData; } catch { }
            try { capture.Dispose(); } catch { }
            _capture = null;
            _format = null;
            return false;
        }
    }

    private void Stop()
    {
        // _started is cleared first, and the capture is unhooked from OnData before it is stopped
        // and disposed; the ring indices and resampler phase are reset last, under the lock.
        _started = false;
        _micProcessor.Reset();
        _processLoopback?.Dispose();
        _processLoopback = null;
        var c = _capture;
        _capture = null;
        _format = null;
        if (c != null)
        {
            try { c.DataAvailable -= OnData; } catch { }
            try { c.StopRecording(); } catch { }
            try { c.Dispose(); } catch { }
        }
        lock (_sync) { _read = _write = _count = 0; _srcPos = 0; }
    }

    private void OnData(object? sender, WaveInEventArgs e)
    {
        if (e.Buffer == null || e.BytesRecorded <= 0) return;
        // Read once into a local, because Stop can null the field from another thread during a
        // callback.
        var fmt = _format;
        if (fmt == null) return;
        // Conversion errors go to a throttled warning keyed "wasapi-convert" with a 15000 ms
        // interval instead of propagating into the capture callback.
        try { PushConverted(e.Buffer, e.BytesRecorded, fmt); }
        catch (Exception ex) { FileLogger.WarnThrottled("wasapi-convert", "WasapiPcmRing 转换失败: " + ex.Message, 15000); }
    }

    // ================= 格式转换 + 入队 =================

    /// <summary>
    /// 把原始缓冲区转为 48 kHz / 2ch / short 入队。
    /// 采样转换：对目标 48k 帧做 <see cref="_srcPos"/> 相位线性插值（边界夹紧；跨回调相位连续），
    /// 语音场景质量足够且清除了"全程以源采样率进队"造成的快/低速变速。
    /// 通道扇出：单声道写入 L 与 R。
    /// </summary>
    private void PushConverted(byte[] buffer, int bytes, WaveFormat fmt)
    {
        int srcCh = Math.Max(1, fmt.Channels);
        uint srcRate = (uint)Math.Max(1, fmt.SampleRate);
        // Any 32-bit format is read as IEEE float and everything else as 16-bit integer; 960
        // frames of stereo float arrive as 7680 bytes.
        bool srcIsFloat = fmt.Encoding == WaveFormatEncoding.IeeeFloat || fmt.BitsPerSample == 32;
        int srcFrames = srcIsFloat ? bytes / (4 * srcCh) : bytes / (2 * srcCh);
        if (srcFrames <= 0) return;
        if (_dualMono) UpdateMicGate(buffer, srcIsFloat, srcCh, srcFrames);

        lock (_sync)
        {
            _lastInFrames = srcFrames;
            // 源采样率恰好为 48000 Hz 时直接逐帧拷贝，不做插值
            if (srcRate == OutputRate)
            {
                _srcPos = 0.0;
                for (int i = 0; i < srcFrames; i++)
                {
                    short l, r;
                    SampleAt(buffer, srcIsFloat, srcCh, i, out l, out r);
                    WriteFrame(l, r);
                }
            }
            else
            {
                // step is source frames per output frame: 44100 Hz gives 0.91875, so a 441-frame
                // block yields about 480 output frames, and 16000 Hz gives 1/3, so each source
                // frame yields three.
                double step = srcRate / (double)OutputRate;
                double pos = _srcPos;
                while (pos < srcFrames)
                {
                    int i0 = Math.Clamp((int)pos, 0, srcFrames - 1);
                    // At the last source frame i1 clamps onto i0, so positions past it hold that
                    // sample instead of reaching into the next block.
                    int i1 = Math.Clamp(i0 + 1, 0, srcFrames - 1);
                    double t = pos - i0;
                    SampleAt(buffer, srcIsFloat, srcCh, i0, out short l0, out short r0);
                    SampleAt(buffer, srcIsFloat, srcCh, i1, out short l1, out short r1);
                    WriteFrame(Lerp(l0, l1, t), Lerp(r0, r1, t));
                    pos += step;
                }
                // If pos ends at 441.5 for a 441-frame block, the next block starts at 0.5.
                _srcPos = pos - srcFrames; // 跟踪中途插值的线性相位，保障跨块连续性
            }
        }
    }

    private void UpdateMicGate(byte[] buffer, bool ieee, int srcCh, int srcFrames)
    {
        double sumSq = 0;
        for (int i = 0; i < srcFrames; i++)
        {
            SampleAt(buffer, ieee, srcCh, i, out short l, out short r);
            double mono = (l + r) * 0.5;
            sumSq += mono * mono;
        }
        // RMS of the L/R average, normalized to full scale; a steady 16384 on both channels gives
        // 0.5.
        double rms = Math.Sqrt(sumSq / srcFrames) / 32768.0;
        _micProcessor.UpdateGate(rms);
    }

    private void WriteFrame(short left, short right)
    {
        if (_dualMono)
        {
            // Mic frames are averaged to mono and both channels take the processed value; L 100
            // and R 301 become 200 each before processing.
            left = right = (short)((left + right) / 2);
            _micProcessor.ProcessFrame(ref left, ref right);
        }
        // A full ring overwrites its oldest frame instead of rejecting the new one; callers
        // already hold _sync.
        if (_count >= CapacityFrames)
        {
            _read = (_read + 2) % _ring.Length;
            _count--;
        }
        _ring[_write] = left;
        _ring[_write + 1] = right;
        _write = (_write + 2) % _ring.Length;
        _count++;
    }

    /// <summary>读取源缓冲区第 frame 个采样帧（左右声道，float32 或 int16）。</summary>
    private static void SampleAt(byte[] buffer, bool ieee, int srcCh, int frame, out short left, out short right)
    {
        if (ieee)
        {
            // Only the first two channels are read, and a mono source copies its single sample
            // into both outputs.
            int off = frame * srcCh * 4;
            float l = BitConverter.ToSingle(buffer, off);
            float r = srcCh >= 2 ? BitConverter.ToSingle(buffer, off + 4) : l;
            left = FloatToInt16(l);
            right = FloatToInt16(r);
        }
        else
        {
            int lo = frame * srcCh * 2;
            left = MemoryMarshal.Read<short>(buffer.AsSpan(lo, 2));
            right = srcCh >= 2 ? MemoryMarshal.Read<short>(buffer.AsSpan(lo + 2, 2)) : left;
        }
    }

    /// <summary>
    /// Clamps to ±1 and scales by 32767, so -1 maps to -32767 and 0.5 rounds to 16384.
    /// </summary>
    private static short FloatToInt16(float v) =>
        (short)Math.Round(Math.Clamp(v, -1f, 1f) * short.MaxValue);

    /// <summary>
    /// The cast truncates toward zero; 100 and 200 at t 0.25 give 125.
    /// </summary>
    private static short Lerp(short a, short b, double t) => (short)(a + (b - a) * t);
}
