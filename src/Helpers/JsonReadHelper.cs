/*
 * Reads fields from service JSON without throwing. Each getter checks that the element is an
 * object and has the property, accepts numbers written as strings, and returns the caller's
 * fallback on any mismatch. GetInt32 builds on TryGetInt64 and adds a range check.
 */
using System.Globalization;
using System.Text.Json;

namespace FenlaRex.Helpers;

/// <summary>容错读取服务端 JSON：数字字段兼容字符串形式，缺失或类型不符时返回兜底值。</summary>
public static class JsonReadHelper
{
    /// <summary>
    /// Out-of-range values fall back; for example, "3000000000" is above int.MaxValue and gives the
    /// fallback, while 2.7 is truncated to 2 by TryGetInt64.
    /// </summary>
    public static int GetInt32(JsonElement obj, string name, int fallback) =>
        TryGetInt64(obj, name, out var v) && v is >= int.MinValue and <= int.MaxValue ? (int)v : fallback;

    public static string GetString(JsonElement obj, string name, string fallback)
    {
        if (obj.ValueKind != JsonValueKind.Object || !obj.TryGetProperty(name, out var el)) return fallback;
        // Numbers keep their raw text, so 12.50 gives "12.50" rather than a reformatted value.
        return el.ValueKind switch
        {
            JsonValueKind.String => el.GetString() ?? fallback,
            JsonValueKind.Number => el.GetRawText(),
            JsonValueKind.True => "true",
            JsonValueKind.False => "false",
            _ => fallback
        };
    }

    public static bool GetBoolean(JsonElement obj, string name, bool fallback)
    {
        if (obj.ValueKind != JsonValueKind.Object || !obj.TryGetProperty(name, out var el)) return fallback;
        // A number counts as true when non-zero, but a non-integer such as 1.5 gives the fallback.
        // A string is tried as "true"/"false" (any case) and then as an integer, so "0" gives
        // false.
        return el.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Number => el.TryGetInt64(out var n) ? n != 0 : fallback,
            JsonValueKind.String => bool.TryParse(el.GetString(), out var b) ? b
                : long.TryParse(el.GetString(), out var s) ? s != 0 : fallback,
            _ => fallback
        };
    }

    public static bool TryGetObject(JsonElement obj, string name, out JsonElement value)
    {
        // The value is default whenever false is returned.
        value = default;
        if (obj.ValueKind != JsonValueKind.Object || !obj.TryGetProperty(name, out var el) ||
            el.ValueKind != JsonValueKind.Object) return false;
        value = el;
        return true;
    }

    public static bool TryGetInt64(JsonElement obj, string name, out long value)
    {
        value = 0;
        if (obj.ValueKind != JsonValueKind.Object || !obj.TryGetProperty(name, out var el)) return false;
        if (el.ValueKind == JsonValueKind.Number)
        {
            // Integers are read exactly. Otherwise the double is truncated toward zero, so 3.9
            // gives 3 and 1e3 gives 1000.
            if (el.TryGetInt64(out value)) return true;
            if (!el.TryGetDouble(out var d)) return false;
            value = (long)d;
            return true;
        }
        // String values are parsed with the invariant culture, allowing a sign and surrounding
        // whitespace. " -42 " parses, while "4.2" fails.
        return el.ValueKind == JsonValueKind.String &&
               long.TryParse(el.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
    }
}
