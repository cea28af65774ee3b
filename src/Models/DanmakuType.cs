/*
 * Danmaku message kinds: normal chat, gift, room entry, like, Sign and system.
 */
namespace FenlaRex.Models;

/// <summary>弹幕消息类型。</summary>
public enum DanmakuType
{
    Normal,
    Gift,
    EnterRoom,
    Like,
    Sign,
    System
}
