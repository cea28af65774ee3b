/*
 * Builds the User-Agent string once from the runtime's OS description, architecture and framework
 * plus AppInfo.Version. Each read of Current appends a trtc_sdk suffix once SetSdkVersion has
 * stored a non-empty version.
 */
using System.Runtime.InteropServices;

namespace FenlaRex.Services;

/// <summary>
/// 构建 HTTP 与 WebSocket 共用的 User-Agent（带操作系统、架构、.NET 版本；设置 SDK 版本后追加 trtc_sdk/版本）。
///
/// 格式：
///   trtc_livepusher/1.0.0 (Microsoft Windows 10.0.26100 X64; .NET 6.0.25)
/// </summary>
public static class UserAgent
{
    private static string? _sdkVersion;

    public static string Current
    {
        get
        {
            if (string.IsNullOrEmpty(_sdkVersion))
                return Base;
            return Base + " trtc_sdk/" + _sdkVersion;
        }
    }

    public static void SetSdkVersion(string version) => _sdkVersion = version;

    private static string BuildBase()
    {
        var os = RuntimeInformation.OSDescription?.Trim() ?? "Unknown OS";
        var arch = RuntimeInformation.OSArchitecture.ToString();
        var framework = RuntimeInformation.FrameworkDescription?.Trim() ?? ".NET";
        var appVersion = AppInfo.Version;
        return $"trtc_livepusher/{appVersion} ({os} {arch}; {framework})";
    }

    /// <summary>
    /// Computed once during type initialization, so OS or runtime details are not re-read
    /// afterwards.
    /// </summary>
    private static readonly string Base = BuildBase();
}
