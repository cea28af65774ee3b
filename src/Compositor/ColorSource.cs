/*
 * Fills one rectangle with a color parsed from ColorHex. The rectangle is given by X, Y, Width and
 * Height when both sizes are positive, and is the whole canvas otherwise.
 */
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace FenlaRex.Compositor;

/// <summary>纯颜色背景源。</summary>
public partial class ColorSource : SourceItem
{
    [ObservableProperty]
    private string _colorHex = "#000000";

    public ColorSource() : base(SourceType.Color, Localization.I18n.T("Source.Color"))
    {
        SetNativeDimensions(1920, 1080);
    }

    public override Rect GetBounds(Rect canvasRect)
    {
        if (Width > 0 && Height > 0)
            return new Rect(X, Y, Width, Height);
        return canvasRect;
    }

    public override void Render(DrawingContext dc, Rect canvasRect)
    {
        Color color;
        try
        {
            // Any string ColorConverter cannot parse, such as "#12", renders as black instead of
            // throwing.
            color = (Color)ColorConverter.ConvertFromString(ColorHex);
        }
        catch
        {
            color = Colors.Black;
        }

        var brush = new SolidColorBrush(color);
        var rect = Width > 0 && Height > 0
            ? new Rect(X, Y, Width, Height)
            : canvasRect;
        dc.DrawRectangle(brush, null, rect);
    }
}
