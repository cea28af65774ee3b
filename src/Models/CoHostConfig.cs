/*
 * Holds the co-host session flags and the acceptType value, plus helpers that turn role and
 * acceptType integers into localized text through I18n.T. The option classes resolve their label
 * from a key on every read. They raise PropertyChanged for Label whenever I18n.LanguageChanged
 * fires, so bound lists re-read the text after a language switch.
 */
using System.Collections.Generic;
using System.ComponentModel;
using FenlaRex.Localization;

namespace FenlaRex.Models;

public class CoHostConfig
{
    public bool IsAdmin { get; set; }
    public bool IsStart { get; set; }
    public bool LockMode { get; set; }
    public bool WaitingMode { get; set; }
    /// <summary>
    /// 3 is the "both" range in CoHostAcceptTypes, so a new config accepts guests and audience
    /// alike.
    /// </summary>
    public int AcceptType { get; set; } = 3;
    public string RtcUserId { get; set; } = "";
}

/// <summary>成员权限类型：1 嘉宾 2 观众；其他值返回空文本。</summary>
public static class CoHostRole
{
    public static string Label(int role) => role switch
    {
        1 => I18n.T("CoHost.RoleGuest"),
        2 => I18n.T("CoHost.RoleViewer"),
        _ => ""
    };
}

/// <summary>连麦 acceptType：可通过 / 批准范围（1 嘉宾，2 观众，3 全部）。</summary>
public static class CoHostAcceptTypes
{
    /// <summary>
    /// Anything outside 1–3 collapses to 3, so 0 or 7 become 3; ToText likewise shows the "both"
    /// label for any value other than 1 or 2.
    /// </summary>
    public static int Normalize(int value) => value is < 1 or > 3 ? 3 : value;

    public static string ToText(int value) => value switch
    {
        1 => I18n.T("CoHost.AcceptGuest"),
        2 => I18n.T("CoHost.AcceptAudience"),
        _ => I18n.T("CoHost.AcceptBoth")
    };

    public static IReadOnlyList<CoHostAcceptTypeOption> Options { get; } = new CoHostAcceptTypeOption[]
    {
        new CoHostAcceptTypeOption { Value = 1, LabelKey = "CoHost.AcceptGuest" },
        new CoHostAcceptTypeOption { Value = 2, LabelKey = "CoHost.AcceptAudience" },
        new CoHostAcceptTypeOption { Value = 3, LabelKey = "CoHost.AcceptBoth" },
    };
}

public sealed class CoHostAcceptTypeOption : INotifyPropertyChanged
{
    public int Value { get; init; }
    public string LabelKey { get; init; } = "";
    public string Label => I18n.T(LabelKey);
    public event PropertyChangedEventHandler? PropertyChanged;

    public CoHostAcceptTypeOption()
    {
        // The handler is attached to a static event and is never removed, so every instance stays
        // subscribed for the life of the process.
        I18n.LanguageChanged += (_, _) => PropertyChanged?.Invoke(
            this, new PropertyChangedEventArgs(nameof(Label)));
    }
}

public sealed class CoHostLayoutOption : INotifyPropertyChanged
{
    public CoHostLayoutMode Value { get; init; }
    public string LabelKey { get; init; } = "";
    public string Label => I18n.T(LabelKey);
    public event PropertyChangedEventHandler? PropertyChanged;

    public CoHostLayoutOption()
    {
        I18n.LanguageChanged += (_, _) => PropertyChanged?.Invoke(
            this, new PropertyChangedEventArgs(nameof(Label)));
    }
}
