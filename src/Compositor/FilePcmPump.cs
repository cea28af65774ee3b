/*
 * Decodes an audio stream on a background thread, resamples it to 48 kHz and converts it to 16-bit
 * stereo. It pushes 20 ms chunks into a FileAudioMixer slot registered in the constructor. The
 * lock passed in guards the stream and the decode pipeline; SetStream, Flush, SetPlaying and the
 * pump all replace or reset them under it. The gate can block the thread entirely, and shouldPlay
 * is checked before every chunk. Stopping playback rewinds the stream by the audio the mixer has
 * not yet sent, and the loop flag decides whether end of file stops output or restarts from zero.
 */
using NAudio.Dsp;
using NAudio.Wave;
using FenlaRex.Diagnostics;
using FenlaRex.Services;

namespace FenlaRex.Compositor;

/// <summary>
/// 文件音频泵（48k/stereo）：WaveStream → 重采样 → FileAudioMixer.PushPcm16。
/// 项目自持重采样，不依赖 WaveFormatConversionProvider。
/// </summary>
internal sealed class FilePcmPump : IDisposable
{
    private readonly object _streamLock;
    private readonly ManualResetEventSlim _gate;
    private readonly Func<bool> _shouldPlay;
    private readonly bool _loop;
    private readonly int _mixerId;

    private WaveStream? _stream;
    /// <summary>
    /// PumpOnce builds this lazily from _stream; setting it to null forces a fresh decoder and
    /// resampler state from the stream's current position.
    /// </summary>
    private ISampleProvider? _pipeline;
    private volatile bool _running;
    private Thread? _thread;
    private float[] _floatBuf = Array.Empty<float>();
    private short[] _pcm16 = Array.Empty<short>();
    private int _volume = 100;

    private const int PeriodMs = 20;
    private const int OutputRate = 48000;
    private const int OutputChannels = 2;
    private const int ChunkFrames = OutputRate * PeriodMs / 1000; // 960

    public FilePcmPump(object streamLock, ManualResetEventSlim gate, Func<bool> shouldPlay, bool loop)
    {
        _streamLock = streamLock;
        _gate = gate;
        _shouldPlay = shouldPlay;
        _loop = loop;
        // The mixer slot is held for the object's whole life and released only in Dispose.
        _mixerId = FileAudioMixer.Instance.Register();
    }

    /// <summary>混音源标识。</summary>
    public int MixerId => _mixerId;

    /// <summary>文件音量 0-100</summary>
    public int Volume
    {
        get => _volume;
        set
        {
            // The value is forwarded to the mixer unchanged; nothing here clamps it.
            _volume = value;
            FileAudioMixer.Instance.SetVolume(_mixerId, value);
        }
    }

    /// <summary>已推送尚未送出的毫秒数</summary>
    public double QueuedMilliseconds =>
        FileAudioMixer.Instance.GetQueuedSamples(_mixerId) * 1000.0 / OutputRate;

    /// <summary>已送出（播放时钟）毫秒数 —— 进度条驱动用</summary>
    public double PresentedMilliseconds =>
        FileAudioMixer.Instance.GetPresentedFrames(_mixerId) * 1000.0 / OutputRate;

    /// <summary>最近 maxAgeMs 内混音器是否混入过本源。</summary>
    public bool IsConsumedRecently(int maxAgeMs) =>
        FileAudioMixer.Instance.WasMixedRecently(_mixerId, maxAgeMs);

    public void ResetPresented() => FileAudioMixer.Instance.ResetPresented(_mixerId);

    public void SetStream(WaveStream stream)
    {
        lock (_streamLock)
        {
            _stream = stream;
            // The old pipeline is dropped so that the next chunk is decoded from the new stream.
            _pipeline = null;
        }
    }

    public void Start()
    {
        // A thread that has already finished is discarded and replaced; a live one makes Start a
        // no-op.
        if (_thread is not null)
        {
            if (_thread.IsAlive)
            {
                return;
            }

            _thread = null;
        }

        _running = true;
        _thread = new Thread(PumpLoop)
        {
            IsBackground = true,
            Name = "FilePcmPump",
            Priority = ThreadPriority.AboveNormal,
        };
        _thread.Start();
    }

    public void Flush()
    {
        lock (_streamLock)
        {
            FileAudioMixer.Instance.Flush(_mixerId);
            _pipeline = null;
        }
    }

    /// <summary>
    /// 标记是否驱动混音器输出（请求播放 / 停止）。
    ///
    /// 停止时按尚未送出的排队量回退流位置，下次播放从实际听到的位置继续。
    /// </summary>
    public void SetPlaying(bool playing)
    {
        if (playing)
        {
            FileAudioMixer.Instance.SetPlaying(_mixerId, true);
            return;
        }

        lock (_streamLock)
        {
            // The queue size is read before output is switched off, and the stream is moved back
            // by exactly that amount so playback resumes at what was last sent.
            var queued = FileAudioMixer.Instance.GetQueuedSamples(_mixerId);
            FileAudioMixer.Instance.SetPlaying(_mixerId, false);
            SeekBackUnlocked(queued);
            _pipeline = null; // 下次播放重建解码链
        }
    }

    public void Stop()
    {
        _running = false;
        try
        {
            // Setting the gate wakes a pump blocked in Wait so that it can see the cleared flag;
            // the try covers a gate that has already been disposed.
            _gate.Set();
        }
        catch
        {
        }

        if (_thread is not null)
        {
            // On timeout the stream, the pipeline and the mixer state are all left as they are,
            // and the live thread keeps Start from spawning another pump.
            if (!_thread.Join(4000))
            {
                FileLogger.Warn("FilePcmPump 线程 4s 内未退出，保留引用并放弃本次清理");
                return;
            }

            _thread = null;
        }

        lock (_streamLock)
        {
            _stream = null;
            _pipeline = null;
        }

        FileAudioMixer.Instance.SetPlaying(_mixerId, false);
        FileAudioMixer.Instance.Flush(_mixerId);
    }

    public void Dispose()
    {
        Stop();
        FileAudioMixer.Instance.Unregister(_mixerId);
    }

    private void PumpLoop()
    {
        while (_running)
        {
            try
            {
                _gate.Wait();
            }
            catch (ObjectDisposedException)
            {
                break;
            }

            if (!_running)
            {
                break;
            }

            if (!_shouldPlay())
            {
                Thread.Sleep(PeriodMs);
                continue;
            }

            // 背压：队列已够 3 个块就交出时间片，避免无界累积
            if (FileAudioMixer.Instance.GetQueuedSamples(_mixerId) >= ChunkFrames * 3)
            {
                Thread.Sleep(5);
                continue;
            }

            try
            {
                if (!PumpOnce())
                {
                    Thread.Sleep(PeriodMs);
                }
            }
            catch
            {
                Thread.Sleep(PeriodMs);
            }
        }
    }

    private bool PumpOnce()
    {
        if (!_shouldPlay())
        {
            return false;
        }

        lock (_streamLock)
        {
            if (_stream is null)
            {
                return false;
            }

            _pipeline ??= BuildPipeline(_stream);

            // The channel count comes from the decoded source, not the output: a six-channel file
            // reads 960 × 6 = 5760 floats per chunk.
            var channels = Math.Max(1, _pipeline.WaveFormat.Channels);
            var sampleCount = ChunkFrames * channels;
            if (_floatBuf.Length < sampleCount)
            {
                _floatBuf = new float[sampleCount];
            }

            var read = _pipeline.Read(_floatBuf, 0, sampleCount);
            if (read <= 0)
            {
                if (!_loop)
                {
                    // 不循环：读尽即停止驱动输出
                    FileAudioMixer.Instance.SetPlaying(_mixerId, false);
                    return false;
                }

                // 循环：回到开头重建解码链
                try
                {
                    // If the rewind throws, the chunk is dropped; the pipeline is unchanged, so
                    // the next call reaches end of stream again and retries the rewind.
                    _stream.Position = 0;
                }
                catch
                {
                    return false;
                }

                _pipeline = BuildPipeline(_stream);
                channels = Math.Max(1, _pipeline.WaveFormat.Channels);
                sampleCount = ChunkFrames * channels;
                if (_floatBuf.Length < sampleCount)
                {
                    _floatBuf = new float[sampleCount];
                }

                read = _pipeline.Read(_floatBuf, 0, sampleCount);
                if (read <= 0)
                {
                    return false;
                }
            }

            // read counts interleaved samples, so dividing by the channel count gives frames.
            var frames = read / channels;
            if (frames <= 0)
            {
                return false;
            }

            var outCount = frames * OutputChannels;
            if (_pcm16.Length < outCount)
            {
                _pcm16 = new short[outCount];
            }

            ToStereoInt16(_floatBuf, frames, channels, _pcm16);
            FileAudioMixer.Instance.PushPcm16(_mixerId, _pcm16, outCount,
                OutputRate, OutputChannels);
            return true;
        }
    }

    private static ISampleProvider BuildPipeline(WaveStream stream)
    {
        ISampleProvider provider = stream.ToSampleProvider();

        if (provider.WaveFormat.SampleRate != OutputRate)
        {
            provider = new SincResamplingSampleProvider(provider, OutputRate);
        }

        return provider;
    }

    /// <summary>
    /// Mono is copied to both sides; with more than two channels, only the first two are kept.
    /// </summary>
    private static void ToStereoInt16(float[] src, int frames, int srcCh, short[] dst)
    {
        if (srcCh <= 1)
        {
            for (var f = 0; f < frames; f++)
            {
                var s = FloatToInt16(src[f]);
                dst[f * 2] = s;
                dst[f * 2 + 1] = s;
            }

            return;
        }

        for (var f = 0; f < frames; f++)
        {
            var i = f * srcCh;
            dst[f * 2] = FloatToInt16(src[i]);
            dst[f * 2 + 1] = FloatToInt16(src[i + 1]);
        }
    }

    private static short FloatToInt16(float f)
    {
        if (f > 1f)
        {
            f = 1f;
        }
        else if (f < -1f)
        {
            f = -1f;
        }

        // Samples are clamped to ±1, scaled by 32767 and rounded. 0.5 becomes 16384 because
        // 16383.5 rounds to even, and −1 becomes −32767.
        var v = (int)Math.Round(f * 32767.0);
        return v > 32767 ? (short)32767 : v < -32768 ? (short)-32768 : (short)v;
    }

    private void SeekBackUnlocked(int queuedSamples)
    {
        if (_stream is null || queuedSamples <= 0)
        {
            return;
        }

        try
        {
            // Example: 2880 queued samples × 10,000,000 ticks/s ÷ 48000 = 600,000 ticks, which is
            // 60 ms. The product is computed in long because TicksPerSecond is long. The target is
            // clamped at zero, and any seek error is ignored.
            var backTicks = queuedSamples * TimeSpan.TicksPerSecond / OutputRate;
            var target = _stream.CurrentTime - TimeSpan.FromTicks(backTicks);
            _stream.CurrentTime = target < TimeSpan.Zero ? TimeSpan.Zero : target;
        }
        catch
        {
        }
    }

    /// <summary>基于 NAudio WdlResampler 的重采样器。</summary>
    private sealed class SincResamplingSampleProvider : ISampleProvider
    {
        private readonly ISampleProvider _source;
        private readonly WdlResampler _resampler;
        private readonly int _channels;

        public SincResamplingSampleProvider(ISampleProvider source, int newSampleRate)
        {
            _source = source;
            _channels = Math.Max(1, source.WaveFormat.Channels);
            WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(newSampleRate, _channels);
            _resampler = new WdlResampler();
            _resampler.SetMode(true, 1, true, 64, 32);
            _resampler.SetFilterParms(0.693f, 0.707f);
            // Feed mode false makes the resampler output-driven, so ResamplePrepare reports how
            // many input frames a requested number of output frames needs.
            _resampler.SetFeedMode(false);
            _resampler.SetRates(source.WaveFormat.SampleRate, newSampleRate);
        }

        public WaveFormat WaveFormat { get; }

        public int Read(float[] buffer, int offset, int count)
        {
            // count is in samples, so it is turned into frames. The source is read straight into
            // the resampler's input buffer, and the frames produced are turned back into samples.
            // A short source read passes fewer input frames on, so fewer output frames may come
            // back.
            var wanted = count / _channels;
            var needed = _resampler.ResamplePrepare(wanted, _channels, out var inBuffer, out var inBufferOffset);
            var available = _source.Read(inBuffer, inBufferOffset, needed * _channels) / _channels;
            var outputSamples = _resampler.ResampleOut(buffer, offset, available, wanted, _channels);
            return outputSamples * _channels;
        }
    }
}
