/*
 * Tests RoomListViewModel against the server double, using a token from
 * LiveServerFixture.LoginAsync. It covers paging, keyword and tab filtering, confirming a
 * selection, refreshing texts on a language change, and an expired token. After construction each
 * test polls until IsLoading drops before it reads Rooms. Some tests start a second load or switch
 * tabs while a request is still running, to check that only the latest request's results reach
 * Rooms. TokenProbeTests covers LiveRoomService.ProbeTokenAsync's three outcomes: true for a valid
 * token, false for an unknown one, and null when the server is stopped.
 */
using FenlaRex.Localization;
using FenlaRex.Models;
using FenlaRex.Services;
using FenlaRex.ViewModels;
using Xunit;

namespace FenlaRex.Tests;

[Collection("LiveServer")]
public class RoomListTests
{
    /// <summary>
    /// Polls up to 400 times at 25 ms (about 10 s), then asserts once more, so a timeout fails on
    /// the condition itself.
    /// </summary>
    private static async Task WaitUntil(Func<bool> condition)
    {
        for (var i = 0; i < 400 && !condition(); i++) await Task.Delay(25);
        Assert.True(condition());
    }

    [Fact]
    public async Task FirstPageThenLoadMoreUntilTheLastPage()
    {
        var vm = new RoomListViewModel(await LiveServerFixture.LoginAsync());
        await WaitUntil(() => !vm.IsLoading);

        // 默认 range 1（未结束）：55 间，第一页 50 间里的全景房（isPay 3）客户端不显示
        Assert.True(vm.ShowRoomList);
        // 50 rooms on the first page, minus the one panorama room, leaves 49.
        Assert.Equal(49, vm.Rooms.Count);
        Assert.DoesNotContain(vm.Rooms, r => r.Status == LiveRoomStatus.Ended || r.IsPay == 3);
        Assert.Equal(LiveRoomStatus.Live, vm.Rooms.Single(r => r.RoomId == "20001").Status);

        // 前一次加载未返回时再刷新：只留最后一次的结果，不重复
        var earlier = vm.LoadAsync();
        await vm.LoadAsync();
        await earlier;
        Assert.Equal(49, vm.Rooms.Count);

        await vm.LoadMoreAsync();
        // The second page holds the last 5 of the 55 rooms: 49 + 5 = 54.
        Assert.Equal(54, vm.Rooms.Count);
        // Checking distinct IDs catches any room that shows up on both pages.
        Assert.Equal(54, vm.Rooms.Select(r => r.RoomId).Distinct().Count());

        await vm.LoadMoreAsync();
        // Past the last page, another load-more adds nothing.
        Assert.Equal(54, vm.Rooms.Count);
    }

    [Fact]
    public async Task KeywordFiltersByTitleOrIdAndTabLoadsItsRange()
    {
        var vm = new RoomListViewModel(await LiveServerFixture.LoginAsync());
        await WaitUntil(() => !vm.IsLoading);

        // Setting Keyword filters asynchronously, so the test waits instead of checking right
        // away.
        vm.Keyword = "读书";
        await WaitUntil(() => vm.Rooms.Count == 1);
        Assert.Equal("周末读书会", vm.Rooms[0].Title);

        vm.Keyword = "20001";
        await WaitUntil(() => vm.Rooms.Count == 1 && vm.Rooms[0].RoomId == "20001");

        // Switching tabs clears the keyword and loads that tab's range; range 2 holds the 2 ended
        // rooms.
        vm.SwitchTab(2);
        Assert.Equal("", vm.Keyword);
        await WaitUntil(() => !vm.IsLoading && vm.Rooms.Count == 2);
        Assert.All(vm.Rooms, r => Assert.Equal(LiveRoomStatus.Ended, r.Status));
        Assert.Equal(2, vm.CurrentRange);

        // 加载更多在途时换页签：旧页签的那一页作废
        vm.SwitchTab(1);
        await WaitUntil(() => !vm.IsLoading && vm.Rooms.Count == 49);
        // The load-more on range 1 is still running when the tab changes to range 2.
        var more = vm.LoadMoreAsync();
        vm.SwitchTab(2);
        await more;
        await WaitUntil(() => !vm.IsLoading);
        // Only range 2's two rooms remain; the stale range-1 page is dropped.
        Assert.Equal(2, vm.Rooms.Count);
    }

    [Fact]
    public async Task ConfirmNeedsASelectionAndHandsItToTheWindow()
    {
        var vm = new RoomListViewModel(await LiveServerFixture.LoginAsync());
        await WaitUntil(() => !vm.IsLoading);
        var closed = false;
        vm.RequestClose += () => closed = true;

        // Confirm is disabled until a room is selected.
        Assert.False(vm.ConfirmCommand.CanExecute(null));
        var room = vm.Rooms[1];
        vm.SelectedRoom = room;
        Assert.True(vm.ConfirmCommand.CanExecute(null));
        vm.ConfirmCommand.Execute(null);

        Assert.True(closed);
        // The exact selected instance is handed over, not a copy.
        Assert.Same(room, vm.ConfirmedRoom);
    }

    [Fact]
    public async Task LanguageSwitchRefreshesRoomTextsUntilDetached()
    {
        I18n.Initialize("zh-CN");
        var vm = new RoomListViewModel(await LiveServerFixture.LoginAsync());
        await WaitUntil(() => !vm.IsLoading);
        var room = vm.Rooms[0];
        var changed = new List<string?>();
        // Records every property the room announces as changed during a language switch.
        room.PropertyChanged += (_, e) => changed.Add(e.PropertyName);
        try
        {
            I18n.SetLanguage("en");
            Assert.Contains(nameof(LiveRoom.StatusText), changed);
            Assert.Equal("Live", room.StatusText);

            // After detaching, a language change must no longer reach the rooms.
            vm.DetachLocale();
            changed.Clear();
            I18n.SetLanguage("zh-CN");
            Assert.Empty(changed);
        }
        finally
        {
            // Detaches again and restores zh-CN even if an assert failed, so later tests see the
            // default language.
            vm.DetachLocale();
            I18n.Initialize("zh-CN");
        }
    }

    [Fact]
    public async Task ExpiredTokenShowsErrorAndRaisesSessionExpired()
    {
        // Counts how often session expiry is raised during this test; disposing it ends the
        // counting.
        using var expired = new SessionExpiryCounter();
        // The server does not recognise this token.
        var vm = new RoomListViewModel("no-such-token");
        await WaitUntil(() => !vm.IsLoading);

        Assert.True(vm.HasError);
        Assert.False(vm.ShowRoomList);
        Assert.Equal(ApiAuth.ExpiredMessage, vm.ErrorMessage);
        Assert.Equal(1, expired.Count);
    }
}

/// <summary>
/// Takes the collection fixture through the primary constructor so it can stop and restart the
/// server.
/// </summary>
[Collection("LiveServer")]
public class TokenProbeTests(LiveServerFixture server)
{
    [Fact]
    public async Task IssuedTokenIsValid()
    {
        Assert.True(await new LiveRoomService().ProbeTokenAsync(await LiveServerFixture.LoginAsync()));
    }

    [Fact]
    public async Task UnknownTokenIsInvalidWithoutSendingUserToLogin()
    {
        using var expired = new SessionExpiryCounter();
        Assert.False(await new LiveRoomService().ProbeTokenAsync("no-such-token"));
        // A probe with an invalid token reports false without raising session expiry.
        Assert.Equal(0, expired.Count);
    }

    [Fact]
    public async Task ServerDownCountsAsUnknown()
    {
        server.Stop();
        try
        {
            // With the server down the probe returns null, meaning the token is neither valid nor
            // invalid.
            Assert.Null(await new LiveRoomService().ProbeTokenAsync("any-token"));
        }
        finally
        {
            // Restarts in finally so the rest of the collection still has a server.
            server.Start();
        }
    }
}
