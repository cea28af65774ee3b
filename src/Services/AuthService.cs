/*
 * Sends the trimmed username and the password as JSON to the login endpoint and maps the reply to
 * a (success, session, message) tuple. Failures, exceptions included, return a message the user
 * can read instead of throwing. The response is checked in a fixed order: authorization failure
 * through ApiAuth, then "code" must be 0, then a "data" object must exist. Only after all three
 * pass is a UserSession built from it.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using FenlaRex.Diagnostics;
using FenlaRex.Helpers;
using FenlaRex.Models;

namespace FenlaRex.Services;

/// <summary>
/// 登录认证服务
/// 对接后端 API：{BaseUrl}/srv/user/loginByApp
///
/// 请求体：
/// {
///     "username": "用户名或手机号",
///     "password": "密码"
/// }
/// </summary>
public class AuthService
{
    // API 基础地址
    private static readonly string BaseUrl = EnvironmentConfig.HttpBaseUrl;

    /// <summary>
    /// One static client is shared by every call. It bypasses the system proxy, gives up after 15
    /// seconds and sends the same User-Agent on each request.
    /// </summary>
    private static readonly HttpClient Http = new HttpClient(new HttpClientHandler { UseProxy = false }) {
        Timeout = TimeSpan.FromSeconds(15),
        DefaultRequestHeaders = { { "User-Agent", UserAgent.Current } }
    };

    /// <summary>
    /// 登录校验
    /// </summary>
    /// <param name="username">用户名或手机号</param>
    /// <param name="password">原始密码</param>
    public async Task<(bool success, UserSession? session, string message)> LoginAsync(
        string username, string password)
    {
        // Input is checked before any network call. A whitespace-only password is rejected, but a
        // valid password is sent untrimmed.
        if (string.IsNullOrWhiteSpace(username))
            return (false, null, "请输入账户名或手机号");
        if (string.IsNullOrWhiteSpace(password))
            return (false, null, "请输入密码");

        // HTTP: POST /srv/user/loginByApp
        try
        {
            // Body：{ "username": "...", "password": "..." }
            var body = JsonSerializer.Serialize(
                new { username = username.Trim(), password });

            var content = new StringContent(body, Encoding.UTF8, "application/json");
            var loginUrl = BaseUrl + "/srv/user/loginByApp";
            HttpDebugLog.Info($"[HTTP] POST {loginUrl}");
            HttpDebugLog.Info($"[HTTP] UA: {UserAgent.Current}");
            // The logged body masks the password and shows the username as it is sent.
            HttpDebugLog.Info($"[HTTP] Body: {{\"username\":\"{username.Trim()}\",\"password\":\"***\"}}");
            using var resp = await Http.PostAsync(loginUrl, content);
            var json = await resp.Content.ReadAsStringAsync();

            HttpDebugLog.Info($"[HTTP] Status: {(int)resp.StatusCode} {resp.StatusCode}");
            HttpDebugLog.Info($"[HTTP] Response: ({json.Length} chars)");

            // 兼容 HTTP 401 与业务 code=401 的鉴权失效
            if (ApiAuth.IsUnauthorized(resp.StatusCode, json, out var expiredMsg))
            {
                // This returns the server or default message but does not call
                // NotifySessionExpired, so a 401 during login only shows text.
                return (false, null, expiredMsg);
            }

            // A body that is not JSON throws here and ends in the catch, which reports it as a
            // network failure.
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            // 解析响应
            var code = JsonReadHelper.GetInt32(root, "code", -1);
            var msg = JsonReadHelper.GetString(root, "msg", "");

            // A missing "code" reads as the -1 default and counts as failure. The server's "msg"
            // is shown when present, otherwise a generic text.
            if (code != 0)
            {
                FileLogger.Warn($"登录失败: code={code} msg={msg}");
                return (false, null, string.IsNullOrEmpty(msg) ? "登录失败" : msg);
            }

            if (!JsonReadHelper.TryGetObject(root, "data", out var data))
            {
                FileLogger.Warn("登录失败: 响应缺少 data 对象");
                return (false, null, "登录失败: 服务器返回数据异常");
            }

            // "id" is read twice, as a number and as a string with default "0". "appToken" fills
            // both AppToken and Token.
            var session = new UserSession
            {
                UserId = JsonReadHelper.GetInt32(data, "id", 0),
                Username = JsonReadHelper.GetString(data, "username", ""),
                DisplayName = JsonReadHelper.GetString(data, "nickname", ""),
                AppToken = JsonReadHelper.GetString(data, "appToken", ""),
                AvatarUrl = JsonReadHelper.GetString(data, "avatarUrl", ""),
                Uuid = JsonReadHelper.GetString(data, "uuid", ""),
                NumericUserId = JsonReadHelper.GetString(data, "id", "0"),
                Token = JsonReadHelper.GetString(data, "appToken", "")
            };

            FileLogger.Info($"登录成功: {session.Username} (id={session.UserId})");
            return (true, session, "");
        }
        catch (Exception ex)
        {
            // Timeouts, connection errors and malformed JSON all give the same network message;
            // the detail goes only to the log.
            FileLogger.Error("登录异常", ex);
            return (false, null, "网络请求失败，请检查网络连接");
        }
    }
}
