/*
 * Serializable shape of an exported scene: a version number and a flat list of sources. Each
 * source carries every field that any source type may use.
 */
using System.Collections.Generic;

namespace FenlaRex.Models;

/// <summary>场景导出 JSON（独立字段，不继承 LiveRoom）。</summary>
public sealed class SceneDocument
{
    public int Version { get; set; } = 1;
    public List<SceneSourceDto> Sources { get; set; } = new();
}

public sealed class SceneSourceDto
{
    public string Type { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>
    /// A new instance starts visible, fully opaque, at volume 100, with aspect locked, mirrored and
    /// at font size 36; Version starts at 1.
    /// </summary>
    public bool IsVisible { get; set; } = true;
    public double X { get; set; }
    public double Y { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
    /// <summary>
    /// Crop amounts for each edge, kept separate from position and size.
    /// </summary>
    public double CropLeft { get; set; }
    public double CropTop { get; set; }
    public double CropRight { get; set; }
    public double CropBottom { get; set; }
    public double Opacity { get; set; } = 1;
    public int Volume { get; set; } = 100;
    public bool LockAspectRatio { get; set; } = true;
    public bool IsMirrored { get; set; } = true;
    public string? FilePath { get; set; }
    public string? Text { get; set; }
    public string? FontColor { get; set; }
    public string? BgColor { get; set; }
    public double FontSize { get; set; } = 36;
    public bool Bold { get; set; }
    public string? ColorHex { get; set; }
    public string? ScreenSourceName { get; set; }
    public bool ScreenIsWindow { get; set; }
    public bool ScreenIsMainScreen { get; set; }
}
