/*
 * Co-host layouts: four picture-in-picture corners, guest full screen, split, and three grid
 * sizes.
 */
namespace FenlaRex.Models;

/// <summary>连麦画面布局；按名称解析（<c>Enum.TryParse</c>）。</summary>
public enum CoHostLayoutMode
{
    PipTopRight,
    PipBottomRight,
    PipTopLeft,
    PipBottomLeft,
    GuestFull,
    Split2,
    Grid4,
    Grid9,
    Grid16,
}
