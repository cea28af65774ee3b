/*
 * Wraps a co-host/RTC HTTP API rooted at BaseUrl + "/srv/rtc/" for one app token. Every public
 * method funnels through SendAsync, which builds the URL, attaches the token header, logs the
 * exchange and checks login state, HTTP status and the JSON envelope's "code". SendAsync hands
 * back an (Ok, Message, Root) triple. Command methods reduce that triple to an error string, empty
 * on success, and query methods map the root's "data" into model objects. The static JSON helpers
 * tolerate several field names and value kinds, so a number, string or boolean of the same field
 * reads the same way.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using FenlaRex.Diagnostics;
using FenlaRex.Models;

namespace FenlaRex.Services;

public class CoHostService
{
    private const string WinClientTypeQuery = "clientType=win";

    private static readonly string BaseUrl = EnvironmentConfig.HttpBaseUrl;
    /// <summary>
    /// One client is shared by all instances, with the proxy disabled. A request that exceeds the
    /// 15 second timeout throws, and SendAsync turns that into its generic network-failure result.
    /// </summary>
    private static readonly HttpClient Http = new(new HttpClientHandler { UseProxy = false })
    {
        Timeout = TimeSpan.FromSeconds(15),
        DefaultRequestHeaders = { { "User-Agent", UserAgent.Current } },
    };

    /// <summary>
    /// Sent on every request as the "appToken" header; an instance holds no other state.
    /// </summary>
    private readonly string _appToken;

    public CoHostService(string appToken)
    {
        _appToken = appToken;
    }

    /// <summary>
    /// A failure from SendAsync passes its message through unchanged. A successful envelope whose
    /// "data" is missing or not an object is reported as a failure with a fixed message.
    /// </summary>
    public async Task<(bool Ok, string Message, CoHostConfig? Config)> GetConfigAsync(string activityId)
    {
        var (ok, msg, root) = await SendAsync(HttpMethod.Get, $"config/{activityId}", WinClientTypeQuery);
        if (!ok || root is null) return (ok, msg, null);

        try
        {
            var r = root.Value;
            if (!r.TryGetProperty("data", out var dataEl) || dataEl.ValueKind != JsonValueKind.Object)
            {
                return (false, "配置数据为空", null);
            }

            // A missing or unparsable "acceptType" reads as 0 before normalization.
            var acceptType = CoHostAcceptTypes.Normalize(GetInt(dataEl, "acceptType"));

            // RtcUserId prefers "id" over "userId" and is trimmed. An "id" that is only whitespace
            // falls back to "userId", and if both are blank the result is "".
            var cfg = new CoHostConfig
            {
                IsAdmin = GetBool(dataEl, "isAdmin"),
                IsStart = GetBool(dataEl, "isStart"),
                LockMode = GetBool(dataEl, "lockMode"),
                WaitingMode = GetBool(dataEl, "waitingMode"),
                AcceptType = acceptType,
                RtcUserId = FirstNonEmpty(GetStr(dataEl, "id"), GetStr(dataEl, "userId")),
            };
            return (true, "", cfg);
        }
        catch (Exception e)
        {
            // Any exception while mapping the fields is logged and becomes a parse-failure result
            // rather than propagating.
            FileLogger.Warn($"连麦配置解析失败: {e.Message}");
            return (false, "数据解析失败", null);
        }
    }

    public async Task<string> StartRtcAsync(string activityId)
    {
        var (ok, msg, _) = await SendAsync(HttpMethod.Post, $"start-rtc/{activityId}");
        // The server's message is checked for the phrase meaning "already started", so starting an
        // already-running session still counts as success and returns "".
        return ok || (!string.IsNullOrEmpty(msg) && msg.Contains("已开启")) ? "" : msg;
    }

    public async Task<string> StopRtcAsync(string activityId)
    {
        var (ok, msg, _) = await SendAsync(HttpMethod.Post, $"stop-rtc/{activityId}", WinClientTypeQuery);
        return ok ? "" : msg;
    }

    public async Task<string> SetLockModeAsync(string activityId, bool lockMode)
    {
        // The anonymous object serializes to a single-property body such as {"lockMode":true}. The
        // same config endpoint receives one field at a time from each of the three setters.
        var (ok, msg, _) = await SendAsync(HttpMethod.Put, $"config/{activityId}", body: new { lockMode });
        return ok ? "" : msg;
    }

    public async Task<string> SetAcceptTypeAsync(string activityId, int acceptType)
    {
        // Normalized here too, so the server only ever receives a value that GetConfigAsync would
        // also produce.
        acceptType = CoHostAcceptTypes.Normalize(acceptType);
        var (ok, msg, _) = await SendAsync(HttpMethod.Put, $"config/{activityId}", body: new { acceptType });
        return ok ? "" : msg;
    }

    public async Task<string> SetWaitingModeAsync(string activityId, bool waitingMode)
    {
        var (ok, msg, _) = await SendAsync(HttpMethod.Put, $"config/{activityId}", body: new { waitingMode });
        return ok ? "" : msg;
    }

    public async Task<(bool Ok, string Message, string Password)> GetPasswordAsync(string activityId)
    {
        var (ok, msg, root) = await SendAsync(HttpMethod.Get, $"getPassword/{activityId}");
        if (!ok || root is null) return (ok, msg, "");
        // No try/catch is needed here, because ReadPassword maps every unexpected shape to ""
        // instead of throwing.
        return (true, "", ReadPassword(root.Value));
    }

    public async Task<(bool Ok, string Message, string Password)> UpdatePasswordAsync(string activityId)
    {
        var (ok, msg, root) = await SendAsync(HttpMethod.Put, $"updatePassword/{activityId}");
        if (!ok || root is null) return (ok, msg, "");

        var password = ReadPassword(root.Value);
        if (!string.IsNullOrEmpty(password)) return (true, "", password);

        // If the update response carries no readable password, a separate GET fetches it. That
        // call's result, including any failure, is returned as is.
        return await GetPasswordAsync(activityId);
    }

    public async Task<(bool Ok, string Message, List<CoHostRequest> List)> GetWaitingUsersAsync(string activityId)
    {
        // The list exists before the request, so callers never receive null. If parsing throws
        // midway, the items added so far are still returned alongside the failure.
        var list = new List<CoHostRequest>();
        var (ok, msg, root) = await SendAsync(HttpMethod.Get, $"waitingUsers/{activityId}");
        if (!ok || root is null) return (ok, msg, list);

        try
        {
            foreach (var item in EnumerateUserArray(root.Value))
            {
                var userId = GetUserId(item);
                // Entries with no usable id under any of the accepted keys are dropped silently.
                if (string.IsNullOrEmpty(userId)) continue;
                list.Add(new CoHostRequest
                {
                    RequestId = userId,
                    UserId = userId,
                    NickName = GetNickname(item),
                    Avatar = GetStr(item, "avatar"),
                    Role = GetInt(item, "role"),
                });
            }
            return (true, "", list);
        }
        catch (Exception e)
        {
            FileLogger.Warn($"等候列表解析失败: {e.Message}");
            return (false, "数据解析失败", list);
        }
    }

    public async Task<(bool Ok, string Message, List<CoHostMember> List)> GetMikeUsersAsync(string activityId)
    {
        var list = new List<CoHostMember>();
        var (ok, msg, root) = await SendAsync(HttpMethod.Get, $"mikeUsers/{activityId}");
        if (!ok || root is null) return (ok, msg, list);

        try
        {
            foreach (var item in EnumerateUserArray(root.Value))
            {
                var userId = GetUserId(item);
                if (string.IsNullOrEmpty(userId)) continue;
                list.Add(new CoHostMember
                {
                    UserId = userId,
                    NickName = GetNickname(item),
                    Avatar = GetStr(item, "avatar"),
                    Role = GetInt(item, "role"),
                    IsAdmin = GetBool(item, "isAdmin"),
                });
            }
            return (true, "", list);
        }
        catch (Exception e)
        {
            FileLogger.Warn($"麦上列表解析失败: {e.Message}");
            return (false, "数据解析失败", list);
        }
    }

    public async Task<(bool Ok, string Message, List<CoHostForbidden> List)> GetForbidUsersAsync(string activityId)
    {
        var list = new List<CoHostForbidden>();
        var (ok, msg, root) = await SendAsync(HttpMethod.Get, $"forbidUsers/{activityId}");
        if (!ok || root is null) return (ok, msg, list);

        try
        {
            foreach (var item in EnumerateUserArray(root.Value))
            {
                var userId = GetUserId(item);
                if (string.IsNullOrEmpty(userId)) continue;
                list.Add(new CoHostForbidden
                {
                    UserId = userId,
                    NickName = GetNickname(item),
                    Avatar = GetStr(item, "avatar"),
                    Role = GetInt(item, "role"),
                });
            }
            return (true, "", list);
        }
        catch (Exception e)
        {
            FileLogger.Warn($"拒绝名单解析失败: {e.Message}");
            return (false, "数据解析失败", list);
        }
    }

    /// <summary>
    /// Approve and OffMike hit the same "mike" endpoint with flag 1 or 0. Rejecting a waiting user
    /// is the same call as removing one.
    /// </summary>
    public Task<string> ApproveAsync(string activityId, string targetId) => SetMikeAsync(activityId, targetId, true);
    public Task<string> OffMikeAsync(string activityId, string targetId) => SetMikeAsync(activityId, targetId, false);
    public Task<string> RejectWaitingAsync(string activityId, string targetId) => RemoveUserAsync(activityId, targetId);

    public async Task<string> RemoveUserAsync(string activityId, string userId)
    {
        // The user id is escaped because it becomes a path segment; activityId is inserted
        // unescaped.
        var (ok, msg, _) = await SendAsync(HttpMethod.Post, $"remove-user/{activityId}/{Uri.EscapeDataString(userId)}");
        return ok ? "" : msg;
    }

    public async Task<string> AllowUserAsync(string activityId, string userId)
    {
        var (ok, msg, _) = await SendAsync(HttpMethod.Post, $"allow-user/{activityId}/{Uri.EscapeDataString(userId)}");
        return ok ? "" : msg;
    }

    public async Task<string> SetNoSayOneAsync(string activityId, string targetId, bool isMuted)
    {
        var flag = isMuted ? 1 : 0;
        // The mute state travels as 1/0 in the path, and the target travels as an escaped query
        // value.
        var (ok, msg, _) = await SendAsync(HttpMethod.Post, $"nosay-one/{activityId}/{flag}", $"targetId={Uri.EscapeDataString(targetId)}");
        return ok ? "" : msg;
    }

    public async Task<string> HeartbeatAsync(string activityId, string targetId)
    {
        var (ok, msg, _) = await SendAsync(HttpMethod.Post, $"on-line/{activityId}", $"targetId={Uri.EscapeDataString(targetId)}");
        return ok ? "" : msg;
    }

    private async Task<string> SetMikeAsync(string activityId, string targetId, bool on)
    {
        var flag = on ? 1 : 0;
        var (ok, msg, _) = await SendAsync(HttpMethod.Post, $"mike/{activityId}/{flag}", $"targetId={Uri.EscapeDataString(targetId)}");
        return ok ? "" : msg;
    }

    private async Task<(bool Ok, string Message, JsonElement? Root)> SendAsync(
        HttpMethod method, string path, string? query = null, object? body = null)
    {
        // Query strings arrive preformatted from callers and are appended as is.
        var url = BaseUrl + "/srv/rtc/" + path;
        if (!string.IsNullOrEmpty(query)) url += "?" + query;

        try
        {
            using var req = new HttpRequestMessage(method, url);
            req.Headers.Add("appToken", _appToken);
            if (body is not null)
            {
                req.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            }
            else if (method == HttpMethod.Post || method == HttpMethod.Put)
            {
                // POST and PUT without a body still get empty JSON content, so the request carries
                // a Content-Type. GET requests are sent with no content at all.
                req.Content = new StringContent(string.Empty, Encoding.UTF8, "application/json");
            }

            using var resp = await Http.SendAsync(req);
            var raw = await resp.Content.ReadAsStringAsync();
            // Password endpoints have their response body masked as "***" in the debug log. Other
            // bodies are cut to 300 characters by Truncate.
            var isPasswordPath = path.StartsWith("getPassword/") || path.StartsWith("updatePassword/");
            HttpDebugLog.Info($"[CoHost] {method.Method} {path}{(string.IsNullOrEmpty(query) ? "" : "?" + query)} -> {(int)resp.StatusCode} {(isPasswordPath ? "***" : Truncate(raw))}");

            // The login check runs before the status check, so an expired session yields the
            // re-login message rather than a bare HTTP error.
            if (ApiAuth.HandleIfUnauthorized(resp, raw, true))
            {
                return (false, "登录已失效，请重新登录", null);
            }

            if (!resp.IsSuccessStatusCode)
            {
                var errMsg = TryReadMsg(raw);
                // The body's "msg" is preferred when the body is JSON. Otherwise the message falls
                // back to the status, e.g. "HTTP 502".
                return (false, !string.IsNullOrEmpty(errMsg) ? errMsg : $"HTTP {(int)resp.StatusCode}", null);
            }

            // A 2xx response that is not JSON throws here and ends in the catch as a network
            // failure.
            using var doc = JsonDocument.Parse(raw);
            // A missing or non-numeric "code" becomes -1, so such a response counts as a failure
            // reported as "code=-1" when "msg" is blank. Only code 0 is success.
            var code = doc.RootElement.TryGetProperty("code", out var codeEl) && codeEl.ValueKind == JsonValueKind.Number
                ? codeEl.GetInt32()
                : -1;
            var msg = doc.RootElement.TryGetProperty("msg", out var msgEl) ? msgEl.GetString() ?? "" : "";
            if (code != 0) return (false, !string.IsNullOrWhiteSpace(msg) ? msg : $"code={code}", null);

            // Clone is required because doc is disposed when this method returns, which would
            // invalidate an element that still pointed into it.
            return (true, "", doc.RootElement.Clone());
        }
        catch (Exception e)
        {
            FileLogger.Warn($"连麦接口 {method.Method} {path} 失败: {e.Message}");
            return (false, "网络异常", null);
        }
    }

    /// <summary>
    /// Accepts three response shapes: "data" as a plain string, "data" as an object with
    /// "password", or "password" at the top level when "data" is absent. A "data" of any other kind
    /// yields "".
    /// </summary>
    private static string ReadPassword(JsonElement root)
    {
        if (!root.TryGetProperty("data", out var dataEl))
        {
            return GetStr(root, "password");
        }

        return dataEl.ValueKind switch
        {
            JsonValueKind.String => dataEl.GetString() ?? "",
            JsonValueKind.Object => GetStr(dataEl, "password"),
            _ => "",
        };
    }

    /// <summary>
    /// The iterator is lazy, so its enumeration runs inside each caller's try block. Non-array
    /// "data" yields nothing, and non-object array items are skipped.
    /// </summary>
    private static IEnumerable<JsonElement> EnumerateUserArray(JsonElement root)
    {
        if (!root.TryGetProperty("data", out var dataEl) || dataEl.ValueKind != JsonValueKind.Array)
        {
            yield break;
        }

        foreach (var item in dataEl.EnumerateArray())
        {
            if (item.ValueKind == JsonValueKind.Object)
            {
                yield return item;
            }
        }
    }

    /// <summary>
    /// Unlike GetUserId, this skips whitespace-only values and trims the winner, e.g. (" ", " 42 ")
    /// gives "42".
    /// </summary>
    private static string FirstNonEmpty(params string[] values)
    {
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value)) return value.Trim();
        }
        return "";
    }

    /// <summary>
    /// Keys are tried in order "id", "userId", "userid". A numeric id is kept as its raw text
    /// through GetStr, e.g. 123 becomes "123".
    /// </summary>
    private static string GetUserId(JsonElement item)
    {
        foreach (var key in new[] { "id", "userId", "userid" })
        {
            var value = GetStr(item, key);
            if (!string.IsNullOrEmpty(value)) return value;
        }
        return "";
    }

    private static string GetNickname(JsonElement item)
    {
        foreach (var key in new[] { "nickname", "nickName", "name" })
        {
            var value = GetStr(item, key);
            if (!string.IsNullOrEmpty(value)) return value;
        }
        return "";
    }

    /// <summary>
    /// Used only on error responses. A body that is not JSON, not an object, or has a non-string
    /// "msg" gives "".
    /// </summary>
    private static string TryReadMsg(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.TryGetProperty("msg", out var msgEl)) return msgEl.GetString() ?? "";
        }
        catch { }
        return "";
    }

    /// <summary>
    /// A number keeps its raw JSON text, so 1.50 stays "1.50". Booleans become lowercase words, and
    /// null, objects and arrays become "".
    /// </summary>
    private static string GetStr(JsonElement el, string name) =>
        el.TryGetProperty(name, out var v) ? v.ValueKind switch
        {
            JsonValueKind.String => v.GetString() ?? "",
            JsonValueKind.Number => v.GetRawText(),
            JsonValueKind.True => "true",
            JsonValueKind.False => "false",
            _ => "",
        } : "";

    /// <summary>
    /// A number that is fractional or outside the int range gives 0, as does a non-numeric string.
    /// A numeric string such as "2" parses to 2.
    /// </summary>
    private static int GetInt(JsonElement el, string name)
    {
        if (!el.TryGetProperty(name, out var v)) return 0;
        if (v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n)) return n;
        if (v.ValueKind == JsonValueKind.String && int.TryParse(v.GetString(), out var s)) return s;
        return 0;
    }

    /// <summary>
    /// Any nonzero integer is true, e.g. 2. Among strings only "true", "True" and "1" count, so
    /// "TRUE" reads as false.
    /// </summary>
    private static bool GetBool(JsonElement el, string name)
    {
        if (!el.TryGetProperty(name, out var v)) return false;
        return v.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Number => v.TryGetInt32(out var n) && n != 0,
            JsonValueKind.String => v.GetString() is "true" or "True" or "1",
            _ => false,
        };
    }

    private static string Truncate(string s) => s.Length <= 300 ? s : s[..300] + "...";
}
