/*
 * Fetches the available recharge balance with one authenticated GET and reports the outcome as an
 * (ok, amount, error) tuple instead of throwing, so callers check ok and display error.
 */
using System.Net.Http;
using System.Text.Json;
using FenlaRex.Helpers;
using NL = FenlaRex.Diagnostics.FileLogger;

namespace FenlaRex.Services;

/// <summary>钱包余额（博主端充值导入可用余额），接口：<c>GET /srv/trxorder/getTotalAmount</c>。</summary>
public class WalletService
{
    private static readonly string BaseUrl = EnvironmentConfig.HttpBaseUrl;

    /// <summary>
    /// One static client is shared by every instance; its User-Agent header is read from
    /// UserAgent.Current once, when the client is created, so a later SetSdkVersion does not change
    /// it.
    /// </summary>
    private static readonly HttpClient Http = new(new HttpClientHandler { UseProxy = false })
    {
        Timeout = TimeSpan.FromSeconds(15),
        DefaultRequestHeaders = { { "User-Agent", UserAgent.Current } },
    };

    /// <summary>返回 rechargeSurplus（可用余额）。</summary>
    public async Task<(bool ok, long amount, string error)> GetRechargeSurplusAsync(string appToken)
    {
        if (string.IsNullOrWhiteSpace(appToken))
            return (false, 0, "未登录");
        try
        {
            var url = BaseUrl + "/srv/trxorder/getTotalAmount";
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            req.Headers.Add("appToken", appToken);
            HttpDebugLog.Info("[HTTP] GET " + url);
            HttpDebugLog.Info("[HTTP] UA: " + UserAgent.Current);
            HttpDebugLog.Info("[HTTP] Header appToken: ***");
            using var resp = await Http.SendAsync(req);
            var text = await resp.Content.ReadAsStringAsync();
            HttpDebugLog.Info($"[HTTP] Status: {(int)resp.StatusCode} {resp.StatusCode}");
            HttpDebugLog.Info("[HTTP] Response: " + (text.Length > 500 ? text.Substring(0, 500) + "..." : text));
            // Checked before parsing, so an unauthorized reply ends here with a re-login message
            // whatever its body contains.
            if (ApiAuth.HandleIfUnauthorized(resp, text, notify: false))
                return (false, 0, "登录已失效，请重新登录");
            using var doc = JsonDocument.Parse(text);
            var root = doc.RootElement;
            // A missing code reads as -1 and so counts as failure; the server's msg, when present,
            // becomes the error text.
            var code = JsonReadHelper.GetInt32(root, "code", -1);
            var msg = JsonReadHelper.GetString(root, "msg", "");
            if (code != 0)
            {
                NL.Warn($"获取钱包余额失败: code={code} msg={msg}");
                return (false, 0, string.IsNullOrEmpty(msg) ? "获取钱包余额失败" : msg);
            }
            // Success also needs data to be an object holding an integer rechargeSurplus;
            // otherwise the call fails even though code was 0.
            if (!JsonReadHelper.TryGetObject(root, "data", out var data) ||
                !JsonReadHelper.TryGetInt64(data, "rechargeSurplus", out var amt))
            {
                NL.Warn("获取钱包余额失败: 响应缺少 data.rechargeSurplus");
                return (false, 0, "获取钱包余额失败: 服务器返回数据异常");
            }
            return (true, amt, "");
        }
        catch (Exception ex)
        {
            // Any exception, including malformed JSON from JsonDocument.Parse or a timeout after
            // 15 s, is reported with the same network-failure message.
            NL.Error("获取钱包余额异常", ex);
            return (false, 0, "网络请求失败，请检查网络连接");
        }
    }
}
