/*
 * Checks RtcService's two host calls, GetUserSigAsync and GetStreamingUrlAsync, against the server
 * double; each returns an (ok, data, error) tuple. A demo login gets room credentials and a local
 * RTMP URL for room 20002. A token the server does not know gets an ApiAuth expired message, and a
 * different user's token gets the server's permission error.
 */
using FenlaRex.Services;
using Xunit;

namespace FenlaRex.Tests;

[Collection("LiveServer")]
public class RtcServiceTests
{
    [Fact]
    public async Task HostGetsRoomCredentialsAndALocalStreamingUrl()
    {
        var token = await LiveServerFixture.LoginAsync();
        var rtc = new RtcService();

        var (ok, data, err) = await rtc.GetUserSigAsync(token, 20002);
        // The error text is passed as the assert message, so a failure shows the server's reason.
        Assert.True(ok, err);
        Assert.Equal("10001_win", data!.UserId);
        Assert.Equal(1600000001u, data.SdkAppId);
        Assert.NotEmpty(data.UserSig);
        Assert.Contains("_20002_", data.StreamId);

        var (urlOk, url, urlErr) = await rtc.GetStreamingUrlAsync(token, 20002);
        Assert.True(urlOk, urlErr);
        // The URL points at the loopback host of the test setup and carries a txSecret query.
        Assert.StartsWith("rtmp://127.0.0.1/live/room_20002?txSecret=", url);
    }

    [Fact]
    public async Task InvalidTokenIsReportedAsExpiredThroughApiAuth()
    {
        // Counts session-expiry notifications while the invalid-token calls run.
        using var expired = new SessionExpiryCounter();
        var (ok, data, err) = await new RtcService().GetUserSigAsync("no-such-token", 20002);
        Assert.False(ok);
        Assert.Null(data);
        Assert.True(ApiAuth.IsExpiredMessage(err), err);
        Assert.Equal(1, expired.Count);

        var (urlOk, url, urlErr) = await new RtcService().GetStreamingUrlAsync("no-such-token", 20002);
        Assert.False(urlOk);
        Assert.Null(url);
        Assert.True(ApiAuth.IsExpiredMessage(urlErr), urlErr);
    }

    [Fact]
    public async Task AnotherHostsRoomGivesTheServerMessage()
    {
        // The guest account is not the host of room 20002.
        var token = await LiveServerFixture.LoginAsync("guest", "guest123");
        var (ok, url, err) = await new RtcService().GetStreamingUrlAsync(token, 20002);
        Assert.False(ok);
        Assert.Null(url);
        Assert.Equal("无权在该直播间开播", err);
    }
}
