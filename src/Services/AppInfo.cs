/*
 * Works out the display version once, on first use of AppInfo, and WindowTitle appends it after
 * two spaces.
 */
using System;
using System.Reflection;

namespace FenlaRex.Services;

/// <summary>
/// 应用版本号统一出口，所有 UI 显示版本的地方都读这里，避免各处硬编码不一致。
/// 运行时优先取 AssemblyInformationalVersionAttribute；取不到再退回程序集版本；
/// 最后兜底 1.0.0。
/// </summary>
public static class AppInfo
{
    /// <summary>当前版本号（纯数字，不带 v）。</summary>
    public static string Version { get; } = ReadVersion();

    /// <summary>拼接到窗口标题后的版本尾巴。</summary>
    public static string WindowTitle(string baseTitle) => $"{baseTitle}  {Version}";

    private static string ReadVersion()
    {
        var asm = Assembly.GetExecutingAssembly();

        // 1) 优先 InformationalVersion（可能带 +commit 等后缀）
        var informational = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(informational))
        {
            // 去掉 +sha 之类后缀，只留主版本号
            var cleaned = informational;
            // Build metadata after '+' is dropped, e.g. "1.2.3+abc" becomes "1.2.3".
            var plus = cleaned.IndexOf('+');
            if (plus >= 0) cleaned = cleaned.Substring(0, plus);
            return cleaned.Trim();
        }

        // 2) 退回程序集版本（Major.Minor.Build）
        var fileVersion = asm.GetName().Version;
        if (fileVersion != null)
        {
            return $"{fileVersion.Major}.{fileVersion.Minor}.{fileVersion.Build}";
        }

        // Reached only when neither attribute yields a version.
        return "1.0.0";
    }
}
