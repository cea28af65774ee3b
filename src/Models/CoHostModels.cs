/*
 * Three observable models for co-host requests, current co-host members and forbidden users, built
 * on the MVVM toolkit's generated properties. Each derives DisplayName (nickname, else user id)
 * and RoleText from CoHostRole.Label on every read, so values are never cached. The generated
 * On…Changed hooks only notify their own property, so each hook also raises the computed
 * properties that depend on it. RaiseLocale must be called after a language switch, since the
 * localized text is read again only when a change event asks for it.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using FenlaRex.Localization;

namespace FenlaRex.Models;

public partial class CoHostRequest : ObservableObject
{
    [ObservableProperty]
    private string _requestId = "";

    [ObservableProperty]
    private string _userId = "";

    [ObservableProperty]
    private string _nickName = "";

    [ObservableProperty]
    private string _avatar = "";

    [ObservableProperty]
    private long _applyTime;

    [ObservableProperty]
    private int _role;

    /// <summary>
    /// Computed on each read; only OnRoleChanged and RaiseLocale make bound views read it again.
    /// </summary>
    public string RoleText => CoHostRole.Label(Role);

    /// <summary>语言切换后主动刷新本地化文本。</summary>
    public void RaiseLocale() => OnPropertyChanged(nameof(RoleText));

    /// <summary>
    /// A whitespace-only nickname such as "  " falls back to UserId, which may itself be empty.
    /// </summary>
    public string DisplayName => !string.IsNullOrWhiteSpace(NickName) ? NickName : UserId;

    /// <summary>
    /// Generated setters notify only UserId itself, so the derived name is raised here.
    /// </summary>
    partial void OnUserIdChanged(string value)
    {
        OnPropertyChanged(nameof(DisplayName));
    }

    partial void OnNickNameChanged(string value)
    {
        OnPropertyChanged(nameof(DisplayName));
    }

    partial void OnRoleChanged(int value)
    {
        OnPropertyChanged(nameof(RoleText));
    }
}

public partial class CoHostMember : ObservableObject
{
    [ObservableProperty]
    private string _userId = "";

    [ObservableProperty]
    private string _nickName = "";

    [ObservableProperty]
    private string _avatar = "";

    [ObservableProperty]
    private bool _hasCamera;

    [ObservableProperty]
    private bool _hasScreen;

    [ObservableProperty]
    private bool _hasAudio;

    [ObservableProperty]
    private bool _isMutedByAnchor;

    [ObservableProperty]
    private int _role;

    [ObservableProperty]
    private bool _isAdmin;

    [ObservableProperty]
    private bool _isCameraOnAir;

    [ObservableProperty]
    private bool _isScreenOnAir;

    public string RoleText => CoHostRole.Label(Role);

    /// <summary>语言切换后主动刷新本地化文本。</summary>
    public void RaiseLocale()
    {
        // ListTitle is raised because it embeds RoleText; DisplayName is not, since it holds no
        // localized text.
        OnPropertyChanged(nameof(RoleText));
        OnPropertyChanged(nameof(ListTitle));
        OnPropertyChanged(nameof(CameraOnAirText));
        OnPropertyChanged(nameof(ScreenOnAirText));
        OnPropertyChanged(nameof(AudioStatusText));
    }

    public string DisplayName => !string.IsNullOrWhiteSpace(NickName) ? NickName : UserId;

    /// <summary>列表标题：昵称/UID 截断 + 身份释义。</summary>
    public string ListTitle
    {
        get
        {
            var name = DisplayName;
            // A 20-character name keeps its first 15 characters plus "…", giving 16; a name of
            // exactly 15 is left whole.
            if (name.Length > 15)
                name = name[..15] + "…";
            // The role sits in full-width parentheses; an empty RoleText gives the bare name with
            // no brackets.
            var role = !string.IsNullOrEmpty(RoleText) ? $"（{RoleText}）" : "";
            return name + role;
        }
    }

    /// <summary>
    /// The key chosen is the opposite of the current state: on air reads the off-air text, so the
    /// text names the next action.
    /// </summary>
    public string CameraOnAirText => Localization.I18n.T(IsCameraOnAir ? "CoHost.CameraOffAir" : "CoHost.CameraOnAir");
    public string ScreenOnAirText => Localization.I18n.T(IsScreenOnAir ? "CoHost.ScreenOffAir" : "CoHost.ScreenOnAir");
    /// <summary>
    /// An anchor mute wins over HasAudio: HasAudio true with IsMutedByAnchor true still yields the
    /// muted text.
    /// </summary>
    public string AudioStatusText => Localization.I18n.T(IsMutedByAnchor ? "CoHost.Muted" : (HasAudio ? "CoHost.HasAudio" : "CoHost.NoAudio"));

    /// <summary>
    /// The button stays visible while on air even after HasCamera turns false; ShowNoCameraHint is
    /// exactly its negation.
    /// </summary>
    public bool ShowCameraOnAirButton => HasCamera || IsCameraOnAir;
    public bool ShowNoCameraHint => !HasCamera && !IsCameraOnAir;
    public bool ShowScreenOnAirButton => HasScreen || IsScreenOnAir;

    partial void OnUserIdChanged(string value)
    {
        OnPropertyChanged(nameof(DisplayName));
        OnPropertyChanged(nameof(ListTitle));
    }

    partial void OnNickNameChanged(string value)
    {
        OnPropertyChanged(nameof(DisplayName));
        OnPropertyChanged(nameof(ListTitle));
    }

    /// <summary>
    /// HasCamera and IsCameraOnAir both feed both camera visibility flags, so this hook and
    /// OnIsCameraOnAirChanged each raise both.
    /// </summary>
    partial void OnHasCameraChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowCameraOnAirButton));
        OnPropertyChanged(nameof(ShowNoCameraHint));
    }

    partial void OnHasScreenChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowScreenOnAirButton));
    }

    /// <summary>
    /// AudioStatusText depends on HasAudio and IsMutedByAnchor, so both hooks raise it.
    /// </summary>
    partial void OnHasAudioChanged(bool value)
    {
        OnPropertyChanged(nameof(AudioStatusText));
    }

    partial void OnIsMutedByAnchorChanged(bool value)
    {
        OnPropertyChanged(nameof(AudioStatusText));
    }

    /// <summary>
    /// ListTitle embeds RoleText, so a role change must refresh the title too.
    /// </summary>
    partial void OnRoleChanged(int value)
    {
        OnPropertyChanged(nameof(RoleText));
        OnPropertyChanged(nameof(ListTitle));
    }

    partial void OnIsCameraOnAirChanged(bool value)
    {
        OnPropertyChanged(nameof(CameraOnAirText));
        OnPropertyChanged(nameof(ShowCameraOnAirButton));
        OnPropertyChanged(nameof(ShowNoCameraHint));
    }

    partial void OnIsScreenOnAirChanged(bool value)
    {
        OnPropertyChanged(nameof(ScreenOnAirText));
        OnPropertyChanged(nameof(ShowScreenOnAirButton));
    }
}

public partial class CoHostForbidden : ObservableObject
{
    [ObservableProperty]
    private string _userId = "";

    [ObservableProperty]
    private string _nickName = "";

    [ObservableProperty]
    private string _avatar = "";

    [ObservableProperty]
    private int _role;

    /// <summary>
    /// Same notification pattern as CoHostRequest, but without an apply time.
    /// </summary>
    public string RoleText => CoHostRole.Label(Role);

    /// <summary>语言切换后主动刷新本地化文本。</summary>
    public void RaiseLocale() => OnPropertyChanged(nameof(RoleText));

    public string DisplayName => !string.IsNullOrWhiteSpace(NickName) ? NickName : UserId;

    partial void OnUserIdChanged(string value)
    {
        OnPropertyChanged(nameof(DisplayName));
    }

    partial void OnNickNameChanged(string value)
    {
        OnPropertyChanged(nameof(DisplayName));
    }

    partial void OnRoleChanged(int value)
    {
        OnPropertyChanged(nameof(RoleText));
    }
}
