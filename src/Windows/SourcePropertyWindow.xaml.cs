/*
 * Edits the selected SourceItem by binding the window directly to it, so every change applies to
 * the live source at once.
 */
using System.Windows;
using FenlaRex.Compositor;

namespace FenlaRex;

/// <summary>源属性：按源类型编辑选中源的属性，修改即时生效。</summary>
public partial class SourcePropertyWindow : Window
{
    private readonly SourceItem _source;

    public SourcePropertyWindow(SourceItem source)
    {
        InitializeComponent();
        _source = source;
        DataContext = source;
    }

    /// <summary>
    /// Resets the source to its native size through ResetToNativeSize.
    /// </summary>
    private void BtnResetSize_Click(object sender, RoutedEventArgs e) => _source.ResetToNativeSize();
}
