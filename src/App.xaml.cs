using System.Windows;
using FenlaRex.Common;
using FenlaRex.Diagnostics;
using FenlaRex.Localization;
using FenlaRex.Models;

namespace FenlaRex;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        // CDN 推流子进程（--cdn-worker <pipe>）先于一切：不开窗口、不做单实例检查，管道关闭即退出
        if (Services.CdnPusherProcess.TryRunWorker(e.Args, out int workerExitCode)) { Shutdown(workerExitCode); return; }
        base.OnStartup(e);
        FileLogger.Initialize();
        WpfHelper.EnsureComboBoxHandlers();
        AppSettings.Load();
        I18n.Initialize(AppSettings.Current.UiLanguage);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        FileLogger.Shutdown();
        base.OnExit(e);
    }
}
