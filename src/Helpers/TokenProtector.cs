/*
 * Protects and recovers a token string with DPAPI in CurrentUser scope, passing UTF-8 bytes with
 * no extra entropy and storing the result as Base64. Neither method throws: failures are logged
 * through FileLogger and return an empty string. That is the same value returned for empty input,
 * so callers cannot tell a failure from no token.
 */
using System.Security.Cryptography;
using System.Text;
using FenlaRex.Diagnostics;

namespace FenlaRex.Helpers;

/// <summary>
/// 用 Windows DPAPI 加密 / 解密 API Token。
///
/// DPAPI 把密钥托付给 Windows 账户——只有同一台机器、同一 Windows 用户账户才能解。
/// </summary>
public static class TokenProtector
{
    /// <summary>加密明文，返回 Base64 字符串。空输入或失败返回空字符串。</summary>
    public static string Protect(string plaintext)
    {
        if (string.IsNullOrEmpty(plaintext)) return "";
        try
        {
            var bytes = Encoding.UTF8.GetBytes(plaintext);
            var encrypted = ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(encrypted);
        }
        catch (Exception ex)
        {
            FileLogger.Warn($"Token 加密失败: {ex.Message}");
            return "";
        }
    }

    /// <summary>解密 Base64 密文。失败（损坏 / 换机 / 解密失败）返回空字符串。</summary>
    public static string Unprotect(string blob)
    {
        if (string.IsNullOrEmpty(blob)) return "";
        try
        {
            // Text that is not valid Base64 throws here and reaches the same catch as a DPAPI
            // failure.
            var encrypted = Convert.FromBase64String(blob);
            var bytes = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(bytes);
        }
        catch (Exception ex)
        {
            FileLogger.Warn($"Token 解密失败（可能是旧明文或换过 Windows 用户）: {ex.Message}");
            return "";
        }
    }
}
