/*
 * Hosts the room picker dialog over RoomListViewModel. It forwards tab changes, near-bottom
 * scrolling and double-clicks to the view model, and closes with DialogResult true when the view
 * model raises RequestClose.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using FenlaRex.Models;
using FenlaRex.ViewModels;

namespace FenlaRex;

/// <summary>选择直播间（模态）：确认后 <see cref="SelectedRoom"/> 为所选房间，DialogResult 为 true。</summary>
public partial class RoomListWindow : Window
{
    /// <summary>距列表底部不足这么多行时加载下一页（ListBox 按项滚动）。</summary>
    private const double LoadMoreThreshold = 3;

    private readonly RoomListViewModel _vm;

    public LiveRoom? SelectedRoom => _vm.ConfirmedRoom;

    public RoomListWindow(string appToken)
    {
        _vm = new RoomListViewModel(appToken);
        InitializeComponent();
        DataContext = _vm;
        // Setting DialogResult on a modal window closes it, so ShowDialog returns true.
        _vm.RequestClose += () => DialogResult = true;
        // DetachLocale is called once the window closes.
        Closed += (_, _) => _vm.DetachLocale();
    }

    private void Tab_Checked(object sender, RoutedEventArgs e)
    {
        // A tab's Tag must be a numeric string; tabs without one are ignored.
        if (sender is FrameworkElement { Tag: string tag } && int.TryParse(tag, out var range))
            _vm.SwitchTab(range);
    }

    private void RoomList_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        // Only downward scrolling counts. With extent 50, offset 40 and viewport 8, 2 rows remain,
        // which is below 3, so the next page loads; the task is not awaited.
        if (e.VerticalChange > 0 && e.ExtentHeight - e.VerticalOffset - e.ViewportHeight < LoadMoreThreshold)
            _ = _vm.LoadMoreAsync();
    }

    private void RoomItem_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (_vm.ConfirmCommand.CanExecute(null))
            _vm.ConfirmCommand.Execute(null);
    }
}
