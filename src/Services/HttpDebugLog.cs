using Fl = FenlaRex.Diagnostics.FileLogger;

namespace FenlaRex.Services;

public static class HttpDebugLog
{
    public static bool Enabled => EnvironmentConfig.IsBeta && Fl.Verbose;

    public static void Info(string message)
    {
        if (!Enabled) return;
        Fl.Info(message);
    }
}
