/*
 * Both public calls go through GetDataAsync, which sends a GET with the appToken header to a
 * /srv/rtc/ path. It checks, in order, expired authorization, HTTP status, the envelope's code and
 * a data object. Any failure returns ok=false with a user-facing message and a default JSON
 * element. Exceptions are logged and reported as a network error.
 */
using System.Net.Http;
using System.Text.Json;
using FenlaRex.Helpers;
using FenlaRex.Diagnostics;

namespace FenlaRex.Services;

/// <summary>进房凭证（<c>GET /srv/rtc/getUserSig/{roomId}</c> 的 data）。</summary>
public sealed class RtcUserSigResult
{
    public string UserId { get; init; } = "";
    public string UserSig { get; init; } = "";
    /// <summary>旧字段：userSig 为空时回退使用。</summary>
    public string UserSigWin { get; init; } = "";
    public uint SdkAppId { get; init; }
    public string StreamId { get; init; } = "";
}

/// <summary>开播所需的服务端接口：TRTC 进房凭证与本机 RTMP 推流地址。</summary>
public class RtcService
{
    private static readonly string BaseUrl = EnvironmentConfig.HttpBaseUrl;

    private static readonly HttpClient Http = new(new HttpClientHandler { UseProxy = false })
    {
        Timeout = TimeSpan.FromSeconds(15),
        DefaultRequestHeaders = { { "User-Agent", UserAgent.Current } },
    };

    public async Task<(bool ok, RtcUserSigResult? data, string err)> GetUserSigAsync(string appToken, int roomId)
    {
        var (ok, data, err) = await GetDataAsync(appToken, $"getUserSig/{roomId}?clientType=win", "获取进房凭证");
        if (!ok) return (false, null, err);
        // Missing string fields become empty. sdkAppId is kept only within 1..uint.MaxValue, so -1
        // or 5000000000 yield 0.
        return (true, new RtcUserSigResult
        {
            UserId = JsonReadHelper.GetString(data, "userId", ""),
            UserSig = JsonReadHelper.GetString(data, "userSig", ""),
            UserSigWin = JsonReadHelper.GetString(data, "userSigWin", ""),
            SdkAppId = JsonReadHelper.TryGetInt64(data, "sdkAppId", out var appId) && appId is > 0 and <= uint.MaxValue ? (uint)appId : 0,
            StreamId = JsonReadHelper.GetString(data, "streamId", ""),
        }, "");
    }

    public async Task<(bool ok, string? streamingUrl, string err)> GetStreamingUrlAsync(string appToken, int roomId)
    {
        var (ok, data, err) = await GetDataAsync(appToken, $"getStreamingUrl/{roomId}", "获取推流地址");
        if (!ok) return (false, null, err);
        var url = JsonReadHelper.GetString(data, "streamingUrl", "");
        // An empty or whitespace URL counts as failure even when code is 0.
        if (string.IsNullOrWhiteSpace(url))
        {
            FileLogger.Warn("获取推流地址失败: 响应缺少 data.streamingUrl");
            return (false, null, "获取推流地址失败: 服务器返回数据异常");
        }
        return (true, url, "");
    }

    private static async Task<(bool ok, JsonElement data, string err)> GetDataAsync(string appToken, string path, string what)
    {
        try
        {
            var url = BaseUrl + "/srv/rtc/" + path;
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            req.Headers.Add("appToken", appToken);
            HttpDebugLog.Info("[HTTP] GET " + url);
            // No cancellation token is passed; the client's 15 s timeout bounds the request.
            using var resp = await Http.SendAsync(req);
            var text = await resp.Content.ReadAsStringAsync();
            // 响应含凭证 / 推流密钥，只记状态码
            HttpDebugLog.Info($"[HTTP] Status: {(int)resp.StatusCode} {resp.StatusCode}");
            // Checked first, so a response it handles returns ApiAuth.ExpiredMessage instead of an
            // HTTP error.
            if (ApiAuth.HandleIfUnauthorized(resp, text, notify: true))
                return (false, default, ApiAuth.ExpiredMessage);
            if (!resp.IsSuccessStatusCode)
            {
                FileLogger.Warn($"{what}失败: HTTP {(int)resp.StatusCode}");
                return (false, default, $"{what}失败: HTTP {(int)resp.StatusCode}");
            }
            using var doc = JsonDocument.Parse(text);
            var root = doc.RootElement;
            // A missing code reads as -1 and so counts as failure.
            var code = JsonReadHelper.GetInt32(root, "code", -1);
            var msg = JsonReadHelper.GetString(root, "msg", "");
            if (code != 0)
            {
                FileLogger.Warn($"{what}失败: code={code} msg={msg}");
                // Shows the server message when present, otherwise a generic text with the code.
                return (false, default, string.IsNullOrWhiteSpace(msg) ? $"{what}失败 code={code}" : msg);
            }
            if (!JsonReadHelper.TryGetObject(root, "data", out var data))
            {
                FileLogger.Warn($"{what}失败: 响应缺少 data");
                return (false, default, $"{what}失败: 服务器返回数据异常");
            }
            // Cloned because the JsonDocument is disposed when this method returns, which would
            // invalidate the element.
            return (true, data.Clone(), "");
        }
        catch (Exception ex)
        {
            FileLogger.Error($"{what}异常", ex);
            return (false, default, "网络请求失败，请检查网络连接");
        }
    }
}
