/*
 * Runs the application's lifetime from a single OnStartup chain: a worker-mode exit, a handoff to
 * an already running instance, then logging, settings and language setup, then either a saved
 * session whose token is probed first or the login window, and finally room selection and the main
 * window. _loginWindow marks the login window that is current. Only closing that window ends the
 * process, and activation requests reach only that window. A user logout and a 401 raised through
 * ApiAuth.SessionExpired both return to the login window through LogoutAndShowLogin.
 */
using System.Linq;
using System.Windows;
using FenlaRex.Common;
using FenlaRex.Diagnostics;
using FenlaRex.Helpers;
using FenlaRex.Localization;
using FenlaRex.Models;
using FenlaRex.Services;
using FenlaRex.ViewModels;

namespace FenlaRex;

/// <summary>
/// 启动流程：日志 → 设置 → 语言 → 恢复登录态（探测 token）或登录 → 选直播间 → 主窗口。
/// ShutdownMode 为 OnExplicitShutdown：用户关掉登录窗口时由这里结束进程。
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// Non-null only while a login window is the current one; OnSessionExpired does nothing while
    /// it is set.
    /// </summary>
    private LoginWindow? _loginWindow;
    /// <summary>
    /// Stays null in a secondary instance; the first instance keeps it until OnExit disposes it.
    /// </summary>
    private SingleInstanceApp? _singleInstance;

    protected override async void OnStartup(StartupEventArgs e)
    {
        // CDN 推流子进程（--cdn-worker <pipe>）先于一切：不开窗口、不做单实例检查，管道关闭即退出
        if (Services.CdnPusherProcess.TryRunWorker(e.Args, out int workerExitCode)) { Shutdown(workerExitCode); return; }
        // 单实例：已有实例在运行时唤醒它的窗口，本进程退出
        _singleInstance = new SingleInstanceApp();
        // A later instance only signals the first one and exits before any logging, settings or
        // windows are set up.
        if (!_singleInstance.IsFirstInstance)
        {
            _singleInstance.SignalFirstInstance();
            _singleInstance.Dispose();
            _singleInstance = null;
            Shutdown();
            return;
        }
        // The base startup runs only after the worker and single-instance checks, so neither exit
        // path reaches it.
        base.OnStartup(e);
        FileLogger.Initialize();
        WpfHelper.EnsureClassHandlers();
        AppSettings.Load();
        // 必须早于任何窗口与 ViewModel：它们的字段初始化就会调用 I18n.T
        I18n.Initialize(AppSettings.Current.UiLanguage);
        // Subscribed before the token probe, so a 401 from any later call takes the user back to
        // login.
        ApiAuth.SessionExpired += OnSessionExpired;

        var saved = AppSettings.Current.ToUserSession();
        if (saved != null)
        {
            // false：token 已失效；true 或 null（网络异常，按有效处理）：沿用保存的登录态
            var valid = await new LiveRoomService().ProbeTokenAsync(saved.AppToken);
            // valid is a nullable bool: false means rejected, while true and null both keep the
            // saved session.
            if (valid != false)
            {
                EnterSession(saved);
                return;
            }
            FileLogger.Info("保存的登录态已失效，需重新登录");
            // Clearing the stored session means the next start will not probe the same rejected
            // token again.
            AppSettings.Current.ClearSession();
        }
        ShowLogin();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _singleInstance?.Dispose();
        FileLogger.Shutdown();
        base.OnExit(e);
    }

    /// <summary>显示登录窗口；登录成功后进入会话，用户直接关掉窗口则退出程序。</summary>
    private void ShowLogin()
    {
        var vm = new LoginViewModel();
        var window = new LoginWindow(vm);
        vm.LoginSucceeded += session =>
        {
            // Cleared before Close, so the Closed handler sees a different window and does not
            // shut the process down.
            _loginWindow = null;
            window.Close();
            EnterSession(session);
        };
        window.Closed += (_, _) =>
        {
            if (_loginWindow == window) Shutdown();
        };
        _loginWindow = window;
        // The activation callback arrives off the UI thread and is marshalled onto the dispatcher;
        // it activates the window only while that window is still the current login window.
        _singleInstance?.StartActivationListener(() => Dispatcher.BeginInvoke(() =>
        {
            if (_loginWindow == window) window.Activate();
        }));
        window.Show();
    }

    /// <summary>已登录：记下当前会话，确定直播间（上次的房间，否则让用户选）。</summary>
    private void EnterSession(UserSession session)
    {
        // Set before the room picker opens, so the identity check after ShowDialog can detect a
        // logout that happened while the picker was open.
        AppSession.Current = session;
        var room = AppSettings.Current.ToLastLiveRoom();
        if (room == null)
        {
            var picker = new RoomListWindow(session.AppToken);
            // Cancelling the picker leaves room null, and the main window still opens without a
            // room.
            room = picker.ShowDialog() == true ? picker.SelectedRoom : null;
            // 选房期间登录失效，已退回登录界面
            if (AppSession.Current != session) return;
        }
        OpenRoom(session, room);
    }

    /// <summary>会话与直播间已确定（room 可为空，开播前再选）：在这里打开主窗口 MainWindow(session, room)。</summary>
    private void OpenRoom(UserSession session, LiveRoom? room)
    {
        FileLogger.Info($"进入直播间: {room?.RoomId ?? "(未选择)"}");
        var main = new MainWindow(session, room);
        // 选房窗口、屏幕源选择窗口以 Application.MainWindow 为 Owner
        MainWindow = main;
        main.InitializeTrayAndActivation(_singleInstance!);
        main.Show();
    }

    /// <summary>退出登录：保存并释放主窗口资源后关闭它，清掉登录态，回到登录界面。</summary>
    public void LogoutAndShowLogin()
    {
        // Only a FenlaRex.MainWindow is prepared and closed; MainWindow is cleared either way.
        if (MainWindow is FenlaRex.MainWindow main)
        {
            main.PrepareForLogout();
            main.Close();
        }
        AppSettings.Current.ClearSession();
        AppSession.Current = null;
        MainWindow = null;
        ShowLogin();
    }

    /// <summary>系统设置保存后：按「允许窗口被采集」重新设置所有打开的窗口。</summary>
    public void RefreshWindowCapturePolicy()
    {
        foreach (Window window in Windows)
        {
            if (AppSettings.Current.AllowWindowCapture)
                WindowCaptureExclusion.AllowCapture(window);
            else
                WindowCaptureExclusion.ExcludeFromCapture(window);
        }
    }

    /// <summary>
    /// 接口返回 401（可能来自后台线程）：回到 UI 线程。直播进行中留在主窗口（停掉需登录的新操作），
    /// 否则清掉登录态并退回登录界面。
    /// </summary>
    private void OnSessionExpired() => Dispatcher.BeginInvoke(() =>
    {
        // A login window is already showing, so a repeated 401 has nothing more to do.
        if (_loginWindow != null) return;
        if (MainWindow is FenlaRex.MainWindow main && main.IsLiveSessionActive)
        {
            FileLogger.Warn("登录已失效，直播进行中：留在当前页面");
            main.NotifyAuthExpiredStay();
            return;
        }
        FileLogger.Warn("登录已失效，退回登录界面");
        LogoutAndShowLogin();
        // ToList takes a snapshot because closing windows changes Application.Windows; it closes
        // dialogs that are still open, such as the room picker, but not the new login window.
        foreach (var window in Windows.OfType<Window>().Where(w => w != _loginWindow).ToList())
            window.Close();
    });
}
