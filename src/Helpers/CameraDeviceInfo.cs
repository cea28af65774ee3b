/*
 * Immutable value pairing a camera's index with its name and device path.
 */
namespace FenlaRex.Helpers;

public sealed record CameraDeviceInfo(int Index, string Name, string DevicePath);
