/*
 * Checks that the UI language, the danmaku font size index and the last room all survive a second
 * AppSettings.Load, with the room rebuilt through ToLastLiveRoom.
 */
using FenlaRex.Models;
using Xunit;

namespace FenlaRex.Tests;

public class AppSettingsTests
{
    [Fact]
    public void SavedSettingsAndLastRoomComeBackAfterLoad()
    {
        AppSettings.Load();
        AppSettings.Current.UiLanguage = "en";
        AppSettings.Current.DanmakuFontSizeIndex = 2;
        AppSettings.Current.SaveLastRoom(new LiveRoom { RoomId = "42", Title = "测试房间", Status = LiveRoomStatus.Live });

        // Load runs again after the edits, so the assertions below read whatever the reload leaves
        // in AppSettings.Current.
        AppSettings.Load();

        Assert.Equal("en", AppSettings.Current.UiLanguage);
        Assert.Equal(2, AppSettings.Current.DanmakuFontSizeIndex);
        var room = AppSettings.Current.ToLastLiveRoom();
        Assert.NotNull(room);
        Assert.Equal("42", room!.RoomId);
        Assert.Equal(LiveRoomStatus.Live, room.Status);
    }
}
