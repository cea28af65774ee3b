using trtc;

namespace FenlaRex.ViewModels;

/// <summary>
/// 设备下拉框的一项：TRTC 设备管理器枚举出的设备名称与 PID。
/// 属性名沿用 SDK 的小写写法（SystemSettingsWindow 以 DisplayMemberPath="deviceName" 绑定）。
/// </summary>
public sealed class DeviceViewModel
{
    public DeviceViewModel(TXDeviceInfo info)
    {
        deviceName = info.deviceName ?? "";
        devicePID = info.devicePID ?? "";
    }

    public string deviceName { get; }

    public string devicePID { get; }
}
