/*
 * Lists the supported interface languages, each tied to its JSON resource file, and maps a stored
 * code to one of them.
 */
using System;
using System.Collections.Generic;

namespace FenlaRex.Localization;

/// <summary>一种界面语言。一一对应 Resources/Localization 下的一个 JSON 文件。</summary>
public sealed record AppLanguage(string Code, string NativeName, string ResourceFile);

public static class AppLanguages
{
    public const string DefaultCode = "zh-CN";

    /// <summary>目前维护的语言。新增语言请在此登记并提供 Resources/Localization/&lt;code&gt;.json。</summary>
    public static IReadOnlyList<AppLanguage> All { get; } = new AppLanguage[]
    {
        new("zh-CN", "简体中文", "zh-CN.json"),
        new("en", "English", "en.json"),
    };

    public static AppLanguage Resolve(string? code)
    {
        if (!string.IsNullOrWhiteSpace(code))
        {
            foreach (var l in All)
            {
                if (string.Equals(l.Code, code, StringComparison.OrdinalIgnoreCase)) return l;
            }
        }
        // Null, blank or unknown codes fall back to the first entry, so the order of All sets the
        // default rather than DefaultCode. Matching ignores case, so "EN" resolves to English.
        return All[0];
    }
}
