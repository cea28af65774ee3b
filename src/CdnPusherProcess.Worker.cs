/*
 * Runs both ends of the out-of-process RTMP pusher. On the parent side, the "CdnFrameSender"
 * thread drains queued frames from the parent's audio queue and its single latest-video slot. On
 * the child side, TryRunWorker starts the worker, which connects a command pipe and an events pipe
 * and sends a handshake. It then answers each command with one int result code. Pusher callbacks
 * travel back separately as (kind, code, message) records on the events pipe.
 */
using System.IO;
using System.IO.Pipes;
using System.Text;
using liteav;

namespace FenlaRex.Services;

/// <summary>
/// CdnPusherProcess 的另一半：父进程侧的帧发送线程，以及子进程侧（<c>--cdn-worker &lt;pipe&gt;</c>）的 worker，
/// 后者连接两条管道、握手后逐条执行命令并回结果，推流状态 / 错误 / 告警经事件管道回报。
/// 本文件不依赖 WPF：App 启动与测试宿主都经 <see cref="TryRunWorker"/> 进入 worker。
/// </summary>
internal sealed partial class CdnPusherProcess
{
    public int Stop() => Call(Command.Stop);

    /// <summary>
    /// The flags are read with Volatile.Read so the sender loop sees the latest values without
    /// taking _queueSync.
    /// </summary>
    private bool Running => Volatile.Read(ref _disposed) == 0 && Volatile.Read(ref _faulted) == 0;

    /// <summary>"CdnFrameSender" 线程：音频按序先发，再发最新一帧视频；缓冲用完归还 FramePool。</summary>
    private void SendQueuedFrames()
    {
        try
        {
            // Each wake-up drains everything that is queued. Running is checked after WaitOne, so
            // a signal that arrives after dispose or a fault ends the thread instead of sending.
            while (_frameReady.WaitOne() && Running)
            {
                // This loop ends when TakeQueuedFrame gives null: no audio is left, the video slot
                // is empty, or the pusher is no longer running.
                while (TakeQueuedFrame() is { } frame)
                {
                    // The finally returns the pooled buffer even when the send throws, so a failed
                    // frame does not leak a buffer.
                    try { SendQueuedFrame(frame); }
                    finally { FramePool.Return(frame.Data); }
                }
            }
        }
        catch (Exception) when (!Running)
        {
            // Call 已按故障处理（通知 + 回收子进程），发送线程直接退出
        }
    }

    private QueuedFrame? TakeQueuedFrame()
    {
        lock (_queueSync)
        {
            // Once not running, frames still queued are left unsent.
            if (!Running) return null;
            // Audio is dequeued in FIFO order and always ahead of video, so a video frame goes out
            // only when no audio is waiting.
            if (_audioQueue.Count > 0) return _audioQueue.Dequeue();
            // There is only one video slot. Taking the frame clears it, so the same frame is never
            // sent twice and only the newest one is sent.
            var video = _latestVideo;
            _latestVideo = null;
            return video;
        }
    }

    private unsafe void SendQueuedFrame(QueuedFrame frame)
    {
        // fixed pins the managed array, so the pointer handed to SendAudio/SendVideo stays valid
        // during the call.
        fixed (byte* data = frame.Data)
        {
            // Only a video send that returns V2TXLIVE_OK is counted in _sentVideoFrames. Audio
            // results are ignored.
            if (frame.Audio) SendAudio((IntPtr)data, frame.Length, frame.A, frame.B);
            else if (SendVideo((IntPtr)data, frame.Length, frame.A, frame.B) == (int)V2TXLiveCode.V2TXLIVE_OK)
                Interlocked.Increment(ref _sentVideoFrames);
        }
    }

    /// <summary>启动参数为 <c>--cdn-worker &lt;pipe&gt;</c> 时运行 worker 直到父进程关闭管道，返回 true 与退出码。</summary>
    internal static bool TryRunWorker(string[] args, out int exitCode)
    {
        exitCode = 0;
        // Returns false unless the arguments are WorkerArgument followed by a pipe name; for
        // example, ["--cdn-worker"] alone gives false and the normal app starts.
        if (args.Length < 2 || args[0] != WorkerArgument) return false;
        // Any failure still returns true with exit code 1, so the caller does not go on to start
        // the UI in a worker process.
        try { exitCode = RunWorker(args[1]); }
        catch (Exception) { exitCode = 1; } // 连不上父进程的管道（父进程已退出）：直接结束
        return true;
    }

    private static int RunWorker(string pipeName)
    {
        // The command pipe is duplex (commands in, results out) and the events pipe, named
        // pipeName + "-events", is write-only. CurrentUserOnly limits both to the same user
        // account.
        using var commands = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.CurrentUserOnly);
        using var events = new NamedPipeClientStream(".", pipeName + "-events", PipeDirection.Out, PipeOptions.CurrentUserOnly);
        // Each Connect waits up to 10000 ms. A timeout throws to TryRunWorker, which exits with
        // code 1.
        commands.Connect(10000);
        events.Connect(10000);
        // leaveOpen is true, so disposing the reader and writer leaves the pipe to its own using.
        // UTF-8 keeps the length-prefixed strings compatible with the parent's BinaryWriter.
        using var reader = new BinaryReader(commands, Encoding.UTF8, true);
        using var writer = new BinaryWriter(commands, Encoding.UTF8, true);
        var observer = new WorkerEvents(events);
        using var video = new PinnedFramePool(MaxVideoBytes, 2);
        using var audio = new PinnedFramePool(MaxAudioBytes, 2);
        using var pusher = new V2TXLivePusher(observer);
        // Handshake: an int protocol version, then this process's id, flushed before the first
        // command is read so the parent can check both.
        writer.Write(ProtocolVersion); writer.Write(Environment.ProcessId); writer.Flush();
        try
        {
            while (true)
            {
                Command command;
                // EndOfStreamException here means the parent closed the pipe between commands,
                // which is a normal exit with code 0.
                try { command = (Command)reader.ReadInt32(); }
                catch (EndOfStreamException) { return 0; } // 父进程关闭命令管道：正常退出
                // Every command gets exactly one int reply, written only after Serve has consumed
                // all of its argument bytes, which keeps requests and replies in lockstep.
                writer.Write((int)Serve(command, reader, pusher, video, audio));
                writer.Flush();
            }
        }
        catch (Exception ex)
        {
            // Any other failure, such as an unknown command or a pipe broken mid-command, is
            // reported as an error event, and the process exits with code 1.
            observer.onError(V2TXLiveCode.V2TXLIVE_ERROR_FAILED, "RTMP 编码子进程异常: " + ex.Message);
            return 1;
        }
        finally { pusher.stopPush(); }
    }

    /// <summary>
    /// Arguments are read in the exact order the parent writes them. Changing a field order here
    /// needs the same change on the parent side.
    /// </summary>
    private static V2TXLiveCode Serve(Command command, BinaryReader r, V2TXLivePusher pusher, PinnedFramePool video, PinnedFramePool audio)
    {
        switch (command)
        {
            case Command.Initialize:
            {
                // Initialize carries five values: resolution and mode as int, then fps, bitrate
                // and minimum bitrate as uint.
                var param = new V2TXLiveVideoEncoderParam
                {
                    videoResolution = (V2TXLiveVideoResolution)r.ReadInt32(),
                    videoResolutionMode = (V2TXLiveVideoResolutionMode)r.ReadInt32(),
                    videoFps = r.ReadUInt32(),
                    videoBitrate = r.ReadUInt32(),
                    minVideoBitrate = r.ReadUInt32(),
                };
                var code = pusher.setVideoQuality(param);
                // If the quality setting fails, custom capture is not enabled and that code is
                // returned.
                if (code != V2TXLiveCode.V2TXLIVE_OK) return code;
                pusher.enableCustomVideoCapture(true);
                // The result of enabling video capture is ignored; the reply is the audio-capture
                // result.
                return pusher.enableCustomAudioCapture(true);
            }
            case Command.Start:
                return pusher.startPush(r.ReadString());
            case Command.Video:
            {
                // Width, height and byte length come first, then length payload bytes, which
                // video.Read places in a pooled buffer.
                int width = r.ReadInt32(), height = r.ReadInt32(), length = r.ReadInt32();
                var frame = new V2TXLiveVideoFrame { width = width, height = height, length = length, data = video.Read(r, length) };
                return pusher.sendCustomVideoFrame(frame);
            }
            case Command.Audio:
            {
                int rate = r.ReadInt32(), channels = r.ReadInt32(), length = r.ReadInt32();
                var frame = new V2TXLiveAudioFrame { sampleRate = rate, channel = channels, length = length, data = audio.Read(r, length) };
                return pusher.sendCustomAudioFrame(frame);
            }
            case Command.PauseVideo:
                // true pauses video and false resumes it.
                return r.ReadBoolean() ? pusher.pauseVideo() : pusher.resumeVideo();
            case Command.Stop:
                return pusher.stopPush();
            default:
                // An unknown command throws; RunWorker turns this into an error event and exit
                // code 1.
                throw new InvalidDataException("未知的 RTMP 编码命令 " + (int)command);
        }
    }

    /// <summary>推流器回调 → 事件管道（kind, code, message）；父进程已关闭管道时丢弃。</summary>
    private sealed class WorkerEvents : V2TXLivePusherObserver
    {
        /// <summary>
        /// Serializes Send, so records from concurrent callbacks never interleave on the pipe.
        /// </summary>
        private readonly object _sync = new();
        private readonly BinaryWriter _writer;

        /// <summary>
        /// leaveOpen is true: the events stream belongs to RunWorker's using.
        /// </summary>
        public WorkerEvents(Stream pipe) => _writer = new BinaryWriter(pipe, Encoding.UTF8, true);

        public void onError(V2TXLiveCode code, string msg) => Send(EventKind.Error, (int)code, msg);
        public void onWarning(int code, string msg) => Send(EventKind.Warning, code, msg);
        public void onPushStatusUpdate(V2TXLivePushStatus status, string msg) => Send(EventKind.Status, (int)status, msg);

        private void Send(EventKind kind, int code, string? message)
        {
            lock (_sync)
            {
                try
                {
                    // Record layout is int kind, int code, then a length-prefixed UTF-8 string. A
                    // null message is written as "".
                    _writer.Write((int)kind); _writer.Write(code); _writer.Write(message ?? "");
                    _writer.Flush();
                }
                catch (Exception ex) when (ex is IOException or ObjectDisposedException) { }
            }
        }
    }
}
