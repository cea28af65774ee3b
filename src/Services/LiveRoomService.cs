/*
 * Calls the live-room HTTP API through one shared HttpClient that bypasses system proxies and
 * times out after 15 seconds. ProbeTokenAsync checks an app token with a one-item room list
 * request and answers true, false for a missing or rejected token, or null when the outcome can't
 * be decided. FetchRoomsAsync requests one page of rooms and maps the JSON to LiveRoom objects
 * plus a has-more flag. It turns every failure into a result tuple with a user-facing message
 * instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using FenlaRex.Helpers;
using FenlaRex.Models;
using FenlaRex.Diagnostics;

namespace FenlaRex.Services;

public class LiveRoomService
{
    /// <summary>
    /// Read once at type initialization, so the FENLAREX_HTTP_BASE override must be set before this
    /// class is first used.
    /// </summary>
    private static readonly string BaseUrl = EnvironmentConfig.HttpBaseUrl;

    /// <summary>
    /// Static and shared by all instances; UseProxy false sends requests directly even when a
    /// system proxy is configured.
    /// </summary>
    private static readonly HttpClient Http = new(new HttpClientHandler
    {
        UseProxy = false
    })
    {
        Timeout = TimeSpan.FromSeconds(15),
        DefaultRequestHeaders = { { "User-Agent", UserAgent.Current } }
    };

    /// <summary>
    /// Null covers a non-success HTTP status, a nonzero business code other than 401, an unparsable
    /// body, and any exception, including the 8-second cancellation.
    /// </summary>
    public async Task<bool?> ProbeTokenAsync(string appToken)
    {
        if (string.IsNullOrWhiteSpace(appToken)) return false;

        try
        {
            var url = $"{BaseUrl}/srv/activity/activityListOfApp?photoLive=0&range=0&pageNum=1&pageSize=1&isNew=1";
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            req.Headers.Add("appToken", appToken);

            // Shorter than the client's 15-second timeout, so the probe gives up first; the
            // resulting cancellation is caught below and yields null.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(8));
            HttpDebugLog.Info($"[HTTP] GET {url} (token probe)");
            using var resp = await Http.SendAsync(req, cts.Token);
            var json = await resp.Content.ReadAsStringAsync();

            // Checked before the status code so a rejected token gives false rather than null;
            // notify is false here, while FetchRoomsAsync passes true.
            if (ApiAuth.HandleIfUnauthorized(resp, json, notify: false))
                return false;

            if (!resp.IsSuccessStatusCode)
            {
                FileLogger.Warn($"启动 Token 探测 HTTP {(int)resp.StatusCode}，按网络失败处理");
                return null;
            }

            try
            {
                using var doc = JsonDocument.Parse(json);
                // A missing or non-numeric code counts as success; a numeric 401 means rejected
                // and any other nonzero number gives null.
                if (doc.RootElement.TryGetProperty("code", out var codeEl) &&
                    codeEl.ValueKind == JsonValueKind.Number)
                {
                    var code = codeEl.GetInt32();
                    if (code == 401) return false;
                    if (code != 0)
                    {
                        FileLogger.Warn($"启动 Token 探测业务码 {code}，按网络失败处理");
                        return null;
                    }
                }
            }
            catch (Exception ex)
            {
                FileLogger.Warn("启动 Token 探测解析响应失败: " + ex.Message);
                return null;
            }

            return true;
        }
        catch (Exception ex)
        {
            FileLogger.Warn("启动 Token 探测失败（按有效处理）: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// The first element is the success flag; on failure the list is empty, hasMore is false and
    /// error holds the message.
    /// </summary>
    public async Task<(bool, List<LiveRoom> rooms, bool hasMore, string error)> FetchRoomsAsync(
        string appToken, int range, int pageNum, int pageSize, string? titleFilter)
    {
        try
        {
            var url = $"{BaseUrl}/srv/activity/activityListOfApp?photoLive=0&range={range}&pageNum={pageNum}&pageSize={pageSize}&isNew=1";
            // The title is URL-escaped, so spaces or & in it cannot break the query.
            if (!string.IsNullOrEmpty(titleFilter))
                url += $"&title={Uri.EscapeDataString(titleFilter)}";

            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Add("appToken", appToken);

            HttpDebugLog.Info($"[HTTP] GET {url}");
            HttpDebugLog.Info($"[HTTP] UA: {UserAgent.Current}");
            // Only whether a token is present is logged, never its value.
            HttpDebugLog.Info($"[HTTP] Header appToken: {(string.IsNullOrEmpty(appToken) ? "(empty)" : "***")}");

            using var response = await Http.SendAsync(request);
            var json = await response.Content.ReadAsStringAsync();

            HttpDebugLog.Info($"[HTTP] Status: {(int)response.StatusCode} {response.StatusCode}");
            // Bodies longer than 500 characters are cut to their first 500 plus an ellipsis.
            HttpDebugLog.Info($"[HTTP] Response: {(json.Length > 500 ? json[..500] + "..." : json)}");

            if (ApiAuth.HandleIfUnauthorized(response, json, notify: true))
                return (false, new List<LiveRoom>(), false, "登录已失效，请重新登录");

            if (!response.IsSuccessStatusCode)
            {
                var err = $"服务器错误 HTTP {(int)response.StatusCode}";
                FileLogger.Warn($"直播间列表失败: {err}");
                return (false, new List<LiveRoom>(), false, err);
            }

            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            // A missing code defaults to -1 and fails; the server's msg is preferred as the error
            // text when it isn't blank.
            var code = JsonReadHelper.GetInt32(root, "code", -1);
            var msg = JsonReadHelper.GetString(root, "msg", "");
            if (code != 0)
            {
                var err = string.IsNullOrWhiteSpace(msg) ? $"接口返回错误 code={code}" : msg;
                FileLogger.Warn($"直播间列表失败: code={code} msg={msg}");
                return (false, new List<LiveRoom>(), false, err);
            }

            var rooms = new List<LiveRoom>();
            var hasMore = false;

            if (root.TryGetProperty("data", out var data))
            {
                if (data.TryGetProperty("list", out var list) && list.ValueKind == JsonValueKind.Array)
                {
                    foreach (var item in list.EnumerateArray())
                    {
                        // isPay may be a number or a numeric string; anything else leaves 0.
                        var isPay = 0;
                        if (item.TryGetProperty("isPay", out var isPayEl))
                        {
                            if (isPayEl.ValueKind == JsonValueKind.Number)
                                isPay = isPayEl.GetInt32();
                            else if (isPayEl.ValueKind == JsonValueKind.String &&
                                     int.TryParse(isPayEl.GetString(), out var p))
                                isPay = p;
                        }

                        // Rooms with isPay 3 are skipped, so a page can hold fewer than pageSize
                        // rooms.
                        if (isPay == 3) continue;

                        var id = JsonReadHelper.GetInt32(item, "id", 0);
                        var title = JsonReadHelper.GetString(item, "title", "");
                        var liveStatus = JsonReadHelper.GetInt32(item, "liveStatus", 0);
                        var coverUrl = JsonReadHelper.GetString(item, "bannerUrl", "");

                        var participantsNum = 0;
                        var onlineNum = 0;
                        if (item.TryGetProperty("activityStatistics", out var stats))
                        {
                            if (stats.TryGetProperty("participantsNum", out var pEl) && pEl.ValueKind == JsonValueKind.Number)
                                participantsNum = pEl.GetInt32();
                            if (stats.TryGetProperty("onlineNum", out var pEl2) && pEl2.ValueKind == JsonValueKind.Number)
                                onlineNum = pEl2.GetInt32();
                        }

                        DateTime? startTime = null;
                        if (item.TryGetProperty("startTime", out var st) && st.ValueKind == JsonValueKind.Number)
                        {
                            var ms = st.GetInt64();
                            // startTime is Unix milliseconds; DateTimeOffset.DateTime drops the
                            // zero offset, so the value is UTC clock time with Kind Unspecified.
                            startTime = DateTimeOffset.FromUnixTimeMilliseconds(ms).DateTime;
                        }

                        // 0 or any unknown liveStatus maps to Idle.
                        var status = liveStatus switch
                        {
                            1 => LiveRoomStatus.Live,
                            2 => LiveRoomStatus.Ended,
                            _ => LiveRoomStatus.Idle
                        };

                        rooms.Add(new LiveRoom
                        {
                            RoomId = id.ToString(),
                            Title = title,
                            Host = "",
                            Audience = participantsNum,
                            OnlineNum = onlineNum,
                            Cover = coverUrl,
                            Category = "",
                            IsPay = isPay,
                            StartTime = startTime,
                            Status = status
                        });
                    }
                }

                // hasNextPage wins when present; otherwise pageNum < pages decides, e.g. page 2 of
                // 3 gives true, and with neither field hasMore stays false.
                if (data.TryGetProperty("hasNextPage", out _))
                    hasMore = JsonReadHelper.GetBoolean(data, "hasNextPage", false);
                else if (data.TryGetProperty("pageNum", out _) && data.TryGetProperty("pages", out _))
                    hasMore = JsonReadHelper.GetInt32(data, "pageNum", 0) < JsonReadHelper.GetInt32(data, "pages", 0);
            }

            FileLogger.Info($"直播间列表获取成功: {rooms.Count} 个房间, hasMore={hasMore}");
            return (true, rooms, hasMore, "");
        }
        catch (Exception ex)
        {
            FileLogger.Error("直播间列表请求异常", ex);
            // Also reached when the body is not valid JSON despite a success status, so such a
            // parse error is reported through FormatNetworkError too.
            return (false, new List<LiveRoom>(), false, FormatNetworkError(ex));
        }
    }

    private static string FormatNetworkError(Exception ex)
    {
        // Uses the innermost exception's message; the checks run in order, so a text mentioning
        // both a proxy and a timeout is reported as a proxy problem.
        var msg = ex.GetBaseException().Message ?? ex.Message;
        // A message naming the loopback address is also treated as a proxy failure; each test
        // matches English and Chinese wording.
        if (msg.Contains("127.0.0.1") || msg.Contains("proxy", StringComparison.OrdinalIgnoreCase) || msg.Contains("代理"))
            return "网络请求失败（系统代理不可用），请检查代理设置或关闭代理后重试";
        if (msg.Contains("积极拒绝") || msg.Contains("refused", StringComparison.OrdinalIgnoreCase))
            return "无法连接服务器，请检查网络后重试";
        if (msg.Contains("timed out", StringComparison.OrdinalIgnoreCase) || msg.Contains("超时"))
            return "请求超时，请检查网络后重试";
        // Unmatched messages are appended to a generic prefix; a blank message gets the generic
        // text alone.
        return string.IsNullOrWhiteSpace(msg) ? "无法获取直播间列表" : "无法获取直播间：" + msg;
    }
}
