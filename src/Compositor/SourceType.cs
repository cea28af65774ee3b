/*
 * The kinds of canvas source; each name is stored as text in scene files.
 */
namespace FenlaRex.Compositor;

/// <summary>画布源类型；名称写入场景文件（<c>Type.ToString()</c> / <c>Enum.TryParse</c>），不可改名。</summary>
public enum SourceType
{
    Camera,
    Screen,
    Image,
    VideoFile,
    AudioFile,
    Text,
    Color,
    RemoteVideo,
}
