/*
 * Display model for one live room. Init-only fields feed computed properties that give localized
 * type, status and audience text, plus fixed hex colors. Localized text is read on each get, so
 * after a language switch RaiseLocale only has to announce the four text properties. The colors
 * and counts do not depend on language.
 */
using System;
using System.ComponentModel;
using FenlaRex.Localization;

namespace FenlaRex.Models;

/// <summary>
/// 直播间列表项。
/// </summary>
public class LiveRoom : INotifyPropertyChanged
{
    public string RoomId { get; init; } = "";
    public string Title { get; init; } = "";
    public string Host { get; init; } = "";
    public string Cover { get; init; } = "";
    public int Audience { get; init; }

    public string Category { get; init; } = "";
    public int OnlineNum { get; init; }
    public int IsPay { get; init; } // 0 免费，1 Pro，2 旗舰，3 全景
    public DateTime? StartTime { get; init; }
    public LiveRoomStatus Status { get; init; }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>语言切换时刷新房间类型、状态与人数文案。</summary>
    public void RaiseLocale()
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RoomTypeText)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StatusText)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AudienceLabel)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AudienceText)));
    }

    /// <summary>房间类型文案：1 Pro，2 旗舰，3 全景，其余视为免费房。</summary>
    public string RoomTypeText => IsPay switch
    {
        1 => I18n.T("Room.Pro"),
        2 => I18n.T("Room.Flagship"),
        3 => I18n.T("Room.Panorama"),
        _ => I18n.T("Room.Free")
    };

    /// <summary>
    /// Type 3 has its own label but shares the grey accent and background of free rooms, as does
    /// any other value.
    /// </summary>
    public string RoomTypeAccentColor => IsPay switch
    {
        1 => "#006EFF",
        2 => "#E8B339",
        _ => "#6B7280"
    };

    public string RoomTypeBackgroundColor => IsPay switch
    {
        1 => "#152238",
        2 => "#2A2415",
        _ => "#252530"
    };

    /// <summary>开播状态文案。</summary>
    public string StatusText => Status switch
    {
        LiveRoomStatus.Live => I18n.T("Room.StatusLive"),
        LiveRoomStatus.Preview => I18n.T("Room.StatusPreview"),
        LiveRoomStatus.Ended => I18n.T("Room.StatusEnded"),
        _ => I18n.T("Room.StatusIdle")
    };

    public string StatusAccentColor => Status switch
    {
        LiveRoomStatus.Live => "#FF4D4F",
        LiveRoomStatus.Preview => "#006EFF",
        LiveRoomStatus.Ended => "#8C8C9A",
        _ => "#6B7280"
    };

    public string StatusBackgroundColor => Status switch
    {
        LiveRoomStatus.Live => "#2A1518",
        LiveRoomStatus.Preview => "#152238",
        LiveRoomStatus.Ended => "#2A2A32",
        _ => "#252530"
    };

    /// <summary>开播日期格式化为本地时间。</summary>
    public string StartTimeText => StartTime?.ToLocalTime().ToString("yyyy-MM-dd HH:mm") ?? "";

    public bool HasStartTime => StartTime.HasValue;

    /// <summary>
    /// The online count is used only while the room is live and that count is above zero; otherwise
    /// the audience total is used, so a live room with OnlineNum 0 shows Audience.
    /// </summary>
    public string AudienceLabel => Status == LiveRoomStatus.Live && OnlineNum > 0
        ? I18n.T("Room.Online")
        : I18n.T("Room.Audience");

    /// <summary>
    /// Must follow the same rule as AudienceLabel so the label and the number agree.
    /// </summary>
    public int DisplayAudienceCount => Status == LiveRoomStatus.Live && OnlineNum > 0
        ? OnlineNum
        : Audience;

    public bool HasAudience => DisplayAudienceCount > 0;

    public string AudienceText => FormatCount(DisplayAudienceCount);

    private static string FormatCount(int count)
    {
        // Zero or a negative count shows a dash rather than 0.
        if (count <= 0) return "—";
        // From 10000 up the count is shown in units of 万 with one decimal, so 12345 gives 1.2万.
        // Below that, 9999 gives 9,999 with the current culture's separator.
        if (count >= 10000) return $"{count / 10000.0:F1}万";
        return count.ToString("N0");
    }
}
