/*
 * Recognises authorization failure from an API response, either as HTTP 401 or as a numeric JSON
 * "code" of 401 under any HTTP status, and turns it into one process-wide SessionExpired event.
 * IsUnauthorized does the detection and picks the message: the server's non-blank "msg" if
 * present, otherwise ExpiredMessage. HandleIfUnauthorized adds logging and, unless told otherwise,
 * calls NotifySessionExpired. That call uses _notifying as a latch shared across threads, so only
 * the first call after startup or Reset raises the event. Reset must run after each successful
 * login, or every later 401 is dropped silently.
 */
using System.Net;
using System.Net.Http;
using System.Text.Json;
using FenlaRex.Diagnostics;

namespace FenlaRex.Services
{
    /// <summary>
    /// HTTP 接口鉴权兜底：只要任意接口返回 code=401（或 HTTP 401），无论请求类型/返回类型是什么，
    /// 一律统一处理「退到登录界面」。各业务调用点的原有判断保留不变，本类作为全链路兜底，
    /// 覆盖所有已有 / 未来新增的鉴权接口。
    /// </summary>
    public static class ApiAuth
    {
        /// <summary>未登录/token 过期的统一提示文案。</summary>
        public const string ExpiredMessage = "登录已失效，请重新登录";

        // 防重入：碰到一个 401 就退回登录页，后续的几个 401 同时到达时只需处理一次。
        private static int _notifying;

        /// <summary>
        /// 鉴权失效（401）时触发。订阅方负责停播 + 关推流 + 退回登录界面。
        /// 仅在确定鉴权失效时触发，绝不会因为其它业务错误而误触。
        /// </summary>
        public static event Action? SessionExpired;

        /// <summary>登录成功时调用，重置防重入标记，确保后续登录期间仍能捕捉到 401。</summary>
        public static void Reset() => Interlocked.Exchange(ref _notifying, 0);

        /// <summary>
        /// 判断一段提示/错误文本是否属于「鉴权失效」。调用方在收到异常弹窗 / 推流出错时用它来分流，
        /// 避免把 401 误当成普通错误留在原地，而是统一退回登录页。
        /// </summary>
        public static bool IsExpiredMessage(string? text)
        {
            // The match is an ordinal prefix check against the leading phrase of ExpiredMessage,
            // so a server "msg" that words the failure differently returns false here.
            return !string.IsNullOrEmpty(text) &&
                   text.StartsWith("登录已失效", StringComparison.Ordinal);
        }

        /// <summary>
        /// 判断一次接口响应是否为鉴权失效：兼容 HTTP 401，以及服务端把 401 放在业务码里返回
        /// （无论外层 HTTP 状态是什么）的情况。
        /// </summary>
        /// <param name="message">鉴权失效时返回的提示文案（优先取服务端 msg，否则为统一文案）。</param>
        public static bool IsUnauthorized(HttpStatusCode statusCode, string? jsonBody, out string message)
        {
            // Assigned before any check, so message holds ExpiredMessage even when false is
            // returned; read it only on true.
            message = ExpiredMessage;

            // HTTP 401 alone is enough, whatever the body holds; the body is used only to look for
            // a better message.
            if (statusCode == HttpStatusCode.Unauthorized)
            {
                TryReadMessage(jsonBody, ref message);
                return true;
            }

            // Without an HTTP 401, an empty or whitespace body cannot carry a business code, so it
            // is not a failure.
            if (string.IsNullOrWhiteSpace(jsonBody))
            {
                return false;
            }

            try
            {
                using var doc = JsonDocument.Parse(jsonBody!);
                // The code must be a JSON number: a string "401" does not match. A non-integer
                // number makes GetInt32 throw, and a non-object root makes TryGetProperty throw;
                // both land in the catch below and return false.
                if (doc.RootElement.TryGetProperty("code", out var codeProp) &&
                    codeProp.ValueKind == JsonValueKind.Number &&
                    codeProp.GetInt32() == 401)
                {
                    // The body is parsed again here to pull out "msg".
                    TryReadMessage(jsonBody, ref message);
                    return true;
                }
            }
            catch
            {
                // 非 JSON 或解析失败的响应不在这里判 401，交给各业务调用点自行处理。
            }

            return false;
        }

        /// <summary>
        /// 便捷兜底：判断响应是否鉴权失效；若失效则触发 <see cref="SessionExpired"/>（退回登录界面）。
        /// 返回 true 表示已触发兜底，调用方应直接 return，不再走原有的业务错误分支。
        /// </summary>
        /// <param name="notify">为 false 时不触发全局退回登录（静默探测接口，例如上传前置检查）。</param>
        public static bool HandleIfUnauthorized(HttpResponseMessage response, string? jsonBody, bool notify = true)
        {
            if (!IsUnauthorized(response.StatusCode, jsonBody, out var message))
            {
                return false;
            }

            // The warning is logged even when notify is false.
            FileLogger.Warn($"接口鉴权失效: HTTP={(int)response.StatusCode} msg={message}");
            if (notify)
            {
                NotifySessionExpired();
            }
            return true;
        }

        /// <summary>主动触发一次鉴权失效兜底（防重入），由调用方在拿到 401 后调用。</summary>
        public static void NotifySessionExpired()
        {
            // Exchange returns the old value, so of several concurrent 401s exactly one sees 0.
            // The flag is not cleared after the event runs; only Reset clears it.
            if (Interlocked.Exchange(ref _notifying, 1) == 1)
            {
                return;
            }

            try
            {
                // Subscribers run synchronously on the thread that reported the 401.
                SessionExpired?.Invoke();
            }
            catch (Exception ex)
            {
                // 订阅方回调出错时吞掉异常，避免影响主流程。
                FileLogger.Error("SessionExpired 回调异常", ex);
            }
        }

        // 尝试从返回体读取服务端 msg
        private static void TryReadMessage(string? jsonBody, ref string message)
        {
            if (string.IsNullOrWhiteSpace(jsonBody))
            {
                return;
            }

            try
            {
                // A "msg" that is not a JSON string makes GetString throw; the catch keeps the
                // message passed in.
                using var doc = JsonDocument.Parse(jsonBody!);
                if (doc.RootElement.TryGetProperty("msg", out var msgProp))
                {
                    var text = msgProp.GetString();
                    if (!string.IsNullOrWhiteSpace(text))
                    {
                        message = text!;
                    }
                }
            }
            catch
            {
                // 忽略
            }
        }
    }
}
