/*
 * Lists video capture devices through the DirectShow system device enumerator, reading each
 * device's FriendlyName and DevicePath from its property bag. A device's index is its position in
 * that enumeration. Lookups match by DevicePath first, then by name. ResolveIndex and
 * DeviceStillPresent enumerate afresh on every call, so the results reflect devices plugged in at
 * that moment.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using FenlaRex.Diagnostics;

namespace FenlaRex.Helpers;

/// <summary>
/// 摄像头枚举：按 DirectShow 视频输入设备的枚举顺序给出序号，即 OpenCV（DSHOW）打开设备用的 index；
/// DevicePath 与 SDK 设备 PID 对照，名称作回落。
/// </summary>
public static class CameraDeviceHelper
{
    private static readonly Guid ClsidSystemDeviceEnum = new("62BE5D10-60EB-11D0-BD3B-00A0C911CE86");
    private static readonly Guid ClsidVideoInputDeviceCategory = new("860BB310-5D01-11D0-BD3B-00A0C911CE86");
    private static readonly Guid IidPropertyBag = new("55272A00-42CB-11CE-8135-00AA004BB851");

    public static List<CameraDeviceInfo> Enumerate()
    {
        var list = new List<CameraDeviceInfo>();
        // Outside Windows there is no DirectShow, so the list is empty.
        if (!OperatingSystem.IsWindows())
            return list;

        object? devEnumObj = null;
        IEnumMoniker? monikers = null;
        try
        {
            // If the CLSID is not registered, an empty list is returned.
            var type = Type.GetTypeFromCLSID(ClsidSystemDeviceEnum);
            if (type == null)
                return list;
            devEnumObj = Activator.CreateInstance(type);
            var category = ClsidVideoInputDeviceCategory;
            // S_FALSE（1）表示该类别下没有设备
            if (devEnumObj is not ICreateDevEnum devEnum ||
                devEnum.CreateClassEnumerator(ref category, out monikers, 0) != 0 || monikers == null)
                return list;

            // A one-element array is reused. Next returns 0 (S_OK) while a moniker was fetched and
            // a non-zero value at the end.
            var one = new IMoniker[1];
            while (monikers.Next(1, one, IntPtr.Zero) == 0)
            {
                var moniker = one[0];
                try
                {
                    var iid = IidPropertyBag;
                    // If binding throws, the outer catch logs and returns the devices found so
                    // far; the inner finally still releases this moniker.
                    moniker.BindToStorage(null!, null, ref iid, out var bagObj);
                    var bag = (IPropertyBag)bagObj;
                    var name = ReadProperty(bag, "FriendlyName");
                    var path = ReadProperty(bag, "DevicePath");
                    // Index is list.Count before Add, so it is 0-based in enumeration order; for
                    // example, the third device gets 2.
                    list.Add(new CameraDeviceInfo(list.Count, name, path));
                    Marshal.ReleaseComObject(bagObj);
                }
                finally
                {
                    Marshal.ReleaseComObject(moniker);
                }
            }
        }
        catch (Exception ex)
        {
            FileLogger.Warn($"枚举摄像头失败: {ex.Message}");
        }
        finally
        {
            // Releasing in finally frees the COM enumerators on every path, including early
            // returns and exceptions.
            if (monikers != null) Marshal.ReleaseComObject(monikers);
            if (devEnumObj != null && Marshal.IsComObject(devEnumObj)) Marshal.ReleaseComObject(devEnumObj);
        }
        return list;
    }

    /// <summary>按 PID（DevicePath）、再按名称找设备序号；都找不到时用 0（系统默认第一个）。</summary>
    public static int ResolveIndex(string name, string pid)
    {
        // An enumeration happens on every call.
        var device = Find(Enumerate(), name, pid);
        // When no device matches, the result is 0; for example, an unplugged camera resolves to
        // the first device.
        return device?.Index ?? 0;
    }

    /// <summary>SDK 设备事件给出的 deviceId 是否指这台摄像头（PID 或名称相同，不区分大小写）。</summary>
    public static bool IdMatches(string deviceId, string name, string pid)
    {
        if (string.IsNullOrWhiteSpace(deviceId))
            return false;
        // A blank pid or name never matches, so a blank deviceId cannot match a camera with a
        // blank name.
        return (!string.IsNullOrWhiteSpace(pid) && string.Equals(deviceId, pid, StringComparison.OrdinalIgnoreCase)) ||
               (!string.IsNullOrWhiteSpace(name) && string.Equals(deviceId, name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>该摄像头是否仍在系统中；未记下名称与 PID 时看是否还有任一摄像头。</summary>
    public static bool DeviceStillPresent(string name, string pid)
    {
        var devices = Enumerate();
        if (string.IsNullOrWhiteSpace(name) && string.IsNullOrWhiteSpace(pid))
            return devices.Count > 0;
        return Find(devices, name, pid) != null;
    }

    private static CameraDeviceInfo? Find(List<CameraDeviceInfo> devices, string name, string pid)
    {
        // PID is tried first. A PID that is given but not found still falls back to the name, so a
        // camera whose DevicePath changed is found by its FriendlyName.
        if (!string.IsNullOrWhiteSpace(pid))
        {
            var byPid = devices.Find(d => string.Equals(d.DevicePath, pid, StringComparison.OrdinalIgnoreCase));
            if (byPid != null) return byPid;
        }
        if (!string.IsNullOrWhiteSpace(name))
            return devices.Find(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase));
        return null;
    }

    private static string ReadProperty(IPropertyBag bag, string property)
    {
        object? value = null;
        // A non-zero HRESULT or a non-string value both give "".
        return bag.Read(property, ref value, IntPtr.Zero) == 0 ? value as string ?? "" : "";
    }

    [ComImport, Guid("29840822-5B84-11D0-BD3B-00A0C911CE86"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ICreateDevEnum
    {
        /// <summary>
        /// PreserveSig returns the HRESULT instead of throwing, so S_FALSE (1) can be told apart
        /// from success.
        /// </summary>
        [PreserveSig]
        int CreateClassEnumerator(ref Guid clsidDeviceClass, out IEnumMoniker? enumMoniker, int flags);
    }

    [ComImport, Guid("55272A00-42CB-11CE-8135-00AA004BB851"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IPropertyBag
    {
        [PreserveSig]
        int Read([MarshalAs(UnmanagedType.LPWStr)] string propName, ref object? value, IntPtr errorLog);

        /// <summary>
        /// Write is declared so the interface methods keep their vtable order, even though only
        /// Read is called.
        /// </summary>
        [PreserveSig]
        int Write([MarshalAs(UnmanagedType.LPWStr)] string propName, ref object value);
    }
}
