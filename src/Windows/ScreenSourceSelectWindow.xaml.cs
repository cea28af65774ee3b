/*
 * Lists the screens and windows that TRTC reports as capturable, each wrapped with a localized
 * label. Selecting an item enables OK. OK or a double-click stores the source and closes the
 * dialog with DialogResult true.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using trtc;
using FenlaRex.Localization;

namespace FenlaRex;

/// <summary>屏幕共享：列出 TRTC 可采集的屏幕与窗口，选中一项确认。</summary>
public partial class ScreenSourceSelectWindow : Window
{
    /// <summary>列表的一项；TRTCScreenCaptureSourceInfo 是字段结构体，WPF 绑定不到字段，故包一层。</summary>
    private sealed record Entry(TRTCScreenCaptureSourceInfo Info, string Label);

    /// <summary>
    /// True only after Confirm; otherwise SelectedSource keeps its default value.
    /// </summary>
    public bool IsConfirmed => DialogResult == true;

    public TRTCScreenCaptureSourceInfo SelectedSource { get; private set; }

    public ScreenSourceSelectWindow(ITRTCCloud cloud)
    {
        InitializeComponent();
        // 缩略图 160×90、图标 32×32，与 TRTCService.GetScreenCaptureSources 一致
        var sources = cloud.getScreenCaptureSources(new SIZE { width = 160, height = 90 }, new SIZE { width = 32, height = 32 });
        // Entry wraps each struct so the list can bind to the Label property.
        lstSources.ItemsSource = sources.Select(s => new Entry(s, LabelOf(s))).ToList();
        txtEmpty.Visibility = sources.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private static string LabelOf(TRTCScreenCaptureSourceInfo s)
    {
        // Windows use the window label. Screens use the main-screen or plain screen label
        // depending on isMainScreen.
        var key = s.type == TRTCScreenCaptureSourceType.TRTCScreenCaptureSourceTypeWindow ? "ScreenSelect.Window"
            : s.isMainScreen ? "ScreenSelect.MainScreen" : "ScreenSelect.Screen";
        // A null sourceName is formatted as "".
        return I18n.F(key, s.sourceName ?? "");
    }

    /// <summary>
    /// OK is enabled only while an Entry is selected.
    /// </summary>
    private void LstSources_SelectionChanged(object sender, SelectionChangedEventArgs e)
        => btnOk.IsEnabled = lstSources.SelectedItem is Entry;

    private void LstSources_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Double-clicking empty space with nothing selected does nothing.
        if (lstSources.SelectedItem is Entry) Confirm();
    }

    private void BtnOk_Click(object sender, RoutedEventArgs e) => Confirm();

    private void Confirm()
    {
        if (lstSources.SelectedItem is not Entry entry) return;
        SelectedSource = entry.Info;
        // Setting DialogResult closes the dialog.
        DialogResult = true;
    }
}
