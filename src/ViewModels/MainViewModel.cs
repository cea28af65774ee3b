/*
 * Builds the main live-streaming screen state by joining the TRTC service, the video compositor,
 * the audio mixers, the local CDN pusher and the danmaku service. The constructor captures the UI
 * dispatcher, records the session's identities, subscribes to events, links the audio and video
 * pipelines, initializes TRTC, starts the compositor and restores the scene. Going live needs the
 * room first: if not yet in it, starting only sets a pending flag and begins an async room entry.
 * Stopping tears down the CDN push and publish state before leaving the room. Shared flags such as
 * IsPublishing, _isStartingPublish, IsConnectingRoom and _isExitingRoom gate both the commands and
 * room entry.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Net.Http;
using System.Text.Json;
using System.Collections.Concurrent;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Threading.Tasks;
using FenlaRex.Compositor;
using FenlaRex.Models;
using FenlaRex.Services;
using FenlaRex.Diagnostics;
using FenlaRex.Localization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Threading;

namespace FenlaRex.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Filled from the session in the constructor; when it stays empty, no CoHostService is
    /// created.
    /// </summary>
    private string _appToken = "";
    private string _statusTextKey = "Status.Ready";
    private object[] _statusOverrideArgs = Array.Empty<object>();
    /// <summary>
    /// -1 marks that no CDN state has been recorded; ResetPublishHealthState puts it back to -1.
    /// </summary>
    private int _lastCdnState = -1;
    /// <summary>
    /// DateTime.MinValue is the unset marker here and in _cdnHealthyAtUtc; both return to it on
    /// every publish reset.
    /// </summary>
    private DateTime _cdnState2ValidAfterUtc = DateTime.MinValue;
    private string _cdnPendingReason = "";
    private DateTime _cdnHealthyAtUtc = DateTime.MinValue;

    public VideoCompositor Compositor { get; } = new();
    public AudioMixer AudioMixer { get; } = new();
    private readonly LocalCdnPusher _localCdn = new();
    /// <summary>
    /// Holds one capturer per screen source.
    /// </summary>
    private readonly Dictionary<ScreenSource, ScreenCapturer> _screenCapturers = new();
    private readonly WalletService _wallet = new();
    /// <summary>
    /// Collects each form of the logged-in user's identity from the session, compared without
    /// regard to case.
    /// </summary>
    private readonly HashSet<string> _hostIdentityIds = new(StringComparer.OrdinalIgnoreCase);
    private string _rtcUserId = "";
    private DateTime _hostReclaimWindowUtc = DateTime.MinValue;
    /// <summary>
    /// Concurrent map keyed by user id, ignoring case; ResetCoHostBecauseLiveStopped checks whether
    /// it is empty before cleaning up.
    /// </summary>
    private readonly ConcurrentDictionary<string, RemoteVideoSource> _coHostSources = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, DateTime> _mikeKeepUntilUtc = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _trtcRemoteUsers = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, DateTime> _trtcLeaveUntilUtc = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _droppedUntilReenter = new(StringComparer.OrdinalIgnoreCase);
    private readonly CoHostAudioMixer _coHostAudioMixer = new();

    [ObservableProperty] private string _roomId = "";
    [ObservableProperty] private string _userId = "";
    [ObservableProperty] private string _currentRoomTitle = "";
    [ObservableProperty] private string _statusText = I18n.T("Status.Ready");
    [ObservableProperty] private string _liveBadgeText = I18n.T("Badge.Idle");
    [ObservableProperty] private string _uplinkStatsText = "";
    [ObservableProperty] private string _logText = "";
    public ObservableCollection<CoHostRequest> CoHostRequests { get; } = new();
    public ObservableCollection<CoHostMember> CoHostMembers { get; } = new();
    public ObservableCollection<CoHostForbidden> CoHostForbidden { get; } = new();
    [ObservableProperty] private string _coHostStatusText = I18n.T("CoHost.NeedLive");
    [ObservableProperty] private int _coHostAcceptType = 3;
    private int _serverAcceptType = 3;
    private string _guestInviteLoadRoomId = "";
    [ObservableProperty] private string _guestInviteCode = "";
    /// <summary>
    /// Fixed set of nine layouts, each pairing a CoHostLayoutMode with the localization key of its
    /// label.
    /// </summary>
    public IReadOnlyList<CoHostLayoutOption> CoHostLayoutOptions { get; } = new[]
    {
        new CoHostLayoutOption { Value = CoHostLayoutMode.PipTopRight, LabelKey = "Layout.PipTopRight" },
        new CoHostLayoutOption { Value = CoHostLayoutMode.PipBottomRight, LabelKey = "Layout.PipBottomRight" },
        new CoHostLayoutOption { Value = CoHostLayoutMode.PipTopLeft, LabelKey = "Layout.PipTopLeft" },
        new CoHostLayoutOption { Value = CoHostLayoutMode.PipBottomLeft, LabelKey = "Layout.PipBottomLeft" },
        new CoHostLayoutOption { Value = CoHostLayoutMode.GuestFull, LabelKey = "Layout.GuestFull" },
        new CoHostLayoutOption { Value = CoHostLayoutMode.Split2, LabelKey = "Layout.Split2" },
        new CoHostLayoutOption { Value = CoHostLayoutMode.Grid4, LabelKey = "Layout.Grid4" },
        new CoHostLayoutOption { Value = CoHostLayoutMode.Grid9, LabelKey = "Layout.Grid9" },
        new CoHostLayoutOption { Value = CoHostLayoutMode.Grid16, LabelKey = "Layout.Grid16" },
    };
    private int _lastNsfSurplusFen = int.MinValue;
    private DateTime _lastNsfPopupUtc = DateTime.MinValue;
    [ObservableProperty] private string _publishTaskId = "";
    [ObservableProperty] private string _liveDurationText = "00:00:00";
    [ObservableProperty] private string _coHostBalanceText = "";
    [ObservableProperty] private bool _isDanmakuEnabled = true;
    [ObservableProperty] private string _loggedInUsername = "";

    private readonly AudioLevelMonitor _audioLevelMonitor = new();
    private string _activeCameraName = "";
    private string _activeCameraPid = "";
    [ObservableProperty] private string _speakerHintText = "";

    public MainViewModel(UserSession? session = null, LiveRoom? room = null)
    {
        // Captures the dispatcher of the constructing thread, so later BeginInvoke calls from
        // audio and compositor callbacks run on that thread.
        _dispatcher = Dispatcher.CurrentDispatcher;
        _trtc = new TRTCService(_dispatcher);
        // Without a session, no identities are recorded and no danmaku stats or RTC events are
        // subscribed; the token stays empty, so co-host requests have no service.
        if (session != null)
        {
            LoggedInUsername = session.DisplayName;
            UserId = ResolveTrtcUserIdFromSession(session);
            _appToken = session.AppToken;
            RememberHostIdentity(session.NumericUserId);
            RememberHostIdentity(session.Username);
            RememberHostIdentity(session.DisplayName);
            RememberHostIdentity(session.Uuid);
            // A zero or negative UserId is skipped, so it never enters the identity set.
            if (session.UserId > 0)
                RememberHostIdentity(session.UserId.ToString());
            RememberHostIdentity(UserId);
            // Also records the RTC form of UserId that ExpectedWinRtcUserId derives from it.
            RememberHostIdentity(ExpectedWinRtcUserId(UserId));
            DanmakuService.Instance.SetUserNumericId(session.NumericUserId);
            DanmakuService.Instance.RoomStatsUpdated += OnRoomStatsUpdated;
            DanmakuService.Instance.RtcEventReceived += OnRtcWsEvent;
        }
        // TRTC callbacks are subscribed whether or not a session was given.
        _trtc.EnterRoomResult += OnEnterRoomResult;
        _trtc.ExitRoomResult += OnExitRoomResult;
        _trtc.RemoteUserEnter += OnRemoteUserEnter;
        _trtc.RemoteUserLeave += OnRemoteUserLeave;
        _trtc.RemoteUserVideoAvailable += OnRemoteUserVideoAvailable;
        _trtc.RemoteUserSubStreamAvailable += OnRemoteUserSubStreamAvailable;
        _trtc.RemoteUserAudioAvailable += OnRemoteUserAudioAvailable;
        _trtc.OnStartPublishMediaStreamResult += OnPublishMediaStreamResult;
        _trtc.OnUpdatePublishMediaStreamResult += OnUpdatePublishMediaStreamResult;
        _trtc.OnCdnStreamStateChanged += OnCdnStreamStateChanged;
        _trtc.OnConnectionLost += OnTrtcConnectionLost;
        _trtc.OnTryToReconnect += OnTrtcTryToReconnect;
        _trtc.OnConnectionRecovery += OnTrtcConnectionRecovery;
        _trtc.OnSdkError += OnTrtcSdkError;
        _trtc.OnUplinkStats += OnTrtcUplinkStats;
        _trtc.LocalMicVolume += OnLocalMicVolume;
        _trtc.RemoteVideoFrame += OnRemoteVideoFrame;
        _trtc.DeviceChanged += OnTrtcDeviceChanged;
        _trtc.AudioProcessProfileChanged += OnTrtcAudioProcessProfileChanged;
        CoHostLayout = new CoHostLayoutManager(Compositor);
        SceneSourcesView = CollectionViewSource.GetDefaultView(Compositor.Sources);
        // Hides RemoteVideo items, so the scene list shows only the other source types in
        // Compositor.Sources.
        SceneSourcesView.Filter = obj => obj is SourceItem s && s.Type != SourceType.RemoteVideo;
        I18n.LanguageChanged += OnUiLanguageChanged;
        // Each collection change re-raises the derived properties that bindings read from that
        // collection.
        CoHostRequests.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(HasCoHostRequests));
            OnPropertyChanged(nameof(WaitingSectionTitle));
            OnPropertyChanged(nameof(ShowCoHostTabDot));
            OnPropertyChanged(nameof(ShowWaitingTabDot));
        };
        CoHostMembers.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(HasCoHostMembers));
            OnPropertyChanged(nameof(MikeSectionTitle));
            OnPropertyChanged(nameof(IsCoHostMikeFull));
            RefreshCoHostStatusHint();
            // The layout is re-applied on a member change only while co-hosting is enabled.
            if (IsCoHostEnabled)
                ApplyCoHostLayout();
        };
        CoHostForbidden.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(HasCoHostForbidden));
            OnPropertyChanged(nameof(ForbidSectionTitle));
        };
        // The level monitor and the CDN pusher share one co-host mixer, and the compositor sends
        // its video to the same CDN pusher.
        _audioLevelMonitor.CoHostMixer = _coHostAudioMixer;
        _audioLevelMonitor.FileMixer = FileAudioMixer.Instance;
        _audioLevelMonitor.CdnPusher = _localCdn;
        _localCdn.CoHostMixer = _coHostAudioMixer;
        _localCdn.MixerLevels = AudioMixer;
        _localCdn.TrtcCustom = _trtc;
        Compositor.CdnVideoSink = _localCdn;
        _localCdn.StatusChanged += OnLocalCdnStatus;
        _localCdn.ErrorOccurred += OnLocalCdnError;
        FileAudioMixer.Instance.ActiveChanged += OnFileAudioActiveChanged;
        if (!string.IsNullOrEmpty(_appToken))
            _coHostService = new CoHostService(_appToken);

        // Throttles UI updates to at most one per 80 ms. With callbacks at 0, 30, 60 and 90 ms,
        // only 0 and 90 reach AudioMixer. Both subscribed sources share _lastMicLevelUiTick, so
        // they also share the throttle.
        Action<double> onMicLevel = level =>
        {
            var now = Environment.TickCount64;
            if (now - _lastMicLevelUiTick < 80)
                return;
            _lastMicLevelUiTick = now;
            _dispatcher.BeginInvoke(() => AudioMixer.SetMicLevel((uint)Math.Round(level)), DispatcherPriority.Background);
        };
        _audioLevelMonitor.MicRawAudioLevel += onMicLevel;
        _localCdn.MicLevel += onMicLevel; // 开播时 TRTC 麦克风已停，电平取自本地混音
        // Screen-audio levels use the same 80 ms throttle, with a separate tick field.
        _systemAudioLevelCapture = new SystemAudioLevelCapture(level =>
        {
            var now = Environment.TickCount64;
            if (now - _lastScreenAudioUiTick < 80)
                return;
            _lastScreenAudioUiTick = now;
            _dispatcher.BeginInvoke(() => AudioMixer.SetScreenAudioLevel(level), DispatcherPriority.Background);
        });
        // Only mute or volume changes for the mic or the screen audio re-apply the audio publish
        // state; other property changes are ignored.
        AudioMixer.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(AudioMixer.MicMuted) or nameof(AudioMixer.MicVolume)
                                  or nameof(AudioMixer.ScreenAudioMuted) or nameof(AudioMixer.ScreenAudioVolume))
                ApplyAudioPublishState();
        };
        // Compositor log messages are posted to the dispatcher before they reach OnLogMessage.
        Compositor.Log += msg => _dispatcher.BeginInvoke(() => OnLogMessage(msg));
        // Must run before the Cloud check below; if Cloud is still null, the compositor, mixer and
        // level monitor are not bound to it.
        _trtc.Initialize();
        // 15-second room-entry timeout, restarted by each TryEnterRoom attempt.
        _connectionTimeoutTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
        _connectionTimeoutTimer.Tick += OnConnectionTimeout;
        if (_trtc.Cloud != null)
        {
            Compositor.SetCloud(_trtc.Cloud);
            AudioMixer.SetCloud(_trtc.Cloud);
            _trtc.SetupAudioLevelMonitor(_audioLevelMonitor);
        }

        // The compositor and always-on audio start before the publish states are applied, so the
        // first apply works on running pipelines.
        Compositor.Start();
        StartAlwaysOnAudio();
        ApplyAudioPublishState();
        ApplyVideoPublishState();

        // The danmaku subscription is started fire-and-forget; its task is discarded.
        if (room != null)
        {
            RoomId = room.RoomId;
            CurrentRoomTitle = room.Title;
            AppSettings.Current.SaveLastRoom(room);
            _ = DanmakuService.Instance.SubscribeAsync(room.RoomId);
        }

        RefreshCoHostStatusHint();
        RestoreScene();
        HookScenePersistence();
    }

    /// <summary>
    /// Used as CanExecute for Logout and SwitchRoom. It is false while publishing, starting a
    /// publish, connecting or exiting, so NotifyAccountRoomCommandsCanExecuteChanged must follow
    /// any change to these.
    /// </summary>
    public bool CanChangeAccountOrRoom => !IsPublishing && !_isStartingPublish && !IsConnectingRoom && !_isExitingRoom;

    public bool IsLiveSessionActive => IsPublishing || _isStartingPublish || IsInRoom || IsConnectingRoom;

    /// <summary>
    /// Setting IsAuthExpiredStay makes TryEnterRoom refuse with a dialog until the flag changes.
    /// </summary>
    public void NotifyAuthExpiredStay()
    {
        IsAuthExpiredStay = true;
        StopCoHostBalanceRefresh();
        NotifyCoHostCommandsCanExecuteChanged();
        OnLogMessage(I18n.T("Log.AuthPaused"));
    }

    private void ResetCoHostBecauseLiveStopped()
    {
        // Returns early when co-hosting is off and there are no members, requests or remote
        // sources, so nothing is logged or sent to the backend.
        if (!IsCoHostEnabled && CoHostMembers.Count == 0 && CoHostRequests.Count == 0 && _coHostSources.IsEmpty)
            return;
        OnLogMessage(I18n.T("Log.LiveStopped"));
        CleanupCoHostLocal(notifyBackend: true);
    }

    private void NotifyAccountRoomCommandsCanExecuteChanged()
    {
        LogoutCommand.NotifyCanExecuteChanged();
        SwitchRoomCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand]
    private void ToggleDanmaku() => IsDanmakuEnabled = !IsDanmakuEnabled;

    public event Action? RequestLogout;

    [RelayCommand(CanExecute = nameof(CanChangeAccountOrRoom))]
    private void Logout()
    {
        FileLogger.Info("用户退出登录");
        RequestLogout?.Invoke();
    }

    [RelayCommand(CanExecute = nameof(CanChangeAccountOrRoom))]
    private async Task SwitchRoomAsync()
    {
        // Cancelling the dialog or choosing no room leaves the current room untouched.
        var win = new RoomListWindow(_appToken) { Owner = Application.Current.MainWindow };
        if (win.ShowDialog() != true || win.SelectedRoom is not { } room)
            return;

        // Leaves the RTC room before the danmaku subscription moves to the new room.
        if (IsInRoom || IsConnectingRoom)
            LeaveRoomInternal();

        await DanmakuService.Instance.UnsubscribeAsync();

        RoomId = room.RoomId;
        CurrentRoomTitle = room.Title;
        // The room counters are zeroed so the old room's numbers are not shown for the new one.
        OnlineCount = 0;
        LikeCount = 0;
        CommentCount = 0;

        await DanmakuService.Instance.SubscribeAsync(room.RoomId);
        AppSettings.Current.SaveLastRoom(room);
        FileLogger.Info($"切换直播间: {room.RoomId} - {room.Title}");
        // Raised so bindings re-read DanmakuMessages after the subscription changed.
        OnPropertyChanged(nameof(DanmakuMessages));
    }

    [RelayCommand]
    private void ToggleLive()
    {
        // A pending start counts as live, so toggling during startup cancels it.
        if (IsPublishing || _isStartingPublish)
        {
            StopLiveInternal();
            return;
        }

        StartLiveInternal();
    }

    private void StartLiveInternal()
    {
        if (IsPublishing || _isStartingPublish)
            return;

        // When not in the room, the request is kept in _pendingLiveStart while entry proceeds; it
        // is cleared if TryEnterRoom refuses.
        if (!IsInRoom)
        {
            _pendingLiveStart = true;
            if (!TryEnterRoom())
                _pendingLiveStart = false;
            return;
        }

        BeginPublish();
    }

    private void StopLiveInternal()
    {
        // Returns only when nothing is publishing, nothing is starting and no task id is left; a
        // leftover task id alone is enough to run the teardown.
        if (!IsPublishing && !_isStartingPublish && string.IsNullOrEmpty(PublishTaskId))
            return;

        // The flags are cleared first, then the local push, the compositor push and the remote
        // publish are stopped, and leaving the room comes last.
        _isStartingPublish = false;
        _pendingLiveStart = false;
        _localCdn.Stop();
        DetachCdnProgramAudio();
        Compositor.EnableTrtcPush(false);
        IsPublishing = false;
        ApplyVideoPublishState();
        RefreshScreenCapturersPerformanceMode();
        _trtc.StopPublishMediaStream("");
        PublishTaskId = "";
        StopLiveDurationTimer();
        ResetPublishHealthState();
        UpdateStatusText();
        NotifyAccountRoomCommandsCanExecuteChanged();
        LeaveRoomInternal();
    }

    /// <summary>
    /// Returns every CDN retry counter, flag and timestamp to its start value, so the next publish
    /// begins with no leftover retry or health state.
    /// </summary>
    private void ResetPublishHealthState()
    {
        AbortCdnAttempt("reset");
        StopCdnConfirmTimer();
        _statusOverride = null;
        _statusOverrideKey = null;
        _statusOverrideArgs = Array.Empty<object>();
        _lastCdnState = -1;
        _cdnPushConfirmed = false;
        _awaitingCdnConfirm = false;
        _cdnUpdateRetryCount = 0;
        _cdnFullRepublishTried = false;
        _cdnRecoverCycleCount = 0;
        _cdnRepublishInFlight = false;
        _cdnState2ValidAfterUtc = DateTime.MinValue;
        _localWorkerRestartCount = 0;
        _cdnHealthyAtUtc = DateTime.MinValue;
        _cdnPendingLocalWorker = false;
    }

    private bool TryEnterRoom()
    {
        // Entry is refused while cleanup runs.
        if (_isCleaningUp)
            return false;
        if (IsAuthExpiredStay)
        {
            MessageBox.Show(I18n.T("Dialog.SessionExpiredStart"), I18n.T("Common.Notice"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        // Already in or entering the room counts as success, so the caller keeps _pendingLiveStart
        // set.
        if (IsInRoom)
            return true;

        if (IsConnectingRoom)
            return true;

        // While an exit is in progress, entry is deferred through _pendingEnterAfterExit and
        // reported as accepted.
        if (_isExitingRoom)
        {
            _pendingEnterAfterExit = true;
            FileLogger.Info("正在退房，待 onExitRoom 后再进房");
            return true;
        }

        if (string.IsNullOrWhiteSpace(RoomId) || string.IsNullOrWhiteSpace(UserId))
        {
            MessageBox.Show(I18n.T("Dialog.PickRoomFirst"), I18n.T("Common.Notice"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        // RoomId must parse as uint: "12345" passes, while "abc" or "-1" shows a dialog and fails.
        if (!uint.TryParse(RoomId, out var numericRoomId))
        {
            MessageBox.Show(I18n.T("Dialog.RoomIdNumeric"), I18n.T("Common.Notice"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        IsConnectingRoom = true;
        ShowStatus("Status.ConnectingRoom");
        // Stop then Start restarts the full 15-second interval for this attempt.
        _connectionTimeoutTimer?.Stop();
        _connectionTimeoutTimer?.Start();
        FileLogger.Info($"发起进房请求: roomId={numericRoomId} loginUserId={UserId} rtcUserId={RtcUserIdOrPending()}");
        // Each attempt takes a new, higher generation number, which is passed to the async entry
        // together with the room id.
        var gen = ++_enterGeneration;
        // Fire-and-forget: the method returns true before the entry result arrives.
        _ = EnterRoomWithUserSigAsync(numericRoomId, gen);
        return true;
    }
}
