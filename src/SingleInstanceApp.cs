/*
 * Enforces a single instance per session with a named mutex. A later process signals a named
 * auto-reset event to wake the first one. The first process registers a thread-pool wait on that
 * event, which runs the current activation callback on each signal until Dispose unregisters it
 * and releases the mutex.
 */
using System;
using System.Threading;
using FenlaRex.Diagnostics;

namespace FenlaRex;

/// <summary>
/// 单实例：命名互斥体保证只运行一个界面进程；后启动的进程通过命名事件唤醒先启动的进程，然后自行退出。
/// </summary>
public sealed class SingleInstanceApp : IDisposable
{
    /// <summary>
    /// The Local\ prefix scopes both names to the current logon session.
    /// </summary>
    private const string MutexName = @"Local\FenlaRex.SingleInstance";
    private const string ActivateEventName = @"Local\FenlaRex.Activate";

    private readonly Mutex _mutex;
    private readonly EventWaitHandle _activateEvent;
    private RegisteredWaitHandle? _registration;
    private volatile Action? _onActivate;
    private bool _disposed;

    /// <summary>本进程是否为第一个实例（持有互斥体）。</summary>
    public bool IsFirstInstance { get; }

    public SingleInstanceApp()
    {
        // The mutex is initially owned only when this call creates it, so a second instance
        // neither owns it nor gets createdNew.
        _mutex = new Mutex(true, MutexName, out bool createdNew);
        IsFirstInstance = createdNew;
        // With AutoReset, each Set releases one wait and resets, so one signal gives one
        // activation.
        _activateEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ActivateEventName);
    }

    /// <summary>第二个实例调用：通知已运行的实例显示主窗口。</summary>
    public void SignalFirstInstance() => _activateEvent.Set();

    /// <summary>
    /// 收到其他实例的唤醒时执行 onActivate（线程池线程）。可重复调用，后一次替换前一次的回调
    /// （注销后新的主窗口会再次调用）。
    /// </summary>
    public void StartActivationListener(Action onActivate)
    {
        // The callback is stored before the registration check, so a repeat call only swaps the
        // callback.
        _onActivate = onActivate;
        if (_registration != null || _disposed) return;
        // The wait stays registered (executeOnlyOnce is false). It reads the volatile _onActivate
        // on every signal, so later replacements take effect.
        _registration = ThreadPool.RegisterWaitForSingleObject(_activateEvent, (_, _) =>
        {
            try { _onActivate?.Invoke(); }
            catch (Exception ex) { FileLogger.Warn("单实例唤醒处理失败: " + ex.Message); }
        }, null, Timeout.Infinite, executeOnlyOnce: false);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // The callback is cleared first, so a signal handled during teardown invokes nothing.
        _onActivate = null;
        _registration?.Unregister(null);
        _activateEvent.Dispose();
        if (IsFirstInstance)
        {
            // ReleaseMutex throws ApplicationException when the calling thread does not own the
            // mutex, for example when Dispose runs on a different thread from the constructor;
            // that is ignored.
            try { _mutex.ReleaseMutex(); } catch (ApplicationException) { }
        }
        _mutex.Dispose();
    }
}
