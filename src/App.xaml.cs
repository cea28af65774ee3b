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
