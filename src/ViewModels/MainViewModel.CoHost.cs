/*
 * Keeps the host's local co-host (guest on mic) state in step with the backend and the TRTC room.
 * Periodic timers poll the waiting, on-mic and forbidden lists, send a heartbeat and refresh the
 * wallet balance, while WebSocket events are moved onto the UI dispatcher and routed to per-event
 * handlers. Several user-id sets and deadline maps (TRTC presence, leave grace, keep grace,
 * dropped-until-reenter) decide whether a member that is missing from the server list is removed
 * now or kept for a while. All user-id comparisons go through SameUserId, which ignores case, so
 * the same guest can be matched across ids that differ only in case.
 */
using System.Collections.Concurrent;
using System.Threading.Tasks;
using System.Windows.Threading;
using FenlaRex.Compositor;
using FenlaRex.Diagnostics;
using FenlaRex.Models;
using FenlaRex.Services;
using FenlaRex.Localization;
using trtc;

namespace FenlaRex.ViewModels;

public partial class MainViewModel
{
    /// <summary>
    /// 打开/关闭连麦访客视频。
    /// Enable：恢复订阅画面；Disable：只关掉画面，仍保持连麦与音频。
    /// </summary>
    private void SetRemoteCameraEnabled(string userId, bool enabled, string? nickName = null)
    {
        // When no camera source exists yet, enabling attaches a new stream, labelled with nickName
        // or else the raw userId. Disabling has nothing to turn off, so it returns.
        if (!TryGetCoHostSource(userId, screen: false, out var source))
        {
            if (enabled)
            {
                TryAttachCoHostStream(userId, string.IsNullOrWhiteSpace(nickName) ? userId : nickName, false);
            }
            return;
        }

        // A blank nickName keeps the source's current name. Name and overlay label are both
        // updated so the tile text stays consistent.
        var displayName = string.IsNullOrWhiteSpace(nickName) ? source.Name : nickName;
        source.Name = displayName;
        source.OverlayLabel = displayName;
        source.SetCameraOff(!enabled);

        // 允许摄像头时重新订阅远端大流；拒绝时停止画面流，不改变麦位/音频。
        if (enabled)
        {
            // Re-subscribing is queued at Background priority on the UI dispatcher, and failures
            // are only logged. Stopping below runs at once, so a disabled camera stops drawing
            // before the tile is refreshed.
            _dispatcher.BeginInvoke(() =>
            {
                try
                {
                    _trtc.StartRemoteViewWithCallback(
                        userId,
                        TRTCVideoStreamType.TRTCVideoStreamTypeBig);
                }
                catch (Exception ex)
                {
                    FileLogger.Error($"StartRemoteView 失败: {userId}", ex);
                }
            }, DispatcherPriority.Background);
        }
        else
        {
            _trtc.StopRemoteViewWithCallback(
                userId,
                TRTCVideoStreamType.TRTCVideoStreamTypeBig);
        }

        // The tile chrome is refreshed and a render is requested for both branches, so the
        // camera-off state shows straight away.
        MeetingTileRenderer.RefreshChrome(source);
        Compositor.RequestRender();
    }

    private void DetachCoHostVideo(string userId)
    {
        // Drops both the camera (big) stream and the screen-share (sub) stream. A stream the user
        // never had is skipped inside DetachCoHostStream.
        DetachCoHostStream(userId, screen: false);
        DetachCoHostStream(userId, screen: true);
    }

    /// <summary>停掉某用户的大流/辅流订阅并从 Compositor 移除对应 source。</summary>
    private void DetachCoHostStream(string userId, bool screen)
    {
        // screen chooses which stream is unsubscribed and which source key is looked up.
        var st = screen
            ? TRTCVideoStreamType.TRTCVideoStreamTypeSub
            : TRTCVideoStreamType.TRTCVideoStreamTypeBig;

        // The remote view is stopped even when no compositor source exists for this user.
        _trtc.StopRemoteViewWithCallback(userId, st);

        RemoteVideoSource? source = null;
        // The exact key is tried first. If it is not found, the loop scans for a key of the same
        // stream kind whose user id matches ignoring case, and removes only the first match.
        if (!_coHostSources.TryRemove(CoHostSourceKey(userId, screen), out source))
        {
            foreach (var kv in _coHostSources)
            {
                if (IsSubStreamKey(kv.Key) != screen)
                {
                    continue;
                }

                if (SameUserId(UserIdFromSourceKey(kv.Key), userId))
                {
                    _coHostSources.TryRemove(kv.Key, out source);
                    break;
                }
            }
        }
        if (source == null)
        {
            return;
        }

        // The selection is cleared before the source leaves the compositor, so SelectedSource
        // never points at a removed source.
        if (ReferenceEquals(SelectedSource, source))
        {
            SelectedSource = null;
        }
        Compositor.RemoveSource(source);
    }

    private void CleanupCoHostLocal(bool notifyBackend)
    {
        // The balance refresh is stopped first and unconditionally. This bumps its sequence
        // number, so a balance request already in flight will discard its result.
        StopCoHostBalanceRefresh();
        var wasEnabled = IsCoHostEnabled;
        // Nothing is active and every collection is empty, so only the status hint is refreshed.
        // This makes a repeated cleanup cheap.
        if (!wasEnabled && CoHostMembers.Count == 0 && CoHostRequests.Count == 0 && _coHostSources.IsEmpty)
        {
            RefreshCoHostStatusHint();
            return;
        }

        IsCoHostEnabled = false;
        StopCoHostRequestPolling();
        StopCoHostHeartbeat();
        // The keys are copied with ToList because DetachCoHostStream removes entries from
        // _coHostSources while the loop runs.
        foreach (var key in _coHostSources.Keys.ToList())
        {
            DetachCoHostStream(UserIdFromSourceKey(key), IsSubStreamKey(key));
        }
        CoHostMembers.Clear();
        CoHostRequests.Clear();
        _mikeKeepUntilUtc.Clear();
        _trtcRemoteUsers.Clear();
        _trtcLeaveUntilUtc.Clear();
        _droppedUntilReenter.Clear();
        StopStaleMikePrune();
        _coHostAudioMixer.Clear();

        // The anchor layout and audio publish state are restored only after all members and
        // sources are gone.
        RestoreAnchorLayout();
        RefreshCoHostStatusHint();
        ApplyAudioPublishState();

        // The backend is told to stop only when cleanup was asked to notify it and co-hosting was
        // actually on. The call runs without waiting for it to finish.
        if (notifyBackend && wasEnabled && _coHostService != null && !string.IsNullOrWhiteSpace(RoomId))
        {
            _ = _coHostService.StopRtcAsync(RoomId);
        }
    }

    private void StartCoHostRequestPolling()
    {
        // Stopping first means that calling Start again replaces the timer rather than adding a
        // second ticking one.
        StopCoHostRequestPolling();
        _coHostRequestTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromSeconds(5),
        };
        // Each 5-second tick refreshes all three lists. Overlapping ticks are dropped by the
        // _coHostRefreshBusy guard.
        _coHostRequestTimer.Tick += async (_, _) => await RefreshCoHostListsAsync();
        _coHostRequestTimer.Start();
    }

    private void StopCoHostRequestPolling()
    {
        _coHostRequestTimer?.Stop();
        _coHostRequestTimer = null;
    }

    private void StartCoHostHeartbeat()
    {
        StopCoHostHeartbeat();
        // One heartbeat is sent right away so the backend does not wait 25 seconds for the first
        // one.
        _ = SendCoHostHeartbeatAsync();
        _coHostHeartbeatTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(25),
        };
        _coHostHeartbeatTimer.Tick += async (_, _) => await SendCoHostHeartbeatAsync();
        _coHostHeartbeatTimer.Start();
    }

    private void StopCoHostHeartbeat()
    {
        _coHostHeartbeatTimer?.Stop();
        _coHostHeartbeatTimer = null;
    }

    private void StartCoHostBalanceRefresh()
    {
        StopCoHostBalanceRefresh();
        // The current sequence number is captured for this refresh cycle. Any later Stop
        // increments _coHostBalanceSeq, which makes every call carrying the old seq return early.
        var seq = _coHostBalanceSeq;
        _ = RefreshCoHostBalanceAsync(seq);
        _coHostBalanceTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMinutes(5),
        };
        _coHostBalanceTimer.Tick += async (_, _) => await RefreshCoHostBalanceAsync(seq);
        _coHostBalanceTimer.Start();
    }

    private void StopCoHostBalanceRefresh()
    {
        // Incrementing the sequence makes in-flight and future ticks of the old cycle stale. Busy
        // is reset so a new cycle is not blocked by a request that was abandoned.
        _coHostBalanceSeq++;
        _coHostBalanceBusy = false;
        _coHostBalanceTimer?.Stop();
        _coHostBalanceTimer = null;
    }

    private async Task RefreshCoHostBalanceAsync(int seq)
    {
        // Guards run in order: stale cycle, co-hosting off or auth expired or no token, then a
        // request already running.
        if (seq != _coHostBalanceSeq) return;
        if (!IsCoHostEnabled || IsAuthExpiredStay || string.IsNullOrEmpty(_appToken)) return;
        if (_coHostBalanceBusy) return;
        _coHostBalanceBusy = true;
        try
        {
            var (ok, surplusFen, msg) = await _wallet.GetRechargeSurplusAsync(_appToken);
            // The sequence and enabled state are checked again after the await, because Stop or
            // cleanup may have run while the wallet call was pending.
            if (seq != _coHostBalanceSeq || !IsCoHostEnabled) return;
            if (!ok)
            {
                FileLogger.Warn($"获取钱包余额失败: {msg}");
                return;
            }
            ApplyCoHostBalanceFen(surplusFen);
        }
        catch (Exception ex)
        {
            FileLogger.Warn($"获取钱包余额异常: {ex.Message}");
        }
        finally
        {
            _coHostBalanceBusy = false;
        }
    }

    private void ApplyCoHostBalanceFen(long surplusFen)
    {
        _coHostBalanceFen = surplusFen;
        // The balance is held in fen and shown in yuan with up to two decimals. For example, 12345
        // fen is shown as 123.45 and 1200 fen as 12.
        CoHostBalanceText = I18n.F("Bar.Balance", $"{(decimal)surplusFen / 100m:0.##}");
        HasCoHostBalance = true;
        // The balance counts as low at or below 3000 fen, that is 30.00 yuan.
        IsCoHostBalanceLow = surplusFen <= 3000L;
    }

    private async Task SendCoHostHeartbeatAsync()
    {
        if (!IsCoHostEnabled || _coHostService == null)
        {
            return;
        }
        // RoomId is read once into a local so the check and the request use the same value.
        var rid = RoomId;
        if (string.IsNullOrWhiteSpace(rid))
        {
            return;
        }

        // If no heartbeat user id can be resolved, nothing is sent. Errors returned by the service
        // or thrown by it are only logged and never stop the timer.
        var hostUid = ResolveCoHostHeartbeatUserId();
        if (string.IsNullOrWhiteSpace(hostUid))
        {
            return;
        }

        try
        {
            var err = await _coHostService.HeartbeatAsync(rid, hostUid);
            if (!string.IsNullOrEmpty(err))
            {
                FileLogger.Warn($"连麦心跳失败: {err}");
            }
        }
        catch (Exception ex)
        {
            FileLogger.Warn($"连麦心跳异常: {ex.Message}");
        }
    }

    private async Task RefreshCoHostListsAsync()
    {
        if (!IsCoHostEnabled || _coHostService == null || string.IsNullOrWhiteSpace(RoomId))
        {
            return;
        }

        // 避免异步重入：5 秒 tick 与主操作不能重叠刷新。
        if (_coHostRefreshBusy)
        {
            return;
        }
        _coHostRefreshBusy = true;
        try
        {
            // All three requests are started before any is awaited, so they run at the same time.
            // Their results are read only after WhenAll, so .Result does not block.
            var waitingTask = _coHostService.GetWaitingUsersAsync(RoomId);
            var mikeTask = _coHostService.GetMikeUsersAsync(RoomId);
            var forbidTask = _coHostService.GetForbidUsersAsync(RoomId);
            await Task.WhenAll(waitingTask, mikeTask, forbidTask);

            var (waitOk, _, waitList) = waitingTask.Result;
            var (mikeOk, _, mikeList) = mikeTask.Result;
            var (forbidOk, _, forbidList) = forbidTask.Result;

            // Each list is synced only when its own request succeeded. A failed request leaves
            // that local list as it was instead of clearing it.
            if (waitOk)
            {
                SyncWaitingList(waitList);
            }
            if (mikeOk)
            {
                SyncMikeList(mikeList);
            }
            if (forbidOk)
            {
                SyncForbidList(forbidList);
            }

            // 名单同步后清理离房宽限已到期的记录。
            PruneStaleTrtcLeavers();

            // Auto-approval runs after the lists are synced, so it works from the refreshed
            // waiting list.
            await AutoApproveWaitingGuestsAsync();
        }
        catch (Exception ex)
        {
            FileLogger.Warn($"连麦名单刷新异常: {ex.Message}");
        }
        finally
        {
            _coHostRefreshBusy = false;
        }
    }

    private async Task RefreshWaitingUsersAsync()
    {
        if (!IsCoHostEnabled || _coHostService == null || string.IsNullOrWhiteSpace(RoomId))
        {
            return;
        }

        // Fetches only the waiting list; it is used for WAITING_RTC events. Auto-approval runs
        // even when the fetch fails, working from the current local list.
        var (ok, _, list) = await _coHostService.GetWaitingUsersAsync(RoomId);
        if (ok)
        {
            SyncWaitingList(list);
        }

        // 拿到等待列表后立即尝试自动准入候场访客。
        await AutoApproveWaitingGuestsAsync();
    }

    private async Task RefreshForbidUsersAsync()
    {
        // Unlike the other refreshes this does not require co-hosting to be enabled, so the
        // forbidden list can be kept current while co-hosting is off.
        if (_coHostService == null || string.IsNullOrWhiteSpace(RoomId))
        {
            return;
        }

        var (ok, _, list) = await _coHostService.GetForbidUsersAsync(RoomId);
        if (ok)
        {
            SyncForbidList(list);
        }
    }

    private void SyncWaitingList(List<CoHostRequest> list)
    {
        // Host ids are filtered out first. The set ignores case, matching SameUserId.
        var incoming = new HashSet<string>(
            list.Where(r => !IsHostUser(r.UserId)).Select(r => r.UserId),
            StringComparer.OrdinalIgnoreCase);

        // Iterates backwards so RemoveAt does not shift the indexes still to be visited.
        for (var i = CoHostRequests.Count - 1; i >= 0; i--)
        {
            var local = CoHostRequests[i];
            var remoteStillWaiting = incoming.Contains(local.UserId);
            if (!remoteStillWaiting)
            {
                CoHostRequests.RemoveAt(i);
            }
        }

        foreach (var r in list)
        {
            if (IsHostUser(r.UserId))
            {
                continue;
            }
            // A user who is already on mic is not added as a waiting request.
            if (CoHostMembers.Any(m => SameUserId(m.UserId, r.UserId)))
            {
                continue;
            }
            var existing = CoHostRequests.FirstOrDefault(x => SameUserId(x.UserId, r.UserId));
            if (existing == null)
            {
                CoHostRequests.Add(r);
            }
            else if (!string.IsNullOrEmpty(r.NickName))
            {
                existing.NickName = r.NickName;
                existing.Role = r.Role;
            }
        }
    }

    private void SyncMikeList(List<CoHostMember> list)
    {
        var remote = list.Where(m => !IsHostUser(m.UserId)).ToList();
        foreach (var m in remote)
        {
            // Users dropped until they re-enter, or still inside a TRTC leave grace, are neither
            // re-added nor re-attached, even if the server still lists them on mic.
            if (IsDroppedUntilReenter(m.UserId)) continue;
            if (IsWaitingTrtcLeaveDrop(m.UserId)) continue;
            // Being listed by the server replaces any local keep grace, so the 20-second timer
            // does not outlive the server's confirmation.
            ForgetMikeKeep(m.UserId);
            UpsertCoHostMember(m.UserId, m.NickName, m.Role);
            TryAttachCoHostVideo(m.UserId, m.NickName);
        }

        for (var i = CoHostMembers.Count - 1; i >= 0; i--)
        {
            var local = CoHostMembers[i];
            // Dropped users are handled here and skip the grace checks below.
            if (IsDroppedUntilReenter(local.UserId))
            {
                if (!IsInTrtcRoom(local.UserId))
                {
                    RemoveCoHostMemberLocal(local.UserId);
                }
                continue;
            }
            // 不在服务端麦位名单、不在离房宽限内且无需保留时，移除本地成员。
            var inRemote     = ListHasUser(remote, local.UserId);
            var waitingTrtc  = IsWaitingTrtcLeaveDrop(local.UserId);
            var keepGrace    = ShouldKeepMikeMember(local.UserId);
            // A member is removed only when all three hold: not in the server list, not in a TRTC
            // leave grace, and not kept, either by TRTC presence or by an unexpired keep deadline.
            if (!waitingTrtc && !inRemote && !keepGrace)
            {
                RemoveCoHostMemberLocal(local.UserId);
            }
        }
    }

    private void SyncForbidList(List<CoHostForbidden> list)
    {
        var remote = list.Where(x => !IsHostUser(x.UserId)).ToList();
        var remoteIds = new HashSet<string>(
            remote.Select(g => g.UserId),
            StringComparer.OrdinalIgnoreCase);

        for (var i = CoHostForbidden.Count - 1; i >= 0; i--)
        {
            if (!remoteIds.Contains(CoHostForbidden[i].UserId))
            {
                CoHostForbidden.RemoveAt(i);
            }
        }

        foreach (var item in remote)
        {
            var existing = CoHostForbidden.FirstOrDefault(x => SameUserId(x.UserId, item.UserId));
            if (existing == null)
            {
                CoHostForbidden.Add(item);
                continue;
            }
            if (!string.IsNullOrEmpty(item.NickName))
            {
                existing.NickName = item.NickName;
            }
            // Role 0 and an empty nickname or avatar from the server never overwrite known values.
            if (item.Role != 0)
            {
                existing.Role = item.Role;
            }
            if (!string.IsNullOrEmpty(item.Avatar))
            {
                existing.Avatar = item.Avatar;
            }
        }
    }


    /// <summary>记录麦上成员的保留宽限（20 秒）。</summary>
    private void RememberMikeKeep(string userId)
    {
        // Host ids are never given a keep grace. The deadline is 20 seconds from now, and setting
        // it again pushes it forward.
        if (string.IsNullOrEmpty(userId) || IsHostUser(userId)) return;
        _mikeKeepUntilUtc[userId] = DateTime.UtcNow.AddSeconds(20);
    }

    private void ForgetMikeKeep(string userId)
    {
        if (string.IsNullOrEmpty(userId)) return;
        // Uses an exact key lookup, unlike the case-insensitive scans elsewhere.
        _mikeKeepUntilUtc.Remove(userId);
    }

    private bool ShouldKeepMikeMember(string userId)
    {
        // 仍在 TRTC 房间内则保留
        if (IsInTrtcRoom(userId)) return true;
        // Outside the TRTC room, a member is kept only until its keep deadline has passed.
        return _mikeKeepUntilUtc.TryGetValue(userId, out var until) && DateTime.UtcNow < until;
    }

    /// <summary>按 user_id 忽略大小写匹配。</summary>
    private static bool ListHasUser(List<CoHostMember> list, string userId) =>
        list.Any(g => SameUserId(g.UserId, userId));

    /// <summary>判断 userId 是否在 TRTC 房间内。</summary>
    private bool IsInTrtcRoom(string userId)
    {
        // Linear scan rather than Contains, so the match ignores case through SameUserId.
        foreach (var u in _trtcRemoteUsers)
        {
            if (SameUserId(u, userId)) return true;
        }
        return false;
    }

    private bool CollectionHasUser(HashSet<string> set, string userId)
    {
        foreach (var u in set)
        {
            if (SameUserId(u, userId)) return true;
        }
        return false;
    }

    /// <summary>
    /// A dropped mark has no effect while the user is present in TRTC. MarkTrtcPresent also clears
    /// it when the user enters.
    /// </summary>
    private bool IsDroppedUntilReenter(string userId)
        => !IsInTrtcRoom(userId) && CollectionHasUser(_droppedUntilReenter, userId);

    /// <summary>TRTC 已离开且离房宽限尚未到期。</summary>
    private bool IsWaitingTrtcLeaveDrop(string userId)
    {
        // Presence in the room overrides any leave record. Only the first key that matches
        // ignoring case is consulted.
        if (IsInTrtcRoom(userId)) return false;
        foreach (var kv in _trtcLeaveUntilUtc)
        {
            if (SameUserId(kv.Key, userId))
                return DateTime.UtcNow < kv.Value;
        }
        return false;
    }

    private void MarkTrtcPresent(string userId)
    {
        if (string.IsNullOrEmpty(userId) || IsHostUser(userId)) return;
        // Entering clears every leave deadline and dropped mark for this user, under any casing,
        // before adding the user as present.
        RemoveMatching(_trtcLeaveUntilUtc, userId);
        RemoveMatching(_droppedUntilReenter, userId);
        _trtcRemoteUsers.Add(userId);
    }

    private void MarkTrtcLeft(string userId, int graceSeconds)
    {
        if (string.IsNullOrEmpty(userId)) return;
        // Removes presence and old deadlines under every casing, so only the new deadline remains.
        // A grace of 0 or less is raised to 1 second.
        RemoveMatching(_trtcRemoteUsers, userId);
        RemoveMatching(_trtcLeaveUntilUtc, userId);
        _trtcLeaveUntilUtc[userId] = DateTime.UtcNow.AddSeconds(Math.Max(1, graceSeconds));
    }

    private void MarkDroppedUntilReenter(string userId)
    {
        if (string.IsNullOrEmpty(userId)) return;
        // Removing first means only one casing of the id is stored.
        RemoveMatching(_droppedUntilReenter, userId);
        _droppedUntilReenter.Add(userId);
    }

    /// <summary>清理与给定 userId 匹配（忽略大小写）的键。</summary>
    private static void RemoveMatching(HashSet<string> set, string userId)
    {
        // Matches are copied with ToList because a HashSet cannot be changed while it is being
        // enumerated.
        foreach (var u in set.Where(u => SameUserId(u, userId)).ToList())
        {
            set.Remove(u);
        }
    }

    private static void RemoveMatching(
        Dictionary<string, DateTime> map, string userId)
    {
        foreach (var k in map.Keys.Where(k => SameUserId(k, userId)).ToList())
        {
            map.Remove(k);
        }
    }

    private void ArmStaleMikePrune()
    {
        // Does nothing if the timer is already running, so repeated arming keeps a single 1-second
        // timer.
        if (_staleMikeTimer != null) return;
        _staleMikeTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _staleMikeTimer.Tick += OnStaleMikeTimerTick;
        _staleMikeTimer.Start();
    }

    private void StopStaleMikePrune()
    {
        if (_staleMikeTimer == null) return;
        _staleMikeTimer.Stop();
        // The handler is detached before the reference is cleared.
        _staleMikeTimer.Tick -= OnStaleMikeTimerTick;
        _staleMikeTimer = null;
    }

    private void OnStaleMikeTimerTick(object? sender, EventArgs e)
    {
        PruneStaleTrtcLeavers();
        // 所有离房记录都清完后再停。
        if (_trtcLeaveUntilUtc.Count == 0)
        {
            // The timer stops itself only when no leave deadlines remain.
            StopStaleMikePrune();
        }
    }

    /// <summary>
    /// TRTC 离房宽限到期后只清除离房记录，麦位以服务端名单为准。
    /// </summary>
    private void PruneStaleTrtcLeavers()
    {
        // Only current members are checked, so leave deadlines for users who are not members stay
        // until the member list changes or cleanup clears them.
        if (!IsCoHostEnabled) return;
        var now = DateTime.UtcNow;
        foreach (var m in CoHostMembers.ToList())
        {
            if (!HasLeftTrtcExpired(m.UserId, now)) continue;
            // This branch only runs if presence was set after the expiry check above. In that case
            // the stale deadline is simply dropped.
            if (IsInTrtcRoom(m.UserId))
            {
                // 当前仍在 _trtcRemoteUsers 即表示在线。
                RemoveMatching(_trtcLeaveUntilUtc, m.UserId);
                continue;
            }
            // 不主动下麦；只清离房记录，等服务端名单同步。
            RemoveMatching(_trtcLeaveUntilUtc, m.UserId);
            FileLogger.Info($"TRTC 已离房，等待服务端同步麦位（不主动下麦）: {m.UserId}");
        }
    }

    /// <summary>
    /// TRTC 离房宽限是否已到期（仍在房间内则为否）。
    /// </summary>
    private bool HasLeftTrtcExpired(string userId, DateTime now)
    {
        // Presence returns false, as the first key matching ignoring case does. Expiry is
        // inclusive: now equal to the deadline counts as expired.
        if (IsInTrtcRoom(userId)) return false;
        foreach (var kv in _trtcLeaveUntilUtc)
        {
            if (SameUserId(kv.Key, userId))
                return now >= kv.Value;
        }
        return false;
    }


    private void UpsertCoHostMember(string userId, string nickName, int role)
    {
        // Host ids are never added as co-host members.
        if (IsHostUser(userId))
        {
            return;
        }
        var existing = CoHostMembers.FirstOrDefault(m => SameUserId(m.UserId, userId));
        if (existing == null)
        {
            CoHostMembers.Add(new CoHostMember
            {
                UserId = userId,
                NickName = string.IsNullOrWhiteSpace(nickName) ? userId : nickName,
                Role = role,
            });
        }
        else
        {
            if (!string.IsNullOrWhiteSpace(nickName))
            {
                existing.NickName = nickName;
            }
            if (role != 0)
            {
                existing.Role = role;
            }
        }
    }

    private bool IsHostUser(string? userId)
    {
        if (string.IsNullOrWhiteSpace(userId))
        {
            return false;
        }
        // The id is trimmed before it is compared with the login UserId, the RTC user id and the
        // remembered host identities.
        var id = userId.Trim();
        if (SameUserId(id, UserId)) return true;
        if (!string.IsNullOrWhiteSpace(_rtcUserId) && SameUserId(id, _rtcUserId)) return true;
        return _hostIdentityIds.Contains(id);
    }

    private void RememberHostIdentity(string? id)
    {
        // Blank ids and "0" are ignored, so a placeholder id can never make a guest count as the
        // host.
        if (string.IsNullOrWhiteSpace(id) || id == "0") return;
        _hostIdentityIds.Add(id.Trim());
    }

    /// <summary>
    /// Null or empty ids never match, not even each other, so an empty guest id can never equal an
    /// empty host id.
    /// </summary>
    private static bool SameUserId(string? a, string? b) =>
        !string.IsNullOrEmpty(a) && !string.IsNullOrEmpty(b)
        && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);


    private void StopHostSeatReclaimTimer()
    {
        if (_hostReclaimTimer == null) return;
        _hostReclaimTimer.Stop();
        _hostReclaimTimer = null;
    }

    private void ScheduleHostSeatReclaim(string why)
    {
        // No reclaim is scheduled while cleanup is running.
        if (_isCleaningUp) return;

        var now = DateTime.UtcNow;
        // Attempts are counted within a 30-second window that starts at the first attempt. For
        // example, calls at 0 s, 10 s and 20 s give counts 1 to 3, and a call at 25 s gives 4,
        // which stops reclaiming and shows a dialog. A call at 31 s instead resets the window and
        // counts 1.
        if ((now - _hostReclaimWindowUtc).TotalSeconds > 30)
        {
            _hostReclaimWindowUtc = now;
            _hostReclaimCount = 0;
        }
        _hostReclaimCount++;
        if (_hostReclaimCount > 3)
        {
            _reclaimingHostSeat = false;
            FileLogger.Error($"夺回主持席次数过多，停止自动重进: {why}");
            OnLogMessage(I18n.T("Log.HostFightStop"));
            System.Windows.MessageBox.Show(
                I18n.T("Dialog.HostSeatTaken"),
                I18n.T("Dialog.HostSeatTitle"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }
        _reclaimingHostSeat = true;
        SetStatusOverride("Status.ReclaimingHost");
        OnLogMessage(I18n.F("Log.HostReclaiming", _hostReclaimCount, why));
        FileLogger.Warn($"Host seat reclaim {_hostReclaimCount}/3: {why}");

        // Any pending reclaim timer is replaced, so bursts of triggers lead to a single re-entry.
        StopHostSeatReclaimTimer();
        _hostReclaimTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(800) };
        // The timer fires once: it stops itself, checks cleanup again, then re-enters the room
        // after 800 ms.
        _hostReclaimTimer.Tick += (_, _) =>
        {
            StopHostSeatReclaimTimer();
            if (_isCleaningUp) return;
            TryEnterRoom();
        };
        _hostReclaimTimer.Start();
    }

    /// <summary>WS 回调可能来自线程池 → 一律切到 UI 调度。</summary>
    private void OnRtcWsEvent(string operateType, string? dataJson)
    {
        // Every handler below runs on the UI dispatcher, so the collections and timers are touched
        // from a single thread.
        _dispatcher.BeginInvoke(() => HandleRtcWs(operateType, dataJson));
    }

    private void HandleRtcWs(string operateType, string? dataJson)
    {
        // Unknown operate types are ignored.
        switch (operateType)
        {
            case "WAITING_RTC":
                ApplyWaitingRtcFromWs(dataJson);
                if (IsCoHostEnabled)
                {
                    // The waiting list is refreshed only while co-hosting is on. The WebSocket
                    // payload is applied first so the UI responds before the fetch completes.
                    _ = RefreshWaitingUsersAsync();
                }
                break;

            case "ENTER_RTC":
                ApplyEnterRtcFromWs(dataJson);
                break;

            case "FORBID_RTC":
                ApplyForbidRtcFromWs(dataJson);
                if (IsCoHostEnabled)
                {
                    // When co-hosting is on, all lists are refreshed, because a forbid can also
                    // remove someone from the mic. Otherwise only the forbidden list is refreshed.
                    _ = RefreshCoHostListsAsync();
                }
                else
                {
                    _ = RefreshForbidUsersAsync();
                }
                break;

            case "SOUND_SWITCH":
                ApplySoundSwitchFromWs(dataJson);
                break;

            case "VIDEO_SWITCH":
                ApplyVideoSwitchFromWs(dataJson);
                break;

            case "ACCEPT_TYPE":
                ApplyAcceptTypeFromWs(dataJson);
                break;

            case "END":
                HandleRtcEnded(dataJson);
                break;

            case "NSF":
                HandleRtcNsf(dataJson);
                break;

            case "START":
                ApplyRtcStartFromWs(dataJson);
                break;

            case "UPDATE_NICKNAME_RTC":
                ApplyNicknameUpdateFromWs(dataJson);
                break;
        }
    }
}
