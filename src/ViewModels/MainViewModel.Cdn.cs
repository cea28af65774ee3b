/*
 * Turns status and error callbacks from the local RTMP pusher and from TRTC relay tasks into
 * status text, health flags and recovery actions. It also orders and hides co-host video sources,
 * saves and restores the anchor source's layout, and warns about speaker echo. Callbacks are moved
 * onto the dispatcher where needed, then filtered by a worker generation or an attempt counter so
 * late callbacks from an abandoned attempt are dropped. Recovery has two paths: a light restart of
 * the local encoding worker, and a general recovery that tries one local re-push before falling
 * back to FullRepublishAsync. Only one recovery runs at a time, guarded by _cdnRepublishInFlight;
 * requests arriving meanwhile are queued in the _cdnPending* fields and replayed by
 * DrainPendingCdnRecover.
 */
using System.Windows;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FenlaRex.Compositor;
using FenlaRex.Diagnostics;
using FenlaRex.Localization;
using FenlaRex.Models;
using FenlaRex.Services;

namespace FenlaRex.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// 按进房顺序收集已开启的远端源（每人：桌面共享 → 摄像头）
    private List<RemoteVideoSource> OrderedRemoteSources()
    {
        List<RemoteVideoSource> list = new List<RemoteVideoSource>();
        foreach (CoHostMember member in CoHostMembers)
        {
            RemoteVideoSource screenSource;
            // A member whose flag says on air but who has no registered source of that kind is
            // skipped, so the list can hold fewer than two entries per member.
            if (member.IsScreenOnAir && TryGetCoHostSource(member.UserId, screen: true, out screenSource))
            {
                list.Add(screenSource);
            }

            RemoteVideoSource cameraSource;
            if (member.IsCameraOnAir && TryGetCoHostSource(member.UserId, screen: false, out cameraSource))
            {
                list.Add(cameraSource);
            }
        }

        return list;
    }

    private void HideOffAirRemoteSources(IReadOnlyList<RemoteVideoSource> onAir)
    {
        // Only sources missing from onAir are changed: they are hidden and taken out of meeting
        // tiling and layout management, while sources in the list are left as they are rather than
        // being made visible here.
        HashSet<RemoteVideoSource> keep = new HashSet<RemoteVideoSource>(onAir);
        foreach (RemoteVideoSource src in _coHostSources.Values)
        {
            if (!keep.Contains(src))
            {
                src.IsVisible = false;
                src.MeetingTile = false;
                src.LayoutManaged = false;
            }
        }
    }

    /// <summary>供 UI 定时截取共创人预览图</summary>
    public bool TryCopyCoHostPreview(string userId, bool screen, ref WriteableBitmap? bitmap)
    {
        // With no source registered for this user and kind, false is returned and the bitmap is
        // not touched; otherwise the result comes straight from the source.
        if (!TryGetCoHostSource(userId, screen, out RemoteVideoSource? src))
        {
            return false;
        }

        return src.TryCopyPreview(ref bitmap);
    }

    private SourceItem? FindAnchorSource()
    {
        // A camera is preferred over a screen capture, and the first match in Compositor.Sources
        // wins; null is returned when neither kind exists.
        SourceItem camera = Compositor.Sources.OfType<CameraSource>().FirstOrDefault();
        if (camera != null)
        {
            return camera;
        }
        return Compositor.Sources.OfType<ScreenSource>().FirstOrDefault();
    }

    private void SaveAnchorLayoutIfNeeded(SourceItem? anchor)
    {
        // Geometry is captured only once: later calls do nothing until RestoreAnchorLayout clears
        // _anchorLayoutSaved, so meeting-mode geometry never overwrites the saved pre-meeting
        // values.
        if (anchor == null || _anchorLayoutSaved)
        {
            return;
        }
        _savedAnchor = anchor;
        _savedAnchorX = anchor.X;
        _savedAnchorY = anchor.Y;
        _savedAnchorW = anchor.Width;
        _savedAnchorH = anchor.Height;
        _savedAnchorCropL = anchor.CropLeft;
        _savedAnchorCropT = anchor.CropTop;
        _savedAnchorCropR = anchor.CropRight;
        _savedAnchorCropB = anchor.CropBottom;
        _savedAnchorLockAspect = anchor.LockAspectRatio;
        _anchorLayoutSaved = true;
    }

    private void RestoreAnchorLayout()
    {
        // The saved reference is preferred; falling back to the current anchor still clears
        // meeting styling and the backdrop when nothing was saved.
        SourceItem? anchor = _savedAnchor ?? FindAnchorSource();
        CoHostLayout.ClearMeetingStyle(anchor);
        Compositor.SetMeetingBackdrop(false, Array.Empty<Rect>());
        if (!_anchorLayoutSaved || anchor == null)
        {
            return;
        }
        // The aspect lock is released before crop, position and size are applied and is reinstated
        // last, so the saved values are set while the lock is off.
        anchor.LockAspectRatio = false;
        anchor.SetCrop(_savedAnchorCropL, _savedAnchorCropT, _savedAnchorCropR, _savedAnchorCropB);
        anchor.X = _savedAnchorX;
        anchor.Y = _savedAnchorY;
        anchor.SetSize(_savedAnchorW, _savedAnchorH);
        anchor.LockAspectRatio = _savedAnchorLockAspect;
        // Clearing both the flag and the reference lets the next SaveAnchorLayoutIfNeeded capture
        // fresh geometry.
        _anchorLayoutSaved = false;
        _savedAnchor = null;
    }

    /// 检测扬声器外放并在状态栏告知（不影响推流；记日志便于诊断）
    private void MaybeWarnSpeakerEcho()
    {
        // With co-hosting off, the hint is only cleared and no detection is run.
        if (!IsCoHostEnabled)
        {
            if (!string.IsNullOrEmpty(SpeakerHintText))
                SpeakerHintText = "";
            return;
        }
        // Endpoint detection runs on a thread-pool thread, and its result is posted back to the
        // dispatcher before any property is touched.
        ThreadPool.QueueUserWorkItem(_ =>
        {
            bool risk = AudioEndpointInfo.HasSpeakerEchoRisk(out string desc);
            _dispatcher.BeginInvoke(() =>
            {
                // Co-hosting is checked again because it may have been turned off while detection
                // was running.
                if (!IsCoHostEnabled || !risk)
                {
                    if (!string.IsNullOrEmpty(SpeakerHintText))
                        SpeakerHintText = "";
                    return;
                }
                // The log line is written only when the hint first appears, so repeated checks
                // while it is shown don't repeat the entry.
                if (string.IsNullOrEmpty(SpeakerHintText))
                    FileLogger.Info("检测到音箱外放（" + desc + "），状态栏提示佩戴耳机");
                SpeakerHintText = I18n.T("CoHost.SpeakerEcho");
            });
        });
    }

    private void OnLocalCdnStatus(long generation, liteav.V2TXLivePushStatus status, string msg)
    {
        // The pusher may call back on another thread; the same arguments are re-posted to the
        // dispatcher and handled there.
        if (!_dispatcher.CheckAccess())
        {
            _dispatcher.BeginInvoke(new System.Action(() => OnLocalCdnStatus(generation, status, msg)));
            return;
        }

        // Callbacks from a worker generation that has since been replaced are dropped, so a
        // stopped pusher can't change the current state.
        if (_isCleaningUp || generation != _localCdn.WorkerGeneration)
        {
            return;
        }

        switch (status)
        {
            case liteav.V2TXLivePushStatus.V2TXLivePushStatusConnecting:
                // Local pusher states are stored with the same numbers as the relay states in
                // OnCdnStreamStateChanged: 0 connecting, 1 reconnecting, 2 running, 5
                // disconnected.
                _lastCdnState = 0;
                _cdnPushConfirmed = false;
                _awaitingCdnConfirm = true;
                SetStatusOverride("Status.ConnectingCdn");
                EnsureCdnConfirmTimer();
                break;

            case liteav.V2TXLivePushStatus.V2TXLivePushStatusReconnecting:
                _lastCdnState = 1;
                _cdnPushConfirmed = false;
                _awaitingCdnConfirm = true;
                SetStatusOverride("Status.CdnReconnecting");
                EnsureCdnConfirmTimer();
                break;

            case liteav.V2TXLivePushStatus.V2TXLivePushStatusConnectSuccess:
                // A success that arrives after publishing has ended is logged and ignored, so it
                // can't restart the duration timer.
                if (!IsPublishing)
                {
                    FileLogger.Warn("忽略本机推流成功（当前未在直播）");
                    break;
                }
                _lastCdnState = 2;
                // Local confirmation goes straight to MarkCdnHealthy without consulting
                // _cdnState2ValidAfterUtc, unlike relay state 2.
                MarkCdnHealthy(I18n.T("Log.CdnConnected"));
                MaybeWarnSpeakerEcho();
                break;

            case liteav.V2TXLivePushStatus.V2TXLivePushStatusDisconnected:
                _lastCdnState = 5;
                _cdnPushConfirmed = false;
                // A disconnect while live starts a forced full recovery; when not live, only the
                // flags are reset.
                if (IsPublishing)
                {
                    FileLogger.Warn($"本机 RTMP 已断开 msg={msg}");
                    OnLogMessage(I18n.T("Log.CdnLost"));
                    _ = RecoverPublishAfterNetworkAsync(true, reason: "local-cdn-disconnected");
                }
                break;
        }
    }

    private void OnLocalCdnError(long generation, liteav.V2TXLiveCode code, string msg)
    {
        if (!_dispatcher.CheckAccess())
        {
            _dispatcher.BeginInvoke(new System.Action(() => OnLocalCdnError(generation, code, msg)));
            return;
        }

        if (_isCleaningUp || generation != _localCdn.WorkerGeneration)
        {
            return;
        }

        // The text is built from the code, with the SDK message appended after a full-width colon
        // when it isn't blank.
        string text = DescribeLocalCdnError((int)code);
        if (!string.IsNullOrWhiteSpace(msg))
        {
            text = text + "：" + msg;
        }

        // 授权失败：重推无效，立即停播，不走恢复循环
        if (code == liteav.V2TXLiveCode.V2TXLIVE_ERROR_INVALID_LICENSE)
        {
            FailCdnPublishAndStop((int)code, text);
            return;
        }

        // Apart from the license case above, errors arriving while not publishing are neither
        // logged nor acted on.
        if (IsPublishing)
        {
            OnLogMessage(text);
            // 编码子进程故障 → 轻量重启；其余 → 全路径恢复
            if (msg != null && msg.Contains(CdnPusherProcess.LocalFaultPrefix))
            {
                _ = RecoverLocalCdnWorkerAsync("local-cdn-err-" + (int)code);
            }
            else
            {
                _ = RecoverPublishAfterNetworkAsync(true, reason: "local-cdn-err-" + (int)code);
            }
        }
    }

    /// <summary>
    /// Codes without a case, such as -1, fall through to the formatted Cdn.Failed text that
    /// includes the number.
    /// </summary>
    private static string DescribeLocalCdnError(int code)
    {
        switch (code)
        {
            case -5: // V2TXLIVE_ERROR_INVALID_LICENSE
                return I18n.T("Cdn.BadLicense");
            case -2: // V2TXLIVE_ERROR_INVALID_PARAMETERS
                return I18n.T("Cdn.BadUrl");
            case -3: // V2TXLIVE_ERROR_REFUSED
                return I18n.T("Cdn.Refused");
            case -8: // V2TXLIVE_ERROR_DISCONNECTED
                return I18n.T("Cdn.Disconnected");
            default:
                return I18n.F("Cdn.Failed", code);
        }
    }

    private void OnPublishMediaStreamResult(string taskId, int errCode, string errMsg, string extraInfo)
    {
        if (!AcceptCdnPostCallback())
        {
            // A stale success for a task other than the current PublishTaskId is stopped here, so
            // it doesn't keep relaying alongside the live task.
            if (errCode == 0 && !string.IsNullOrEmpty(taskId) && taskId != PublishTaskId)
            {
                _trtc.StopPublishMediaStream(taskId);
                FileLogger.Info("忽略过期转推成功回调并停止残留任务 taskId=" + taskId);
            }
            return;
        }

        if (errCode == 0)
        {
            // Task creation alone isn't a confirmation; setting validAfter to now means only a
            // state 2 arriving after this moment counts.
            PublishTaskId = taskId;
            _cdnPushConfirmed = false;
            _awaitingCdnConfirm = true;
            _cdnUpdateRetryCount = 0;
            _cdnRepublishInFlight = false;
            _cdnState2ValidAfterUtc = DateTime.UtcNow; // 下一次 state=2 才算重试后的确认
            SetStatusOverride("Status.WaitingCdn");
            StartCdnConfirmTimer();
            FileLogger.Info($"转推任务创建成功 taskId={taskId}（不等于 CDN 已推上，需看 onCdnStreamStateChanged）");
            // Any recovery queued while this request was in flight is run now that it has settled.
            DrainPendingCdnRecover();
            return;
        }

        // A failed task creation ends the broadcast outright: TRTC push is turned off, publishing
        // is cleared and no recovery is tried.
        Compositor.EnableTrtcPush(false);
        RefreshScreenCapturersPerformanceMode();
        IsPublishing = false;
        ApplyVideoPublishState();
        StopLiveDurationTimer();
        ResetPublishHealthState();
        FileLogger.Error($"直播失败 errCode={errCode} msg={errMsg} extra={extraInfo}");
        OnLogMessage(I18n.F("Log.LiveFailDetail", errCode, errMsg, extraInfo));
        NotifyLiveInterruptedUi();
    }

    private void OnUpdatePublishMediaStreamResult(string taskId, int errCode, string errMsg, string extraInfo)
    {
        if (!AcceptCdnPostCallback())
        {
            return;
        }

        // The in-flight flag is cleared on every accepted result, so a failure below can start a
        // new recovery immediately.
        _cdnRepublishInFlight = false;
        if (errCode == 0)
        {
            if (!string.IsNullOrEmpty(taskId))
            {
                PublishTaskId = taskId;
            }
            // 回调可能晚于 onCdnStreamStateChanged=2，已健康时不可把状态写回「重试中」
            if (_cdnPushConfirmed)
            {
                FileLogger.Info("update 成功回调到达时已健康，忽略状态回退");
                return;
            }
            _cdnState2ValidAfterUtc = DateTime.UtcNow; // 忽略 update 成功前残留的 state=2
            // 仍等 CDN state=2
            SetStatusOverride("Status.RetryRelayWait");
            _awaitingCdnConfirm = true;
            _cdnPushConfirmed = false;
            StartCdnConfirmTimer();
            DrainPendingCdnRecover();
            return;
        }

        FileLogger.Error($"updatePublishMediaStream 失败 err={errCode} msg={errMsg}");
        OnLogMessage(I18n.F("Log.RelayRetryFailed", errMsg, errCode));
        // The queued requests are discarded because the forced full recovery below supersedes
        // them.
        _cdnPendingRecover = false;
        _cdnPendingForceFull = false;
        _cdnPendingReason = "";
        _ = RecoverPublishAfterNetworkAsync(forceFullRestart: true, reason: "update-fail-" + errCode);
    }

    private void OnCdnStreamStateChanged(string cdnUrl, int state, int errCode, string errMsg)
    {
        // Unlike the local pusher callbacks, these are not marshalled or filtered by generation;
        // only cleanup stops them.
        if (_isCleaningUp)
        {
            return;
        }

        // The raw state is stored before any filtering, so an ignored state 2 is still recorded.
        _lastCdnState = state;

        switch (state)
        {
            case 0: // STATE_START
                _cdnPushConfirmed = false;
                _awaitingCdnConfirm = true;
                SetStatusOverride("Status.ConnectingCdn");
                EnsureCdnConfirmTimer();
                break;

            case 1: // STATE_RECONNECTING
                _cdnPushConfirmed = false;
                _awaitingCdnConfirm = true;
                SetStatusOverride("Status.CdnReconnecting");
                EnsureCdnConfirmTimer();
                break;

            case 2: // STATE_RUNNING
                if (!IsPublishing)
                {
                    FileLogger.Warn("忽略陈旧 CDN state=2（当前未在直播）");
                    break;
                }
                // Recovery sets validAfter to DateTime.MaxValue, so every state 2 is rejected
                // until a publish or update result resets it to the current time.
                if (DateTime.UtcNow < _cdnState2ValidAfterUtc)
                {
                    FileLogger.Warn($"忽略过期 CDN state=2（validAfter={_cdnState2ValidAfterUtc:o}）");
                    break;
                }
                MarkCdnHealthy(I18n.T("Log.CdnPushOk"));
                break;

            case 3: // STATE_STOP
                _cdnPushConfirmed = false;
                if (IsPublishing)
                {
                    FileLogger.Warn($"CDN 转推已结束（仍在直播中）err={errCode} msg={errMsg} url={cdnUrl}");
                    OnLogMessage(I18n.T("Log.CdnEnded"));
                    _ = RecoverPublishAfterNetworkAsync(forceFullRestart: true, reason: "cdn-state-3-" + errCode);
                }
                break;

            // While live, a failure starts a non-forced recovery that may take the local re-push
            // path first; during startup, when not yet live, the start is failed outright.
            case 4: // STATE_FAIL
                _cdnPushConfirmed = false;
                FileLogger.Error($"CDN 推流失败 code={errCode} msg={errMsg} url={cdnUrl}");
                OnLogMessage(I18n.F("Log.CdnFailed", errMsg, errCode));
                if (IsPublishing)
                {
                    _ = RecoverPublishAfterNetworkAsync(false, reason: "cdn-state-4-" + errCode);
                }
                else
                {
                    FailCdnPublishAndStop(errCode, errMsg);
                }
                break;

            case 5: // STATE_DISCONNECTED
                _cdnPushConfirmed = false;
                if (IsPublishing)
                {
                    FileLogger.Warn($"CDN 已断开 err={errCode} msg={errMsg} url={cdnUrl}");
                    OnLogMessage(I18n.T("Log.CdnLost"));
                    _ = RecoverPublishAfterNetworkAsync(forceFullRestart: true, reason: "cdn-state-5-" + errCode);
                }
                break;
        }
    }

    private void MarkCdnHealthy(string logMessage)
    {
        // Being healthy also drops every queued recovery request, because the stream no longer
        // needs one.
        _cdnPushConfirmed = true;
        _awaitingCdnConfirm = false;
        _cdnRepublishInFlight = false;
        _cdnPendingRecover = false;
        _cdnPendingForceFull = false;
        _cdnPendingLocalWorker = false;
        _cdnPendingReason = "";
        // This timestamp drives the counter-reset windows: 60 seconds in the general recovery and
        // LocalWorkerHealthyWindowSeconds in the light restart.
        _cdnHealthyAtUtc = DateTime.UtcNow;
        StopCdnConfirmTimer();
        ClearStatusOverride();
        StartLiveDurationTimer();
        if (!string.IsNullOrEmpty(logMessage))
        {
            OnLogMessage(logMessage);
        }
    }

    private void FailCdnPublishAndStop(int errCode, string errMsg)
    {
        // 已经停播后的异步失败回调忽略
        if (!IsPublishing && !_isStartingPublish)
        {
            FileLogger.Info($"忽略停播后的失败回调 code={errCode} msg={errMsg}");
            return;
        }
        // While a start is still in progress, failures are reported but StopLiveInternal is
        // skipped, because it runs only when IsPublishing is set.
        StopCdnConfirmTimer();
        _cdnRepublishInFlight = false;
        _cdnPendingRecover = false;
        _cdnPendingLocalWorker = false;
        FileLogger.Error($"CDN/恢复推流最终失败 code={errCode} msg={errMsg}");
        OnLogMessage(I18n.F("Log.LiveInterruptDetail", errCode, errMsg));
        if (IsPublishing)
        {
            StopLiveInternal();
        }
        // 授权失效时不在此处弹出中断提示
        if (!ApiAuth.IsExpiredMessage(errMsg))
        {
            NotifyLiveInterruptedUi();
        }
    }

    /// 递增场次以丢弃 SDK 仍在异步投递的旧回调（状态码/失败），不改动当前推流链路。
    private void AbortCdnAttempt(string reason)
    {
        // Raising the counter makes AcceptCdnPostCallback reject callbacks for any request posted
        // before this point.
        _cdnAttemptId++;
        _cdnRepublishInFlight = false;
        _cdnPendingRecover = false;
        _cdnPendingLocalWorker = false;
        _cdnPendingForceFull = false;
        _cdnPendingReason = "";
        FileLogger.Info($"作废 CDN 回调代数={_cdnAttemptId} ({reason})");
    }

    private void RememberCdnPost()
    {
        // Called right before a new request is posted, so that request's callbacks match the
        // current attempt.
        _cdnPostedAttempt = _cdnAttemptId;
    }

    private bool AcceptCdnPostCallback()
    {
        if (_isCleaningUp)
        {
            return false;
        }

        // Callbacks during a start are accepted even though IsPublishing is not yet set.
        if (!IsPublishing && !_isStartingPublish)
        {
            return false;
        }

        if (_cdnPostedAttempt != _cdnAttemptId)
        {
            FileLogger.Info($"忽略过期 CDN 回调 posted={_cdnPostedAttempt} current={_cdnAttemptId}");
            return false;
        }

        return true;
    }

    private void DrainPendingCdnRecover()
    {
        if (_isCleaningUp)
        {
            return;
        }
        if (!IsPublishing)
        {
            return;
        }

        // A queued light restart takes priority: general recovery flags are cleared too, so if
        // both were queued only the light restart runs.
        if (_cdnPendingLocalWorker)
        {
            _cdnPendingLocalWorker = false;
            _cdnPendingRecover = false;
            _cdnPendingForceFull = false;
            string localReason = string.IsNullOrEmpty(_cdnPendingReason) ? "queued-local" : _cdnPendingReason!;
            _cdnPendingReason = "";
            _ = RecoverLocalCdnWorkerAsync(localReason);
            return;
        }

        if (!_cdnPendingRecover)
        {
            return;
        }
        // The force flag and reason are read before the fields are reset, and the recovery then
        // runs with those captured values.
        bool force = _cdnPendingForceFull;
        string reason = string.IsNullOrEmpty(_cdnPendingReason) ? "queued" : _cdnPendingReason!;
        _cdnPendingRecover = false;
        _cdnPendingForceFull = false;
        _cdnPendingReason = "";
        _ = RecoverPublishAfterNetworkAsync(force, reason);
    }

    private void NotifyLiveInterruptedUi()
    {
        ShowStatus("Status.LiveInterrupted");
        LiveBadgeText = I18n.T("Badge.Interrupted");
        IsStatusError = true;
        IsStatusWarning = false;
        // The message box is modal and holds the dispatcher until it is dismissed.
        MessageBox.Show(I18n.T("Status.LiveInterrupted"),
            I18n.T("Dialog.PublishFailedTitle"),
            MessageBoxButton.OK,
            MessageBoxImage.Warning);
    }

    /// <summary>
    /// 编码子进程故障：在<b>不停捕获</b>的前提下停掉旧推流 → Start 新推流。
    /// </summary>
    private async Task RecoverLocalCdnWorkerAsync(string reason)
    {
        if (_isCleaningUp)
        {
            return;
        }
        if (!IsPublishing)
        {
            return;
        }

        // Another recovery is running, so only the request is noted; DrainPendingCdnRecover
        // replays it once that recovery settles.
        if (_cdnRepublishInFlight)
        {
            _cdnPendingLocalWorker = true;
            FileLogger.Info($"CDN 恢复进行中，已排队本地故障轻量重启 reason={reason}");
            return;
        }

        // 距离上次 state=2 健康已久——如果是偶发故障，计数重置；连续高频故障才升级
        if (_cdnPushConfirmed && DateTime.UtcNow - _cdnHealthyAtUtc > TimeSpan.FromSeconds(LocalWorkerHealthyWindowSeconds))
        {
            if (_localWorkerRestartCount > 0)
            {
                FileLogger.Info($"距上次健康已超过 {LocalWorkerHealthyWindowSeconds}s，重置轻量重启计数（原 {_localWorkerRestartCount}）");
            }
            _localWorkerRestartCount = 0;
        }

        // Worked example: with the count at 0 the restart is 1/4 with a 2 s delay; the fourth
        // waits 8 s; the fifth fault gives index 5 and escalates to a forced full recovery without
        // raising the count.
        int restartIndex = _localWorkerRestartCount + 1;
        if (restartIndex > 4)
        {
            FileLogger.Warn($"本机 RTMP 轻量重启已连续 {4} 次未恢复，升级全量重推 reason={reason}");
            OnLogMessage(I18n.T("Log.LocalGiveUp"));
            _ = RecoverPublishAfterNetworkAsync(forceFullRestart: true, reason: reason + "-escalated");
            return;
        }

        _localWorkerRestartCount = restartIndex;
        // The attempt is captured so the code after the delay can tell whether AbortCdnAttempt ran
        // in the meantime.
        int attempt = _cdnAttemptId;
        _cdnRepublishInFlight = true;
        _awaitingCdnConfirm = true;
        _cdnPushConfirmed = false;
        _cdnState2ValidAfterUtc = DateTime.MaxValue; // 在 StartLocalCdnPushAsync 成功前拒绝任何 state 回调

        int delaySec = restartIndex * 2;
        SetStatusOverride("Status.LocalRetryWait", delaySec, restartIndex, 4);
        FileLogger.Warn($"本地编码故障轻量重启（{restartIndex}/{4}）延迟 {delaySec}s reason={reason}");
        OnLogMessage(I18n.F("Log.LocalRetry", delaySec, restartIndex, 4));

        try
        {
            if (delaySec > 0)
            {
                // With ConfigureAwait(false) the delay resumes off the UI thread, so the restart
                // below is posted back through the dispatcher.
                await Task.Delay(TimeSpan.FromSeconds(delaySec)).ConfigureAwait(false);
            }

            // InvokeAsync of an async lambda yields a task of a task; awaiting both waits for the
            // whole restart, not only up to the lambda's first await.
            await (await _dispatcher.InvokeAsync(async () =>
            {
                if (_isCleaningUp || !IsPublishing || attempt != _cdnAttemptId)
                {
                    return;
                }

                string sameUrl = _localCdn.Url;
                if (string.IsNullOrEmpty(sameUrl))
                {
                    _cdnRepublishInFlight = false;
                    FileLogger.Warn("轻量重启时 URL 已为空，跳过（推流可能已被停止）");
                    return;
                }

                SetStatusOverride("Status.RestartingLocal", restartIndex, 4);

                // 仅重建 RTMP 编码子进程
                _localCdn.Stop();
                RememberCdnPost();

                int localRet = await StartLocalCdnPushAsync(sameUrl);

                // Starting the worker is awaited, so cleanup, stopping or an aborted attempt may
                // have happened meanwhile.
                if (_isCleaningUp || !IsPublishing || attempt != _cdnAttemptId)
                {
                    _cdnRepublishInFlight = false;
                    FileLogger.Warn("轻量重启返回后发现场次已失效，放弃后续状态更新");
                    return;
                }

                if (localRet != 0)
                {
                    _cdnRepublishInFlight = false;
                    FailCdnPublishAndStop(localRet, DescribeLocalCdnError(localRet));
                    return;
                }

                // The fixed "local-rtmp" id marks that the live task is the local pusher rather
                // than a relay task.
                PublishTaskId = "local-rtmp";
                _cdnRepublishInFlight = false;
                _awaitingCdnConfirm = true;
                _cdnPushConfirmed = false;
                StartCdnConfirmTimer();
                FileLogger.Info($"轻量重启已执行（{restartIndex}/{4}）url={sameUrl}");
            }));
        }
        catch (Exception ex)
        {
            // Failures are handled on the dispatcher and end the broadcast with code -3, unless
            // the attempt is already stale.
            await _dispatcher.InvokeAsync(() =>
            {
                if (_isCleaningUp || !IsPublishing || attempt != _cdnAttemptId)
                {
                    return;
                }

                _cdnRepublishInFlight = false;
                FileLogger.Error("RecoverLocalCdnWorker 异常 reason=" + reason, ex);
                OnLogMessage(I18n.F("Log.LocalRecoverError", ex.Message));
                FailCdnPublishAndStop(-3, ex.Message);
            });
        }
    }

    private async Task RecoverPublishAfterNetworkAsync(bool forceFullRestart, string reason)
    {
        if (_isCleaningUp)
        {
            return;
        }
        if (!IsPublishing)
        {
            return;
        }

        if (_cdnRepublishInFlight)
        {
            _cdnPendingRecover = true;
            // Using |= means a queued forced request is never downgraded by a later non-forced
            // one, while the reason is always the latest.
            _cdnPendingForceFull |= forceFullRestart;
            _cdnPendingReason = reason;
            FileLogger.Info($"CDN 恢复进行中，已排队 reason={reason} forceFull={_cdnPendingForceFull}");
            return;
        }

        int attempt = _cdnAttemptId;
        _cdnRepublishInFlight = true;
        _awaitingCdnConfirm = true;
        _cdnPushConfirmed = false;
        _cdnState2ValidAfterUtc = DateTime.MaxValue; // 推最新画面前，不采信旧 SDK 的 state=2
        // Counters reset only if the stream was last healthy more than 60 seconds ago; MinValue
        // means no confirmation since the previous recovery, so nothing resets.
        if (_cdnHealthyAtUtc != DateTime.MinValue &&
            DateTime.UtcNow - _cdnHealthyAtUtc > TimeSpan.FromSeconds(60))
        {
            _cdnRecoverCycleCount = 0;
            _cdnUpdateRetryCount = 0;
            _cdnFullRepublishTried = false;
        }
        _cdnHealthyAtUtc = DateTime.MinValue; // 健康期到此结束：下次 state=2 之前的恢复不再重置计数
        // Worked example: after three recoveries without a long enough healthy spell, the fourth
        // call stops the broadcast with code -8 instead of retrying.
        if (_cdnRecoverCycleCount >= 3)
        {
            _cdnRepublishInFlight = false;
            FileLogger.Warn($"推流自动恢复已达 {3} 次，停止重试 reason={reason}");
            OnLogMessage(I18n.T("Log.RecoverGiveUp"));
            FailCdnPublishAndStop(-8, I18n.T("Cdn.RecoverGiveUpShort"));
            return;
        }

        _cdnRecoverCycleCount++;

        try
        {
            // 第一次：local-rtmp update
            if (!forceFullRestart && !string.IsNullOrEmpty(_localCdn.Url) && _cdnUpdateRetryCount < 1)
            {
                _cdnUpdateRetryCount++;
                SetStatusOverride("Status.RetryingLocal");
                FileLogger.Warn($"本机 RTMP 重推（{_cdnUpdateRetryCount}/{1}）reason={reason}");
                OnLogMessage(I18n.F("Log.CdnRetry", _cdnUpdateRetryCount, 1));

                // 仅重建 RTMP 编码子进程（无需停捕获）
                string sameUrl = _localCdn.Url;
                _localCdn.Stop();
                RememberCdnPost();

                int localRet = await StartLocalCdnPushAsync(sameUrl);
                // Without ConfigureAwait here, the continuation returns to the caller's context
                // before these fields are checked.
                if (_isCleaningUp || !IsPublishing || attempt != _cdnAttemptId)
                {
                    _cdnRepublishInFlight = false;
                    FileLogger.Warn("轻量重推返回后发现场次已失效，放弃后续状态更新");
                    return;
                }

                if (localRet != 0)
                {
                    _cdnRepublishInFlight = false;
                    FailCdnPublishAndStop(localRet, DescribeLocalCdnError(localRet));
                    return;
                }

                PublishTaskId = "local-rtmp";
                _cdnRepublishInFlight = false;
                // Unlike the light restart, _awaitingCdnConfirm is not set again here; it is still
                // true from the start of this method.
                StartCdnConfirmTimer();
                return;
            }

            // A forced request after a full republish has already been tried fails the broadcast;
            // within this method the flag is cleared only by the 60-second reset.
            if (_cdnFullRepublishTried && forceFullRestart)
            {
                _cdnRepublishInFlight = false;
                FailCdnPublishAndStop(-2, I18n.F("Cdn.RecoverFailed", reason));
                return;
            }

            // The attempt is passed on so the full republish can detect an abort; because it
            // resumes off the UI thread, the catch below posts its handling to the dispatcher.
            await FullRepublishAsync(reason, attempt).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            await _dispatcher.InvokeAsync(() =>
            {
                if (_isCleaningUp || !IsPublishing || attempt != _cdnAttemptId)
                {
                    return;
                }

                _cdnRepublishInFlight = false;
                FileLogger.Error("RecoverPublish 异常 reason=" + reason, ex);
                OnLogMessage(I18n.F("Log.RecoverError", ex.Message));
                FailCdnPublishAndStop(-3, ex.Message);
            });
        }
    }
}
