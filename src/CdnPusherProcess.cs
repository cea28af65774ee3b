/*
 * Runs RTMP/SRT pushing in a child copy of the current executable and drives it over two named
 * pipes. The constructor starts the child, waits for both pipes to connect, checks a version and
 * process-id handshake, and then starts a thread that turns worker events into the status, error
 * and warning callbacks. Commands are synchronous request/reply calls serialized by _ioSync within
 * a 4 s budget. Frames can also be queued, with audio kept in order and only the newest video
 * kept, for a sender thread started by a successful Start. Any I/O failure or timeout goes through
 * Fault, which closes the command pipe and then reports and disposes on the thread pool, killing
 * the child.
 */
using System.Buffers;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using liteav;
using FenlaRex.Diagnostics;

namespace FenlaRex.Services;

/// <summary>
/// CDN 推流隔离进程客户端。
/// 将 RTMP/SRT 的同步编码与网络发送限制在短寿命 worker 进程内；该进程对象被异常拖住时可以被 Kill。
/// </summary>
internal sealed partial class CdnPusherProcess : IDisposable
{
    /// <summary>
    /// The child receives this argument followed by the pipe name, after the entry assembly path
    /// when hosted by dotnet.
    /// </summary>
    internal const string WorkerArgument = "--cdn-worker";
    internal const string LocalFaultPrefix = "RTMP 编码子进程故障: ";
    /// <summary>
    /// Caps work out to 1920*1080*3*2 = 12,441,600 video bytes and 48000*4 = 192,000 audio bytes;
    /// RpcTimeoutMs covers both waiting for the lock and waiting for the reply.
    /// </summary>
    private const int ProtocolVersion = 1, RpcTimeoutMs = 4000, MaxVideoBytes = 1920 * 1080 * 3 * 2, MaxAudioBytes = 48000 * 4;
    // 音频队列仍未排空时超过此深度即告警（早于深度 8 时的故障处理）。
    private const int AudioQueueWarnDepth = 5;
    /// <summary>
    /// The pool is static and shared by every instance, holding arrays up to the video cap with 8
    /// per bucket; rented arrays may be longer than requested, so frames carry their own Length.
    /// </summary>
    private static readonly ArrayPool<byte> FramePool = ArrayPool<byte>.Create(MaxVideoBytes, 8);
    private readonly object _ioSync = new object(), _disposeSync = new object();
    private readonly NamedPipeServerStream _commands, _events; private readonly Process _process; private readonly BinaryReader _reader; private readonly BinaryWriter _writer;
    private readonly Action<V2TXLivePushStatus, string> _onStatus; private readonly Action<V2TXLiveCode, string> _onError; private readonly Action<string> _onWarning;
    /// <summary>
    /// _disposed and _faulted are ints so they can be set with Interlocked; _reaped becomes true
    /// only after a complete reap, which lets a failed Dispose be retried.
    /// </summary>
    private int _disposed, _faulted, _pid; private bool _reaped;
    private readonly object _queueSync; private readonly Queue<QueuedFrame> _audioQueue; private QueuedFrame? _latestVideo;
    private readonly AutoResetEvent _frameReady; private Thread? _sender; private int _sentVideoFrames; private bool _queueWarned;

    /// <summary>
    /// 发送队列中的帧。
    /// 音频按时间戳连续发送，随机丢帧会损坏音画同步和 AAC 编码，因此队列有限长但禁止随机丢弃；视频只保留最新帧。
    /// </summary>
    private sealed record QueuedFrame(byte[] Data, int Length, int A, int B, bool Audio);

    /// <summary>
    /// A ring of pinned buffers: each Read fills the next slot and returns its address, which stays
    /// valid until that slot comes round again count reads later.
    /// </summary>
    private sealed class PinnedFramePool : IDisposable
    {
        private readonly byte[][] _buffers; private readonly GCHandle[] _pins; private readonly int _maxLength; private int _next;
        public PinnedFramePool(int maxLength, int count) { _maxLength = maxLength; _buffers = new byte[count][]; _pins = new GCHandle[count]; }
        public IntPtr Read(BinaryReader reader, int length)
        {
            if (length <= 0 || length > _maxLength) throw new InvalidDataException("音视频帧超过上限");
            int index = _next; _next = (_next + 1) % _buffers.Length;
            // Slots only grow; an existing pin is freed before the larger replacement array is
            // pinned.
            if (_buffers[index] == null || _buffers[index].Length < length)
            {
                if (_pins[index].IsAllocated) _pins[index].Free();
                _buffers[index] = new byte[length];
                _pins[index] = GCHandle.Alloc(_buffers[index], GCHandleType.Pinned);
            }
            // BinaryReader.Read may return fewer bytes than asked, so this loops until the whole
            // frame arrives, and a zero read means the stream ended.
            for (int offset = 0; offset < length;)
            {
                int count = reader.Read(_buffers[index], offset, length - offset);
                if (count == 0) throw new EndOfStreamException();
                offset += count;
            }
            return _pins[index].AddrOfPinnedObject();
        }
        public void Dispose()
        {
            foreach (GCHandle gcHandle in _pins)
            {
                if (gcHandle.IsAllocated) gcHandle.Free();
            }
        }
    }

    public int ProcessId => _pid;

    public int SentVideoFrames => Volatile.Read(ref _sentVideoFrames);

    public CdnPusherProcess(Action<V2TXLivePushStatus, string> onStatus, Action<V2TXLiveCode, string> onError, Action<string> onWarning)
    {
        _onStatus = onStatus; _onError = onError; _onWarning = onWarning; _queueSync = new object(); _audioQueue = new Queue<QueuedFrame>(); _frameReady = new AutoResetEvent(false);
        // A fresh GUID gives each instance its own pipe pair; the events pipe uses the same name
        // plus "-events".
        string name = "IxranixCdn-" + Guid.NewGuid().ToString("N");
        _commands = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
        // 独立事件管道，仅用于推流状态回报。
        _events = new NamedPipeServerStream(name + "-events", PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
        // leaveOpen is true, so the pipe streams are closed only by Dispose or Fault.
        _reader = new BinaryReader(_commands, Encoding.UTF8, true); _writer = new BinaryWriter(_commands, Encoding.UTF8, true);
        _process = new Process { StartInfo = CreateStartInfo(name) };
        try
        {
            if (!_process.Start()) throw new IOException("无法启动 RTMP 编码子进程");
            // One 10 s budget covers both connections; on expiry the wait throws and the catch
            // below disposes the child.
            using var connectTimeout = new CancellationTokenSource(10000);
            Task.WhenAll(
                _commands.WaitForConnectionAsync(connectTimeout.Token),
                _events.WaitForConnectionAsync(connectTimeout.Token)).GetAwaiter().GetResult();
            // The same token closes the command pipe if the handshake read is still blocked when
            // the budget runs out, turning a hang into an exception.
            using var abort = connectTimeout.Token.Register(_commands.Dispose);
            int protocol = _reader.ReadInt32(); _pid = _reader.ReadInt32();
            // The reported id must equal the started process's id, so only our own child is
            // accepted as the peer.
            if (protocol != ProtocolVersion || _pid != _process.Id) throw new InvalidDataException("RTMP 子进程握手不匹配");
            new Thread(ReadEvents) { IsBackground = true, Name = "CdnWorkerEvents" }.Start();
        }
        catch { Dispose(); throw; }
    }

    private static ProcessStartInfo CreateStartInfo(string name)
    {
        // When the host is the dotnet launcher, the entry assembly path must come first so the
        // child runs this program.
        string host = Environment.ProcessPath ?? throw new IOException("无法定位当前程序");
        var info = new ProcessStartInfo(host) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = AppContext.BaseDirectory };
        if (string.Equals(Path.GetFileNameWithoutExtension(host), "dotnet", StringComparison.OrdinalIgnoreCase))
            info.ArgumentList.Add(System.Reflection.Assembly.GetEntryAssembly()!.Location);
        info.ArgumentList.Add(WorkerArgument); info.ArgumentList.Add(name); return info;
    }

    /// <summary>
    /// Payload order is resolution, mode, fps, bitrate, minBitrate; the worker must read the fields
    /// in the same order.
    /// </summary>
    public int Initialize(int resolution, int resolutionMode, uint fps, uint bitrate, uint minBitrate) => Call(Command.Initialize, w =>
    {
        w.Write(resolution); w.Write(resolutionMode); w.Write(fps); w.Write(bitrate); w.Write(minBitrate);
    });

    public int Start(string url)
    {
        // The sender thread is created only after an OK reply; CompareExchange lets only the first
        // successful Start run one, and later Thread objects are never started.
        int result = Call(Command.Start, w => w.Write(url));
        if (result == (int)V2TXLiveCode.V2TXLIVE_OK)
        {
            var sender = new Thread(SendQueuedFrames) { IsBackground = true, Name = "CdnFrameSender" };
            if (Interlocked.CompareExchange(ref _sender, sender, null) == null) sender.Start();
        }
        return result;
    }
    /// <summary>
    /// For audio the two frame integers are rate and channels; for video they are width and height.
    /// </summary>
    public void QueueAudio(IntPtr data, int length, int rate, int channels) => QueueFrame(data, length, rate, channels, true);
    public void QueueVideo(IntPtr data, int length, int width, int height) => QueueFrame(data, length, width, height, false);

    private void QueueFrame(IntPtr data, int length, int a, int b, bool audio)
    {
        if (data == IntPtr.Zero || length <= 0 || length > (audio ? MaxAudioBytes : MaxVideoBytes))
            throw new ArgumentException("帧长度无效");
        // Native data is copied right away into a pooled array, so the caller may reuse its buffer
        // once this returns.
        byte[] bytes = FramePool.Rent(length);
        Marshal.Copy(data, bytes, 0, length);
        var frame = new QueuedFrame(bytes, length, a, b, audio);
        bool queued = false;
        try
        {
            lock (_queueSync)
            {
                // The check is made under the same lock that Dispose drains with, so no frame is
                // enqueued after the drain.
                if (Volatile.Read(ref _disposed) != 0 || Volatile.Read(ref _faulted) != 0) throw new IOException("RTMP 编码子进程已停止");
                // With 8 audio frames waiting, the link counts as stalled: the frame is refused
                // and the worker is faulted. Example: depths 5 to 7 only warn, and depth 8 faults.
                if (audio && _audioQueue.Count >= 8)
                {
                    // 音频未能排出，推流链路已停滞，转入编码子进程故障处理。
                    var stall = new IOException($"RTMP 音频发送队列持续阻塞 depth={_audioQueue.Count} sent={_sentVideoFrames}");
                    Fault(stall);
                    throw stall;
                }
                if (audio && _audioQueue.Count >= AudioQueueWarnDepth)
                {
                    // 记录队列逼近上限，便于定位是"队列慢慢堆满"还是"偶发尖峰"；_queueWarned 限频到队列清空后才重置。
                    if (!_queueWarned)
                    {
                        _queueWarned = true;
                        FileLogger.Warn($"RTMP 音频队列逼近上限 depth={_audioQueue.Count}/8 " +
                            $"sent={_sentVideoFrames}（编码子进程消费变慢，若持续将触发自动恢复）");
                    }
                }
                else if (_audioQueue.Count == 0)
                {
                    _queueWarned = false;
                }
                // Only one video frame is held; a newer one drops the unsent older frame and
                // returns its buffer.
                if (audio) _audioQueue.Enqueue(frame); else { if (_latestVideo != null) FramePool.Return(_latestVideo.Data); _latestVideo = frame; }
                // AutoResetEvent merges repeated signals, so one wake may stand for several queued
                // frames.
                queued = true; _frameReady.Set();
            }
        }
        finally { if (!queued) FramePool.Return(bytes); }
    }

    public int SetVideoPaused(bool paused) => Call(Command.PauseVideo, w => w.Write(paused));

    /// <summary>
    /// This is a direct synchronous path: width, height and length precede the raw bytes read
    /// straight from native memory.
    /// </summary>
    public int SendVideo(IntPtr data, int length, int width, int height) => Call(Command.Video, w =>
    {
        w.Write(width); w.Write(height); w.Write(length); WriteNativeBytes(w, data, length);
    });

    public int SendAudio(IntPtr data, int length, int rate, int channels) => Call(Command.Audio, w =>
    {
        w.Write(rate); w.Write(channels); w.Write(length); WriteNativeBytes(w, data, length);
    });

    private unsafe static void WriteNativeBytes(BinaryWriter writer, IntPtr data, int length)
    {
        if (data == IntPtr.Zero || length <= 0) throw new ArgumentException("音视频帧为空");
        writer.Write(new ReadOnlySpan<byte>((void*)data, length));
    }

    private int Call(Command command, Action<BinaryWriter>? payload = null)
    {
        // The stopwatch counts time spent waiting for the lock, and a contention timeout is itself
        // treated as a fault.
        var stopwatch = Stopwatch.StartNew();
        if (!Monitor.TryEnter(_ioSync, RpcTimeoutMs))
        {
            var busy = new TimeoutException("RTMP 编码管道排队超时"); Fault(busy); throw busy;
        }
        try
        {
            if (Volatile.Read(ref _disposed) != 0 || Volatile.Read(ref _faulted) != 0) throw new IOException("RTMP 编码子进程已停止");
            // A one-element array gives the timer callback and this method a shared slot for
            // Interlocked.
            int[] rpcDone = new int[1];
            // The reply gets whatever budget remains, at least 1 ms; for example, 3,200 ms spent
            // waiting leaves 800 ms.
            int remaining = Math.Max(1, RpcTimeoutMs - (int)stopwatch.ElapsedMilliseconds);
            using var timeout = new CancellationTokenSource(remaining);
            // Whichever side sets rpcDone first wins. If the timer wins, Fault closes the pipe so
            // the blocked read throws; if a reply arrives just after, the check below still
            // rejects it.
            using var _ = timeout.Token.Register(() =>
            {
                if (Interlocked.CompareExchange(ref rpcDone[0], 1, 0) == 0)
                    Fault(new TimeoutException("RTMP 编码管道应答超时"));
            });
            _writer.Write((int)command); payload?.Invoke(_writer); _writer.Flush();
            int result = _reader.ReadInt32();
            if (Interlocked.CompareExchange(ref rpcDone[0], 1, 0) != 0) throw new TimeoutException("RTMP 编码管道应答超时");
            return result;
        }
        catch (Exception ex) { Fault(ex); throw; }
        finally
        { Monitor.Exit(_ioSync); }
    }

    private void Fault(Exception error)
    {
        // Only the first fault acts, and nothing happens after disposal.
        if (Volatile.Read(ref _disposed) != 0 || Interlocked.Exchange(ref _faulted, 1) != 0) return;
        // Closing the command pipe unblocks any Call still waiting on a read.
        _commands.Dispose();
        // 在线程池上通知错误并回收子进程。
        ThreadPool.QueueUserWorkItem(_ =>
        {
            // This runs on the thread pool because Fault can be reached from inside Call or
            // ReadEvents, and Dispose may wait several seconds.
            try
            {
                if (Volatile.Read(ref _disposed) == 0)
                    _onError(V2TXLiveCode.V2TXLIVE_ERROR_FAILED, LocalFaultPrefix + error.Message);
            }
            finally
            {
                // 通知失败后仍须回收本 worker，不能跳过随后的 Kill。
                try { Dispose(); } catch (Exception disposeEx) { _onWarning("RTMP 子进程回收失败: " + disposeEx.Message); }
            }
        });
    }

    /// <summary>
    /// Any read failure, including the pipe closing, goes to Fault, which does nothing once Dispose
    /// has started.
    /// </summary>
    private void ReadEvents()
    {
        try
        {
            using var reader = new BinaryReader(_events, Encoding.UTF8, true);
            while (Volatile.Read(ref _disposed) == 0)
            {
                // Each event is an int kind, an int code and a length-prefixed UTF-8 string as
                // written by BinaryWriter.
                var kind = (EventKind)reader.ReadInt32();
                int code = reader.ReadInt32();
                string message = reader.ReadString();
                // Checked again because disposal can begin while the read is blocked, and no
                // callback may run after it.
                if (Volatile.Read(ref _disposed) != 0) return;
                if (kind == EventKind.Status) _onStatus((V2TXLivePushStatus)code, message);
                else if (kind == EventKind.Error) _onError((V2TXLiveCode)code, message);
                else _onWarning(message);
            }
        }
        catch (Exception ex) { Fault(ex); }
    }

    public void Dispose()
    {
        // Calls are serialized; after a full reap later calls return, and after a failed reap the
        // next call tries again.
        lock (_disposeSync)
        {
        if (_reaped) return;
        // The flag is set first so Call, QueueFrame and the event thread refuse new work.
        Interlocked.Exchange(ref _disposed, 1);
        _commands.Dispose(); _events.Dispose();
        // Waking the sender lets it observe _disposed.
        lock (_queueSync) _frameReady.Set();
        Exception? reapFailure = null;
        try
        {
            try
            {
                // The child gets 2 s to exit on its own after the pipes close, then is killed and
                // given 5 s more. InvalidOperationException arises when no process is associated.
                if (!_process.HasExited && !_process.WaitForExit(2000))
                {
                    _process.Kill();
                    if (!_process.WaitForExit(5000)) reapFailure = new TimeoutException("RTMP 编码子进程未退出，禁止替换实例");
                }
            }
            catch (InvalidOperationException) { }
            catch (Exception ex) { reapFailure = ex; }
            // 发送线程可能仍阻塞在本机 I/O 中，回收队列缓冲前必须先 Join 确认其退出。
            if (reapFailure == null && _sender != null && _sender.IsAlive && !_sender.Join(5000))
                reapFailure = new TimeoutException("RTMP 发送线程未退出");
        }
        finally
        {
            lock (_queueSync)
            {
                while (_audioQueue.Count > 0) FramePool.Return(_audioQueue.Dequeue().Data);
                // Only the Return is conditional; _latestVideo is cleared in every case.
                if (_latestVideo != null) FramePool.Return(_latestVideo.Data); _latestVideo = null;
            }
            // _frameReady stays alive after a failed reap because the sender may still wait on it.
            _process.Dispose(); _reaped = reapFailure == null;
            if (_reaped) _frameReady.Dispose();
        }
        if (reapFailure != null) throw reapFailure;
        }
    }

    /// <summary>
    /// Values are written as int32 on the wire and must match the worker's numbering.
    /// </summary>
    private enum Command { Initialize = 1, Start = 2, Video = 3, Audio = 4, PauseVideo = 5, Stop = 6 }
    private enum EventKind { Status = 1, Error = 2, Warning = 3 }
}
