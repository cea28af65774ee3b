/*
 * Runs the CDN push worker as a real child process and checks CdnPusherProcess and LocalCdnPusher
 * from the parent side. Status and error callbacks go into blocking queues, so a test can wait up
 * to 10 s for the next event in order. The worker's command line is built from the entry assembly,
 * so every start goes through AsWorkerHost, which points it at this test assembly for the length
 * of the call. The cases cover a full start, frame and stop run, a killed worker, and generation
 * numbers across a restart.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using FenlaRex.Services;
using liteav;
using Xunit;

namespace FenlaRex.Tests;

/// <summary>CDN 推流子进程：父进程客户端与 worker 经两条命名管道按程序自己的拼接方式对接。</summary>
public class CdnPusherProcessTests
{
    private readonly BlockingCollection<V2TXLivePushStatus> _statuses = new();
    private readonly BlockingCollection<(V2TXLiveCode Code, string Message)> _errors = new();

    // 子进程命令行 = 当前宿主（dotnet）+ 入口程序集；让入口程序集指向本测试程序集（其 Main 像 App 一样路由 --cdn-worker）
    private static T AsWorkerHost<T>(Func<T> start)
    {
        var previous = Assembly.GetEntryAssembly();
        Assembly.SetEntryAssembly(typeof(CdnPusherProcessTests).Assembly);
        // The previous entry assembly is restored in finally, so later code sees the usual one
        // even if the start throws.
        try { return start(); }
        finally { Assembly.SetEntryAssembly(previous); }
    }

    private CdnPusherProcess StartWorker() => AsWorkerHost(() =>
        new CdnPusherProcess((status, _) => _statuses.Add(status), (code, msg) => _errors.Add((code, msg)), _ => { }));

    private V2TXLivePushStatus NextStatus()
    {
        Assert.True(_statuses.TryTake(out var status, 10000), "未收到推流状态");
        return status;
    }

    [Fact]
    public void Worker_pushes_queued_frames_between_start_and_stop()
    {
        using var worker = StartWorker();
        Assert.NotEqual(0, worker.ProcessId);

        // 25 fps with bitrate 3000 and minimum 1200 keeps fps within 1..60 and the minimum at or
        // below the bitrate, which the pusher stub's setVideoQuality requires; a result of 0 means
        // success.
        Assert.Equal(0, worker.Initialize((int)V2TXLiveVideoResolution.V2TXLiveVideoResolution1920x1080,
            (int)V2TXLiveVideoResolutionMode.V2TXLiveVideoResolutionModeLandscape, 25, 3000, 1200));
        // The URL has an rtmp scheme, a host and a non-empty path, which are the three things the
        // stub's startPush checks.
        Assert.Equal(0, worker.Start("rtmp://127.0.0.1/live/1001"));
        Assert.Equal(V2TXLivePushStatus.V2TXLivePushStatusConnecting, NextStatus());

        // 1920*1080*3/2 = 3110400 bytes is one I420 frame, the exact length the stub demands; pcm
        // is 960 stereo PCM16 frames, 3840 bytes, or 10 ms at 48 kHz.
        var i420 = new byte[1920 * 1080 * 3 / 2];
        var pcm = new byte[960 * 2 * 2];
        // The buffers are pinned because only their addresses are handed to QueueAudio and
        // QueueVideo, and they are freed only after each frame has been seen to arrive.
        var video = GCHandle.Alloc(i420, GCHandleType.Pinned);
        var audio = GCHandle.Alloc(pcm, GCHandleType.Pinned);
        try
        {
            for (int i = 1; i <= 3; i++)
            {
                worker.QueueAudio(audio.AddrOfPinnedObject(), pcm.Length, 48000, 2);
                worker.QueueVideo(video.AddrOfPinnedObject(), i420.Length, 1920, 1080);
                // Waiting for the counter to reach i before queuing the next frame makes each of
                // the three frames observable on its own.
                Assert.True(SpinWait.SpinUntil(() => worker.SentVideoFrames == i, 10000), $"第 {i} 帧未送达");
            }
        }
        finally { video.Free(); audio.Free(); }
        // ConnectSuccess is raised by the first frame, so it has been waiting behind Connecting
        // and is read only now.
        Assert.Equal(V2TXLivePushStatus.V2TXLivePushStatusConnectSuccess, NextStatus());

        Assert.Equal(0, worker.SetVideoPaused(true));
        Assert.Equal(0, worker.Stop());
        Assert.Equal(V2TXLivePushStatus.V2TXLivePushStatusDisconnected, NextStatus());
        Assert.Empty(_errors);
    }

    [Fact]
    public void Worker_that_dies_is_reported_as_a_local_fault()
    {
        using var worker = StartWorker();
        Process.GetProcessById(worker.ProcessId).Kill();

        // Killing the worker must show up as an error callback with FAILED and a message starting
        // with LocalFaultPrefix.
        Assert.True(_errors.TryTake(out var error, 10000), "子进程退出未报故障");
        Assert.Equal(V2TXLiveCode.V2TXLIVE_ERROR_FAILED, error.Code);
        Assert.StartsWith(CdnPusherProcess.LocalFaultPrefix, error.Message);
        var pcm = GCHandle.Alloc(new byte[4], GCHandleType.Pinned);
        // A write after the worker has died throws IOException rather than being dropped silently.
        try { Assert.Throws<IOException>(() => worker.QueueAudio(pcm.AddrOfPinnedObject(), 4, 48000, 2)); }
        finally { pcm.Free(); }
    }

    [Fact]
    public void LocalCdnPusher_forwards_only_the_current_workers_status_tagged_with_its_generation()
    {
        using var pusher = new LocalCdnPusher();
        var statuses = new BlockingCollection<(long Generation, V2TXLivePushStatus Status)>();
        pusher.StatusChanged += (generation, status, _) => statuses.Add((generation, status));
        const string url = "rtmp://127.0.0.1/live/room_20002";

        // StartAsync also launches a worker process, so it too runs inside AsWorkerHost.
        Assert.Equal(0, AsWorkerHost(() => pusher.StartAsync(url).GetAwaiter().GetResult()));
        Assert.True(pusher.IsPushing);
        Assert.True(statuses.TryTake(out var first, 10000));
        Assert.Equal((1L, V2TXLivePushStatus.V2TXLivePushStatusConnecting), first);

        // 轻量重启：停掉的旧一代（其"已断开"不再转发），新一代代号加一
        pusher.Stop();
        // Stop clears IsPushing and empties Url, and the next start sets Url back to the same
        // address.
        Assert.False(pusher.IsPushing);
        Assert.Equal("", pusher.Url);
        Assert.Equal(0, AsWorkerHost(() => pusher.StartAsync(url).GetAwaiter().GetResult()));
        Assert.Equal(url, pusher.Url);
        Assert.True(statuses.TryTake(out var second, 10000));
        // Taking generation 2's Connecting right after generation 1's Connecting shows that the
        // old worker's Disconnected never reached the handler.
        Assert.Equal((2L, V2TXLivePushStatus.V2TXLivePushStatusConnecting), second);

        var i420 = new byte[1920 * 1080 * 3 / 2];
        var video = GCHandle.Alloc(i420, GCHandleType.Pinned);
        // One composed 1920x1080 I420 frame is enough to draw the new worker's ConnectSuccess,
        // tagged with generation 2.
        try { pusher.OnComposedI420(video.AddrOfPinnedObject(), i420.Length, 1920, 1080, 40); }
        finally { video.Free(); }
        Assert.True(statuses.TryTake(out var third, 10000));
        Assert.Equal((2L, V2TXLivePushStatus.V2TXLivePushStatusConnectSuccess), third);
    }
}
