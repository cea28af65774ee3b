/*
 * Runs the co-host (guest) side of the main view model. It reacts to remote screen and audio
 * callbacks, turns co-hosting on and off through the backend service, manages guest invite codes,
 * and approves, rejects, removes, bans and mutes guests. It also orders guests and puts their
 * camera or screen on air. Backend calls on _coHostService return an error string that is empty on
 * success, so each command changes local state only after that check. Each remote camera or screen
 * stream gets one hidden RemoteVideoSource in _coHostSources and the Compositor; visibility
 * changes go through ApplyCoHostLayout, and audio changes end in ApplyAudioPublishState.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using trtc;
using FenlaRex.Compositor;
using FenlaRex.Diagnostics;
using FenlaRex.Models;
using FenlaRex.Services;

namespace FenlaRex.ViewModels;

public partial class MainViewModel : ObservableObject
{
    #region 连麦方法
    /// <summary>
    /// 远端辅流（屏幕共享）到达回调
    /// </summary>
    private void OnRemoteUserSubStreamAvailable(string userId, bool available)
    {
        // Screen callbacks are ignored while co-hosting is off and for the host's own user id, so
        // the host never appears as a guest.
        if (!IsCoHostEnabled || IsHostUser(userId)) return;
        if (available) MarkTrtcPresent(userId);

        // User ids are matched through SameUserId rather than plain equality, here and in every
        // lookup below.
        var member = CoHostMembers.FirstOrDefault(m => SameUserId(m.UserId, userId));
        if (member == null)
        {
            // A screen that disappears for an unknown user needs no work. One that arrives first
            // creates the member from TRTC data, then looks it up again, because
            // EnsureCoHostMemberFromTrtc returns nothing.
            if (!available) return;
            EnsureCoHostMemberFromTrtc(userId);
            member = CoHostMembers.FirstOrDefault(m => SameUserId(m.UserId, userId));
        }
        if (member == null) return;

        // HasScreen only records availability; whether the screen is shown is controlled
        // separately by IsScreenOnAir.
        member.HasScreen = available;
        if (available)
        {
            TryAttachCoHostStream(userId, member.DisplayName, screen: true);
        }
        else
        {
            // The on-air flag is cleared before the source is detached and the layout reapplied,
            // so the layout never places a screen that is gone. On arrival, TryAttachCoHostStream
            // schedules the layout itself.
            member.IsScreenOnAir = false;
            DetachCoHostStream(userId, screen: true);
            ApplyCoHostLayout();
        }
    }

    /// <summary>
    /// 补建连麦成员
    /// </summary>
    private void EnsureCoHostMemberFromTrtc(string userId)
    {
        if (IsHostUser(userId)) return;
        MarkTrtcPresent(userId);

        // The nickname falls back from an existing member to a pending request and then to the raw
        // user id. The role falls back the same way and ends at 0.
        var nick = CoHostMembers.FirstOrDefault(m => SameUserId(m.UserId, userId))?.NickName
                   ?? CoHostRequests.FirstOrDefault(r => SameUserId(r.UserId, userId))?.NickName
                   ?? userId;
        var role = CoHostMembers.FirstOrDefault(m => SameUserId(m.UserId, userId))?.Role
                   ?? CoHostRequests.FirstOrDefault(r => SameUserId(r.UserId, userId))?.Role
                   ?? 0;
        // Same steps as a successful approval: RememberMikeKeep, upsert the member, then attach
        // the camera stream.
        RememberMikeKeep(userId);
        UpsertCoHostMember(userId, nick, role);
        TryAttachCoHostVideo(userId, nick);
    }

    /// <summary>
    /// 远端音频到达回调
    /// </summary>
    private void OnRemoteUserAudioAvailable(string userId, bool available)
    {
        // Unlike the screen callback, this does not check IsCoHostEnabled or the host id. The flag
        // is set only on a known member, but the publish state is reapplied in every case.
        if (available) MarkTrtcPresent(userId);
        var member = CoHostMembers.FirstOrDefault(m => SameUserId(m.UserId, userId));
        if (member != null) member.HasAudio = available;
        ApplyAudioPublishState();
    }

    /// <summary>
    /// 启动连麦
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanEnableCoHost))]
    private async Task EnableCoHostAsync()
    {
        // _coHostToggleBusy blocks a second enable or disable while one is awaiting the backend;
        // the finally block always clears it.
        if (IsAuthExpiredStay || IsCoHostEnabled || _coHostToggleBusy) return;
        // Preconditions are checked in order: service present (login), room id set, then live and
        // in the room. Each failure shows a warning and stops.
        if (_coHostService == null)
        {
            MessageBox.Show(Localization.I18n.T("Dialog.CoHostNeedLogin"), Localization.I18n.T("Dialog.CannotEnableCoHost"),
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (string.IsNullOrWhiteSpace(RoomId))
        {
            MessageBox.Show(Localization.I18n.T("Dialog.CoHostNeedRoom"), Localization.I18n.T("Dialog.CannotEnableCoHost"),
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (!IsPublishing || !IsInRoom)
        {
            MessageBox.Show(Localization.I18n.T("Dialog.CoHostNeedLive"), Localization.I18n.T("Dialog.CannotEnableCoHost"),
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        _coHostToggleBusy = true;
        try
        {
            // A failed config request is only logged and reflected in the status text, with no
            // dialog.
            var (ok, msg, cfg) = await _coHostService.GetConfigAsync(RoomId);
            if (!ok)
            {
                OnLogMessage(Localization.I18n.F("Log.CoHostConfigFailed", msg));
                CoHostStatusText = Localization.I18n.T("Log.CoHostEnableFailedShort");
                return;
            }
            // A missing config is treated the same as a non-admin user.
            if (cfg == null || !cfg.IsAdmin)
            {
                MessageBox.Show(Localization.I18n.T("Dialog.CoHostNotAdmin"),
                    Localization.I18n.T("Dialog.CannotEnableCoHost"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Lock mode, accept type and RTC user id from the server are applied before any
            // session is started.
            ApplyLockModeFromServer(cfg.LockMode);
            ApplyAcceptTypeFromServer(cfg.AcceptType);
            ApplyRtcUserIdFromServer(cfg.RtcUserId, "config");

            // Turning waiting mode off is best effort; a failure is logged and enabling continues.
            var waitResult = await _coHostService.SetWaitingModeAsync(RoomId, false);
            if (!string.IsNullOrEmpty(waitResult)) OnLogMessage(Localization.I18n.F("Log.GuestWaitFailed", waitResult));

            // StartRtcAsync is called only when the server reports the session as not started, so
            // an already running session is reused.
            if (!cfg.IsStart)
            {
                var startResult = await _coHostService.StartRtcAsync(RoomId);
                if (!string.IsNullOrEmpty(startResult))
                {
                    OnLogMessage(Localization.I18n.F("Log.CoHostEnableFailed", startResult));
                    CoHostStatusText = Localization.I18n.T("Log.CoHostEnableFailedShort");
                    // The arrears dialog appears only when the start error matches
                    // IsCoHostArrearsMessage; other errors are just logged.
                    if (IsCoHostArrearsMessage(startResult))
                    {
                        MessageBox.Show(Localization.I18n.F("Dialog.CoHostArrears", startResult), Localization.I18n.T("Dialog.CoHostArrearsTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                    return;
                }
            }

            // IsCoHostEnabled becomes true only after every backend step has succeeded. The custom
            // audio pipeline starts only when _cdnProgramAudio is set.
            IsCoHostEnabled = true;
            if (_cdnProgramAudio) _trtc.StartCustomAudioPipeline();
            CoHostStatusText = Localization.I18n.T("CoHost.On");
            OnLogMessage(Localization.I18n.T("CoHost.On"));
            // Polling, heartbeat and balance refresh start before the first list refresh. Waiting
            // guests are then auto-approved, and audio publishing is set last.
            StartCoHostRequestPolling();
            StartCoHostHeartbeat();
            StartCoHostBalanceRefresh();
            await RefreshCoHostListsAsync();
            await AutoApproveWaitingGuestsAsync();
            ApplyAudioPublishState();
        }
        finally
        {
            _coHostToggleBusy = false;
        }
    }

    /// <summary>
    /// 关闭连麦
    /// </summary>
    [RelayCommand]
    private async Task DisableCoHostAsync()
    {
        if (!IsCoHostEnabled || _coHostToggleBusy) return;
        _coHostToggleBusy = true;
        try
        {
            // Local state is torn down first, without backend notification, and the backend is
            // told separately. A failed StopRtcAsync is only logged, and the local state stays
            // closed.
            CleanupCoHostLocal(notifyBackend: false);
            if (_coHostService != null && !string.IsNullOrWhiteSpace(RoomId))
            {
                var result = await _coHostService.StopRtcAsync(RoomId);
                if (!string.IsNullOrEmpty(result)) OnLogMessage(Localization.I18n.F("Log.CoHostStopNotifyFailed", result));
            }
            OnLogMessage(Localization.I18n.T("Log.CoHostClosed"));
        }
        finally
        {
            _coHostToggleBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanManageGuestInvite))]
    private async Task CopyGuestInviteAsync()
    {
        if (_coHostService == null || string.IsNullOrWhiteSpace(RoomId) || IsAuthExpiredStay) return;
        // The invite code is loaded lazily when empty. If it is still empty afterwards, the user
        // is told there is no invite.
        if (string.IsNullOrEmpty(GuestInviteCode)) await LoadGuestInviteCodeAsync();
        if (string.IsNullOrEmpty(GuestInviteCode))
        {
            MessageBox.Show(Localization.I18n.T("Dialog.NoInvite"), Localization.I18n.T("Dialog.InviteTitle"),
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var inviteText = BuildGuestInviteShareText();
        // Clipboard.SetText can throw, for example when another process holds the clipboard, so
        // failure is shown and nothing is logged as copied.
        try { Clipboard.SetText(inviteText); } catch (Exception ex)
        {
            MessageBox.Show(Localization.I18n.F("Dialog.CopyFailed", ex.Message), Localization.I18n.T("Dialog.InviteTitle"),
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        OnLogMessage(Localization.I18n.T("Log.InviteCopied"));
        // The full copied text is also shown, so the user can read what was put on the clipboard.
        MessageBox.Show(inviteText, Localization.I18n.T("Dialog.InviteCopiedTitle"), MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// 生成嘉宾邀请分享文本
    /// </summary>
    private string BuildGuestInviteShareText()
    {
        // The room title falls back to RoomId when empty. The link is built from
        // EnvironmentConfig.HttpBaseUrl and the room id.
        var title = string.IsNullOrWhiteSpace(CurrentRoomTitle) ? RoomId : CurrentRoomTitle!.Trim();
        var roomUrl = $"{EnvironmentConfig.HttpBaseUrl}/admin/web-live/{RoomId}/home";
        return Localization.I18n.F("Dialog.InviteShare", title, roomUrl, GuestInviteCode);
    }

    [RelayCommand(CanExecute = nameof(CanManageGuestInvite))]
    private async Task RefreshGuestInviteAsync()
    {
        // GuestInviteBusy prevents overlapping refreshes, and a Yes confirmation is required
        // because the old code is replaced.
        if (_coHostService == null || string.IsNullOrWhiteSpace(RoomId) || IsAuthExpiredStay || GuestInviteBusy) return;
        if (MessageBox.Show(Localization.I18n.T("Dialog.ReplaceCodeConfirm"), Localization.I18n.T("Dialog.ReplaceCodeTitle"),
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;

        // The room id and a new sequence number are captured before the await. The result is
        // applied only if RoomId is unchanged and _guestInviteSeq still equals seq; otherwise it
        // is silently dropped, while finally still clears the busy flag.
        var roomId = RoomId;
        GuestInviteBusy = true;
        var seq = ++_guestInviteSeq;
        try
        {
            var (ok, msg, code) = await _coHostService.UpdatePasswordAsync(roomId);
            if (roomId != RoomId || seq != _guestInviteSeq) return;
            // A success flag with an empty code counts as a failure; an empty message falls back
            // to the NoNewCode text.
            if (!ok || string.IsNullOrEmpty(code))
            {
                OnLogMessage(Localization.I18n.F("Log.InviteRefreshFailed", msg));
                MessageBox.Show(Localization.I18n.F("Dialog.ReplaceCodeFailed", string.IsNullOrEmpty(msg) ? Localization.I18n.T("Dialog.NoNewCode") : msg),
                    Localization.I18n.T("Dialog.InviteTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            GuestInviteCode = code;
            OnLogMessage(Localization.I18n.T("Log.InviteRefreshed"));
        }
        finally
        {
            GuestInviteBusy = false;
        }
    }

    /// <summary>
    /// The UI command path is interactive, so problems are shown in dialogs. With interactive
    /// false, the core logs instead.
    /// </summary>
    [RelayCommand]
    private Task ApproveCoHostAsync(CoHostRequest req) => ApproveCoHostCoreAsync(req, interactive: true);

    /// <summary>
    /// 批准连麦申请
    /// </summary>
    private async Task ApproveCoHostCoreAsync(CoHostRequest req, bool interactive)
    {
        if (req == null || _coHostService == null || string.IsNullOrWhiteSpace(RoomId)) return;
        // A request from the host's own id is discarded and never sent to the backend.
        if (IsHostUser(req.UserId))
        {
            CoHostRequests.Remove(req);
            if (interactive)
                MessageBox.Show(Localization.I18n.T("Dialog.CannotApproveSelf"), Localization.I18n.T("Dialog.CannotApproveSelfTitle"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // A request from someone already on the mic is a duplicate and is dropped without a
        // message.
        if (CoHostMembers.Any(m => SameUserId(m.UserId, req.UserId)))
        {
            CoHostRequests.Remove(req);
            return;
        }

        // When the mic is full, nothing is sent and the request stays in the list for a later
        // attempt.
        if (IsCoHostMikeFull)
        {
            if (interactive)
                MessageBox.Show(Localization.I18n.F("Dialog.CoHostFull", MaxCoHostParties, CoHostMembers.Count),
                    Localization.I18n.T("Dialog.CoHostFullTitle"),
                    MessageBoxButton.OK, MessageBoxImage.Information);
            else
                OnLogMessage(Localization.I18n.F("Log.GuestFull", req.NickName));
            return;
        }

        // The counter tracks approvals in flight. IsCoHostMikeFull is re-announced and the status
        // hint refreshed both before and after the await, so the UI reflects pending seats.
        _pendingCoHostApprovals++;
        OnPropertyChanged(nameof(IsCoHostMikeFull));
        RefreshCoHostStatusHint();
        string result;
        try
        {
            result = await _coHostService.ApproveAsync(RoomId, req.UserId);
        }
        finally
        {
            // Math.Max keeps the counter at zero or above even if it was reset while the call was
            // pending.
            _pendingCoHostApprovals = Math.Max(0, _pendingCoHostApprovals - 1);
            OnPropertyChanged(nameof(IsCoHostMikeFull));
            RefreshCoHostStatusHint();
        }

        // On failure the request stays listed so it can be approved again.
        if (!string.IsNullOrEmpty(result))
        {
            OnLogMessage(Localization.I18n.F("Log.ApproveFailed", result));
            return;
        }

        // Only after backend success: remove the request, RememberMikeKeep, upsert the member, and
        // attach the camera stream.
        CoHostRequests.Remove(req);
        RememberMikeKeep(req.UserId);
        UpsertCoHostMember(req.UserId, req.NickName, req.Role);
        TryAttachCoHostVideo(req.UserId, req.NickName);
        OnLogMessage(interactive
            ? Localization.I18n.F("Log.Approved", req.NickName, req.UserId)
            : Localization.I18n.F("Log.AutoApproved", req.NickName, req.UserId));
    }

    [RelayCommand]
    private async Task RejectCoHostAsync(CoHostRequest req)
    {
        if (req == null || _coHostService == null || string.IsNullOrWhiteSpace(RoomId)) return;
        // A confirmation is required. On success the queue tab switches to index 1 and the
        // forbidden list is reloaded from the server.
        if (MessageBox.Show(Localization.I18n.F("Dialog.RejectConfirm", req.NickName), Localization.I18n.T("Dialog.RejectTitle"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        var result = await _coHostService.RejectWaitingAsync(RoomId, req.UserId);
        if (!string.IsNullOrEmpty(result)) { OnLogMessage(Localization.I18n.F("Log.RejectFailed", result)); return; }
        CoHostRequests.Remove(req); CoHostQueueTabIndex = 1;
        OnLogMessage(Localization.I18n.F("Log.Rejected", req.NickName, req.UserId));
        await RefreshForbidUsersAsync();
    }

    /// <summary>
    /// 麦位下麦
    /// </summary>
    [RelayCommand]
    private async Task KickCoHostMemberAsync(CoHostMember member)
    {
        if (member == null) return;
        // The confirmation defaults to No, so a stray Enter does not take the guest off the mic.
        if (MessageBox.Show(Localization.I18n.F("Dialog.OffMicConfirm", member.NickName), Localization.I18n.T("Dialog.OffMicTitle"), MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) return;
        await OffMikeCoHostMemberAsync(member);
    }

    [RelayCommand]
    private async Task BanCoHostMemberAsync(CoHostMember member)
    {
        if (member == null || _coHostService == null || string.IsNullOrWhiteSpace(RoomId)) return;
        if (MessageBox.Show(Localization.I18n.F("Dialog.KickConfirm", member.NickName), Localization.I18n.T("Dialog.KickTitle"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        // The backend removal must succeed before the member is dropped locally; the view then
        // moves to tab 1 and reloads the forbidden list.
        var result = await _coHostService.RemoveUserAsync(RoomId, member.UserId);
        if (!string.IsNullOrEmpty(result)) { OnLogMessage(Localization.I18n.F("Log.KickFailed", result)); return; }
        RemoveCoHostMemberLocal(member.UserId); CoHostQueueTabIndex = 1;
        OnLogMessage(Localization.I18n.F("Log.Kicked", member.NickName, member.UserId));
        await RefreshForbidUsersAsync();
    }

    [RelayCommand]
    private async Task UnbanCoHostForbiddenAsync(CoHostForbidden item)
    {
        if (item == null || _coHostService == null || string.IsNullOrWhiteSpace(RoomId)) return;
        if (MessageBox.Show(Localization.I18n.F("Dialog.UnbanConfirm", item.DisplayName), Localization.I18n.T("Main.Unban"), MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) return;
        var result = await _coHostService.AllowUserAsync(RoomId, item.UserId);
        if (!string.IsNullOrEmpty(result)) { OnLogMessage(Localization.I18n.F("Log.UnbanFailed", result)); return; }
        // The entry is removed by matching user id rather than by reference, then the list is
        // reloaded from the server anyway.
        var target = CoHostForbidden.FirstOrDefault(x => SameUserId(x.UserId, item.UserId));
        if (target != null) CoHostForbidden.Remove(target);
        OnLogMessage(Localization.I18n.F("Log.Unbanned", item.DisplayName, item.UserId));
        await RefreshForbidUsersAsync();
    }

    /// <summary>
    /// 切换嘉宾静音
    /// </summary>
    [RelayCommand]
    private async Task ToggleCoHostMuteAsync(CoHostMember member)
    {
        if (member == null) return;
        // The mute is applied locally first, before the backend call. A failed sync is only logged
        // and the local state is not rolled back.
        ApplyCoHostMuteLocal(member, !member.IsMutedByAnchor);
        OnLogMessage(Localization.I18n.F(member.IsMutedByAnchor ? "Log.Muted" : "Log.Unmuted", member.NickName));
        if (_coHostService != null && !string.IsNullOrWhiteSpace(RoomId))
        {
            var result = await _coHostService.SetNoSayOneAsync(RoomId, member.UserId, member.IsMutedByAnchor);
            if (!string.IsNullOrEmpty(result)) OnLogMessage(Localization.I18n.F("Log.MuteSyncFailed", result));
        }
    }

    /// <summary>
    /// 摄像头上镜
    /// </summary>
    [RelayCommand]
    private void ToggleCoHostCameraOnAir(CoHostMember? member)
    {
        if (member == null || !IsCoHostEnabled) return;
        // Taking a camera off air is always allowed. Putting it on air requires HasCamera, so a
        // guest without a camera stream cannot be shown.
        if (!member.IsCameraOnAir && !member.HasCamera) return;
        member.IsCameraOnAir = !member.IsCameraOnAir;
        ApplyCoHostLayout();
        OnLogMessage(Localization.I18n.F(member.IsCameraOnAir ? "Log.CameraOnAir" : "Log.CameraOffAir", member.DisplayName));
    }

    [RelayCommand]
    private void ToggleCoHostScreenOnAir(CoHostMember? member)
    {
        if (member == null || !IsCoHostEnabled) return;
        // Same rule as the camera toggle, checked against HasScreen.
        if (!member.IsScreenOnAir && !member.HasScreen) return;
        member.IsScreenOnAir = !member.IsScreenOnAir;
        ApplyCoHostLayout();
        OnLogMessage(Localization.I18n.F(member.IsScreenOnAir ? "Log.ScreenOnAir" : "Log.ScreenOffAir", member.DisplayName));
    }

    [RelayCommand]
    private void SetCoHostLayout(string mode)
    {
        // The mode comes from a string command parameter; Enum.TryParse here is case-sensitive,
        // and an unknown name is ignored.
        if (!Enum.TryParse(mode, out CoHostLayoutMode parsed)) return;
        // Both the view model property and CoHostLayout.Mode are kept in step. Work is skipped
        // only when both already match.
        if (CoHostLayoutMode == parsed && CoHostLayout.Mode == parsed) return;
        CoHostLayoutMode = parsed;
        CoHostLayout.Mode = parsed;
        ApplyCoHostLayout();
    }

    [RelayCommand]
    private void MoveCoHostMemberUp(CoHostMember member)
    {
        if (member == null) return;
        var idx = CoHostMembers.IndexOf(member);
        // An index of 0 means the member is already first, and -1 means it is not in the list.
        if (idx <= 0) return;
        CoHostMembers.Move(idx, idx - 1);
    }

    /// <summary>
    /// 麦位下移
    /// </summary>
    [RelayCommand]
    private void MoveCoHostMemberDown(CoHostMember member)
    {
        if (member == null) return;
        var idx = CoHostMembers.IndexOf(member);
        // Nothing moves when the member is absent or already last.
        if (idx < 0 || idx >= CoHostMembers.Count - 1) return;
        CoHostMembers.Move(idx, idx + 1);
    }

    /// <summary>
    /// Drag-and-drop reordering. Move removes the item first, so targets after the source shift
    /// down by one.
    /// </summary>
    public void MoveCoHostMemberTo(CoHostMember dragged, CoHostMember target, bool insertAfter)
    {
        var fromIdx = CoHostMembers.IndexOf(dragged);
        if (fromIdx < 0) return;
        int toIdx;
        // Dropping with no target, or onto itself, sends the dragged member to the end.
        if (target == null || ReferenceEquals(target, dragged))
        {
            toIdx = CoHostMembers.Count - 1;
        }
        else
        {
            toIdx = CoHostMembers.IndexOf(target);
            if (toIdx < 0) return;
            if (insertAfter) toIdx++;
            // Example: [a,b,c,d,e], dragging b after d gives toIdx 3+1=4, minus 1 because 1<4, so
            // 3. Move(1,3) yields [a,c,d,b,e].
            if (fromIdx < toIdx) toIdx--;
        }

        // The clamp keeps the index valid when insertAfter on the last item pushes it to Count.
        toIdx = Math.Clamp(toIdx, 0, CoHostMembers.Count - 1);
        if (toIdx != fromIdx) CoHostMembers.Move(fromIdx, toIdx);
    }

    private async Task OffMikeCoHostMemberAsync(CoHostMember member)
    {
        // Without a service or room, the guest is removed only locally. A backend failure keeps
        // the member in place.
        if (_coHostService != null && !string.IsNullOrWhiteSpace(RoomId))
        {
            var result = await _coHostService.OffMikeAsync(RoomId, member.UserId);
            if (!string.IsNullOrEmpty(result))
            {
                OnLogMessage(Localization.I18n.F("Log.LeaveFailed", result));
                return;
            }
        }
        RemoveCoHostMemberLocal(member.UserId);
        OnLogMessage(Localization.I18n.F("Log.Left", member.NickName, member.UserId));
    }

    private void RemoveCoHostMemberLocal(string userId)
    {
        // Teardown runs in this order: forget the mike-keep entry, detach video, drop the member,
        // remove from the audio mixer, then reapply layout and audio publishing.
        ForgetMikeKeep(userId);
        DetachCoHostVideo(userId);
        var m = CoHostMembers.FirstOrDefault(x => SameUserId(x.UserId, userId));
        if (m != null) CoHostMembers.Remove(m);
        _coHostAudioMixer.RemoveUser(userId);
        ApplyCoHostLayout();
        ApplyAudioPublishState();
    }

    /// <summary>
    /// 本地应用嘉宾静音状态
    /// </summary>
    private void ApplyCoHostMuteLocal(CoHostMember member, bool muted)
    {
        member.IsMutedByAnchor = muted;
        _coHostAudioMixer.SetMuted(member.UserId, muted);
        // TRTC remote volume is set to 0 when muted and 100 otherwise, alongside the mixer mute.
        _trtc.SetRemoteAudioVolume(member.UserId, muted ? 0 : 100);
        ApplyAudioPublishState();
    }

    /// <summary>
    /// Camera sources are keyed by the bare user id; screen sources append SubStreamKeySuffix, so
    /// one user can hold both.
    /// </summary>
    private static string CoHostSourceKey(string userId, bool screen) =>
        screen ? userId + SubStreamKeySuffix : userId;

    private static bool IsSubStreamKey(string key) =>
        key.EndsWith(SubStreamKeySuffix, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The suffix is matched case-insensitively and stripped with a range, giving back the user id.
    /// </summary>
    private static string UserIdFromSourceKey(string key) =>
        IsSubStreamKey(key) ? key[..^SubStreamKeySuffix.Length] : key;

    /// <summary>
    /// An exact key lookup is tried first. Otherwise every key of the same stream kind is scanned
    /// and compared through SameUserId, which catches ids stored in a different form.
    /// </summary>
    private bool TryGetCoHostSource(string userId, bool screen, out RemoteVideoSource? src)
    {
        if (_coHostSources.TryGetValue(CoHostSourceKey(userId, screen), out src!))
            return true;
        foreach (var (key, s) in _coHostSources)
        {
            if (IsSubStreamKey(key) != screen) continue;
            if (!SameUserId(UserIdFromSourceKey(key), userId)) continue;
            src = s;
            return true;
        }
        src = null;
        return false;
    }

    private void TryAttachCoHostVideo(string userId, string displayName) =>
        TryAttachCoHostStream(userId, displayName, screen: false);

    private void TryAttachCoHostStream(string userId, string displayName, bool screen)
    {
        if (IsHostUser(userId)) return;
        // At most one source exists per user and stream kind; an existing one means nothing to do.
        if (TryGetCoHostSource(userId, screen, out _)) return;

        var label = screen
            ? Localization.I18n.F("Source.RemoteScreen", displayName)
            : (string.IsNullOrWhiteSpace(displayName) ? userId : displayName);
        // The source starts hidden; ApplyCoHostLayout decides later whether it is shown.
        var src = new RemoteVideoSource(userId, label, screen) { IsVisible = false };
        // If another caller added the key first, this source is discarded before reaching the
        // Compositor.
        if (!_coHostSources.TryAdd(CoHostSourceKey(userId, screen), src)) return;
        Compositor.AddSource(src);

        var streamType = screen
            ? TRTCVideoStreamType.TRTCVideoStreamTypeSub
            : TRTCVideoStreamType.TRTCVideoStreamTypeBig;
        // The remote view starts later on the dispatcher at Background priority. A failure is
        // logged rather than thrown, and the layout is reapplied either way.
        _dispatcher.BeginInvoke(() =>
        {
            try { _trtc.StartRemoteViewWithCallback(userId, streamType); }
            catch (Exception ex) { FileLogger.Error($"StartRemoteView 失败: {userId} screen={screen}", ex); }
            ApplyCoHostLayout();
        }, DispatcherPriority.Background);

        OnLogMessage(screen
            ? Localization.I18n.F("Log.ScreenSharePreview", displayName)
            : Localization.I18n.F("Log.CameraAttached", displayName));
    }
    #endregion
}
