/*
 * Exercises CoHostService, WalletService and CommentDecoder over HTTP and WebSocket against the
 * LiveServer stub that LiveServerFixture starts once for the collection. Each test logs in through
 * the fixture for an appToken. Most tests work on their own room id (20001 for the mic queue,
 * 20003 for bans, 20004 for comments), which keeps their server state apart. Service calls that
 * succeed return an empty message string, which is why many assertions compare against "".
 * StubPostAsync reaches stub-only routes that set wallet balances and act out audience moves, and
 * the WebSocket helpers read the framed, zlib-compressed pushes back.
 */
using System.IO.Compression;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using FenlaRex.Services;
using Xunit;

namespace FenlaRex.Tests;

/// <summary>连麦（CoHostService）、钱包（WalletService）与弹幕评论解码（CommentDecoder）对服务端替身的测试。</summary>
[Collection("LiveServer")]
public class CoHostTests
{
    /// <summary>
    /// A single HttpClient is shared by every stub call in this class.
    /// </summary>
    private static readonly HttpClient Http = new();

    /// <summary>替身的观众入口 / 测试入口（应用不调用）。</summary>
    private static async Task StubPostAsync(string path, object? body = null, string? token = null)
    {
        // A null body still sends an empty JSON object, and EnsureSuccessStatusCode below turns
        // any non-2xx stub answer into an exception that fails the test.
        using var req = new HttpRequestMessage(HttpMethod.Post, EnvironmentConfig.HttpBaseUrl + path) { Content = JsonContent.Create(body ?? new { }) };
        if (token != null) req.Headers.Add("appToken", token);
        (await Http.SendAsync(req)).EnsureSuccessStatusCode();
    }

    [Fact]
    public async Task ConfigIsWrittenAndReadBack()
    {
        var svc = new CoHostService(await LiveServerFixture.LoginAsync());
        Assert.Equal("", await svc.SetLockModeAsync("20002", true));
        Assert.Equal("", await svc.SetAcceptTypeAsync("20002", 1));

        // GetConfigAsync returns an ok flag, a message and the config, and the config is
        // dereferenced only after ok has been asserted.
        var (ok, _, cfg) = await svc.GetConfigAsync("20002");
        Assert.True(ok);
        Assert.True(cfg!.IsAdmin);
        Assert.True(cfg.LockMode);
        Assert.Equal(1, cfg.AcceptType);
        Assert.Equal("10001_win", cfg.RtcUserId);

        // 超出 1..3 的接收类型按「全部」(3) 写入
        Assert.Equal("", await svc.SetAcceptTypeAsync("20002", 9));
        Assert.Equal(3, (await svc.GetConfigAsync("20002")).Config!.AcceptType);
    }

    [Fact]
    public async Task PasswordIsRenewedAndThenReadBack()
    {
        var svc = new CoHostService(await LiveServerFixture.LoginAsync());
        var (ok, _, first) = await svc.GetPasswordAsync("20002");
        Assert.True(ok);
        Assert.NotEmpty(first);

        var (renewed, _, second) = await svc.UpdatePasswordAsync("20002");
        Assert.True(renewed);
        // Renewal must hand out a value different from the first one, and a later read must return
        // the renewed value.
        Assert.NotEqual(first, second);
        Assert.Equal(second, (await svc.GetPasswordAsync("20002")).Password);
    }

    [Fact]
    public async Task RequestMovesFromWaitingToMikeAndOff()
    {
        var token = await LiveServerFixture.LoginAsync();
        var svc = new CoHostService(token);
        // 未付费（余额 0）时开启被拒
        Assert.Contains("余额不足", await svc.StartRtcAsync("20001"));
        // This stub-only route sets the account's balance, and WalletService must then report
        // exactly 10000 with an empty message.
        await StubPostAsync("/stub/test/wallet?amount=10000", token: token);
        Assert.Equal((true, 10000L, ""), await new WalletService().GetRechargeSurplusAsync(token));
        try
        {
            Assert.Equal("", await svc.StartRtcAsync("20001"));
            Assert.Equal("", await svc.StartRtcAsync("20001")); // 「已开启」按成功处理

            await StubPostAsync("/stub/audience/20001/rtc/request", new { userId = "30001", nickname = "观众甲" });
            // Assert.Single requires exactly one waiting user and also returns that user for the
            // tuple check.
            var waiting = Assert.Single((await svc.GetWaitingUsersAsync("20001")).List);
            Assert.Equal(("30001", "观众甲", 2), (waiting.UserId, waiting.NickName, waiting.Role));

            Assert.Equal("", await svc.ApproveAsync("20001", "30001"));
            Assert.Empty((await svc.GetWaitingUsersAsync("20001")).List);
            Assert.Contains((await svc.GetMikeUsersAsync("20001")).List, m => m.UserId == "30001");

            Assert.Equal("", await svc.OffMikeAsync("20001", "30001"));
            Assert.DoesNotContain((await svc.GetMikeUsersAsync("20001")).List, m => m.UserId == "30001");
            // After approval the waiting list was empty, so a second approval of the same user
            // must fail with a non-empty message.
            Assert.NotEqual("", await svc.ApproveAsync("20001", "30001"));
        }
        finally
        {
            // The finally block turns co-hosting off and sets the balance back to 0, because
            // WalletAnswersUnpaid logs into the same default account and expects 0, and test order
            // is not fixed.
            await svc.StopRtcAsync("20001");
            await StubPostAsync("/stub/test/wallet?amount=0", token: token);
        }
    }

    [Fact]
    public async Task BanAndItsUndo()
    {
        var svc = new CoHostService(await LiveServerFixture.LoginAsync());
        // RemoveUserAsync puts the user on the forbid list and AllowUserAsync takes them off, so a
        // second allow has nothing to undo and fails.
        Assert.Equal("", await svc.RemoveUserAsync("20003", "30002"));
        Assert.Equal("30002", Assert.Single((await svc.GetForbidUsersAsync("20003")).List).UserId);

        Assert.Equal("", await svc.AllowUserAsync("20003", "30002"));
        Assert.Empty((await svc.GetForbidUsersAsync("20003")).List);
        Assert.NotEqual("", await svc.AllowUserAsync("20003", "30002"));
    }

    [Fact]
    public async Task ExpiredTokenReportsExpiryAndSendsBackToLogin()
    {
        // The counter resets ApiAuth and subscribes before the call, so Count reflects only this
        // request.
        using var expired = new SessionExpiryCounter();
        var (ok, msg, cfg) = await new CoHostService("no-such-token").GetConfigAsync("20001");
        Assert.False(ok);
        Assert.Null(cfg);
        // The failure message must be one that ApiAuth treats as expiry, and SessionExpired must
        // fire exactly once.
        Assert.True(ApiAuth.IsExpiredMessage(msg));
        Assert.Equal(1, expired.Count);
    }

    [Fact]
    public async Task WalletAnswersUnpaid()
    {
        Assert.Equal((true, 0L, ""), await new WalletService().GetRechargeSurplusAsync(await LiveServerFixture.LoginAsync()));
    }

    [Fact]
    public async Task CommentsFromTheWebSocketDecode()
    {
        using var ws = new ClientWebSocket();
        await ws.ConnectAsync(new Uri(EnvironmentConfig.WsHost + "10001"), CancellationToken.None);
        var sub = JsonSerializer.Serialize(new { subscribe = true, roomId = EnvironmentConfig.GetEventName("20004") });
        await ws.SendAsync(Encoding.UTF8.GetBytes(sub), WebSocketMessageType.Text, true, CancellationToken.None);

        // 订阅生效后才会收到推送：进房直到收到第一帧
        var first = NextFrameAsync(ws);
        // The read starts before any enter is posted, so the first push after the subscription
        // takes effect is caught. Up to 50 enters, 100 ms apart, allow about 5 s.
        for (var i = 0; i < 50 && !first.IsCompleted; i++)
        {
            await StubPostAsync("/stub/audience/20004/enter", new { userId = 30003, nickname = "观众乙" });
            await Task.WhenAny(first, Task.Delay(100));
        }
        await first;

        await StubPostAsync("/stub/audience/20004/comment", new { userId = 30003, nickname = "观众乙", content = "你好，主播" });
        var comment = CommentDecoder.Decode(await NextCommentDataAsync(ws))!;
        // Numbers in the decoded dictionary come back as double, which is why userId is compared
        // with 30003d.
        Assert.Equal(("观众乙", "你好，主播", 30003d), (comment["nickname"], comment["content"], comment["userId"]));

        await StubPostAsync("/stub/audience/20004/gift", new { userId = 30003, nickname = "观众乙", giftName = "火箭", count = 2 });
        // For a gift, content is itself a decoded dictionary holding giftName and count, and count
        // is again a double.
        var gift = (Dictionary<string, object?>)CommentDecoder.Decode(await NextCommentDataAsync(ws))!["content"]!;
        Assert.Equal(("火箭", 2d), (gift["giftName"], gift["count"]));
    }

    private static async Task<(WebSocketMessageType Type, byte[] Data)> NextFrameAsync(ClientWebSocket ws)
    {
        using var ms = new MemoryStream();
        var buffer = new byte[8192];
        WebSocketReceiveResult r;
        do
        {
            // Fragments are appended until EndOfMessage, so a message larger than the 8192-byte
            // buffer is still returned whole, with the type taken from the last fragment.
            r = await ws.ReceiveAsync(buffer, CancellationToken.None);
            ms.Write(buffer, 0, r.Count);
        } while (!r.EndOfMessage);
        return (r.MessageType, ms.ToArray());
    }

    /// <summary>跳过文本帧，取下一条二进制（zlib）评论消息的 data 字符串。</summary>
    private static async Task<string> NextCommentDataAsync(ClientWebSocket ws)
    {
        while (true)
        {
            // Each frame wait is capped at 10 s, and WaitAsync throws TimeoutException if nothing
            // arrives.
            var (type, data) = await NextFrameAsync(ws).WaitAsync(TimeSpan.FromSeconds(10));
            if (type != WebSocketMessageType.Binary) continue;
            // Binary frames hold zlib-compressed JSON. Any binary frame must be a COMMENT, and its
            // data field is the string that CommentDecoder takes.
            using var z = new ZLibStream(new MemoryStream(data), CompressionMode.Decompress);
            using var doc = JsonDocument.Parse(z);
            Assert.Equal("COMMENT", doc.RootElement.GetProperty("businessType").GetString());
            return doc.RootElement.GetProperty("data").GetString()!;
        }
    }
}
