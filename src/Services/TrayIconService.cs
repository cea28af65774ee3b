/*
 * Creates the tray icon and a menu of three items plus a separator. The items only raise events,
 * leaving the response to subscribers. Item texts start empty and are filled by ApplyTexts, which
 * reruns on every I18n language change. Dispose can be called repeatedly, unsubscribes from the
 * static I18n event, and hides then frees the icon.
 */
using System;
using FenlaRex.Localization;
using Forms = System.Windows.Forms;

namespace FenlaRex.Services;

/// <summary>
/// 系统托盘图标：双击或「显示主窗口」恢复窗口，右键菜单可打开系统设置或退出。
/// </summary>
public sealed class TrayIconService : IDisposable
{
    private readonly Forms.NotifyIcon _notifyIcon;
    private readonly Forms.ToolStripMenuItem _showItem;
    private readonly Forms.ToolStripMenuItem _settingsItem;
    private readonly Forms.ToolStripMenuItem _exitItem;
    private bool _disposed;

    public event Action? ShowMainWindowRequested;
    public event Action? ShowSettingsRequested;
    public event Action? ExitRequested;

    public TrayIconService()
    {
        _showItem = new Forms.ToolStripMenuItem("", null, (_, _) => ShowMainWindowRequested?.Invoke());
        _settingsItem = new Forms.ToolStripMenuItem("", null, (_, _) => ShowSettingsRequested?.Invoke());
        _exitItem = new Forms.ToolStripMenuItem("", null, (_, _) => ExitRequested?.Invoke());
        var menu = new Forms.ContextMenuStrip();
        menu.Items.AddRange(new Forms.ToolStripItem[] { _showItem, _settingsItem, new Forms.ToolStripSeparator(), _exitItem });

        _notifyIcon = new Forms.NotifyIcon
        {
            Icon = LoadIcon(),
            ContextMenuStrip = menu,
            Visible = true,
        };
        // A double-click does the same as the show menu item.
        _notifyIcon.DoubleClick += (_, _) => ShowMainWindowRequested?.Invoke();
        ApplyTexts();
        I18n.LanguageChanged += OnLanguageChanged;
    }

    public void ShowBalloon(string title, string text)
    {
        if (_disposed) return;
        // Shows for 3000 ms with the info icon; ignored after disposal.
        _notifyIcon.ShowBalloonTip(3000, title, text, Forms.ToolTipIcon.Info);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Unsubscribing releases the static event's reference to this instance.
        I18n.LanguageChanged -= OnLanguageChanged;
        _notifyIcon.Visible = false;
        _notifyIcon.ContextMenuStrip?.Dispose();
        _notifyIcon.Dispose();
    }

    private void OnLanguageChanged(object? sender, EventArgs e) => ApplyTexts();

    private void ApplyTexts()
    {
        _notifyIcon.Text = I18n.T("Tray.Tooltip");
        _showItem.Text = I18n.T("Tray.ShowMain");
        _settingsItem.Text = I18n.T("Tray.Settings");
        _exitItem.Text = I18n.T("Tray.Exit");
    }

    /// <summary>取本程序 exe 的图标；取不到时用系统默认应用图标。</summary>
    private static System.Drawing.Icon LoadIcon()
    {
        try
        {
            var path = Environment.ProcessPath;
            // ExtractAssociatedIcon can return null; that, an empty path, or an exception all fall
            // back to the default application icon.
            if (!string.IsNullOrEmpty(path) && System.Drawing.Icon.ExtractAssociatedIcon(path) is { } icon)
                return icon;
        }
        catch
        {
            // 回退到系统图标
        }
        return System.Drawing.SystemIcons.Application;
    }
}
