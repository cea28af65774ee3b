/*
 * Handles co-host signals from the WebSocket and keeps the waiting list (CoHostRequests), the
 * on-mic list (CoHostMembers), the remote video sources and the compositor in step with them. Each
 * handler parses its JSON payload, treating a blank payload as "{}". It catches and logs its own
 * parse errors, so a bad message never escapes to the caller. Waiting signals add or remove
 * requests and can start the auto-approval loop. Enter and forbid signals move users onto or off
 * the stage and leave tombstones against late TRTC events. Lock mode and accept type are read from
 * or written to the co-host service, with suppression flags so values set from the server are not
 * sent back, and with room-id checks that drop results for a room already left.
 */
using System;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using MessageBox = System.Windows.MessageBox;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FenlaRex.Compositor;
using Microsoft.Win32;
using FenlaRex.Diagnostics;
using FenlaRex.Localization;
using FenlaRex.Models;
using FenlaRex.Services;
using System.Linq;
using System.Net.Http;
using System.Runtime;
using System.Threading.Tasks;
using OpenCvSharp;
using trtc;

namespace FenlaRex.ViewModels;

public partial class MainViewModel : ObservableObject
{
    // ---------------------------------------------------------------------
    // WebSocket 连麦请求（兼容两种下发形态）
    // ---------------------------------------------------------------------

    private void ApplyWaitingRtcFromWs(string dataJson)
    {
        // When co-hosting is off, waiting signals are dropped and nothing is queued.
        if (!IsCoHostEnabled) return;
        try
        {
            // A blank payload parses as an empty object, which matches neither branch below, so
            // nothing changes.
            using var doc = JsonDocument.Parse(
                string.IsNullOrWhiteSpace(dataJson) ? "{}" : dataJson);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return;

            // Single-user form: a payload with userId or isEnter describes one user. Otherwise the
            // whole object is read as a map from userId to nickname.
            if (root.TryGetProperty("userId", out _) || root.TryGetProperty("isEnter", out _))
            {
                var userId = ReadJsonString(root, "userId");
                if (string.IsNullOrEmpty(userId)) userId = ReadJsonString(root, "id");
                // The "id" key is the fallback when userId is missing. The host is never put in
                // the waiting list.
                if (string.IsNullOrEmpty(userId) || IsHostUser(userId)) return;

                // A missing isEnter counts as entering. For example, {"userId":"42"} queues user
                // 42, while {"userId":"42","isEnter":false} removes them.
                var isEnter = !root.TryGetProperty("isEnter", out _) || ReadJsonBool(root, "isEnter");
                var nick = ReadJsonString(root, "nickname");
                if (string.IsNullOrEmpty(nick)) nick = ReadJsonString(root, "nickName");
                // A missing role reads as 0, which UpsertWaitingRequest treats as "keep the
                // existing role".
                var role = ReadJsonInt(root, "role");
                if (isEnter)
                {
                    UpsertWaitingRequest(userId, nick, role);
                    // Auto-approval runs fire-and-forget. Any role other than 2 qualifies, so a
                    // missing role (0) is approved too.
                    if (IsInviteGuestRole(role)) _ = AutoApproveWaitingGuestsAsync();
                }
                else RemoveWaitingRequest(userId);
                return;
            }

            // Map form: each property name is a userId, and keys that belong to the single-user
            // form are skipped. For example, {"1001":"Amy","role":1} queues user 1001 as Amy with
            // role 1.
            foreach (var prop in root.EnumerateObject())
            {
                if (prop.NameEquals("nickname") || prop.NameEquals("nickName") ||
                    prop.NameEquals("role") || prop.NameEquals("isEnter") ||
                    prop.NameEquals("isAdmin")) continue;
                var userId = prop.Name;
                if (string.IsNullOrEmpty(userId) || IsHostUser(userId)) continue;
                // A value that is not a string gives an empty nickname, which UpsertWaitingRequest
                // replaces with the userId.
                var nick = prop.Value.ValueKind == JsonValueKind.String
                    ? (prop.Value.GetString() ?? "")
                    : "";
                UpsertWaitingRequest(userId, nick, 1);
                // One approval call per entry. Calls made while a pass is running only set the
                // rerun flag, so they merge into that pass.
                _ = AutoApproveWaitingGuestsAsync();
            }
        }
        catch (Exception ex)
        {
            // Only parsing and handler exceptions reach here. They are logged and not rethrown, so
            // the WebSocket loop keeps going.
            FileLogger.Warn($"WAITING_RTC 解析失败: {ex.Message}");
        }
    }

    /// <summary>
    /// Keeps at most one request per user, keyed and matched through SameUserId. RequestId reuses
    /// the userId. Users already on mic are never queued again.
    /// </summary>
    private void UpsertWaitingRequest(string userId, string? nickName, int role)
    {
        if (IsHostUser(userId)) return;
        if (CoHostMembers.Any(m => SameUserId(m.UserId, userId))) return;

        var existing = CoHostRequests.FirstOrDefault(x => SameUserId(x.UserId, userId));
        if (existing == null)
        {
            CoHostRequests.Add(new CoHostRequest
            {
                RequestId = userId,
                UserId = userId,
                NickName = string.IsNullOrWhiteSpace(nickName) ? userId : nickName,
                Role = role,
            });
            // The log line uses the same nickname-or-userId fallback as the stored request.
            OnLogMessage(I18n.F("Log.NewRequest", string.IsNullOrWhiteSpace(nickName) ? userId : nickName, userId));
        }
        else
        {
            // An existing request is only overwritten by a non-blank nickname or a nonzero role,
            // so a later sparse signal cannot erase known details.
            if (!string.IsNullOrWhiteSpace(nickName)) existing.NickName = nickName;
            if (role != 0) existing.Role = role;
        }
    }

    private void RemoveWaitingRequest(string userId)
    {
        // Walks backwards so RemoveAt does not skip entries. Every match is removed, duplicates
        // included.
        for (var i = CoHostRequests.Count - 1; i >= 0; i--)
        {
            if (SameUserId(CoHostRequests[i].UserId, userId))
                CoHostRequests.RemoveAt(i);
        }
    }

    // ---------------------------------------------------------------------
    // ENTER_RTC / FORBID_RTC
    // ---------------------------------------------------------------------

    private void ApplyEnterRtcFromWs(string dataJson)
    {
        // Same guard as the waiting handler: with co-hosting off, enter and leave signals are
        // ignored.
        if (!IsCoHostEnabled) return;
        try
        {
            using var doc = JsonDocument.Parse(
                string.IsNullOrWhiteSpace(dataJson) ? "{}" : dataJson);
            var root = doc.RootElement;
            var userId = ReadJsonString(root, "userId");
            if (string.IsNullOrEmpty(userId)) userId = ReadJsonString(root, "id");
            if (string.IsNullOrEmpty(userId) || IsHostUser(userId)) return;

            // Unlike the waiting form, isEnter is required here. A payload without it changes
            // nothing.
            if (!root.TryGetProperty("isEnter", out _)) return;
            var isEnter = ReadJsonBool(root, "isEnter");
            var nick = ReadJsonString(root, "nickname");
            if (string.IsNullOrEmpty(nick)) nick = ReadJsonString(root, "nickName");
            var role = ReadJsonInt(root, "role");

            if (isEnter)
            {
                // Enter path, in order: remember the mic keep, mark TRTC presence, add or update
                // the member, drop any pending request for them, then attach their video.
                RememberMikeKeep(userId);
                // 收到自己上台的 ENTER_RTC：clear 后的重新上台也可视作已在 TRTC 内
                MarkTrtcPresent(userId);
                UpsertCoHostMember(userId, nick, role);
                for (var i = CoHostRequests.Count - 1; i >= 0; i--)
                {
                    if (SameUserId(CoHostRequests[i].UserId, userId))
                        CoHostRequests.RemoveAt(i);
                }
                // The video tile falls back to the userId when the nickname is blank.
                TryAttachCoHostVideo(userId, string.IsNullOrWhiteSpace(nick) ? userId : nick);
            }
            else
            {
                // Leave path: forget the keep, set a tombstone, clear this user's entry in
                // _trtcLeaveUntilUtc, then remove the member locally.
                ForgetMikeKeep(userId);
                // 墓碑：防止离场信令未达/迟到的 TRTC ANCHOR_ENTER 把它复活成「应离开却在线」
                MarkDroppedUntilReenter(userId);
                RemoveMatching(_trtcLeaveUntilUtc, userId);
                RemoveCoHostMemberLocal(userId);
            }
        }
        catch (Exception ex)
        {
            FileLogger.Warn($"ENTER_RTC 解析失败: {ex.Message}");
        }
    }

    /// <summary>
    /// A forbid tears the user down the same way as a leave and also removes any waiting request.
    /// isForbid false, or a missing isForbid, does nothing.
    /// </summary>
    private void ApplyForbidRtcFromWs(string dataJson)
    {
        if (!IsCoHostEnabled) return;
        try
        {
            using var doc = JsonDocument.Parse(
                string.IsNullOrWhiteSpace(dataJson) ? "{}" : dataJson);
            var root = doc.RootElement;
            var userId = ReadJsonString(root, "userId");
            if (string.IsNullOrEmpty(userId)) userId = ReadJsonString(root, "id");
            if (string.IsNullOrEmpty(userId) || IsHostUser(userId)) return;
            if (!root.TryGetProperty("isForbid", out _)) return;

            if (ReadJsonBool(root, "isForbid"))
            {
                RemoveWaitingRequest(userId);
                ForgetMikeKeep(userId);
                MarkDroppedUntilReenter(userId);
                RemoveMatching(_trtcLeaveUntilUtc, userId);
                RemoveCoHostMemberLocal(userId);
            }
        }
        catch (Exception ex)
        {
            FileLogger.Warn($"FORBID_RTC 解析失败: {ex.Message}");
        }
    }

    /// <summary>
    /// This handler has no IsCoHostEnabled guard, so mute state is applied even while co-hosting is
    /// off.
    /// </summary>
    private void ApplySoundSwitchFromWs(string dataJson)
    {
        try
        {
            using var doc = JsonDocument.Parse(
                string.IsNullOrWhiteSpace(dataJson) ? "{}" : dataJson);
            var root = doc.RootElement;
            if (!root.TryGetProperty("muted", out _)) return;
            var muted = ReadJsonBool(root, "muted");
            // A numeric userId such as 1001 becomes "1001" through its raw text. Other JSON kinds
            // also turn into their raw text.
            var userId = root.TryGetProperty("userId", out var userEl)
                ? (userEl.ValueKind == JsonValueKind.String ? (userEl.GetString() ?? "") : userEl.GetRawText())
                : "";
            // With no userId, the mute applies to every current member. An unknown userId is
            // ignored.
            if (string.IsNullOrEmpty(userId))
            {
                foreach (var member in CoHostMembers)
                    ApplyCoHostMuteLocal(member, muted);
                return;
            }
            var memberFromAll = CoHostMembers.FirstOrDefault(x => SameUserId(x.UserId, userId));
            if (memberFromAll != null)
                ApplyCoHostMuteLocal(memberFromAll, muted);
        }
        catch (Exception ex)
        {
            FileLogger.Warn($"SOUND_SWITCH 解析失败: {ex.Message}");
        }
    }

    // 抖音连麦台「本人视频开 / 关」
    private void ApplyVideoSwitchFromWs(string dataJson)
    {
        // blind true means the member's camera is off. Both the member's HasCamera flag and the
        // remote camera state are set from it.
        try
        {
            using var doc = JsonDocument.Parse(
                string.IsNullOrWhiteSpace(dataJson) ? "{}" : dataJson);
            var root = doc.RootElement;
            var userId = root.TryGetProperty("userId", out var user)
                ? (user.ValueKind == JsonValueKind.String ? (user.GetString() ?? "") : user.GetRawText())
                : "";
            if (string.IsNullOrEmpty(userId)) return;
            if (!root.TryGetProperty("blind", out _)) return;

            var blind = ReadJsonBool(root, "blind");
            var match = CoHostMembers.FirstOrDefault(x => SameUserId(x.UserId, userId));
            // Users who are not on mic are ignored, so a switch signal never creates a member.
            if (match == null) return;

            match.HasCamera = !blind;
            SetRemoteCameraEnabled(userId, !blind, match.NickName);
        }
        catch (Exception ex)
        {
            FileLogger.Warn($"VIDEO_SWITCH 解析失败: {ex.Message}");
        }
    }

    /// <summary>
    /// The payload is a map from userId to new nickname. A root that is not an object throws inside
    /// EnumerateObject and only gets logged.
    /// </summary>
    private void ApplyNicknameUpdateFromWs(string dataJson)
    {
        try
        {
            using var doc = JsonDocument.Parse(
                string.IsNullOrWhiteSpace(dataJson) ? "{}" : dataJson);
            foreach (var prop in doc.RootElement.EnumerateObject())
            {
                var nick = prop.Value.ValueKind == JsonValueKind.String
                    ? (prop.Value.GetString() ?? "") : "";
                if (string.IsNullOrEmpty(nick)) continue;
                var req = CoHostRequests.FirstOrDefault(x => SameUserId(x.UserId, prop.Name));
                if (req != null) req.NickName = nick;
                var member = CoHostMembers.FirstOrDefault(x => SameUserId(x.UserId, prop.Name));
                if (member != null) member.NickName = nick;
                // Every compositor source tied to the user is renamed, matched by source key or by
                // RemoteUserId. Screen-share sources get the localized remote-screen label built
                // around the nickname.
                foreach (var pair in _coHostSources)
                {
                    if (SameUserId(UserIdFromSourceKey(pair.Key), prop.Name) ||
                        SameUserId(pair.Value.RemoteUserId, prop.Name))
                    {
                        var src = pair.Value;
                        src.Name = src.IsScreenShare ? I18n.F("Source.RemoteScreen", nick) : nick;
                        src.OverlayLabel = src.Name;
                        MeetingTileRenderer.RefreshChrome(src);
                    }
                }
                // A render is requested once per map entry, even when nothing matched.
                Compositor.RequestRender();
            }
        }
        catch (Exception ex)
        {
            FileLogger.Warn($"UPDATE_NICKNAME_RTC 解析失败: {ex.Message}");
        }
    }

    // END_RTC：主播显式「关闭」传 false；直接在线程工具 × 退出常随直播结束发异常 END。
    // 直播仍在推流时绝不能拆 TRTC / 停麦 / 清连麦状态，否则下一位连麦会走「点击无反应」的半残 TRTC。
    private void HandleRtcEnded(string dataJson)
    {
        // abnormal is true only when isAbnormalEnd is JSON true or a nonzero integer. A string
        // "1", a non-integer number or a parse failure all leave it false, and handling continues.
        var abnormal = false;
        try
        {
            using var doc = JsonDocument.Parse(
                string.IsNullOrWhiteSpace(dataJson) ? "{}" : dataJson);
            if (doc.RootElement.TryGetProperty("isAbnormalEnd", out var ae))
                abnormal = ae.ValueKind == JsonValueKind.True ||
                           (ae.ValueKind == JsonValueKind.Number && ae.GetInt32() != 0);
        }
        catch { /* ignore */ }

        // There is nothing to clean up when co-hosting is off and both lists are already empty.
        if (!IsCoHostEnabled && CoHostMembers.Count == 0 && CoHostRequests.Count == 0) return;

        if (IsPublishing || _reclaimingHostSeat)
        {
            // 直播中：线程被踢/异常退出常带 END_RTC —— 只忽略会话内的连麦状态，直播继续；下一位连麦 START 来了照常开 TRTC。
            FileLogger.Warn($"忽略连麦 END（直播仍在进行 / 正在夺回主持席）abnormal={abnormal}");
            // The lists are refreshed from the server instead of cleared, so the local state
            // matches what the backend still holds.
            if (IsCoHostEnabled) RefreshCoHostListsAsync();
            return;
        }

        // The backend is not notified, because this END already came from the backend side.
        CleanupCoHostLocal(notifyBackend: false);
        CoHostStatusText = I18n.T(abnormal ? "CoHost.EndedAbnormal" : "CoHost.Ended");
        OnLogMessage(I18n.T(abnormal ? "Log.CoHostEndedAbnormal" : "Log.CoHostEnded"));
        // Only an abnormal end shows a modal dialog. A normal end updates only the status text and
        // the log.
        if (abnormal)
            MessageBox.Show(I18n.T("Dialog.CoHostEndedAbnormal"), I18n.T("Dialog.CoHostEndedTitle"),
                MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    /// <summary>
    /// 余额预警弹窗的跳过原因；本地门槛 30 元（3000 分），麦上不足 5 方（含主持）时不提醒。
    /// </summary>
    public static string? NsfPopupSkipReason(bool isCoHostEnabled, int coHostMembers,
        bool hasSurplus, int surplusFen)
    {
        // Returns null when the popup should show. For example: 3 members give 4 on mic and are
        // skipped. 4 members with surplusFen 3000 show, because the check is strictly greater. 4
        // members with 3500 are skipped. An unknown balance with 5 or more on mic always shows.
        var onMikeCount = coHostMembers + 1; // +主播
        if (!isCoHostEnabled) return "未开启连麦";
        if (onMikeCount < 5) return $"麦上仅 {onMikeCount} 方（含主持），未到提醒档位";
        if (hasSurplus && surplusFen > 3000)
            return $"余额高于本地门槛 {NsfLowBalanceYuan} 元";
        return null;
    }

    private void HandleRtcNsf(string dataJson)
    {
        var surplusFen = 0;
        var hasSurplus = false;
        try
        {
            using var doc = JsonDocument.Parse(
                string.IsNullOrWhiteSpace(dataJson) ? "{}" : dataJson);
            if (doc.RootElement.TryGetProperty("surplus", out var si) &&
                si.ValueKind == JsonValueKind.Number)
            {
                // GetInt32 throws on fractional or out-of-range numbers. The catch below then
                // leaves hasSurplus false and surplusFen 0.
                surplusFen = si.GetInt32();
                hasSurplus = true;
            }
        }
        catch { /* ignore */ }

        // Fen are divided by 100 to get yuan: 2550 becomes "25.5" and 3000 becomes "30".
        var text = hasSurplus ? I18n.F("Dialog.BalanceYuan", (surplusFen / 100m).ToString("0.##")) : I18n.T("Dialog.BalanceUnknown");
        // The balance display is updated before the skip check, so it stays current even when no
        // popup is shown.
        if (hasSurplus) ApplyCoHostBalanceFen(surplusFen);
        var skipReason = NsfPopupSkipReason(IsCoHostEnabled, CoHostMembers.Count, hasSurplus, surplusFen);
        if (skipReason != null)
        {
            FileLogger.Info($"连麦余额预警已忽略（{skipReason}，{text}）");
            return;
        }

        OnLogMessage(I18n.F("Log.BalanceLow", text));
        // 节流：相同余额 60s 内不重复弹，避免模块级重发轰炸
        if (surplusFen == _lastNsfSurplusFen)
        {
            // Example: the same 2500 arriving at 0s and again at 30s shows one dialog, while a
            // different amount shows at once. An unknown balance keys as 0, so repeated unknowns
            // throttle together.
            if ((DateTime.UtcNow - _lastNsfPopupUtc).TotalSeconds < 60)
                return;
        }
        // The throttle state is recorded before MessageBox.Show, which blocks until the dialog is
        // closed.
        _lastNsfSurplusFen = surplusFen;
        _lastNsfPopupUtc = DateTime.UtcNow;
        MessageBox.Show(I18n.F("Dialog.BalanceLow", text), I18n.T("Dialog.BalanceLowTitle"),
            MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    // ---------------------------------------------------------------------
    // Config / Accept mode / Guest invite code
    // ---------------------------------------------------------------------

    // 拉取连麦配置：lockMode / acceptType / RTC 用户号，再刷新禁麦名单。
    private async Task LoadCoHostConfigAsync()
    {
        // Without a service or a room there is nothing to query, and the defaults stay in place.
        if (_coHostService == null || string.IsNullOrWhiteSpace(RoomId)) return;
        var requestedRoomId = RoomId;
        var (ok, _, cfg) = await _coHostService.GetConfigAsync(requestedRoomId);
        if (requestedRoomId != RoomId) return; // 查询期间换直播间：丢弃结果，别把旧房间的锁/RTC 房号写进新房间状态
        if (!ok || cfg == null) return;   // 拉取失败静默降级：保持默认（未锁定、接受所有人）
        ApplyLockModeFromServer(cfg.LockMode);
        ApplyAcceptTypeFromServer(cfg.AcceptType);
        ApplyRtcUserIdFromServer(cfg.RtcUserId, "config");
        // The forbidden-user list is refreshed only after a successful, current config read.
        await RefreshForbidUsersAsync();
    }

    private void ApplyAcceptTypeFromWs(string dataJson)
    {
        try
        {
            using var doc = JsonDocument.Parse(
                string.IsNullOrWhiteSpace(dataJson) ? "{}" : dataJson);
            var root = doc.RootElement;
            // A missing acceptType is ignored. A value that cannot be parsed falls back to 3, and
            // Normalize then brings it into the accepted range.
            if (!root.TryGetProperty("acceptType", out _)) return;
            ApplyAcceptTypeFromServer(CoHostAcceptTypes.Normalize(
                ReadJsonInt(root, "acceptType", 3)));
        }
        catch (Exception ex)
        {
            FileLogger.Warn($"ACCEPT_TYPE 解析失败: {ex.Message}");
        }
    }

    // 抖音 START：带 lockMode（锁定开/关）与 acceptType（接收类型），供台主校正两者
    private void ApplyRtcStartFromWs(string dataJson)
    {
        try
        {
            using var doc = JsonDocument.Parse(
                string.IsNullOrWhiteSpace(dataJson) ? "{}" : dataJson);
            var root = doc.RootElement;
            // lockMode and acceptType are applied independently, so a START carrying only one of
            // them leaves the other alone.
            if (root.TryGetProperty("lockMode", out _))
                ApplyLockModeFromServer(ReadJsonBool(root, "lockMode"));
            if (root.TryGetProperty("acceptType", out _))
                ApplyAcceptTypeFromServer(CoHostAcceptTypes.Normalize(
                    ReadJsonInt(root, "acceptType", 3)));
        }
        catch (Exception ex)
        {
            FileLogger.Warn($"START 解析失败: {ex.Message}");
        }
    }

    // 把服务端下发的锁定模式反映到本地开关，且标记为"服务端回填"，避免回填被当成用户操作再回推一次
    private void ApplyLockModeFromServer(bool lockMode)
    {
        // The finally block clears the suppression flag even if the setter throws. The status hint
        // is refreshed once the final value is in place.
        _suppressLockModeSync = true;
        try { IsCoHostLockMode = lockMode; }
        finally { _suppressLockModeSync = false; }
        RefreshCoHostStatusHint();
    }

    private async Task PersistCoHostLockModeAsync(bool lockMode)
    {
        // While an earlier request is still running, the call returns without contacting the
        // service.
        if (_coHostService == null || string.IsNullOrWhiteSpace(RoomId) || IsCoHostLockBusy) return;
        IsCoHostLockBusy = true;
        try
        {
            var err = await _coHostService.SetLockModeAsync(RoomId, lockMode);
            if (!string.IsNullOrEmpty(err))
            {
                // The rollback goes through ApplyLockModeFromServer, so it is suppressed and does
                // not start another persist.
                ApplyLockModeFromServer(!lockMode); // 回滚本地开关 + 状态文案
                OnLogMessage(I18n.F("Log.LockFailed", err));
                MessageBox.Show(I18n.F("Dialog.LockFailed", err), I18n.T("Dialog.LockTitle"),
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            OnLogMessage(I18n.T(lockMode ? "Log.LockOn" : "Log.LockOff"));
        }
        finally
        {
            IsCoHostLockBusy = false;
        }
    }

    // 把服务端下发的接收类型反映到本地下拉框；标记服务端回填，避免被当成用户操作再回推一次
    private void ApplyAcceptTypeFromServer(int acceptType)
    {
        // _serverAcceptType keeps the last value the server confirmed. _acceptTypeHydrated records
        // that at least one server value has been applied.
        _serverAcceptType = CoHostAcceptTypes.Normalize(acceptType);
        _suppressAcceptTypeSync = true;
        try { CoHostAcceptType = _serverAcceptType; }
        finally { _suppressAcceptTypeSync = false; }
        _acceptTypeHydrated = true;
    }

    /// <summary>
    /// Roles 0, 1 and any other value count as invitable guests. Only role 2 is excluded.
    /// </summary>
    private static bool IsInviteGuestRole(int role) =>
        role != 2; // ROLE: 2=FORBIDDEN_GUEST

    private async Task AutoApproveWaitingGuestsAsync()
    {
        if (!IsCoHostEnabled || _coHostService == null || string.IsNullOrWhiteSpace(RoomId)) return;
        // Re-entrant calls only set the rerun flag. For example, two waiting signals arriving
        // during an await cause one more pass over a fresh list, not two parallel loops.
        if (_autoApprovingGuests)
        {
            _autoApproveAgain = true;
            return;
        }

        _autoApprovingGuests = true;
        try
        {
            do
            {
                _autoApproveAgain = false;
                // The list is snapshotted, because approving changes CoHostRequests while it is
                // being iterated.
                var waiting = CoHostRequests.Where(r => IsInviteGuestRole(r.Role)).ToList();
                foreach (var w in waiting)
                {
                    // An early return still resets _autoApprovingGuests in the finally block. A
                    // leftover rerun flag is cleared at the start of the next pass.
                    if (!IsCoHostEnabled) return;
                    if (IsCoHostMikeFull)
                    {
                        OnLogMessage(I18n.T("Log.FullAuto"));
                        return;
                    }
                    // Non-interactive approval, one request at a time, so the full-mic check above
                    // sees each result before the next request.
                    await ApproveCoHostCoreAsync(w, interactive: false);
                }
            } while (_autoApproveAgain && IsCoHostEnabled);
        }
        finally
        {
            _autoApprovingGuests = false;
        }
    }

    private Task LoadGuestInviteCodeAsync()
    {
        if (_coHostService == null || string.IsNullOrWhiteSpace(RoomId)) return Task.CompletedTask;
        // Callers for the same room share the load already running. A different room, or a
        // finished task, starts a new load.
        if (_guestInviteLoadTask is { IsCompleted: false } && _guestInviteLoadRoomId == RoomId)
            return _guestInviteLoadTask;

        _guestInviteLoadRoomId = RoomId;
        _guestInviteLoadTask = LoadGuestInviteCodeCoreAsync();
        return _guestInviteLoadTask;
    }

    // 仅用于向访客展示“访客申请密码”；不会调用审批、搜索或移除接口改变麦位。
    private async Task LoadGuestInviteCodeCoreAsync()
    {
        if (_coHostService == null || string.IsNullOrWhiteSpace(RoomId)) return;
        var requestedRoomId = RoomId;
        // _guestInviteSeq is captured so that a newer load, which changes the sequence, makes this
        // result stale.
        var seq = _guestInviteSeq;
        GuestInviteBusy = true;
        try
        {
            var (ok, err, code) = await _coHostService.GetPasswordAsync(requestedRoomId);
            // 查询期间批量刷新产生了新的序列号，或切到其它直播间时，都把本次结果丢掉。
            if (seq != _guestInviteSeq || requestedRoomId != RoomId) return;

            if (!ok)
            {
                OnLogMessage(I18n.F("Log.InviteCodeFailed", err));
                return;
            }

            // A null code is stored as an empty string.
            GuestInviteCode = code ?? "";
        }
        finally
        {
            // Only the load that is still current clears the busy flag, so a stale load cannot
            // hide the indicator of a newer one.
            if (seq == _guestInviteSeq) GuestInviteBusy = false;
        }
    }

    private async Task PersistCoHostAcceptTypeAsync(int acceptType)
    {
        // The busy flag makes overlapping calls return without contacting the service.
        if (_coHostService == null || string.IsNullOrWhiteSpace(RoomId) || IsCoHostAcceptTypeBusy) return;
        IsCoHostAcceptTypeBusy = true;
        try
        {
            var err = await _coHostService.SetAcceptTypeAsync(RoomId, acceptType);
            if (!string.IsNullOrEmpty(err))
            {
                OnLogMessage(I18n.F("Log.AcceptFailed", err));
                MessageBox.Show(I18n.F("Dialog.AcceptFailed", err), I18n.T("Dialog.AcceptTitle"),
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                // On failure the config is reloaded, so the dropdown goes back to the value the
                // server still holds.
                await LoadCoHostConfigAsync();
                return;
            }
            _serverAcceptType = acceptType;
            OnLogMessage(I18n.F("Log.AcceptSet", CoHostAcceptTypes.ToText(acceptType)));
        }
        finally
        {
            IsCoHostAcceptTypeBusy = false;
        }
    }

    /// <summary>
    /// True when the error text contains either the arrears phrase or the insufficient-balance
    /// phrase. Null or empty text is false.
    /// </summary>
    private static bool IsCoHostArrearsMessage(string? err) =>
        !string.IsNullOrEmpty(err) &&
        (err.Contains("欠费") || err.Contains("余额不足"));

    /// <summary>
    /// A missing property is false. Integers are true when nonzero, so 2 is true, while 1.5 fails
    /// TryGetInt32 and is false. Only the strings "true", "1" and "True" are true, so "TRUE" is
    /// false.
    /// </summary>
    private static bool ReadJsonBool(JsonElement el, string name)
    {
        if (!el.TryGetProperty(name, out var p)) return false;
        return p.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Number => p.TryGetInt32(out var i) && i != 0,
            JsonValueKind.String => p.GetString() is "true" or "1" or "True",
            _ => false,
        };
    }

    /// <summary>
    /// A string such as "3" parses to 3. A non-integer such as 3.7, a null, or a missing property
    /// returns the fallback.
    /// </summary>
    private static int ReadJsonInt(JsonElement el, string name, int fallback = 0)
    {
        if (!el.TryGetProperty(name, out var p)) return fallback;
        if (p.ValueKind == JsonValueKind.Number && p.TryGetInt32(out var i)) return i;
        if (p.ValueKind == JsonValueKind.String && int.TryParse(p.GetString(), out var s)) return s;
        return fallback;
    }

    /// <summary>
    /// Numbers keep their raw JSON text, so 1001 becomes "1001". Null, objects and arrays give an
    /// empty string.
    /// </summary>
    private static string ReadJsonString(JsonElement el, string name)
    {
        if (!el.TryGetProperty(name, out var p)) return "";
        return p.ValueKind switch
        {
            JsonValueKind.String => p.GetString() ?? "",
            JsonValueKind.Number => p.GetRawText(),
            JsonValueKind.True => "true",
            JsonValueKind.False => "false",
            _ => "",
        };
    }

    private void OnRemoteVideoFrame(string userId, TRTCVideoStreamType streamType,
        nint data, uint length, uint width, uint height, TRTCVideoRotation rotation)
    {
        // The sub stream is the screen share. Any other stream type goes to the camera source.
        var isScreen = streamType == TRTCVideoStreamType.TRTCVideoStreamTypeSub;
        // Frames for users with no matching source are dropped without a render.
        if (TryGetCoHostSource(userId, isScreen, out var src))
        {
            src.UpdateRemoteFrame(data, length, width, height, rotation);
            Compositor.RequestRender();
        }
    }

    private void ApplyCoHostLayout()
    {
        // Coalesces calls: any number of calls before the dispatcher runs produce one layout pass
        // at Background priority.
        if (_coHostLayoutQueued) return;
        _coHostLayoutQueued = true;
        _dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
        {
            // The flag is cleared before the layout work, so a call made during
            // ApplyCoHostLayoutCore queues another pass.
            _coHostLayoutQueued = false;
            ApplyCoHostLayoutCore();
        }));
    }

    private void ApplyCoHostLayoutCore()
    {
        var members = OrderedRemoteSources();
        // 抖音「本人关视频」的镜头源不入舞台格
        HideOffAirRemoteSources(members);

        var anchorSource = FindAnchorSource();

        // With no remote members on stage, the saved single-anchor layout is restored.
        if (members.Count == 0)
        {
            RestoreAnchorLayout();
            return;
        }
        // The anchor's own layout is saved before the grid takes over, so RestoreAnchorLayout can
        // bring it back later.
        SaveAnchorLayoutIfNeeded(anchorSource);

        CoHostLayout.ApplyLayout(anchorSource, members, DisplayUserLabel);
        Compositor.NotifySceneLayoutChanged();
    }

}
