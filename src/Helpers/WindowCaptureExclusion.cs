/*
 * Sets a WPF window's display affinity through user32's SetWindowDisplayAffinity, either excluding
 * it from screen capture or restoring the default. Both methods accept a null window and do
 * nothing for it. They get the window's HWND and log failures instead of throwing.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using FenlaRex.Diagnostics;

namespace FenlaRex.Helpers;

/// <summary>
/// 从桌面采集中排除本程序窗口——OBS 等工具捕获「整个屏幕」时不会再看到
/// 本程序的窗口（Windows 10 2004+）。
/// </summary>
public static class WindowCaptureExclusion
{
    // WDA_EXCLUDEFROMCAPTURE = 0x00000011
    // WDA_NONE             = 0x00000000
    private const uint WdaExcludeFromCapture = 0x00000011;
    private const uint WdaNone = 0x00000000;

    [DllImport("user32.dll")]
    private static extern bool SetWindowDisplayAffinity(IntPtr hwnd, uint affinity);

    /// <summary>排除窗口出现在屏幕录制 / 整桌面抓图里（显示器捕获）</summary>
    public static void ExcludeFromCapture(Window? window)
    {
        if (window is null) return;
        try
        {
            // EnsureHandle creates the native window if it does not exist yet, so this can run
            // before the window is shown.
            var hwnd = new WindowInteropHelper(window).EnsureHandle();
            if (hwnd == IntPtr.Zero) return;
            // A false return is only logged; the method still returns normally.
            if (!SetWindowDisplayAffinity(hwnd, WdaExcludeFromCapture))
                FileLogger.Warn("SetWindowDisplayAffinity 未生效（系统可能低于 Win10 2004）");
        }
        catch (Exception ex)
        {
            FileLogger.Warn($"排除窗口采集失败: {ex.Message}");
        }
    }

    /// <summary>恢复窗口参与采集（换回默认显示 affinity）</summary>
    public static void AllowCapture(Window? window)
    {
        if (window is null) return;
        try
        {
            var hwnd = new WindowInteropHelper(window).EnsureHandle();
            if (hwnd == IntPtr.Zero) return;
            SetWindowDisplayAffinity(hwnd, WdaNone);
        }
        catch (Exception ex)
        {
            FileLogger.Warn($"恢复窗口采集失败: {ex.Message}");
        }
    }
}
