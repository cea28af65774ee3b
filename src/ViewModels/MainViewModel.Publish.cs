/*
 * Runs the room-entry and live-publish flow. The flow requests a userSig from RtcService and
 * enters the TRTC room as anchor, then fetches an RTMP URL and starts the local CDN pusher. Each
 * async step rechecks `_isCleaningUp` and the attempt's generation against `_enterGeneration` on
 * the dispatcher before touching UI state, so results that arrive after a timeout, a leave or
 * Cleanup are dropped. Leaving a room sets `_isExitingRoom` and arms a 4-second fallback timer
 * that forces `OnExitRoomResult` if the SDK never calls back. During CDN push, audio moves from
 * the TRTC hardware mic to custom capture fed by a WASAPI mix. Status text, badge, live duration
 * and co-host hints are recomputed from the shared flags.
 */
using System;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.Input;
using WpfMessageBox = System.Windows.MessageBox;
using FenlaRex.Compositor;
using FenlaRex.Diagnostics;
using FenlaRex.Helpers;
using FenlaRex.Localization;
using FenlaRex.Models;
using FenlaRex.Services;
using TRTCAppScene = trtc.TRTCAppScene;
using TRTCRoleType = trtc.TRTCRoleType;
using V2TXLiveCode = liteav.V2TXLiveCode;

namespace FenlaRex.ViewModels;

public partial class MainViewModel
{
    /// <summary>
    /// Runs as a background task, so every UI change is posted to `_dispatcher`. Each failure path
    /// resets `IsConnectingRoom` and `_pendingLiveStart` and stops the connection timeout timer.
    /// Success only calls `EnterRoom`; the real outcome comes later through the SDK's enter-room
    /// callback.
    /// </summary>
    private async Task EnterRoomWithUserSigAsync(uint roomId, int generation)
    {
        try
        {
            // Without an app token no request is made; the session-expired notice is shown
            // instead.
            if (string.IsNullOrEmpty(_appToken))
            {
                _dispatcher.BeginInvoke(new Action(() =>
                {
                    if (_isCleaningUp || generation != _enterGeneration) return;
                    ShowStatus("Dialog.SessionExpiredShort");
                    IsConnectingRoom = false;
                    _pendingLiveStart = false;
                    _connectionTimeoutTimer?.Stop();
                    WpfMessageBox.Show(I18n.T("Dialog.SessionExpired"), I18n.T("Dialog.StartFailed"),
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                }));
                return;
            }

            var rtcSvc = new RtcService();
            var (ok, data, err) = await rtcSvc.GetUserSigAsync(_appToken, (int)roomId);

            if (!ok || data is null)
            {
                _dispatcher.BeginInvoke(new Action(() =>
                {
                    if (_isCleaningUp || generation != _enterGeneration) return;
                    // A blank error text is replaced by the localized unknown-error string, so the
                    // status, log and dialog always get a message.
                    var shown = string.IsNullOrWhiteSpace(err) ? I18n.T("Common.UnknownError") : err;
                    ShowStatus("Status.UserSigFailed", shown);
                    IsConnectingRoom = false;
                    _pendingLiveStart = false;
                    _connectionTimeoutTimer?.Stop();
                    OnLogMessage(I18n.F("Log.UserSigFailed", shown));
                    FileLogger.Error("获取userSig失败: " + shown);
                    // When `ApiAuth.IsExpiredMessage` classifies the text as a session expiry, no
                    // dialog is shown; the failure is still recorded in status and log.
                    if (!ApiAuth.IsExpiredMessage(shown))
                        WpfMessageBox.Show(I18n.F("Dialog.UserSigFailed", shown), I18n.T("Dialog.StartFailed"),
                            MessageBoxButton.OK, MessageBoxImage.Error);
                }));
                return;
            }

            // `InvokeAsync` is awaited, so an exception thrown inside the lambda, such as one from
            // `EnterRoom`, reaches the catch below.
            await _dispatcher.InvokeAsync(() =>
            {
                if (_isCleaningUp || generation != _enterGeneration)
                {
                    FileLogger.Info($"忽略过期进房凭证 generation={generation} current={_enterGeneration}");
                    return;
                }

                // The server-returned user id is used only after trimming; when it is blank, entry
                // stops rather than building an id locally.
                var serverRtcUserId = (data.UserId ?? "").Trim();
                if (string.IsNullOrWhiteSpace(serverRtcUserId))
                {
                    ShowStatus("Log.UserSigNoId");
                    IsConnectingRoom = false;
                    _pendingLiveStart = false;
                    _connectionTimeoutTimer?.Stop();
                    FileLogger.Warn("进房失败: userSig 未返回 userId，未自拼 _win");
                    OnLogMessage(I18n.T("Log.UserSigNoId"));
                    WpfMessageBox.Show(I18n.T("Dialog.UserSigNoUser"), I18n.T("Dialog.StartFailed"),
                        MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                ApplyRtcUserIdFromServer(serverRtcUserId, "userSig");
                var sig = data.UserSig;
                // `UserSig` is preferred; the older `UserSigWin` field is used only when the
                // primary one is blank and the fallback is not.
                if (string.IsNullOrWhiteSpace(sig) && !string.IsNullOrWhiteSpace(data.UserSigWin))
                {
                    sig = data.UserSigWin;
                    FileLogger.Warn("userSig 为空，回退旧字段 userSigWin");
                }
                if (string.IsNullOrWhiteSpace(sig))
                {
                    ShowStatus("Log.UserSigNoSign");
                    IsConnectingRoom = false;
                    _pendingLiveStart = false;
                    _connectionTimeoutTimer?.Stop();
                    OnLogMessage(I18n.T("Log.UserSigNoSign"));
                    WpfMessageBox.Show(I18n.T("Dialog.UserSigMissing"), I18n.T("Dialog.StartFailed"),
                        MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                // A missing `TrtcWinUserSuffix` only produces a warning; entry still uses the
                // server value unchanged.
                if (!serverRtcUserId.EndsWith(TrtcWinUserSuffix, StringComparison.OrdinalIgnoreCase))
                    FileLogger.Warn($"userSig.userId={serverRtcUserId} 未带 {TrtcWinUserSuffix}，仍按返回值进房（未自拼）");

                FileLogger.Info($"使用服务端 sdkAppId={data.SdkAppId} loginUserId={UserId} rtcUserId={serverRtcUserId} 进房");

                // The returned streamId is only logged and never passed to `EnterRoom`, so the SDK
                // does not start a bypass push alongside the app's own RTMP push.
                if (!string.IsNullOrWhiteSpace(data.StreamId))
                {
                    FileLogger.Info("忽略 userSig 返回的 streamId=" + data.StreamId + "（避免自动旁路与业务 RTMP 双推）");
                }

                // Records which attempt actually reached the SDK; `OnConnectionTimeout` compares
                // this to decide whether an `ExitRoom` is needed.
                _sdkEnterGeneration = generation;
                _trtc.EnterRoom(data.SdkAppId, roomId, serverRtcUserId, sig, "",
                    TRTCAppScene.TRTCAppSceneLIVE,
                    TRTCRoleType.TRTCRoleAnchor);
            });
        }
        catch (Exception ex)
        {
            // Catches failures from both the userSig request and the dispatcher body.
            FileLogger.Error("进房流程异常", ex);
            _dispatcher.BeginInvoke(new Action(() =>
            {
                if (_isCleaningUp || generation != _enterGeneration) return;
                ShowStatus("Status.EnterFailed");
                IsConnectingRoom = false;
                _pendingLiveStart = false;
                _connectionTimeoutTimer?.Stop();
                OnLogMessage(I18n.F("Log.EnterFailed", ex.Message));
                WpfMessageBox.Show(I18n.F("Dialog.EnterException", ex.Message), I18n.T("Dialog.StartFailed"),
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }));
        }
    }

    /// <summary>
    /// Stops the timer first so it fires once per attempt, and does nothing if the room was already
    /// entered or left. Example: attempt 5 times out, so `timedOutGeneration` is 5 and
    /// `_enterGeneration` becomes 6. If `_sdkEnterGeneration` is 5, `EnterRoom` had been called, so
    /// `ExitRoom` is issued. If the userSig request was still pending, no exit is made and its late
    /// result is dropped by the generation check.
    /// </summary>
    private void OnConnectionTimeout(object? sender, EventArgs e)
    {
        _connectionTimeoutTimer?.Stop();
        if (_isCleaningUp || !IsConnectingRoom)
            return;

        FileLogger.Warn("进房请求超时，未收到 SDK onEnterRoom 回调");
        var timedOutGeneration = _enterGeneration;
        _enterGeneration++;

        _pendingLiveStart = false;
        IsConnectingRoom = false;
        IsInRoom = false;
        // SDK 收到 enterRoom 但一直不回调时（有偶发），补一次退房清理，避免下次进房失败。
        if (_sdkEnterGeneration == timedOutGeneration)
        {
            _isExitingRoom = true;
            // If `ExitRoom` throws, the exit lock is released at once; the fallback tick then
            // finds `_isExitingRoom` false and returns.
            try { _trtc.ExitRoom(); } catch { _isExitingRoom = false; }
            ScheduleExitRoomFallback();
        }
        else
        {
            _isExitingRoom = false;
        }
        ShowStatus("Status.EnterTimeout");
        OnLogMessage(I18n.T("Log.EnterTimeout"));
        WpfMessageBox.Show(I18n.T("Dialog.EnterTimeoutBody"),
            I18n.T("Dialog.EnterTimeoutTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    /// <summary>
    /// Ignored while an exit is already pending, so repeated calls don't stack `ExitRoom`. It also
    /// does nothing when neither in the room nor connecting. Co-host state is cleared before
    /// leaving, and the generation bump invalidates any in-flight entry. The UI flags drop
    /// immediately without waiting for the SDK callback.
    /// </summary>
    private void LeaveRoomInternal()
    {
        if (_isExitingRoom) return;
        if (!IsInRoom && !IsConnectingRoom) return;

        CleanupCoHostLocal(true);
        _enterGeneration++;
        _isExitingRoom = true;
        try
        {
            _trtc.ExitRoom();
        }
        catch (Exception ex)
        {
            FileLogger.Error("exitRoom 调用异常", ex);
        }
        // During cleanup no fallback timer is armed, because Cleanup has already stopped the
        // timers and is tearing everything down.
        if (!_isCleaningUp)
            ScheduleExitRoomFallback();

        IsInRoom = false;
        IsConnectingRoom = false;
        NotifyAccountRoomCommandsCanExecuteChanged();
        UpdateStatusText();
    }

    /// <summary>
    /// Any previous timer is stopped and unhooked first, so at most one fallback timer exists and
    /// the tick handler is never attached twice.
    /// </summary>
    private void ScheduleExitRoomFallback()
    {
        StopExitRoomFallback();
        _exitFallbackTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(4),
        };
        _exitFallbackTimer.Tick += OnExitRoomFallbackTick;
        _exitFallbackTimer.Start();
    }

    private void StopExitRoomFallback()
    {
        if (_exitFallbackTimer is null)
            return;
        _exitFallbackTimer.Stop();
        _exitFallbackTimer.Tick -= OnExitRoomFallbackTick;
        _exitFallbackTimer = null;
    }

    /// <summary>
    /// One-shot: the timer is removed before acting. If the real exit callback has already cleared
    /// `_isExitingRoom`, nothing happens. Otherwise `OnExitRoomResult` is called with code -100 to
    /// release the exit lock as if the SDK had answered.
    /// </summary>
    private void OnExitRoomFallbackTick(object? sender, EventArgs e)
    {
        StopExitRoomFallback();
        if (_isCleaningUp || !_isExitingRoom)
            return;
        FileLogger.Warn("等待 onExitRoom 超时，解除退房锁定");
        OnExitRoomResult(-100);
    }

    /// <summary>
    /// Fire-and-forget entry point; repeated requests are dropped while a start is underway or
    /// already live.
    /// </summary>
    private void BeginPublish()
    {
        if (_isCleaningUp) return;
        if (IsPublishing || _isStartingPublish)
        {
            FileLogger.Info("忽略重复的开始推流请求（已在启动中或已在推流）");
            return;
        }
        _ = BeginPublishAsync();
    }

    private async Task BeginPublishAsync()
    {
        // The guards are checked again because this method can be reached without going through
        // `BeginPublish`.
        if (_isCleaningUp || _isStartingPublish || IsPublishing) return;

        if (IsAuthExpiredStay)
        {
            WpfMessageBox.Show(I18n.T("Dialog.SessionExpiredStart"), I18n.T("Common.Notice"),
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Set before the first await, so a second request during the URL fetch is rejected; the
        // finally block clears it on every path, including early returns.
        _isStartingPublish = true;
        NotifyAccountRoomCommandsCanExecuteChanged();
        FileLogger.Info("===== 开始直播（本机 RTMP）=====");
        try
        {
            if (string.IsNullOrEmpty(_appToken))
            {
                WpfMessageBox.Show(I18n.T("Dialog.SessionExpiredShort"), I18n.T("Common.Notice"),
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (!int.TryParse(RoomId, out var roomIdVal) || roomIdVal <= 0)
            {
                WpfMessageBox.Show(I18n.T("Dialog.RoomIdInvalid"), I18n.T("Common.Notice"),
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            ShowStatus("Log.FetchingUrl");
            OnLogMessage(I18n.T("Log.FetchingUrl"));

            var rtcSvc = new RtcService();
            // `ConfigureAwait(false)` lets the continuation run off the UI thread, which is why
            // everything after it is marshalled through `InvokeAsync`.
            var (ok, streamingUrl, err) = await rtcSvc.GetStreamingUrlAsync(_appToken, roomIdVal).ConfigureAwait(false);

            // `InvokeAsync` with an async lambda yields an operation whose result is the lambda's
            // Task. The outer await gets that Task, and the inner await waits for the whole
            // startup, so the finally block runs only after it finishes.
            await await _dispatcher.InvokeAsync(async () =>
            {
                // Cleanup sets `_isStartingPublish` false, so this check catches a cancellation
                // that happened during the URL fetch.
                if (_isCleaningUp || !_isStartingPublish)
                {
                    FileLogger.Info("推流启动已取消，忽略获取到的推流地址");
                    return;
                }

                if (!ok || string.IsNullOrWhiteSpace(streamingUrl))
                {
                    var shown = string.IsNullOrWhiteSpace(err) ? I18n.T("Common.UnknownError") : err;
                    FileLogger.Error("获取推流地址失败: " + shown);
                    ShowStatus("Status.UrlFailed", shown);
                    OnLogMessage(I18n.F("Log.UrlFailed", shown));
                    if (!ApiAuth.IsExpiredMessage(shown))
                        WpfMessageBox.Show(I18n.F("Dialog.PublishUrlFailed", shown), I18n.T("Dialog.StartFailed"),
                            MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                try
                {
                    // A publish task other than the local marker is stopped first, so an SDK-side
                    // media stream doesn't run alongside the local RTMP push.
                    if (!string.IsNullOrEmpty(PublishTaskId) && PublishTaskId != "local-rtmp")
                    {
                        _trtc.StopPublishMediaStream(PublishTaskId);
                        PublishTaskId = "";
                    }

                    _trtc.SetPublishRtmpUrl(streamingUrl);
                    OnLogMessage(I18n.T("Log.UrlReady"));
                    // Only the part before `?` is logged, keeping query parameters out of the log
                    // file.
                    FileLogger.Info("已获取推流地址: " + streamingUrl.Split('?')[0]);

                    // If the compositor's push worker can't start, publishing is abandoned before
                    // the pusher is touched.
                    if (!Compositor.EnableTrtcPush(true))
                    {
                        FileLogger.Error("推流线程未能启动，已取消开播");
                        OnLogMessage(I18n.T("Log.WorkerNotStarted"));
                        WpfMessageBox.Show(I18n.T("Dialog.WorkerFailed"), I18n.T("Dialog.StartFailed"),
                            MessageBoxButton.OK, MessageBoxImage.Error);
                        ShowStatus("Status.PushFailed");
                        return;
                    }

                    var cdnCode = await StartLocalCdnPushAsync(streamingUrl);

                    // The await above can resume after Cleanup or a cancel, so state is checked
                    // again before any flags are set.
                    if (_isCleaningUp || !_isStartingPublish)
                    {
                        FileLogger.Warn("本机推流启动返回后发现开播已取消，放弃后续状态更新");
                        return;
                    }

                    // `StartLocalCdnPushAsync` has already detached CDN audio on failure; only
                    // compositor push remains to be turned off here.
                    if (cdnCode != (int)V2TXLiveCode.V2TXLIVE_OK)
                    {
                        Compositor.EnableTrtcPush(false);
                        var friendly = DescribeLocalCdnError(cdnCode);
                        FileLogger.Error($"本机 RTMP 启动失败 code={cdnCode} {friendly}");
                        OnLogMessage(I18n.F("Log.LocalPushFailed", friendly));
                        WpfMessageBox.Show(friendly, I18n.T("Dialog.StartFailed"), MessageBoxButton.OK, MessageBoxImage.Error);
                        ShowStatus("Status.PushFailed");
                        return;
                    }

                    // Success here is not yet "live". `IsPublishing` is true, but
                    // `_cdnPushConfirmed` stays false until the confirm timer logic sees the
                    // pusher reach the CDN. `PublishTaskId` holds the `local-rtmp` marker that the
                    // check above skips.
                    IsPublishing = true;
                    PublishTaskId = "local-rtmp";
                    _cdnPushConfirmed = false;
                    _awaitingCdnConfirm = true;
                    ApplyVideoPublishState();
                    RefreshScreenCapturersPerformanceMode();
                    SetStatusOverride("Status.ConnectingCdn");
                    _cdnState2ValidAfterUtc = DateTime.MaxValue;
                    RememberCdnPost();
                    StartCdnConfirmTimer();
                    FileLogger.Info("直播启动流程完成，等待本机推流器连接 CDN");
                }
                catch (Exception ex)
                {
                    // Rolls back every step that may have run: the pusher, compositor push, the
                    // publishing flag, video mute state and health tracking.
                    FileLogger.Error("直播启动失败", ex);
                    _localCdn.Stop();
                    Compositor.EnableTrtcPush(false);
                    IsPublishing = false;
                    ApplyVideoPublishState();
                    RefreshScreenCapturersPerformanceMode();
                    ResetPublishHealthState();
                    UpdateStatusText();
                    OnLogMessage(I18n.F("Log.LiveStartError", ex.Message));
                    WpfMessageBox.Show(I18n.F("Dialog.LiveStartFailed", ex.Message), I18n.T("Dialog.StartFailed"),
                        MessageBoxButton.OK, MessageBoxImage.Error);
                }
            });
        }
        finally
        {
            _isStartingPublish = false;
            // The finally block may run off the UI thread, so the command refresh is posted to the
            // dispatcher.
            _dispatcher.BeginInvoke(new Action(NotifyAccountRoomCommandsCanExecuteChanged));
        }
    }

    /// <summary>
    /// A running timer is left alone, so `_liveStartedAt` is not reset mid-broadcast. The timer
    /// object is reused; removing the handler before adding it keeps a single subscription, and the
    /// immediate tick shows 00:00:00 without a one-second wait.
    /// </summary>
    private void StartLiveDurationTimer()
    {
        if (_liveDurationTimer != null && _liveDurationTimer.IsEnabled) return;
        _liveStartedAt = DateTime.Now;
        _liveDurationTimer ??= new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1),
        };
        _liveDurationTimer.Tick -= OnLiveDurationTick;
        _liveDurationTimer.Tick += OnLiveDurationTick;
        OnLiveDurationTick(null, EventArgs.Empty);
        _liveDurationTimer.Start();
    }

    private void StopLiveDurationTimer()
    {
        _liveDurationTimer?.Stop();
        LiveDurationText = "00:00:00";
    }

    private void OnLiveDurationTick(object? sender, EventArgs e)
    {
        // Uses local wall-clock time; a negative span (clock moved back) is clamped to zero.
        // Example: start 10:00:00, now 11:02:05, giving "01:02:05".
        var elapsed = DateTime.Now - _liveStartedAt;
        if (elapsed < TimeSpan.Zero) elapsed = TimeSpan.Zero;
        LiveDurationText = elapsed.ToString(@"hh\:mm\:ss");
    }

    /// <summary>
    /// A status override wins only while publishing, in the room or connecting. Otherwise the
    /// priority is publishing (live or connecting-CDN by `_cdnPushConfirmed`), then connecting to
    /// the room, then ready. The speaker hint is cleared whenever not publishing.
    /// </summary>
    private void UpdateStatusText()
    {
        if (!string.IsNullOrEmpty(_statusOverrideKey) && (IsPublishing || IsInRoom || IsConnectingRoom))
        {
            ShowStatus(_statusOverrideKey, _statusOverrideArgs);
            return;
        }

        if (IsPublishing)
        {
            ShowStatus(_cdnPushConfirmed ? "Status.Live" : "Status.ConnectingCdn");
        }
        else if (IsConnectingRoom)
        {
            ShowStatus("Status.ConnectingRoom");
        }
        else
        {
            ShowStatus("Status.Ready");
        }

        if (!IsPublishing && !string.IsNullOrEmpty(SpeakerHintText))
            SpeakerHintText = "";

        RefreshLiveBadge();
    }

    /// <summary>
    /// Keeps the key and arguments so later `UpdateStatusText` calls show the same override;
    /// `_statusOverride` keeps the formatted text.
    /// </summary>
    private void SetStatusOverride(string key, params object[] args)
    {
        _statusOverrideKey = key;
        _statusOverrideArgs = args;
        _statusOverride = I18n.F(key, args);
        ShowStatus(key, args);
    }

    private void ClearStatusOverride()
    {
        _statusOverrideKey = null;
        _statusOverrideArgs = Array.Empty<object>();
        _statusOverride = null;
        UpdateStatusText();
    }

    /// <summary>
    /// With an override active, `BadgeForStatus` maps its key to a badge, and unmapped keys fall
    /// back to `Badge.Live`.
    /// </summary>
    private void RefreshLiveBadge()
    {
        if (!IsPublishing)
        {
            LiveBadgeText = I18n.T("Badge.Idle");
            return;
        }

        if (string.IsNullOrEmpty(_statusOverrideKey))
        {
            LiveBadgeText = I18n.T(_cdnPushConfirmed ? "Badge.Live" : "Badge.Confirming");
            return;
        }

        var badge = BadgeForStatus.TryGetValue(_statusOverrideKey, out var b) ? b : "Badge.Live";
        LiveBadgeText = I18n.T(badge);
    }

    /// <summary>
    /// Plain lookup when no arguments are given, formatted lookup otherwise; the key is kept in
    /// `_statusTextKey`.
    /// </summary>
    private void ShowStatus(string key, params object[] args)
    {
        _statusTextKey = key;
        StatusText = args.Length == 0 ? I18n.T(key) : I18n.F(key, args);
    }

    private void NotifyCoHostCommandsCanExecuteChanged()
    {
        OnPropertyChanged(nameof(CanEnableCoHost));
        OnPropertyChanged(nameof(CanSetCoHostLock));
        OnPropertyChanged(nameof(CanSetCoHostAcceptType));
        OnPropertyChanged(nameof(CanManageGuestInvite));
        EnableCoHostCommand.NotifyCanExecuteChanged();
        DisableCoHostCommand.NotifyCanExecuteChanged();
        CopyGuestInviteCommand.NotifyCanExecuteChanged();
        RefreshGuestInviteCommand.NotifyCanExecuteChanged();
        RefreshCoHostStatusHint();
    }

    /// <summary>
    /// Order of checks: an expired session blocks co-host only while it is off. When enabled, the
    /// hint shows full (with `MaxCoHostParties`) or on/locked. When off, it asks to go live unless
    /// both publishing and in the room, and otherwise shows off/locked.
    /// </summary>
    private void RefreshCoHostStatusHint()
    {
        if (IsAuthExpiredStay && !IsCoHostEnabled)
        {
            CoHostStatusText = I18n.T("CoHost.AuthBlocked");
            return;
        }

        if (IsCoHostEnabled)
        {
            if (IsCoHostMikeFull)
            {
                CoHostStatusText = I18n.F("CoHost.Full", MaxCoHostParties);
            }
            else
            {
                CoHostStatusText = I18n.T(IsCoHostLockMode ? "CoHost.OnLocked" : "CoHost.On");
            }
            return;
        }

        if (!IsPublishing || !IsInRoom)
        {
            CoHostStatusText = I18n.T("CoHost.NeedLive");
            return;
        }

        CoHostStatusText = I18n.T(IsCoHostLockMode ? "CoHost.OffLocked" : "CoHost.Off");
    }

    private void StartAlwaysOnAudio()
    {
        EnsureAlwaysOnAudio(forceRestartMic: false);
    }

    /// <summary>
    /// Audio is attached before the pusher starts so it has a source from the first frame. It is
    /// detached again on failure, and the custom audio pipeline starts only on success. Returns the
    /// pusher's `V2TXLiveCode` as an int.
    /// </summary>
    private async Task<int> StartLocalCdnPushAsync(string streamingUrl)
    {
        AttachCdnProgramAudio();
        var cdnCode = await _localCdn.StartAsync(streamingUrl);
        if (cdnCode != (int)V2TXLiveCode.V2TXLIVE_OK)
        {
            DetachCdnProgramAudio();
            return cdnCode;
        }
        _trtc.StartCustomAudioPipeline();
        return cdnCode;
    }

    /// <summary>
    /// The order matters. `_cdnProgramAudio` is set first, then hardware mic start is blocked and
    /// stopped, and system loopback is stopped. Next the pusher's mic and system enables are taken
    /// from the mixer, the calling thread sleeps 80 ms, WASAPI mixing starts on the preferred mic,
    /// and custom capture is enabled.
    /// </summary>
    private void AttachCdnProgramAudio()
    {
        // 推 CDN 期间：硬件麦克风必须彻底关闭，避免用户没点关闭麦克风却还有来自本机硬件麦克风的声音录制到CDN里（如果用户已经连线，硬件麦克风应该由TRTC连麦混音管理）
        // CDN 模式必须让推流源自 TRTC 自定义音频，
        // 并禁止任何 TRTC 硬件麦采集发布，避免本机声卡回声上行。
        _cdnProgramAudio = true;           // 先置位，让 EnsureAlwaysOnAudio 进入 CDN 分支
        _trtc.BlockHardwareMic = true;     // 设置否决位，任何后续 StartLocalAudio 都会被吞掉
        try { _trtc.StopLocalAudio(); } catch { }
        IsMicOn = true;                   // 「logical mic」语义：自定义音频就是程序里的麦

        if (_systemLoopbackRunning)
        {
            try { _trtc.StopSystemAudioLoopback(); } catch { }
            _systemLoopbackRunning = false;
        }

        _localCdn.TrtcCustom = _trtc;
        _localCdn.MixerLevels = AudioMixer;
        // The mic feeds the pusher only when the logical mic is on, not muted, and its volume is
        // above zero; system audio follows the same rule.
        _localCdn.MicEnabled = IsMicOn && !AudioMixer.MicMuted && AudioMixer.MicVolume > 0;
        _localCdn.SystemEnabled = IsSystemAudioActive && !AudioMixer.ScreenAudioMuted
                               && AudioMixer.ScreenAudioVolume > 0;
        // 极短等待，等 SDK 真正把硬件采集停下再开 WASAPI（避免双源抢麦）
        System.Threading.Thread.Sleep(80);
        _localCdn.StartWasapiMix(AppSettings.Current.PreferredMicPid);
        _trtc.EnableCustomAudioCapture(true);
        FileLogger.Info("CDN 期间已释放 TRTC 硬件麦，WASAPI 混音将同时送给推流器和连麦房间");
    }

    /// <summary>
    /// Reverses `AttachCdnProgramAudio`: clears the CDN flag, lifts the hardware-mic block, turns
    /// off custom capture and stops the WASAPI mix.
    /// </summary>
    private void DetachCdnProgramAudio()
    {
        _cdnProgramAudio = false;
        _trtc.BlockHardwareMic = false;    // 释放否决位，后续硬件麦按需开关
        try { _trtc.EnableCustomAudioCapture(false); } catch { }
        _localCdn.StopWasapiMix();
    }

    private void OnTrtcAudioProcessProfileChanged()
    {
    }

    /// <summary>
    /// In CDN mode, only the system level capture is ensured, because the WASAPI mix owns the mic
    /// and loopback. Otherwise `forceRestartMic` stops a running mic so it is started again below,
    /// and the audio level monitor is attached only once `_trtc.Cloud` exists. A forced restart
    /// also marks system loopback as not running.
    /// </summary>
    private void EnsureAlwaysOnAudio(bool forceRestartMic)
    {
        // CDN 推流时麦和系统环回由 WASAPI 混音接管，不开 TRTC 原生采集
        if (_localCdn.IsPushing || _cdnProgramAudio)
        {
            if (!IsSystemAudioActive)
            {
                IsSystemAudioActive = true;
                _systemAudioLevelCapture.Start();
            }
            return;
        }

        if (forceRestartMic && IsMicOn)
        {
            try { _trtc.StopLocalAudio(); } catch { }
            IsMicOn = false;
            FileLogger.Info("麦克风: 退房后重新拉起采集");
        }

        if (!IsMicOn)
        {
            _trtc.StartLocalAudio();
            IsMicOn = true;
            ApplyPreferredAudioDevices();
            _trtc.EnableVolumeEvaluation(true);
            // EnableVolumeEvaluation 只会给 SDK 打开内部回调，
            // SetupAudioLevelMonitor 必须在 StartLocalAudio 之后才跑——
            // 否则 _trtc.Cloud 为 null，监听器认领空转，UI 麦克风电平表永远 0。
            if (_trtc.Cloud is not null)
                _trtc.SetupAudioLevelMonitor(_audioLevelMonitor);
        }
        else
        {
            _trtc.EnableVolumeEvaluation(true);
        }

        if (!IsSystemAudioActive)
        {
            IsSystemAudioActive = true;
            _systemAudioLevelCapture.Start();
        }

        if (forceRestartMic)
            _systemLoopbackRunning = false;
    }

    /// <summary>
    /// Returns silently when there is no SDK instance or device manager yet, and only applies
    /// preferences that are not blank. A failing device switch is logged as a warning instead of
    /// propagating.
    /// </summary>
    public void ApplyPreferredAudioDevices()
    {
        var devMgr = _trtc.Cloud?.getDeviceManager();
        if (devMgr == null) return;
        var settings = AppSettings.Current;
        try
        {
            if (!string.IsNullOrWhiteSpace(settings.PreferredMicPid))
                devMgr.setCurrentDevice(trtc.TXMediaDeviceType.TXMediaDeviceTypeMic, settings.PreferredMicPid);
            if (!string.IsNullOrWhiteSpace(settings.PreferredSpeakerPid))
                devMgr.setCurrentDevice(trtc.TXMediaDeviceType.TXMediaDeviceTypeSpeaker, settings.PreferredSpeakerPid);
        }
        catch (Exception ex)
        {
            FileLogger.Warn("应用音频设备偏好失败: " + ex.Message);
        }
    }

    /// <summary>
    /// Sets flags first: `_isCleaningUp`, a generation bump and cleared pending flags make queued
    /// callbacks return early. Timers are stopped and the scene is saved before the live stream is
    /// stopped or the room is left. Capturers and the CDN pusher are disposed after that. Because
    /// `_isCleaningUp` is already true, `LeaveRoomInternal` schedules no fallback.
    /// </summary>
    public void Cleanup()
    {
        I18n.LanguageChanged -= OnUiLanguageChanged;
        _isCleaningUp = true;
        _enterGeneration++;
        _isStartingPublish = false;
        _pendingEnterAfterExit = false;
        _pendingLiveStart = false;
        StopExitRoomFallback();
        StopHostSeatReclaimTimer();
        _reclaimingHostSeat = false;
        _connectionTimeoutTimer?.Stop();
        StopCdnConfirmTimer();
        StopCoHostRequestPolling();
        StopCoHostHeartbeat();
        StopLiveDurationTimer();
        AudioMixer.StopLevelDecay();

        SaveSceneNow();
        UnhookScenePersistence();

        FileAudioMixer.Instance.ActiveChanged -= OnFileAudioActiveChanged;
        _trtc.DeviceChanged -= OnTrtcDeviceChanged;
        _trtc.AudioProcessProfileChanged -= OnTrtcAudioProcessProfileChanged;

        try
        {
            if (IsPublishing)
                StopLiveInternal();
            else if (IsInRoom || IsConnectingRoom)
                LeaveRoomInternal();
        }
        catch (Exception ex)
        {
            FileLogger.Error("Cleanup 停播/退房失败", ex);
        }

        DanmakuService.Instance.RoomStatsUpdated -= OnRoomStatsUpdated;
        DanmakuService.Instance.RtcEventReceived -= OnRtcWsEvent;

        try
        {
            foreach (var capturer in _screenCapturers.Values)
                capturer.Dispose();
            _screenCapturers.Clear();
        }
        catch (Exception ex)
        {
            FileLogger.Error("Cleanup 释放屏幕采集失败", ex);
        }
        _cameraCapturer?.Dispose();
        _cameraCapturer = null;

        if (_systemLoopbackRunning)
        {
            try { _trtc.StopSystemAudioLoopback(); } catch { }
            _systemLoopbackRunning = false;
        }
        _systemAudioLevelCapture.Dispose();

        Compositor.CdnVideoSink = null;
        _audioLevelMonitor.CdnPusher = null;
        _localCdn.StatusChanged -= OnLocalCdnStatus;
        _localCdn.ErrorOccurred -= OnLocalCdnError;
        _localCdn.Dispose();
        _isExitingRoom = false;
    }

    /// <summary>
    /// In CDN mode only the pusher's mic and system enables are updated. Otherwise volumes are
    /// applied and silence is computed. Local audio is muted only when mic, system audio and any
    /// file mix are all silent and nothing is pushing. Example: mic on at volume 0, loopback
    /// stopped and no file mix gives `MuteLocalAudio(true)`. The profile is MusicMix when system
    /// audio is audible, otherwise VoiceProtect.
    /// </summary>
    private void ApplyAudioPublishState()
    {
        if (_localCdn.IsPushing || _cdnProgramAudio)
        {
            _localCdn.MicEnabled = IsMicOn && !AudioMixer.MicMuted && AudioMixer.MicVolume > 0;
            _localCdn.SystemEnabled = IsSystemAudioActive && !AudioMixer.ScreenAudioMuted
                                   && AudioMixer.ScreenAudioVolume > 0;
            return;
        }

        ApplyMicCaptureVolume();
        ApplySystemAudioVolume();
        bool micSilent = !IsMicOn || AudioMixer.MicMuted || !(AudioMixer.MicVolume > 0);
        bool systemSilent = !IsSystemAudioActive || AudioMixer.ScreenAudioMuted
                            || AudioMixer.ScreenAudioVolume <= 0 || !_systemLoopbackRunning;
        _audioLevelMonitor.SilenceMicCapture = micSilent;
        _trtc.MuteLocalAudio(micSilent && systemSilent && !FileAudioMixer.Instance.HasActiveMix && !_localCdn.IsPushing);

        bool hasFileMix = FileAudioMixer.Instance.HasActiveMix;
        bool hasNonMicSource = !systemSilent || hasFileMix;
        var profile = systemSilent
            ? TRTCService.AudioProcessProfile.VoiceProtect
            : TRTCService.AudioProcessProfile.MusicMix;
        if (IsMicOn || hasNonMicSource)
            _trtc.ApplyAudioProcessProfile(profile, hasNonMicSource);
    }

    /// <summary>
    /// The file mixer may raise this event off the UI thread, so it runs directly on the dispatcher
    /// thread or is posted there.
    /// </summary>
    private void OnFileAudioActiveChanged()
    {
        if (_isCleaningUp) return;
        if (_dispatcher.CheckAccess())
        {
            ApplyAudioPublishState();
            return;
        }
        _dispatcher.BeginInvoke(new Action(ApplyAudioPublishState));
    }

    /// <summary>
    /// Video goes out only while publishing and not muted; the TRTC track and the local pusher are
    /// switched together so they stay in step.
    /// </summary>
    private void ApplyVideoPublishState()
    {
        bool sendVideo = IsPublishing && !IsVideoMuted;
        _trtc.MuteLocalVideo(!sendVideo);
        _localCdn.SetVideoPaused(!sendVideo);
    }

    /// <summary>
    /// Skipped when the logical mic is off; muted maps to 0, otherwise the UI volume is converted
    /// by `MapUiVolumeToSdk`.
    /// </summary>
    private void ApplyMicCaptureVolume()
    {
        if (!IsMicOn) return;
        int volume = AudioMixer.MicMuted ? 0 : MapUiVolumeToSdk(AudioMixer.MicVolume);
        _trtc.SetAudioCaptureVolume(volume);
    }
}
