namespace FenlaRex.Models;

/// <summary>直播间状态；按 int 持久化（AppSettings.LastRoomStatus），Live/Ended 对应服务端 liveStatus 1/2。</summary>
public enum LiveRoomStatus
{
    Idle = 0,
    Live = 1,
    Ended = 2,
    Preview = 3
}
