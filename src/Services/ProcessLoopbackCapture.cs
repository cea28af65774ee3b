/*
 * Start checks the OS build and activates an audio client on the process-loopback virtual device
 * through an async COM call, waiting on it synchronously. It initialises the client for
 * event-driven shared capture in a fixed 48 kHz 16-bit stereo format, then starts a background
 * thread. That thread drains ready packets into one reusable buffer and raises DataAvailable. An
 * exception ends the thread and raises Failed unless stopping. Dispose stops and joins the thread,
 * then releases the client.
 */
using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using NAudio.Wasapi.CoreAudioApi.Interfaces;
using NAudio.Wave;

namespace FenlaRex.Services;

/// <summary>
/// 系统音频回环采集，排除当前进程树（本程序与其子进程的播放不被回采）。
/// Windows 10 2004+：ActivateAudioInterfaceAsync + AUDIOCLIENT_ACTIVATION_TYPE_PROCESS_LOOPBACK（排除模式）；
/// 系统不支持时 <see cref="Start"/> 抛出异常，由调用方退回端点回环。
/// </summary>
sealed class ProcessLoopbackCapture : IDisposable
{
    private const string VirtualDevice = "VAD\\Process_Loopback";
    private const int ActivationTypeProcessLoopback = 1;
    private const int ExcludeTargetProcessTree = 1;
    private const ushort VtBlob = 65;
    private static readonly Guid IidAudioClient = new("1CB9AD4C-DBFA-4c32-B178-C2F568A703B2");

    private readonly AutoResetEvent _bufferReady = new(false);
    private AudioClient? _client;
    private Thread? _thread;
    private volatile bool _stop;

    /// <summary>采集数据（缓冲区, 有效字节数），在采集线程上触发。</summary>
    public event Action<byte[], int>? DataAvailable;
    /// <summary>采集中途出错，采集线程随即结束。</summary>
    public event Action<Exception>? Failed;

    /// <summary>采集格式：48 kHz / 16 bit / 双声道（进程回环不提供混音格式，由客户端指定）。</summary>
    public WaveFormat Format { get; } = new(48000, 16, 2);

    public void Start()
    {
        // The build check runs before any COM call, so older systems get
        // PlatformNotSupportedException.
        if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 19041))
            throw new PlatformNotSupportedException("进程回环采集需要 Windows 10 2004 及以上");

        AudioCaptureClient capture;
        try
        {
            var client = new AudioClient((IAudioClient)Activate());
            _client = client;
            // 200_000 is a buffer duration in 100-ns units (20 ms), and AutoConvertPcm lets the
            // engine convert to the requested Format.
            client.Initialize(AudioClientShareMode.Shared,
                AudioClientStreamFlags.Loopback | AudioClientStreamFlags.EventCallback | AudioClientStreamFlags.AutoConvertPcm,
                200_000, 0, Format, Guid.Empty);
            // The engine signals this AutoResetEvent when a buffer is ready, and CaptureLoop waits
            // on it.
            client.SetEventHandle(_bufferReady.SafeWaitHandle.DangerousGetHandle());
            capture = client.AudioCaptureClient;
            client.Start();
        }
        catch
        {
            // Releases whatever was created, including the event, before rethrowing so the caller
            // can fall back.
            Dispose();
            throw;
        }
        // The capture client is passed in rather than read from _client, which Dispose clears.
        _thread = new Thread(() => CaptureLoop(capture)) { IsBackground = true, Name = "ProcessLoopbackCapture" };
        _thread.Start();
    }

    /// <summary>以排除本进程树的参数激活虚拟回环设备的 IAudioClient，同步等待结果。</summary>
    private static object Activate()
    {
        var loopback = new ActivationParams
        {
            ActivationType = ActivationTypeProcessLoopback,
            TargetProcessId = (uint)Environment.ProcessId,
            ProcessLoopbackMode = ExcludeTargetProcessTree,
        };
        // Both structs live in unmanaged memory because the PROPVARIANT's blob points at the
        // parameters by address; both are freed in finally.
        var paramsPtr = Marshal.AllocHGlobal(Marshal.SizeOf<ActivationParams>());
        var propPtr = Marshal.AllocHGlobal(Marshal.SizeOf<BlobPropVariant>());
        try
        {
            Marshal.StructureToPtr(loopback, paramsPtr, false);
            Marshal.StructureToPtr(new BlobPropVariant
            {
                vt = VtBlob,
                cbSize = Marshal.SizeOf<ActivationParams>(),
                pBlobData = paramsPtr,
            }, propPtr, false);

            var handler = new CompletionHandler();
            Marshal.ThrowExceptionForHR(ActivateAudioInterfaceAsync(VirtualDevice, IidAudioClient, propPtr, handler, out _));
            // Blocks up to 5 s on the handler's event; a timeout throws, and Start's catch then
            // disposes.
            if (!handler.Done.Wait(TimeSpan.FromSeconds(5)))
                throw new TimeoutException("进程回环激活超时");
            // Activation can complete with a failure HRESULT, which the next line turns into an
            // exception.
            handler.Operation!.GetActivateResult(out int hr, out object audioClient);
            Marshal.ThrowExceptionForHR(hr);
            return audioClient;
        }
        finally
        {
            Marshal.FreeHGlobal(propPtr);
            Marshal.FreeHGlobal(paramsPtr);
        }
    }

    private void CaptureLoop(AudioCaptureClient capture)
    {
        var buffer = Array.Empty<byte>();
        try
        {
            while (!_stop)
            {
                // The 100 ms timeout bounds how long a stop request waits when no audio arrives.
                _bufferReady.WaitOne(100);
                int packet;
                while (!_stop && (packet = capture.GetNextPacketSize()) > 0)
                {
                    var data = capture.GetBuffer(out int frames, out var flags);
                    // BlockAlign is 4 for 16-bit stereo, so 480 frames give 1920 bytes.
                    int bytes = frames * Format.BlockAlign;
                    // The buffer only grows and is reused, so DataAvailable handlers must copy
                    // what they need before returning.
                    if (buffer.Length < bytes) buffer = new byte[bytes];
                    // Buffers flagged silent are passed on as zeros instead of being copied from
                    // the device pointer.
                    if ((flags & AudioClientBufferFlags.Silent) != 0) Array.Clear(buffer, 0, bytes);
                    else Marshal.Copy(data, buffer, 0, bytes);
                    // Released before raising the event, so the engine gets its buffer back
                    // however long the handler takes.
                    capture.ReleaseBuffer(frames);
                    if (bytes > 0) DataAvailable?.Invoke(buffer, bytes);
                }
            }
        }
        catch (Exception ex)
        {
            // Errors during shutdown are swallowed; only a failure while running is reported.
            if (!_stop) Failed?.Invoke(ex);
        }
    }

    public void Dispose()
    {
        _stop = true;
        _bufferReady.Set();
        // Avoids a self-join when Dispose is called from a DataAvailable or Failed handler on the
        // capture thread.
        if (_thread != null && _thread != Thread.CurrentThread) _thread.Join(1000);
        _thread = null;
        var client = _client;
        _client = null;
        if (client != null)
        {
            // Errors are ignored so teardown always reaches disposal of the event.
            try { client.Stop(); } catch { }
            try { client.Dispose(); } catch { }
        }
        _bufferReady.Dispose();
    }

    [DllImport("Mmdevapi.dll", ExactSpelling = true, PreserveSig = true)]
    private static extern int ActivateAudioInterfaceAsync(
        [MarshalAs(UnmanagedType.LPWStr)] string deviceInterfacePath,
        [MarshalAs(UnmanagedType.LPStruct)] Guid riid,
        IntPtr activationParams,
        IActivateAudioInterfaceCompletionHandler completionHandler,
        out IActivateAudioInterfaceAsyncOperation activationOperation);

    /// <summary>AUDIOCLIENT_ACTIVATION_PARAMS（含 AUDIOCLIENT_PROCESS_LOOPBACK_PARAMS）。</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ActivationParams
    {
        public int ActivationType;
        public uint TargetProcessId;
        public int ProcessLoopbackMode;
    }

    /// <summary>VT_BLOB 形态的 PROPVARIANT。</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct BlobPropVariant
    {
        public ushort vt;
        public ushort reserved1, reserved2, reserved3;
        /// <summary>
        /// The blob length and pointer follow the variant tag and three reserved fields, matching
        /// PROPVARIANT's blob layout.
        /// </summary>
        public int cbSize;
        public IntPtr pBlobData;
    }

    /// <summary>激活完成回调；必须是敏捷对象（IAgileObject），否则激活失败。</summary>
    private sealed class CompletionHandler : IActivateAudioInterfaceCompletionHandler, IAgileObject
    {
        public readonly ManualResetEventSlim Done = new(false);
        public IActivateAudioInterfaceAsyncOperation? Operation;

        public void ActivateCompleted(IActivateAudioInterfaceAsyncOperation activateOperation)
        {
            Operation = activateOperation;
            Done.Set();
        }
    }

    [ComImport, Guid("94ea2b94-e9cc-49e0-c0ff-ee64ca8f5b90"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IAgileObject { }
}
