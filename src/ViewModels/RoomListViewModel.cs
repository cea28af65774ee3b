/*
 * Backs a room picker. Pages of rooms for the current tab are fetched from LiveRoomService into
 * _allRooms, and Rooms shows the subset that matches Keyword. LoadAsync restarts at page one,
 * LoadMoreAsync appends the next page, and SwitchTab clears the keyword and reloads. Each fetch
 * captures _loadGeneration and drops its result if a newer load started in the meantime. Keyword
 * edits wait 200 ms before filtering. IsEmpty, HasError and ShowRoomList are derived from
 * IsLoading, ErrorMessage and Rooms, and NotifyListState re-raises them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FenlaRex.Localization;
using FenlaRex.Models;
using FenlaRex.Services;

namespace FenlaRex.ViewModels;

public partial class RoomListViewModel : ObservableObject
{
    private readonly string _appToken;
    /// <summary>
    /// Cancelled and replaced on every Keyword change, so only the last edit within the 200 ms
    /// window runs the filter.
    /// </summary>
    private CancellationTokenSource? _filterCts;

    /// <summary>每页拉取条数。</summary>
    private const int PageSize = 50;

    public ObservableCollection<LiveRoom> Rooms { get; } = new();

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string _keyword = "";

    [ObservableProperty]
    private LiveRoom? _selectedRoom;

    [ObservableProperty]
    private string _errorMessage = "";

    public int CurrentRange => _currentRange;

    // 空态/错态/列表三者互斥。
    public bool IsEmpty => !IsLoading && string.IsNullOrEmpty(ErrorMessage) && Rooms.Count == 0;
    public bool HasError => !IsLoading && !string.IsNullOrEmpty(ErrorMessage);
    public bool ShowRoomList => !IsLoading && string.IsNullOrEmpty(ErrorMessage) && Rooms.Count > 0;

    public RoomListViewModel() : this("") { }

    public RoomListViewModel(string appToken)
    {
        _appToken = appToken;
        // 房间项没有 ViewModel，绑不动，换语言时在原地重挂它们的显示文字。
        I18n.LanguageChanged += OnUiLanguageChanged;
        // Fire-and-forget: the constructor returns before the first page arrives, and LoadAsync
        // catches its own exceptions.
        _ = LoadAsync();
    }

    /// <summary>窗口关闭时摘掉语言变更的订阅。</summary>
    public void DetachLocale()
    {
        I18n.LanguageChanged -= OnUiLanguageChanged;
    }

    private void OnUiLanguageChanged(object? sender, EventArgs e)
    {
        // _allRooms also holds rooms hidden by the filter, so both lists are refreshed; a room
        // that is in both gets raised twice.
        foreach (var room in _allRooms) room.RaiseLocale();
        foreach (var room in Rooms) room.RaiseLocale();
    }

    [RelayCommand]
    public async Task LoadAsync()
    {
        // Bumping the generation invalidates any LoadAsync or LoadMoreAsync still in flight,
        // because each compares its captured value after its await.
        var generation = ++_loadGeneration;
        _pageNum = 1;
        _hasMore = true;
        IsLoading = true;
        ErrorMessage = "";
        Rooms.Clear();
        _allRooms = new List<LiveRoom>();
        NotifyListState();

        try
        {
            var (success, rooms, hasMore, error) = await _service.FetchRoomsAsync(_appToken, _currentRange, _pageNum, PageSize, "");
            if (generation != _loadGeneration) return; // 已被换页签或刷新取代
            if (!success)
            {
                ErrorMessage = string.IsNullOrWhiteSpace(error)
                    ? I18n.T("Rooms.Failed")
                    : error;
                _allRooms = new List<LiveRoom>();
                _hasMore = false;
                Diagnostics.FileLogger.Warn($"直播间列表加载失败: {ErrorMessage}");
                return;
            }
            _allRooms = rooms;
            _hasMore = hasMore;
            foreach (var r in rooms)
                Rooms.Add(r);
            ErrorMessage = "";
        }
        catch (Exception ex)
        {
            if (generation != _loadGeneration) return;
            ErrorMessage = I18n.T("Rooms.Failed");
            _allRooms = new List<LiveRoom>();
            Diagnostics.FileLogger.Error("直播间列表加载异常", ex);
        }
        finally
        {
            // Only the newest load clears IsLoading; a superseded load leaves that to the load
            // that replaced it.
            if (generation == _loadGeneration)
            {
                IsLoading = false;
                NotifyListState();
            }
        }
    }

    private readonly FenlaRex.Services.LiveRoomService _service = new();
    private List<LiveRoom> _allRooms = new();
    private int _pageNum = 1;
    private bool _hasMore = true;
    private bool _isLoadingMore;
    private int _loadGeneration;

    public async Task LoadMoreAsync()
    {
        // HasError blocks paging after a failed first load, and IsLoading blocks it while a reload
        // runs.
        if (_isLoadingMore || !_hasMore || IsLoading || HasError) return;
        _isLoadingMore = true;
        var generation = _loadGeneration;
        try
        {
            // The page number is advanced before the request and rolled back on failure or
            // exception, so the same page is requested again next time.
            _pageNum++;
            var (success, rooms, hasMore, error) = await _service.FetchRoomsAsync(_appToken, _currentRange, _pageNum, PageSize, "");
            if (generation != _loadGeneration) return; // 期间已换页签或刷新，旧页作废
            if (!success)
            {
                _pageNum--;
                Diagnostics.FileLogger.Warn($"直播间列表加载更多失败: {error}");
                return;
            }
            _hasMore = hasMore;

            foreach (var r in rooms)
            {
                _allRooms.Add(r);
            }
            // Reapplies the current keyword to the enlarged _allRooms, which rebuilds Rooms from
            // scratch.
            ApplyFilter(Keyword);
        }
        catch
        {
            if (generation == _loadGeneration) _pageNum--;
        }
        finally
        {
            _isLoadingMore = false;
        }
    }

    private int _currentRange = 1;

    public void SwitchTab(int range)
    {
        if (_currentRange == range) return;
        _currentRange = range;
        // Clearing Keyword also schedules a delayed ApplyFilter through OnKeywordChanged,
        // alongside the reload.
        Keyword = "";
        _ = LoadAsync();
    }

    private void NotifyListState()
    {
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(HasError));
        OnPropertyChanged(nameof(ShowRoomList));
    }

    [RelayCommand(CanExecute = nameof(CanConfirm))]
    private void Confirm()
    {
        ConfirmedRoom = SelectedRoom;
        RequestClose?.Invoke();
    }

    public bool CanConfirm => SelectedRoom != null;

    public LiveRoom? ConfirmedRoom { get; private set; }

    public event Action? RequestClose;

    private async Task FilterAsync(string keyword, CancellationToken ct)
    {
        try { await Task.Delay(200, ct); }
        catch (OperationCanceledException) { return; }
        if (ct.IsCancellationRequested) return;
        // Skips filtering while an error is shown, so ApplyFilter cannot replace the error state
        // with a list.
        if (HasError) return;
        ApplyFilter(keyword);
    }

    private void ApplyFilter(string keyword)
    {
        Rooms.Clear();
        if (string.IsNullOrWhiteSpace(keyword))
        {
            foreach (var r in _allRooms)
                Rooms.Add(r);
            NotifyListState();
            return;
        }
        foreach (var r in _allRooms)
        {
            // Title matches ignore case; RoomId matches are ordinal and case-sensitive.
            if (r.Title.Contains(keyword, StringComparison.OrdinalIgnoreCase) ||
                r.RoomId.Contains(keyword))
            {
                Rooms.Add(r);
            }
        }
        NotifyListState();
    }

    partial void OnIsLoadingChanged(bool value) => NotifyListState();
    partial void OnSelectedRoomChanged(LiveRoom? value) => ConfirmCommand.NotifyCanExecuteChanged();
    /// <summary>
    /// The previous source is cancelled and disposed before a new delayed FilterAsync starts with a
    /// fresh token.
    /// </summary>
    partial void OnKeywordChanged(string value) { _filterCts?.Cancel(); _filterCts?.Dispose(); _filterCts = new CancellationTokenSource(); _ = FilterAsync(value, _filterCts.Token); }
    partial void OnErrorMessageChanged(string value) => NotifyListState();
}
