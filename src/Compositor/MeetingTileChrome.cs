/*
 * A plain data holder for one meeting tile's decoration: cell size, camera-off flag, label, and
 * BGRA pixel buffers with their sizes for the name bar and the placeholder, plus Rev. Both buffers
 * start empty.
 */
using System;

namespace FenlaRex.Compositor;

/// <summary>
/// 会议占位格的装饰数据：静音角标（占位图 Alpha）与整格提示条（姓名或「相机已关闭」）。
/// </summary>
public sealed class MeetingTileChrome
{
    public int CellW { get; set; }
    public int CellH { get; set; }

    /// <summary>
    /// 传入 true 时绘制「相机已关闭」中文提示条（覆盖整格）。
    /// </summary>
    public bool CameraOff { get; set; }

    public string Label { get; set; } = "";

    public int NameBarW { get; set; }
    public int NameBarH { get; set; }
    public byte[] NameBarBgra { get; set; } = Array.Empty<byte>();

    public int PlaceholderW { get; set; }
    public int PlaceholderH { get; set; }
    public byte[] PlaceholderBgra { get; set; } = Array.Empty<byte>();
    public int Rev { get; set; }
}
