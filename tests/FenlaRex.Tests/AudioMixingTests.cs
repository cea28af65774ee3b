/*
 * Drives AudioLevelMonitor's TRTC audio callbacks and checks what ends up in PCM16 buffers. Remote
 * guest audio from onPlayAudioFrame is queued in a CoHostAudioMixer, and MixIntoPcm later adds it
 * into a host frame. File audio pushed into a FileAudioMixer is added in place into the frame
 * given to onLocalProcessedAudioFrame. The helpers build frames from short samples and read them
 * back as shorts, so every expected value is a plain sample number. The cases cover muting,
 * per-file volume, saturation at the 16-bit limits, and resampling between 16 kHz and 48 kHz.
 */
using System.Runtime.InteropServices;
using FenlaRex.Services;
using trtc;
using Xunit;

namespace FenlaRex.Tests;

/// <summary>AudioLevelMonitor 把 TRTC 音频帧交给连麦混音器与文件混音器的混音规则。</summary>
public class AudioMixingTests
{
    /// <summary>
    /// Packs the samples into the frame's byte array in native byte order, and length counts bytes,
    /// so 480 mono samples give a length of 960.
    /// </summary>
    private static TRTCAudioFrame Frame(uint sampleRate, uint channels, params short[] samples)
    {
        var data = MemoryMarshal.AsBytes(samples.AsSpan()).ToArray();
        return new TRTCAudioFrame { data = data, length = (uint)data.Length, sampleRate = sampleRate, channel = channels };
    }

    private static short[] Samples(byte[] data) => MemoryMarshal.Cast<byte, short>(data).ToArray();

    private static short[] Fill(int count, short value) => Enumerable.Repeat(value, count).ToArray();

    /// <summary>
    /// Builds stereo frames with left samples at even indices and right samples at odd ones, so
    /// Interleave(480, a, b) yields 960 samples.
    /// </summary>
    private static short[] Interleave(int frames, short left, short right) =>
        Enumerable.Range(0, frames * 2).Select(i => i % 2 == 0 ? left : right).ToArray();

    [Fact]
    public void GuestAudioFromTrtcIsAddedToBothChannelsOfTheHostFrame()
    {
        var mixer = new CoHostAudioMixer();
        var monitor = new AudioLevelMonitor { CoHostMixer = mixer };
        // 480 mono samples at 48 kHz are 10 ms of guest audio, which is the same span as the
        // 480-frame stereo host buffer below.
        monitor.onPlayAudioFrame(Frame(48000, 1, Fill(480, 1000)), "guest");

        var host = Frame(48000, 2, Fill(960, 200)).data;
        mixer.MixIntoPcm(host, host.Length, 48000, 2);

        var mixed = Samples(host);
        Assert.Equal(480, mixer.LastMixedSamples);
        // Mono guest audio must reach the left and right channels equally, and the range below
        // accepts a guest contribution of 800 to 1250 on top of the host's 200.
        Assert.All(Enumerable.Range(0, 480), i => Assert.Equal(mixed[2 * i], mixed[2 * i + 1]));
        Assert.All(mixed, s => Assert.InRange(s, 200 + 800, 200 + 1250));
    }

    [Fact]
    public void MutedGuestIsLeftOutAndLoudMixSaturates()
    {
        var mixer = new CoHostAudioMixer();
        var monitor = new AudioLevelMonitor { CoHostMixer = mixer };
        mixer.SetMuted("muted", true);
        monitor.onPlayAudioFrame(Frame(48000, 1, Fill(480, 5000)), "muted");

        var host = Frame(48000, 2, Fill(960, 100)).data;
        mixer.MixIntoPcm(host, host.Length, 48000, 2);
        // The muted guest's frame is left out, so every host sample stays at 100.
        Assert.All(Samples(host), s => Assert.Equal(100, s));

        // 16 kHz 立体声远端帧按 48 kHz 重采样进环，整帧填满主播 10 ms 帧
        monitor.onPlayAudioFrame(Frame(16000, 2, Interleave(160, 30000, 30000)), "loud");
        // This host frame has 30000 on the left and -30000 on the right, so the same guest value
        // pushes one side toward the upper limit and lifts the other from the bottom.
        var loud = Frame(48000, 2, Interleave(480, 30000, -30000)).data;
        mixer.MixIntoPcm(loud, loud.Length, 48000, 2);

        var mixed = Samples(loud);
        Assert.Equal(480, mixer.LastMixedSamples);
        // Index 480 is the left sample of frame 240 and 481 is its right partner. The right check
        // passes only if the added guest value exceeds 30000, so the left sum must clip at
        // short.MaxValue instead of wrapping negative.
        Assert.Equal(short.MaxValue, mixed[480]);   // 30000 + 嘉宾 ≈31900：饱和而不回绕
        Assert.True(mixed[481] > 0);                // -30000 + 同一嘉宾值
    }

    [Fact]
    public void FileAudioIsMixedIntoThePublishedFrameAtItsVolume()
    {
        var files = new FileAudioMixer();
        var monitor = new AudioLevelMonitor { FileMixer = files };
        int half = files.Register(), loud = files.Register();
        files.SetPlaying(half, true);
        files.SetPlaying(loud, true);
        files.SetVolume(half, 50);
        files.SetVolume(loud, 500); // 超过上限按 200% 计
        // Each push is 960 samples, one 10 ms stereo frame at 48 kHz. After scaling, half adds
        // 1000 left and -1000 right, and loud adds 20000 left and 0 right.
        files.PushPcm16(half, Interleave(480, 2000, -2000), 960, 48000, 2);
        files.PushPcm16(loud, Interleave(480, 10000, 0), 960, 48000, 2);

        var published = Frame(48000, 2, Interleave(480, 20000, 100));
        monitor.onLocalProcessedAudioFrame(published);

        var mixed = Samples(published.data);
        Assert.Equal(short.MaxValue, mixed[0]);       // 20000 + 1000 + 20000 饱和
        // Right channel: 100 from the published frame, -1000 from half and 0 from loud give -900.
        Assert.Equal(100 - 1000, mixed[1]);
        // A single 480-frame publish drains all 960 queued samples of half.
        Assert.Equal(0, files.GetQueuedSamples(half));

        // 已取空的文件音频不再改动下一帧
        var next = Frame(48000, 2, Interleave(480, 7, 7));
        monitor.onLocalProcessedAudioFrame(next);
        Assert.All(Samples(next.data), s => Assert.Equal(7, s));

        // 16 kHz 的发布帧：环内 10 ms（480 帧）按时间落到 160 帧，不慢放、不丢后段
        files.PushPcm16(half, Enumerable.Range(0, 960).Select(i => (short)(i / 2 * 2)).ToArray(), 960, 48000, 2);
        var narrow = Frame(16000, 2, new short[320]);
        monitor.onLocalProcessedAudioFrame(narrow);
        var resampled = Samples(narrow.data);
        // Output frame d at 16 kHz maps to input frame 3d, whose scaled value is 3d, and the slack
        // of 2 allows for interpolation.
        Assert.All(Enumerable.Range(0, 160), d => Assert.InRange(resampled[2 * d], 3 * d, 3 * d + 2));
    }
}
