/*
 * Holds the state shared by every part of the main view model. This includes constants, the
 * status-key tables, service references, the timers, and the flags and counters grouped by
 * concern. It also holds the toolkit-generated observable properties and the computed properties
 * the bindings read. The computed properties are evaluated on each access from members declared
 * across the partial class, so they hold no state of their own.
 */
using System.ComponentModel;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using FenlaRex.Compositor;
using FenlaRex.Localization;
using FenlaRex.Models;
using FenlaRex.Services;

namespace FenlaRex.ViewModels;

/// <summary>
/// 主窗口 ViewModel 的状态部分：各分部共用的字段、计时器、可观察属性、派生属性与常量表。
/// </summary>
public partial class MainViewModel
{
    // ─── 常量 ───

    /// <summary>服务端下发的 Windows 端 RTC 账号后缀（本端不自拼，仅用于识别/日志）</summary>
    private const string TrtcWinUserSuffix = "_win";
    /// <summary>远端辅流（屏幕共享）在 _coHostSources 中的键后缀；userId 中不会出现</summary>
    private const string SubStreamKeySuffix = "#sub";
    /// <summary>连麦余额预警本地门槛（元）= 3000 分</summary>
    private const int NsfLowBalanceYuan = 30;
    /// <summary>图片 / 文字素材数量上限（与场景恢复的上限一致）</summary>
    private const int MaxImageSources = 20;
    /// <summary>
    /// These limits are checked by AddImageSource and AddTextSource before any file dialog opens.
    /// </summary>
    private const int MaxTextSources = 20;
    /// <summary>连麦总方数上限（含主持）：最大布局为 4×4 宫格</summary>
    private const int MaxCoHostParties = 16;
    /// <summary>开播 / 重推后等待本机推流器连上 CDN 的时限</summary>
    private const int CdnConfirmTimeoutSeconds = 30;
    /// <summary>距上次推流健康超过此时长，轻量重启计数清零</summary>
    private const int LocalWorkerHealthyWindowSeconds = 60;
    /// <summary>运行日志最大字符数；超出后裁到 MaxLogChars - 30000</summary>
    private const int MaxLogChars = 100_000;

    /// <summary>推流中状态覆盖键 → 直播徽标键；不在表中的覆盖键仍显示「直播中」</summary>
    private static readonly IReadOnlyDictionary<string, string> BadgeForStatus = new Dictionary<string, string>
    {
        ["Status.ConnectingCdn"] = "Badge.Confirming",
        ["Status.CdnReconnecting"] = "Badge.Confirming",
        ["Status.WaitingCdn"] = "Badge.Confirming",
        ["Status.RetryRelayWait"] = "Badge.Confirming",
        ["Status.RepublishWait"] = "Badge.Confirming",
        ["Status.RefreshingUrl"] = "Badge.Confirming",
        ["Status.RetryingLocal"] = "Badge.Confirming",
        ["Status.LocalRetryWait"] = "Badge.Confirming",
        ["Status.RestartingLocal"] = "Badge.Confirming",
        ["Status.Reconnecting"] = "Badge.Confirming",
        ["Status.LinkRecovered"] = "Badge.Confirming",
        ["Status.ReclaimingHost"] = "Badge.Confirming",
        ["Status.Disconnected"] = "Badge.Interrupted",
        ["Status.AuthCannotRefresh"] = "Badge.Interrupted",
    };

    /// <summary>状态栏显示为错误的状态键</summary>
    private static readonly HashSet<string> ErrorStatusKeys = new()
    {
        "Status.UserSigFailed", "Status.EnterFailed", "Status.EnterTimeout", "Status.EnterRoomFailed",
        "Status.UrlFailed", "Status.PushFailed", "Status.LiveInterrupted", "Status.SdkError",
        "Status.SdkErrorCode", "Status.AuthCannotRefresh", "Dialog.SessionExpiredShort",
        "Log.UserSigNoId", "Log.UserSigNoSign",
    };

    /// <summary>状态栏显示为警告的状态键（恢复中、网络差）</summary>
    private static readonly HashSet<string> WarningStatusKeys = new()
    {
        "Status.CdnReconnecting", "Status.Reconnecting", "Status.Disconnected", "Status.NoUplink",
        "Status.NetworkQuality", "Status.RetryRelayWait", "Status.RepublishWait", "Status.RefreshingUrl",
        "Status.RetryingLocal", "Status.LocalRetryWait", "Status.RestartingLocal", "Status.LinkRecovered",
        "Status.ReclaimingHost",
    };

    // ─── 服务与设施 ───

    private readonly Dispatcher _dispatcher;
    /// <summary>
    /// Used by the source code for system loopback, the SDK device manager and the screen-source
    /// picker.
    /// </summary>
    private readonly TRTCService _trtc;
    /// <summary>
    /// When this is null, HasCoHostBackend is false and every CanXxx co-host property below is
    /// false.
    /// </summary>
    private readonly CoHostService? _coHostService;
    private readonly SystemAudioLevelCapture _systemAudioLevelCapture;
    /// <summary>
    /// At most one camera capturer exists. StartCameraCapturer disposes and replaces it, and
    /// StopCameraCapture sets it to null.
    /// </summary>
    private CameraCapturer? _cameraCapturer;

    public TRTCService TrtcService => _trtc;
    public CoHostLayoutManager CoHostLayout { get; }
    /// <summary>素材列表视图（隐藏远端画面源）</summary>
    public ICollectionView SceneSourcesView { get; }
    /// <summary>
    /// Exposes the service singleton's collection directly, so the view binds to the same instance
    /// the service mutates.
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<DanmakuMessage> DanmakuMessages => DanmakuService.Instance.Messages;

    // ─── 计时器 ───

    private DispatcherTimer? _connectionTimeoutTimer;
    private DispatcherTimer? _exitFallbackTimer;
    private DispatcherTimer? _liveDurationTimer;
    private DispatcherTimer? _cdnConfirmTimer;
    private DispatcherTimer? _coHostRequestTimer;
    private DispatcherTimer? _coHostHeartbeatTimer;
    private DispatcherTimer? _coHostBalanceTimer;
    private DispatcherTimer? _staleMikeTimer;
    private DispatcherTimer? _hostReclaimTimer;
    /// <summary>
    /// Created by HookScenePersistence and set to null on unhook; while it is null, no scene save
    /// can be scheduled.
    /// </summary>
    private DispatcherTimer? _sceneSaveTimer;

    // ─── 进房与推流 ───

    private bool _isCleaningUp;
    private bool _isExitingRoom;
    private bool _isStartingPublish;
    private bool _pendingLiveStart;
    private bool _pendingEnterAfterExit;
    private bool _reclaimingHostSeat;
    private int _enterGeneration;
    private int _sdkEnterGeneration;
    private DateTime _liveStartedAt;
    private string? _statusOverride;
    private string? _statusOverrideKey;
    private TRTCService.UplinkStatsSnapshot? _lastUplink;
    private int _zeroUplinkBitrateTicks;

    // ─── CDN 健康与恢复 ───

    private bool _cdnPushConfirmed;
    private bool _awaitingCdnConfirm;
    private bool _cdnFullRepublishTried;
    private bool _cdnRepublishInFlight;
    private bool _cdnPendingRecover;
    private bool _cdnPendingForceFull;
    private bool _cdnPendingLocalWorker;
    private bool _cdnProgramAudio;
    private int _cdnAttemptId;
    private int _cdnPostedAttempt;
    private int _cdnUpdateRetryCount;
    private int _cdnRecoverCycleCount;
    private int _localWorkerRestartCount;

    // ─── 音频与设备 ───

    private bool _systemLoopbackRunning;
    /// <summary>
    /// Set when an unplug stops the camera. A device-add event prompts to reopen only while it is
    /// set, and ToggleCamera clears it.
    /// </summary>
    private bool _cameraStoppedDueToUnplug;
    /// <summary>
    /// Set on mic unplug without stopping anything; it gates the replug prompt the same way as the
    /// camera flag.
    /// </summary>
    private bool _micStoppedDueToUnplug;
    private long _lastMicLevelUiTick;
    private long _lastScreenAudioUiTick;

    // ─── 场景与讲述者布局 ───

    private bool _restoringScene;
    private bool _anchorLayoutSaved;
    private SourceItem? _savedAnchor;
    private double _savedAnchorX, _savedAnchorY, _savedAnchorW, _savedAnchorH;
    private double _savedAnchorCropL, _savedAnchorCropT, _savedAnchorCropR, _savedAnchorCropB;
    private bool _savedAnchorLockAspect;

    // ─── 连麦 ───

    private bool _coHostToggleBusy;
    private bool _coHostRefreshBusy;
    private bool _coHostBalanceBusy;
    private bool _coHostLayoutQueued;
    private bool _autoApprovingGuests;
    private bool _autoApproveAgain;
    private bool _suppressLockModeSync;
    private bool _suppressAcceptTypeSync;
    private bool _acceptTypeHydrated;
    private int _hostReclaimCount;
    /// <summary>
    /// Counted in IsCoHostMikeFull so that seats being approved are reserved before they are
    /// filled.
    /// </summary>
    private int _pendingCoHostApprovals;
    private int _guestInviteSeq;
    private int _coHostBalanceSeq;
    private long _coHostBalanceFen;
    private Task? _guestInviteLoadTask;

    // ─── 可观察状态 ───

    [ObservableProperty] private bool _isInRoom;
    /// <summary>
    /// The toolkit generates public properties without the underscore, such as IsPublishing, which
    /// are what the computed properties here read.
    /// </summary>
    [ObservableProperty] private bool _isPublishing;
    [ObservableProperty] private bool _isCoHostEnabled;
    /// <summary>「逻辑麦」在采集（TRTC 硬件麦或 CDN 自定义音频）</summary>
    [ObservableProperty] private bool _isMicOn;
    /// <summary>
    /// When false, ApplySystemAudioVolume stops the system loopback regardless of the mixer volume.
    /// </summary>
    [ObservableProperty] private bool _isSystemAudioActive;
    [ObservableProperty] private bool _isVideoMuted;
    [ObservableProperty] private bool _isCameraOn;
    /// <summary>
    /// Cleared only when the last screen source is removed, so it stays true while either of two
    /// shares runs.
    /// </summary>
    [ObservableProperty] private bool _isScreenSharing;
    [ObservableProperty] private bool _isStatusError;
    [ObservableProperty] private bool _isStatusWarning;
    /// <summary>连麦队列页签：0 等待，1 禁麦名单</summary>
    [ObservableProperty] private int _coHostQueueTabIndex;

    // ─── 派生属性 ───

    private bool HasCoHostBackend => _coHostService != null && !string.IsNullOrWhiteSpace(RoomId) && !IsAuthExpiredStay;

    /// <summary>
    /// Turning co-host on requires the backend, the feature being off, and both publishing and
    /// being in the room.
    /// </summary>
    public bool CanEnableCoHost => HasCoHostBackend && !IsCoHostEnabled && IsPublishing && IsInRoom;
    public bool CanSetCoHostLock => HasCoHostBackend && !IsCoHostLockBusy;
    public bool CanSetCoHostAcceptType => HasCoHostBackend && !IsCoHostAcceptTypeBusy;
    public bool CanManageGuestInvite => HasCoHostBackend && !GuestInviteBusy;

    /// <summary>麦位已满：主持 + 麦上嘉宾 + 审批中的申请达到上限</summary>
    public bool IsCoHostMikeFull => CoHostMembers.Count + _pendingCoHostApprovals + 1 >= MaxCoHostParties;

    public bool HasCoHostRequests => CoHostRequests.Count > 0;
    public bool HasCoHostMembers => CoHostMembers.Count > 0;
    public bool HasCoHostForbidden => CoHostForbidden.Count > 0;
    /// <summary>
    /// Both tab dots follow pending requests, so they light and clear together.
    /// </summary>
    public bool ShowCoHostTabDot => HasCoHostRequests;
    public bool ShowWaitingTabDot => HasCoHostRequests;

    public string WaitingSectionTitle => I18n.F("Main.WaitingSection", CoHostRequests.Count);
    /// <summary>
    /// The host counts as one party. With 14 guests and 1 pending approval, 14 + 1 + 1 = 16 reaches
    /// the limit and IsCoHostMikeFull becomes true, and this title reads 15 of 16.
    /// </summary>
    public string MikeSectionTitle => I18n.F("Main.MikeSection", CoHostMembers.Count + 1, MaxCoHostParties);
    public string ForbidSectionTitle => I18n.F("Main.ForbidSection", CoHostForbidden.Count);

    /// <summary>
    /// With co-host off the off hint wins; otherwise accept type 2 selects the audience-only hint.
    /// </summary>
    public string GuestInviteHint => !IsCoHostEnabled
        ? I18n.T("Invite.HintOff")
        : I18n.T(CoHostAcceptType == 2 ? "Invite.HintAudienceOnly" : "Invite.HintOn");

    /// <summary>
    /// While loading, the loading text is shown; an empty code shows a dash.
    /// </summary>
    public string GuestInviteDisplay => GuestInviteBusy ? I18n.T("Invite.Loading")
        : string.IsNullOrEmpty(GuestInviteCode) ? "—" : GuestInviteCode;

    /// <summary>
    /// With no room the placeholder is shown; a blank room title falls back to the room ID.
    /// </summary>
    public string ConnectionSummary => string.IsNullOrWhiteSpace(RoomId)
        ? I18n.T("Main.NoRoom")
        : I18n.F("Main.ConnectionSummary",
            string.IsNullOrWhiteSpace(CurrentRoomTitle) ? RoomId : CurrentRoomTitle, RoomId, UserId);

    /// <summary>连麦宫格中主持画面的标签</summary>
    public string DisplayUserLabel => string.IsNullOrWhiteSpace(LoggedInUsername) ? UserId : LoggedInUsername;
}
