/*
 * Handles cloud-link loss and recovery and CDN push confirmation for the main view model. A full
 * republish fetches a new streaming URL, restarts the local push and arms a confirm timer; when
 * that timer runs out, it escalates to a recovery attempt or stops the push. TRTC callbacks for
 * connection lost, reconnecting, recovered, SDK errors and uplink stats set a status override.
 * They also set shared flags such as _awaitingCdnConfirm and _cdnPushConfirmed, which the timer
 * and stats handlers read. Each step of a republish re-checks _isCleaningUp, IsPublishing and the
 * attempt id, so a stale attempt stops changing state.
 */
using System;
using System.IO.Compression;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json.Linq;
using FenlaRex.Diagnostics;
using FenlaRex.Models;
using FenlaRex.Services;
using FenlaRex.Localization;

namespace FenlaRex.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// The attempt argument must still equal _cdnAttemptId; if another attempt has started or
    /// publishing has ended, the call returns without doing anything.
    /// </summary>
    private async Task FullRepublishAsync(string reason, int attempt)
    {
        if (_isCleaningUp || !IsPublishing || attempt != _cdnAttemptId)
            return;
        // Once a full republish has been tried, a later confirm timeout stops the push instead of
        // starting another recovery (see OnCdnConfirmTimeout).
        _cdnFullRepublishTried = true;
        SetStatusOverride("Status.RefreshingUrl");
        OnLogMessage(I18n.T("Log.NetworkRecover"));
        FileLogger.Warn($"FullRepublish 开始 reason={reason}");

        // A token and a positive numeric room id are required; RoomId "0" or "abc" fails here and
        // stops the push with code -4. An expired-auth state only shows a status and leaves
        // publishing on.
        if (IsAuthExpiredStay || string.IsNullOrEmpty(_appToken) || !int.TryParse(RoomId, out var roomIdValue) || roomIdValue <= 0)
        {
            _cdnRepublishInFlight = false;
            if (IsAuthExpiredStay)
                SetStatusOverride("Status.AuthCannotRefresh");
            else
                FailCdnPublishAndStop(-4, I18n.T("Cdn.NoUrl"));
            return;
        }

        var rtc = new RtcService();
        // ConfigureAwait(false) lets the URL request continue off the UI thread, so everything
        // after it goes back through the dispatcher.
        var (ok, streamingUrl, err) = await rtc.GetStreamingUrlAsync(_appToken, roomIdValue).ConfigureAwait(false);
        // The outer await gets the task returned by the async lambda; the inner await waits for
        // that body to finish, so the method completes only after the restart work is done.
        await await _dispatcher.InvokeAsync(async () =>
        {
            // Checked again because a stop, cleanup or new attempt may have happened during the
            // network call.
            if (_isCleaningUp || !IsPublishing || attempt != _cdnAttemptId)
                return;
            if (!ok || string.IsNullOrWhiteSpace(streamingUrl))
            {
                _cdnRepublishInFlight = false;
                var shown = string.IsNullOrWhiteSpace(err) ? "未知错误" : err;
                if (ApiAuth.IsExpiredMessage(shown))
                    SetStatusOverride("Status.AuthCannotRefresh");
                else
                    FailCdnPublishAndStop(-5, I18n.F("Cdn.UrlAgainFailed", shown));
                return;
            }

            try
            {
                // The old local push and any cloud publish task are torn down before the new URL
                // is installed; the "local-rtmp" marker is skipped because it is not a cloud task
                // id.
                _localCdn.Stop();
                if (!string.IsNullOrEmpty(PublishTaskId) && PublishTaskId != "local-rtmp")
                    _trtc.StopPublishMediaStream(PublishTaskId);
                PublishTaskId = "";

                _trtc.SetPublishRtmpUrl(streamingUrl);
                if (!Compositor.EnableTrtcPush(true))
                {
                    _cdnRepublishInFlight = false;
                    FailCdnPublishAndStop(-6, I18n.T("Cdn.WorkerNotStarted"));
                    return;
                }
                ApplyVideoPublishState();

                // Moving the state-2 validity time to DateTime.MaxValue holds it back while this
                // republish waits for its start.
                _cdnState2ValidAfterUtc = DateTime.MaxValue;
                SetStatusOverride("Status.RepublishWait");
                RememberCdnPost();

                // While this await is pending the session can end, so the attempt is checked again
                // before the result is used.
                var restartRc = await StartLocalCdnPushAsync(streamingUrl);
                if (_isCleaningUp || !IsPublishing || attempt != _cdnAttemptId)
                {
                    _cdnRepublishInFlight = false;
                    FileLogger.Warn("全量重推返回后发现场次已失效，放弃后续状态更新");
                    return;
                }
                if (restartRc != 0)
                {
                    _cdnRepublishInFlight = false;
                    FailCdnPublishAndStop(restartRc, DescribeLocalCdnError(restartRc));
                    return;
                }
                // "local-rtmp" records that the local push is running; the confirm timeout treats
                // an empty id as never started.
                PublishTaskId = "local-rtmp";
                _cdnRepublishInFlight = false;
                StartCdnConfirmTimer();
                FileLogger.Info($"FullRepublish 已调用本机 start_push url={streamingUrl}");
            }
            catch (Exception ex)
            {
                _cdnRepublishInFlight = false;
                FileLogger.Error("FullRepublish start 失败", ex);
                FailCdnPublishAndStop(-6, ex.Message);
            }
        });
    }

    /// <summary>
    /// Replaces any running timer with a new one, using CdnConfirmTimeoutSeconds when no timeout is
    /// given; the Tick handler stops it, so each timer fires once.
    /// </summary>
    private void StartCdnConfirmTimer(int? timeoutSeconds = null)
    {
        StopCdnConfirmTimer();
        var sec = timeoutSeconds ?? CdnConfirmTimeoutSeconds;
        _cdnConfirmTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(sec) };
        _cdnConfirmTimer.Tick += OnCdnConfirmTimeout;
        _cdnConfirmTimer.Start();
        FileLogger.Info($"CDN 确认计时开始: {sec}s awaiting={_awaitingCdnConfirm} lastState={_lastCdnState} confirmed={_cdnPushConfirmed}");
    }

    /// <summary>
    /// Only starts a timer when none is pending, so repeated lost-connection events do not restart
    /// the countdown.
    /// </summary>
    private void EnsureCdnConfirmTimer()
    {
        if (_cdnConfirmTimer is not null)
            return;
        StartCdnConfirmTimer();
    }

    private void StopCdnConfirmTimer()
    {
        if (_cdnConfirmTimer is null)
            return;
        _cdnConfirmTimer.Stop();
        _cdnConfirmTimer.Tick -= OnCdnConfirmTimeout;
        // A null timer means no countdown is pending, which EnsureCdnConfirmTimer depends on.
        _cdnConfirmTimer = null;
    }

    /// <summary>
    /// Escalates in three steps: with no task id the start timed out (-7); with a task but no full
    /// republish tried yet, a recovery is started; otherwise the push stops with -1.
    /// </summary>
    private void OnCdnConfirmTimeout(object? sender, EventArgs e)
    {
        StopCdnConfirmTimer();
        // A push confirmed before the tick, or a stop or cleanup, makes the timeout a no-op.
        if (_isCleaningUp || !IsPublishing || !_awaitingCdnConfirm || _cdnPushConfirmed)
            return;
        FileLogger.Warn($"CDN 确认超时 lastState={_lastCdnState} updateRetries={_cdnUpdateRetryCount} fullTried={_cdnFullRepublishTried} taskId={PublishTaskId}");
        AbortCdnAttempt("confirm-timeout");
        if (string.IsNullOrEmpty(PublishTaskId))
        {
            OnLogMessage(I18n.T("Log.LocalNeverStarted"));
            FailCdnPublishAndStop(-7, I18n.T("Cdn.StartTimeout"));
        }
        else if (!_cdnFullRepublishTried)
        {
            OnLogMessage(I18n.T("Log.CdnConfirmRetry"));
            // Started without awaiting; its result is handled by the recovery code itself.
            RecoverPublishAfterNetworkAsync(true, "confirm-timeout");
        }
        else
        {
            OnLogMessage(I18n.T("Log.CdnConfirmStop"));
            FailCdnPublishAndStop(-1, I18n.T("Cdn.ConfirmTimeout"));
        }
    }

    /// <summary>
    /// Reacts only while in a room, connecting or publishing. When publishing, it marks the push
    /// unconfirmed and makes sure a countdown runs, so a link that never recovers ends in the
    /// timeout path.
    /// </summary>
    private void OnTrtcConnectionLost()
    {
        if (_isCleaningUp)
            return;
        if (!IsInRoom && !IsPublishing && !IsConnectingRoom)
            return;
        if (IsPublishing)
        {
            _awaitingCdnConfirm = true;
            _cdnPushConfirmed = false;
            _cdnState2ValidAfterUtc = DateTime.MaxValue;
            EnsureCdnConfirmTimer();
        }
        SetStatusOverride("Status.Disconnected");
        OnLogMessage(I18n.T("Log.CloudLost"));
    }

    private void OnTrtcTryToReconnect()
    {
        if (_isCleaningUp)
            return;
        if (!IsInRoom && !IsPublishing && !IsConnectingRoom)
            return;
        SetStatusOverride("Status.Reconnecting");
    }

    private void OnTrtcConnectionRecovery()
    {
        if (_isCleaningUp)
            return;
        if (!IsInRoom && !IsPublishing && !IsConnectingRoom)
        {
            ClearStatusOverride();
            return;
        }
        OnLogMessage(I18n.T("Log.CloudRecovered"));
        if (!IsPublishing)
        {
            ClearStatusOverride();
            return;
        }
        // Marking the push unconfirmed again means the republish has to be confirmed anew; the
        // update retry count is set to 1 before recovery.
        _awaitingCdnConfirm = true;
        _cdnPushConfirmed = false;
        _cdnUpdateRetryCount = 1;
        SetStatusOverride("Status.LinkRecovered");
        RecoverPublishAfterNetworkAsync(true, "connection-recovery");
    }

    /// <summary>
    /// Microphone and speaker errors are only logged and leave publishing and status untouched.
    /// </summary>
    private void OnTrtcSdkError(string errCode, string errMsg)
    {
        if (IsNonFatalAudioDeviceError(errCode, errMsg))
        {
            var detail = string.IsNullOrWhiteSpace(errMsg) ? errCode : $"{errCode}: {errMsg}";
            FileLogger.Info($"音频设备提示（不中断推流）: {detail}");
            return;
        }

        FileLogger.Error($"SDK错误 {errCode}: {errMsg}");
        OnLogMessage(string.IsNullOrWhiteSpace(errMsg) ? I18n.F("Log.RoomError", errCode) : I18n.F("Log.RoomErrorMsg", errMsg));
        if (!IsPublishing && !IsInRoom && !IsConnectingRoom)
            return;
        var text = string.IsNullOrWhiteSpace(errMsg)
            ? I18n.F("Status.SdkErrorCode", errCode)
            : I18n.F("Status.SdkError", errMsg);
        // While a push is awaiting confirmation, the error is logged but the status is not
        // replaced, so the reconnect status stays visible.
        if (_awaitingCdnConfirm)
        {
            FileLogger.Error($"推流确认期间收到 SDK 错误: {text}");
            return;
        }
        if (string.IsNullOrWhiteSpace(errMsg))
            SetStatusOverride("Status.SdkErrorCode", errCode);
        else
            SetStatusOverride("Status.SdkError", errMsg);
    }

    /// <summary>
    /// Matches on the code alone; a null or empty code counts as fatal.
    /// </summary>
    private static bool IsNonFatalAudioDeviceError(string? errCode, string? errMsg)
    {
        if (string.IsNullOrEmpty(errCode))
            return false;
        return errCode is "ERR_MIC_START_FAIL"
            or "ERR_MIC_STOP_FAIL"
            or "ERR_SPEAKER_START_FAIL"
            or "ERR_SPEAKER_STOP_FAIL"
            or "ERR_SPEAKER_SET_PARAM_FAIL";
    }

    /// <summary>
    /// Queued on the dispatcher; re-reads every localized text and rebuilds the uplink line from
    /// the last snapshot. The network-quality status is rebuilt only when it is the current
    /// override, so its label switches language.
    /// </summary>
    private void OnUiLanguageChanged(object? sender, EventArgs e)
    {
        _dispatcher.BeginInvoke(() =>
        {
            UpdateStatusText();
            RefreshCoHostStatusHint();
            OnPropertyChanged(nameof(WaitingSectionTitle));
            OnPropertyChanged(nameof(MikeSectionTitle));
            OnPropertyChanged(nameof(ForbidSectionTitle));
            OnPropertyChanged(nameof(GuestInviteHint));
            OnPropertyChanged(nameof(ConnectionSummary));
            foreach (var m in CoHostMembers)
                m.RaiseLocale();
            foreach (var r in CoHostRequests)
                r.RaiseLocale();
            foreach (var f in CoHostForbidden)
                f.RaiseLocale();
            if (HasCoHostBalance)
                ApplyCoHostBalanceFen(_coHostBalanceFen);
            Compositor.RequestRender();
            if (!string.IsNullOrEmpty(SpeakerHintText))
                SpeakerHintText = I18n.T("CoHost.SpeakerEcho");
            if (IsPublishing && _lastUplink.HasValue)
            {
                var snap = _lastUplink.Value;
                var net = QualityLabel(snap.Quality);
                UplinkStatsText = I18n.F("Status.Uplink", snap.FrameRate, snap.VideoBitrateKbps, snap.UpLoss, snap.Rtt, net);
                if (_statusOverrideKey == "Status.NetworkQuality")
                    SetStatusOverride("Status.NetworkQuality", net, snap.UpLoss);
            }
        });
    }

    /// <summary>
    /// Any quality not listed, such as unknown, shows a dash.
    /// </summary>
    private static string QualityLabel(trtc.TRTCQuality quality) => quality switch
    {
        trtc.TRTCQuality.TRTCQuality_Excellent => I18n.T("Quality.Excellent"),
        trtc.TRTCQuality.TRTCQuality_Good => I18n.T("Quality.Good"),
        trtc.TRTCQuality.TRTCQuality_Poor => I18n.T("Quality.Poor"),
        trtc.TRTCQuality.TRTCQuality_Bad => I18n.T("Quality.Bad"),
        trtc.TRTCQuality.TRTCQuality_Vbad => I18n.T("Quality.Vbad"),
        trtc.TRTCQuality.TRTCQuality_Down => I18n.T("Quality.Down"),
        _ => "—"
    };

    private void OnTrtcUplinkStats(TRTCService.UplinkStatsSnapshot snap)
    {
        // Stats that arrive while not publishing clear the line and reset the zero-bitrate run.
        if (!IsPublishing)
        {
            UplinkStatsText = "";
            _zeroUplinkBitrateTicks = 0;
            return;
        }

        _lastUplink = snap;
        var net = QualityLabel(snap.Quality);
        UplinkStatsText = I18n.F("Status.Uplink", snap.FrameRate, snap.VideoBitrateKbps, snap.UpLoss, snap.Rtt, net);
        var videoSending = !IsVideoMuted;
        // Counts consecutive snapshots with zero bitrate and zero frame rate after confirmation
        // while video is unmuted. The check is == 3, so snapshots 1, 2, 3 warn once at the third,
        // and the fourth does not repeat the warning.
        if (_cdnPushConfirmed && videoSending && snap.VideoBitrateKbps == 0 && snap.FrameRate == 0)
        {
            _zeroUplinkBitrateTicks++;
            if (_zeroUplinkBitrateTicks == 3)
            {
                FileLogger.Warn("上行视频码率连续为 0，可能未真正发到云端");
                OnLogMessage(I18n.T("Log.ZeroUplink"));
                // 若当前已处于“重新连接中”主状态，不要用“未发送视频”覆盖。
                if (!_awaitingCdnConfirm)
                    SetStatusOverride("Status.NoUplink");
            }
        }
        else
        {
            // The no-uplink status is cleared only after a warning run of three or more, and only
            // once video bitrate is above zero.
            if (_zeroUplinkBitrateTicks >= 3 && snap.VideoBitrateKbps > 0 && _statusOverrideKey == "Status.NoUplink")
                ClearStatusOverride();
            _zeroUplinkBitrateTicks = 0;
        }

        // Shown only when not awaiting confirmation, quality is very bad or down, and loss is at
        // least 30; for example, very bad at 35 sets it, while very bad at 20 clears an existing
        // network-quality status.
        if (!_awaitingCdnConfirm && snap.Quality is trtc.TRTCQuality.TRTCQuality_Vbad or trtc.TRTCQuality.TRTCQuality_Down && snap.UpLoss >= 30)
            SetStatusOverride("Status.NetworkQuality", net, snap.UpLoss);
        else if (_statusOverrideKey == "Status.NetworkQuality")
            ClearStatusOverride();
    }

    /// <summary>
    /// Passes the SDK's microphone volume to the mixer's level.
    /// </summary>
    private void OnLocalMicVolume(uint volume)
    {
        AudioMixer.SetMicLevel(volume);
    }
}
