/*
 * Forwards info messages to FileLogger only when the beta environment and verbose logging are both
 * on.
 */
using FenlaRex.Diagnostics;

namespace FenlaRex.Services;

public static class HttpDebugLog
{
    public static bool Enabled => EnvironmentConfig.IsBeta && FileLogger.Verbose;

    public static void Info(string message)
    {
        if (!Enabled) return;
        FileLogger.Info(message);
    }
}
