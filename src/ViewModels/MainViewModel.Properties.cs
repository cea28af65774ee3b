/*
 * Holds the main view model's observable state for co-hosting, guest invites, room connection and
 * live counters, and reacts to the change hooks the toolkit generates for them. Most hooks
 * re-raise notifications for dependent computed properties or command CanExecute state so that
 * bindings refresh. A room change resets per-room co-host state and starts async reloads.
 * Lock-mode and accept-type changes are written back unless a suppress flag or the auth-expired
 * stay state is set.
 */
using System;
using System.Collections.Concurrent;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FenlaRex.Compositor;
using FenlaRex.Models;
using FenlaRex.Services;

namespace FenlaRex.ViewModels;

public partial class MainViewModel : ObservableObject
{
    [ObservableProperty] private CoHostLayoutMode _coHostLayoutMode = CoHostLayoutMode.PipTopRight;
    [ObservableProperty] private bool _isCoHostLockMode;
    [ObservableProperty] private bool _isCoHostLockBusy;
    [ObservableProperty] private bool _isCoHostAcceptTypeBusy;
    [ObservableProperty] private bool _guestInviteBusy;
    [ObservableProperty] private bool _isConnectingRoom;
    [ObservableProperty] private bool _hasCoHostBalance;
    [ObservableProperty] private bool _isCoHostBalanceLow;
    [ObservableProperty] private int _rightPanelTabIndex;
    [ObservableProperty] private SourceItem? _selectedSource;
    [ObservableProperty] private int _onlineCount;
    [ObservableProperty] private int _likeCount;
    [ObservableProperty] private int _commentCount;
    [ObservableProperty] private bool _isAuthExpiredStay;

    /// <summary>
    /// Clearing _acceptTypeHydrated means accept-type changes made before the new room's config
    /// arrives are not persisted. The invite code and forbidden list are emptied before the
    /// per-room reloads begin.
    /// </summary>
    partial void OnRoomIdChanged(string value)
    {
        OnPropertyChanged(nameof(ConnectionSummary));
        OnPropertyChanged(nameof(CanSetCoHostLock));
        OnPropertyChanged(nameof(CanSetCoHostAcceptType));
        OnPropertyChanged(nameof(CanManageGuestInvite));
        _acceptTypeHydrated = false;
        _guestInviteSeq++;
        GuestInviteCode = ""; // 默认不展示；观众唤起码按房间获取
        CoHostForbidden.Clear();
        CoHostQueueTabIndex = 0;
        LoadCoHostConfigAsync();
        LoadGuestInviteCodeAsync();
    }

    partial void OnUserIdChanged(string value) => OnPropertyChanged(nameof(ConnectionSummary));

    partial void OnCurrentRoomTitleChanged(string value) => OnPropertyChanged(nameof(ConnectionSummary));

    partial void OnStatusTextChanged(string value)
    {
        // Error takes precedence: a key listed as both error and warning sets only IsStatusError.
        IsStatusError = ErrorStatusKeys.Contains(_statusTextKey);
        IsStatusWarning = !IsStatusError && WarningStatusKeys.Contains(_statusTextKey);
        RefreshLiveBadge();
    }

    partial void OnLogTextChanged(string value)
    {
        CopyLogCommand.NotifyCanExecuteChanged();
        ClearLogCommand.NotifyCanExecuteChanged();
    }

    partial void OnIsInRoomChanged(bool value)
    {
        UpdateStatusText();
        NotifyCoHostCommandsCanExecuteChanged();
    }

    partial void OnIsPublishingChanged(bool value)
    {
        // When publishing stops, the uplink text and the zero-bitrate tick counter are reset, and
        // co-host state is reset with it.
        if (!value)
        {
            UplinkStatsText = "";
            _zeroUplinkBitrateTicks = 0;
            ResetCoHostBecauseLiveStopped();
        }

        UpdateStatusText();
        NotifyAccountRoomCommandsCanExecuteChanged();
        NotifyCoHostCommandsCanExecuteChanged();
    }

    partial void OnIsCoHostEnabledChanged(bool value)
    {
        OnPropertyChanged(nameof(GuestInviteHint));
        NotifyCoHostCommandsCanExecuteChanged();
        // Enabling co-host checks for speaker echo. Disabling clears any leftover speaker hint.
        if (value) MaybeWarnSpeakerEcho();
        else if (!string.IsNullOrEmpty(SpeakerHintText)) SpeakerHintText = "";
    }

    partial void OnCoHostLayoutModeChanged(CoHostLayoutMode value)
    {
        // The mode is copied into CoHostLayout before ApplyCoHostLayout runs, so the apply step
        // sees the new mode.
        CoHostLayout.Mode = value;
        ApplyCoHostLayout();
    }

    partial void OnIsCoHostLockModeChanged(bool value)
    {
        RefreshCoHostStatusHint(); // 状态行「禁新连」分支读取锁定模式，必须随每次切换刷新（含程序化切换）
        // The status hint refreshes even for programmatic changes. Only user-driven changes reach
        // persistence, and none do while the auth-expired stay state is set.
        if (_suppressLockModeSync || IsAuthExpiredStay) return;

        PersistCoHostLockModeAsync(value);
    }

    partial void OnIsCoHostLockBusyChanged(bool value) => OnPropertyChanged(nameof(CanSetCoHostLock));

    partial void OnCoHostAcceptTypeChanged(int value)
    {
        OnPropertyChanged(nameof(GuestInviteHint));
        if (_suppressAcceptTypeSync || IsAuthExpiredStay) return;

        // An out-of-range value is replaced with its normalized form and the hook returns without
        // persisting it.
        int normalized = CoHostAcceptTypes.Normalize(value);
        if (normalized != value)
        {
            ApplyAcceptTypeFromServer(normalized);
            return;
        }

        // A write happens only after the server value has been loaded, and only when the new value
        // differs from the last known server value.
        if (!_acceptTypeHydrated || normalized == _serverAcceptType) return;

        PersistCoHostAcceptTypeAsync(normalized);
    }

    partial void OnIsCoHostAcceptTypeBusyChanged(bool value) => OnPropertyChanged(nameof(CanSetCoHostAcceptType));

    partial void OnGuestInviteCodeChanged(string value) => OnPropertyChanged(nameof(GuestInviteDisplay));

    /// <summary>
    /// The busy flag gates both the copy and refresh invite commands, as well as the display text.
    /// </summary>
    partial void OnGuestInviteBusyChanged(bool value)
    {
        OnPropertyChanged(nameof(CanManageGuestInvite));
        OnPropertyChanged(nameof(GuestInviteDisplay));
        CopyGuestInviteCommand.NotifyCanExecuteChanged();
        RefreshGuestInviteCommand.NotifyCanExecuteChanged();
    }

    partial void OnIsConnectingRoomChanged(bool value) => NotifyAccountRoomCommandsCanExecuteChanged();
}
