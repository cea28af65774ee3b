/*
 * Masks credentials in log text with four regular expressions applied in a fixed order: JSON
 * string fields, appToken header values, whole RTMP URLs, and credential query parameters. Key
 * names are kept and only the values become ***, so the lines stay readable. Each RTMP URL is
 * passed to Url, which keeps the scheme, the host and the path up to its last segment, and drops
 * the rest.
 */
using System;
using System.Text.RegularExpressions;

namespace FenlaRex.Diagnostics;

/// <summary>
/// 日志写出前的敏感字段脱敏。只改写落盘文本，绝不回写 HTTP 请求、上报参数或内存状态。
/// 正则均为编译态静态量，热路径上每行 1~4 次匹配，开销可忽略。
/// </summary>
public static class LogRedact
{
    // JSON 凭证字段：保留键与引号壳，只抹值。
    private static readonly Regex JsonSecret = new(
        "(\"(?:appToken|userSig|token|password|Authorization)\"\\s*:\\s*\")" + "[^\"]*(\")",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Matches header style, for example appToken: abc becomes appToken: ***. In JSON the quote
    /// after the key stops this pattern from matching.
    /// </summary>
    private static readonly Regex HeaderToken = new(
        "(appToken\\s*:\\s*)\\S+",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex RtmpUrl = new(
        "rtmps?://[^\\s\"']+",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex QuerySecret = new(
        "((?:txSecret|txTime|userSig|appToken|token)=)[^&\\s\"']+",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>通用脱敏文本：JSON/头部凭证、RTMP URL、URL query 关键键。</summary>
    public static string Secrets(string? text)
    {
        if (string.IsNullOrEmpty(text)) return "";
        // Example: {"token":"abc"} becomes {"token":"***"}. Group 1 keeps the key, the colon and
        // the opening quote; group 2 keeps the closing quote.
        var s = JsonSecret.Replace(text, "$1***$2");
        s = HeaderToken.Replace(s, "$1***");
        s = RtmpUrl.Replace(s, m => Url(m.Value));
        s = QuerySecret.Replace(s, "$1***");
        return s;
    }

    /// <summary>
    /// 推流全址整体视为凭证 (v1.0.18)：按 URI 路径前缀脱敏，保留域名 + `/AppName/` 前缀用于排障，
    /// 不透传 Query（该接口同样下发 txSecret/txTime）。解析失败退回首个 `?` 之前
    /// （兼容历史线上 RTMP 地址：IP + `/live/` + `?username=…&txSecret=…&txTime=…`）。
    /// </summary>
    public static string Url(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return "";
        try
        {
            if (Uri.TryCreate(url, UriKind.Absolute, out var u)
                && (u.Scheme.Equals("rtmp", StringComparison.OrdinalIgnoreCase)
                    || u.Scheme.Equals("rtmps", StringComparison.OrdinalIgnoreCase)
                    || u.Scheme.Equals("http", StringComparison.OrdinalIgnoreCase)
                    || u.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase)))
            {
                var path = u.AbsolutePath.TrimEnd('/');
                var slash = path.LastIndexOf('/');
                var keep = slash > 0 ? path[..slash] + "/***" : "/***";
                return $"{u.Scheme}://{u.Host}{keep}";
            }
        }
        catch { /* 解析异常时退回按 `?` 截断的兜底 */ }

        // The fallback keeps the text before the first ?; input with no ? is returned unchanged.
        var q = url.IndexOf('?');
        return q < 0 ? url : url[..q] + "?…";
    }
}
