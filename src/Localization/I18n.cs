/*
 * Loads translation tables from embedded JSON resources and serves lookups through the shared
 * Current instance. The Chinese table is loaded once as a base. Apply copies it and overlays the
 * chosen language, so any key missing there still yields Chinese. Initialize or SetLanguage picks
 * the language. Each switch bumps Revision and raises PropertyChanged so bound text looks itself
 * up again, and only SetLanguage also fires the static LanguageChanged event.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;
using FenlaRex.Diagnostics;

namespace FenlaRex.Localization;

/// <summary>
/// 轻量运行时多语言：按 key 取译文，缺失回退中文，再缺失回退 key 本身。
/// 不引入 ResX/RESW 工具链，译文是 Resources/Localization/*.json。
/// </summary>
public sealed class I18n : INotifyPropertyChanged
{
    /// <summary>进程内唯一实例。绑定建在 Source=I18n.Current 上。</summary>
    public static I18n Current { get; } = new();

    /// <summary>切换语言时触发；后台线程消息处理可据此回到 UI 线程刷新。</summary>
    public static event EventHandler? LanguageChanged;

    /// <summary>
    /// The Chinese table, loaded once and never replaced; it is the base of every language.
    /// </summary>
    private readonly Dictionary<string, string> _fallback = new(StringComparer.Ordinal);
    /// <summary>
    /// Replaced by a new dictionary on each Apply rather than edited in place.
    /// </summary>
    private Dictionary<string, string> _current = new(StringComparer.Ordinal);
    private bool _ready;

    public string LanguageCode { get; private set; } = AppLanguages.DefaultCode;

    /// <summary>版本号：每次切换语言递增，供绑定失效用。</summary>
    public int Revision { get; private set; }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>取当前语言译文；未知键回退中文，再未知回退键本身（绝不返回空串）。</summary>
    public static string T(string key) => Current.Get(key);

    public static string F(string key, params object[] args)
    {
        var format = T(key);
        try
        {
            return string.Format(CultureInfo.CurrentCulture, format, args);
        }
        catch (FormatException)
        {
            // A translation with bad placeholders, or too few arguments for them, is returned
            // unformatted instead of throwing.
            return format;
        }
    }

    public static void Initialize(string? code)
    {
        Current.EnsureLoaded();
        // No LanguageChanged at startup, though Revision still increments and PropertyChanged
        // still fires.
        Current.Apply(code, notify: false);
    }

    public static void SetLanguage(string? code)
    {
        Current.EnsureLoaded();
        Current.Apply(code, notify: true);
    }

    public string Get(string key)
    {
        EnsureLoaded();
        // Empty values count as missing, so the lookup falls through to Chinese, then to the key
        // itself.
        if (_current.TryGetValue(key, out var v) && !string.IsNullOrEmpty(v)) return v;
        if (_fallback.TryGetValue(key, out v) && !string.IsNullOrEmpty(v)) return v;
        return key;
    }

    private void EnsureLoaded()
    {
        if (_ready) return;
        _fallback.Clear();
        foreach (var kv in LoadResource("zh-CN.json")) _fallback[kv.Key] = kv.Value;
        // Until Apply runs, the current table is a copy of the Chinese one.
        _current = new Dictionary<string, string>(_fallback, StringComparer.Ordinal);
        _ready = true;
    }

    private void Apply(string? code, bool notify)
    {
        var lang = AppLanguages.Resolve(code);
        var loaded = LoadResource(lang.ResourceFile);

        // 以中文为底，译文覆盖；译文里没出现的 key 自动走中文。
        _current = new Dictionary<string, string>(_fallback, StringComparer.Ordinal);
        foreach (var kv in loaded)
        {
            if (!string.IsNullOrEmpty(kv.Value)) _current[kv.Key] = kv.Value;
        }

        WarnMissingKeys(lang, loaded);

        LanguageCode = lang.Code;

        try
        {
            // The bare code "en" is widened to "en-US"; other codes are used as they stand.
            var target = CultureInfo.GetCultureInfo(lang.Code == "en" ? "en-US" : lang.Code);
            CultureInfo.CurrentUICulture = target;
            CultureInfo.DefaultThreadCurrentUICulture = target;
        }
        catch (CultureNotFoundException)
        {
            // 运行时可能未带对应区域信息，界面语言照走。
        }

        Revision++;
        // TrExtension bindings watch Revision, so this change makes them run their lookup again.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Revision)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LanguageCode)));

        if (notify) LanguageChanged?.Invoke(this, EventArgs.Empty);
    }

    private static void WarnMissingKeys(AppLanguage lang, Dictionary<string, string> loaded)
    {
        // Chinese is the base itself, so there is nothing to compare against.
        if (lang.Code == AppLanguages.DefaultCode) return;
        var missing = 0;
        string? first = null;
        // Counts base keys that are absent or empty in the loaded pack and logs one warning naming
        // the first such key.
        foreach (var key in Current._fallback.Keys)
        {
            if (!loaded.TryGetValue(key, out var v) || string.IsNullOrEmpty(v))
            {
                missing++;
                first ??= key;
            }
        }
        if (missing > 0) FileLogger.Warn($"语言包 {lang.Code} 缺少 {missing} 个键，已回退中文。例如 {first}");
    }

    private static Dictionary<string, string> LoadResource(string fileName)
    {
        // 逻辑名形如 "zh-CN.json"，嵌入名以其结尾。
        var asm = Assembly.GetExecutingAssembly();
        string? resource = null;
        foreach (var name in asm.GetManifestResourceNames())
        {
            // The first resource name in manifest order that ends with the file name wins,
            // ignoring case.
            if (name.EndsWith(fileName, StringComparison.OrdinalIgnoreCase)) { resource = name; break; }
        }
        if (resource == null)
        {
            FileLogger.Warn("未找到语言资源 " + fileName);
            // A missing resource yields an empty table, which leaves that language entirely on the
            // Chinese base.
            return new Dictionary<string, string>(StringComparer.Ordinal);
        }

        using var stream = asm.GetManifestResourceStream(resource);
        if (stream == null) return new Dictionary<string, string>(StringComparer.Ordinal);
        using var reader = new StreamReader(stream);
        var json = reader.ReadToEnd();
        var dict = JsonConvert.DeserializeObject<Dictionary<string, string>>(json);
        // JSON that deserializes to null, such as the literal null, also gives an empty table.
        return dict ?? new Dictionary<string, string>(StringComparer.Ordinal);
    }
}
