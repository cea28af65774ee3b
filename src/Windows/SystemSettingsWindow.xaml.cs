/*
 * Edits a private copy of the settings: the window clones AppSettings when it is built, fills the
 * controls and device lists once loaded, and lets the device handlers write picks into the copy.
 * Save copies every control into the copy, checks whether the camera differs from the stored one,
 * then persists and reloads the settings before applying language, capture policy and devices.
 * Cancel only closes, so nothing is persisted.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using trtc;
using FenlaRex.Controls;
using FenlaRex.Localization;
using FenlaRex.Models;
using FenlaRex.ViewModels;

namespace FenlaRex;

/// <summary>TRTC 系统设置面板，并持久化到本地配置。</summary>
public partial class SystemSettingsWindow : Window
{
    private readonly MainViewModel _vm;
    private readonly ITXDeviceManager? _deviceManager;
    private AppSettings _draft;

    /// <summary>标记正在切换列表以避免触发 SelectionChanged 中的写回草稿</summary>
    private bool _deviceChanging;

    public SystemSettingsWindow(MainViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        _draft = AppSettings.CloneCurrent();
        // Cloud may be null, leaving no device manager; the device lists then stay unbound and
        // Save keeps the device fields as cloned.
        _deviceManager = vm.TrtcService.Cloud?.getDeviceManager();
        Loaded += (_, _) =>
        {
            LoadSettingsToUi();
            RefreshDeviceList();
        };
    }

    private void LoadSettingsToUi()
    {
        cmbLanguage.ItemsSource = AppLanguages.All;
        // The stored language is resolved to an entry, and the combo is given that entry's code
        // rather than the raw stored value.
        cmbLanguage.SelectedValue = AppLanguages.Resolve(_draft.UiLanguage).Code;
        chkMinimizeOnClose.IsChecked = _draft.MinimizeToTrayOnClose;
        chkTrayNotifications.IsChecked = _draft.ShowTrayNotifications;
        chkAllowWindowCapture.IsChecked = _draft.AllowWindowCapture;
        cmbFontSize.SelectedIndex = _draft.DanmakuFontSizeIndex;
        UpdatePreviewFontSize();
    }

    private void RefreshDeviceList()
    {
        if (_deviceManager == null)
            return;

        // Setting sources and selections raises SelectionChanged; the flag makes those handlers
        // skip, so fallback picks such as the first device are not written into the draft as
        // preferences.
        _deviceChanging = true;
        BindDeviceList(cmbCameras, TXMediaDeviceType.TXMediaDeviceTypeCamera, _draft.PreferredCameraName, _draft.PreferredCameraPid);
        BindDeviceList(cmbMics, TXMediaDeviceType.TXMediaDeviceTypeMic, _draft.PreferredMicName, _draft.PreferredMicPid);
        BindDeviceList(cmbSpeakers, TXMediaDeviceType.TXMediaDeviceTypeSpeaker, _draft.PreferredSpeakerName, _draft.PreferredSpeakerPid);
        _deviceChanging = false;
    }

    /// <summary>枚举设备列表，按「草稿中保存的名字 → 设备管理器当前项」依次匹配选中项。</summary>
    private void BindDeviceList(ComboBox combo, TXMediaDeviceType type, string? preferName, string? preferPid)
    {
        var list = _deviceManager!.getDevicesList(type).Select(d => new DeviceViewModel(d)).ToList();
        combo.ItemsSource = list;
        // Matching is tried on the stored name (ignoring case), then on the stored PID, then on
        // the manager's current device name (exact match). For the list [Cam A, Cam B] and the
        // stored name "cam b", idx becomes 1. When nothing matches, a non-empty list selects its
        // first item and an empty list selects nothing (-1).
        int idx = -1;
        if (!string.IsNullOrWhiteSpace(preferName))
            idx = list.FindIndex(v => v.deviceName.Equals(preferName, StringComparison.OrdinalIgnoreCase));
        if (idx < 0 && !string.IsNullOrWhiteSpace(preferPid))
            idx = list.FindIndex(v => v.devicePID.Equals(preferPid, StringComparison.OrdinalIgnoreCase));
        if (idx < 0)
        {
            var cur = _deviceManager!.getCurrentDevice(type);
            idx = list.FindIndex(v => v.deviceName == cur.deviceName);
        }

        combo.SelectedIndex = idx >= 0 ? idx : list.Count > 0 ? 0 : -1;
    }

    /// <summary>摄像头设备切换时自动写回草稿，无需等待点击保存。</summary>
    private void CmbCameras_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_deviceChanging || cmbCameras.SelectedItem is not DeviceViewModel deviceViewModel) return;
        _draft.PreferredCameraName = deviceViewModel.deviceName ?? "";
        _draft.PreferredCameraPid = deviceViewModel.devicePID ?? "";
    }

    /// <summary>麦克风设备切换时自动写回草稿，无需等待点击保存。</summary>
    private void CmbMics_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_deviceChanging || cmbMics.SelectedItem is not DeviceViewModel deviceViewModel) return;
        _draft.PreferredMicName = deviceViewModel.deviceName ?? "";
        _draft.PreferredMicPid = deviceViewModel.devicePID ?? "";
    }

    /// <summary>扬声器设备切换时自动写回草稿，无需等待点击保存。</summary>
    private void CmbSpeakers_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_deviceChanging || cmbSpeakers.SelectedItem is not DeviceViewModel deviceViewModel) return;
        _draft.PreferredSpeakerName = deviceViewModel.deviceName ?? "";
        _draft.PreferredSpeakerPid = deviceViewModel.devicePID ?? "";
    }

    private void BtnSave_Click(object sender, RoutedEventArgs e)
    {
        // A missing language selection falls back to the default code.
        _draft.UiLanguage = (cmbLanguage.SelectedValue as string) ?? AppLanguages.DefaultCode;
        _draft.MinimizeToTrayOnClose = chkMinimizeOnClose.IsChecked == true;
        _draft.ShowTrayNotifications = chkTrayNotifications.IsChecked == true;
        _draft.AllowWindowCapture = chkAllowWindowCapture.IsChecked == true;
        _draft.DanmakuFontSizeIndex = cmbFontSize.SelectedIndex;

        // Device values are copied again, so the final selection is saved even when the handlers
        // skipped during binding.
        if (cmbCameras.SelectedItem is DeviceViewModel cam)
        {
            _draft.PreferredCameraName = cam.deviceName ?? "";
            _draft.PreferredCameraPid = cam.devicePID ?? "";
        }

        if (cmbMics.SelectedItem is DeviceViewModel mic)
        {
            _draft.PreferredMicName = mic.deviceName ?? "";
            _draft.PreferredMicPid = mic.devicePID ?? "";
        }

        if (cmbSpeakers.SelectedItem is DeviceViewModel spk)
        {
            _draft.PreferredSpeakerName = spk.deviceName ?? "";
            _draft.PreferredSpeakerPid = spk.devicePID ?? "";
        }

        // This is compared against AppSettings.Current before saving; a difference in either PID
        // or name, ignoring case, counts as a camera change.
        var previousCameraPid = AppSettings.Current.PreferredCameraPid;
        var previousCameraName = AppSettings.Current.PreferredCameraName;
        var cameraChanged = !string.Equals(previousCameraPid, _draft.PreferredCameraPid, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(previousCameraName, _draft.PreferredCameraName, StringComparison.OrdinalIgnoreCase);

        _draft.Save();
        // Reloaded after saving, so the language applied next is read from AppSettings.Current
        // rather than from the draft.
        AppSettings.Load();
        I18n.SetLanguage(AppSettings.Current.UiLanguage);
        (System.Windows.Application.Current as App)?.RefreshWindowCapturePolicy();

        // The camera is reapplied only when it changed, while audio devices are reapplied on every
        // save.
        if (cameraChanged)
            _vm.ApplyPreferredCameraDevice(true);
        _vm.ApplyPreferredAudioDevices();

        DialogResult = true;
        Close();
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void CmbFontSize_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdatePreviewFontSize();
    }

    private void UpdatePreviewFontSize()
    {
        // Guards against the handler running before the named controls are available.
        if (txtPreview == null) return;
        var idx = cmbFontSize?.SelectedIndex ?? 0;
        // An index outside DanmakuOverlay.FontSizes, including -1 for no selection, leaves the
        // preview size unchanged.
        if (idx >= 0 && idx < DanmakuOverlay.FontSizes.Length)
            txtPreview.FontSize = DanmakuOverlay.FontSizes[idx];
    }
}
