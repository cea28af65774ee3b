/*
 * Hosts the compositor preview and draws an interactive editing layer over it on `canvasOverlay`.
 * That layer holds pooled image, text and name overlays, a selection rectangle with eight resize
 * handles, and snap guide lines. Positions are converted between compositor canvas pixels and
 * overlay coordinates by a letterbox scale and offset, which are recomputed whenever the overlay
 * size or DPI changes. Mouse presses hit-test sources from the highest ZOrder down and start move
 * or resize drags. Each drag rebuilds the source's X, Y and size from a snapshot taken at press
 * time; Alt switches resizing to cropping and Shift turns on snapping, after which the compositor
 * is asked for an interactive flush. The window also keeps subscriptions on each source so
 * property changes refresh overlays and rerender, reorders the source and co-host lists by drag
 * and drop, shows a timed co-host hover preview, and routes tray, settings, logout and shutdown
 * through one save-and-release path.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using FenlaRex.Compositor;
using FenlaRex.Controls;
using FenlaRex.Helpers;
using FenlaRex.Localization;
using FenlaRex.Models;
using FenlaRex.Services;
using FenlaRex.ViewModels;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using Cursor = System.Windows.Input.Cursor;
using Cursors = System.Windows.Input.Cursors;
using DataObject = System.Windows.DataObject;
using DragDropEffects = System.Windows.DragDropEffects;
using DragEventArgs = System.Windows.DragEventArgs;
using FontFamily = System.Windows.Media.FontFamily;
using ListBox = System.Windows.Controls.ListBox;
using Panel = System.Windows.Controls.Panel;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace FenlaRex;

public partial class MainWindow : Window
{
    /// <summary>
    /// Static so every pooled overlay element shares one instance; the brushes are frozen at
    /// creation, so they cannot be modified after this point.
    /// </summary>
    private static readonly FontFamily NameFont = new("Microsoft YaHei UI");
    private static readonly FontFamily SourceTextFont = new("Microsoft YaHei");
    private static readonly System.Windows.Media.SolidColorBrush NameFillBrush = CreateFrozenBrush(255, 255, 255);
    private static readonly System.Windows.Media.SolidColorBrush NameDimBrush = CreateFrozenArgb(150, 0, 0, 0);
    private static readonly System.Windows.Media.SolidColorBrush SelectionStrokeNormal = CreateFrozenBrush(0, 110, 255);
    private static readonly System.Windows.Media.SolidColorBrush SelectionStrokeCrop = CreateFrozenBrush(82, 196, 26);
    private static readonly System.Windows.Media.SolidColorBrush HandleFillCrop = CreateFrozenBrush(246, 255, 237);
    /// <summary>
    /// Element pools for the per-source overlays, grown by the Ensure...Capacity methods; here
    /// surplus entries are only collapsed, not removed. Shadows and labels are added in pairs, so
    /// entry i of each list belongs to the same source.
    /// </summary>
    private readonly List<System.Windows.Controls.TextBlock> _nameShadows = new();
    private readonly List<System.Windows.Controls.TextBlock> _nameLabels = new();
    private readonly List<System.Windows.Controls.Image> _imageOverlays = new();
    private readonly List<System.Windows.Controls.Border> _textOverlays = new();
    /// <summary>
    /// Canvas-to-overlay mapping written by UpdateCoordinateMapping: screen = canvas * scale +
    /// offset. These identity defaults stay in effect until the overlay first has a nonzero size.
    /// </summary>
    private double _scaleX = 1.0;
    private double _scaleY = 1.0;
    private double _offsetX;
    private double _offsetY;

    /// <summary>
    /// Assigned in the constructor right after InitializeComponent; the null-forgiving initializer
    /// only silences the nullable warning until then.
    /// </summary>
    private FenlaRex.ViewModels.MainViewModel _vm = null!;

    /// <summary>
    /// Both arguments go straight to the view model. Selection chrome is built once here and reused
    /// for every selection, and the handlers that keep overlays in step with the compositor are
    /// wired up.
    /// </summary>
    public MainWindow(UserSession? session = null, LiveRoom? room = null)
    {
        InitializeComponent();
        // LanguageChanged is static, so the handler is removed on Closed; otherwise the static
        // event would keep referencing this window after it closes.
        I18n.LanguageChanged += OnUiLanguageChanged;
        Closed += (_, _) => I18n.LanguageChanged -= OnUiLanguageChanged;

        _vm = new MainViewModel(session, room);
        _vm.RequestLogout += OnLogoutRequested;
        DataContext = _vm;
        // The preview surface can be null at this point; in that case the image source is left
        // unset here.
        if (_vm.Compositor.PreviewSurface != null)
            imgCompositorPreview.Source = _vm.Compositor.PreviewSurface;

        // The transparent fill is needed for hit testing, because WPF does not hit-test a shape
        // with no fill. Clicks inside the selected area therefore reach
        // SelectionBorder_MouseLeftButtonDown instead of passing through to the canvas.
        _selectionBorder = new Rectangle
        {
            Stroke = new System.Windows.Media.SolidColorBrush(Color.FromRgb(0, 110, 255)),
            StrokeThickness = 2,
            StrokeDashArray = new DoubleCollection { 4, 3 },
            Fill = System.Windows.Media.Brushes.Transparent,
            IsHitTestVisible = true,
            Cursor = Cursors.SizeAll,
            Visibility = Visibility.Collapsed
        };
        _selectionBorder.MouseLeftButtonDown += SelectionBorder_MouseLeftButtonDown;
        // SelectionZIndex sits above all source overlays (OverlayZIndexBase + ZOrder) and above
        // the snap guides at 9990.
        Panel.SetZIndex(_selectionBorder, SelectionZIndex);
        canvasOverlay.Children.Add(_selectionBorder);

        // Handles are numbered clockwise from the top-left corner (0 NW through 7 W). Tag carries
        // the index that Handle_MouseLeftButtonDown maps to a DragMode, and the cursor comes from
        // HANDLE_CURSORS at the same index.
        for (int i = 0; i < 8; i++)
        {
            _handles[i] = new Rectangle
            {
                Width = HANDLE_SIZE,
                Height = HANDLE_SIZE,
                Fill = System.Windows.Media.Brushes.White,
                Stroke = new System.Windows.Media.SolidColorBrush(Color.FromRgb(0, 110, 255)),
                StrokeThickness = 1.5,
                Cursor = HANDLE_CURSORS[i],
                Visibility = Visibility.Collapsed,
                Tag = i
            };
            _handles[i].MouseLeftButtonDown += Handle_MouseLeftButtonDown;
            // Handles sit one level above the border so a press on a handle is never taken by the
            // border underneath.
            Panel.SetZIndex(_handles[i], SelectionZIndex + 1);
            canvasOverlay.Children.Add(_handles[i]);
        }

        // The label is not hit-testable, so clicks on it fall through to the border or canvas
        // beneath.
        _selectionLabel = new TextBlock
        {
            Foreground = System.Windows.Media.Brushes.White,
            FontSize = 11,
            IsHitTestVisible = false,
            Visibility = Visibility.Collapsed
        };
        canvasOverlay.Children.Add(_selectionLabel);
        Panel.SetZIndex(_selectionLabel, SelectionZIndex + 2);

        // Sources that already exist are subscribed here; OnCompositorSourcesChanged keeps the
        // per-item subscriptions in step as sources are added or removed later.
        _vm.Compositor.Sources.CollectionChanged += OnCompositorSourcesChanged;
        _vm.Compositor.SceneLayoutChanged += UpdatePreviewOverlays;
        foreach (var source in _vm.Compositor.Sources)
            source.PropertyChanged += OnSourceLayoutPropertyChanged;

        PreviewKeyDown += MainWindow_PreviewKeyDown;
        PreviewKeyUp += MainWindow_PreviewKeyUp;
        // When focus leaves, the Shift key-up may go to another element, so the physical key state
        // is read again. The chrome is then refreshed because the Alt state may also have changed.
        LostKeyboardFocus += (_, _) =>
        {
            _snapKeyDown =
                System.Windows.Input.Keyboard.IsKeyDown(Key.LeftShift)
                || System.Windows.Input.Keyboard.IsKeyDown(Key.RightShift);
            RefreshSelectionChrome();
        };
        // A DPI change can change the overlay's actual size in device units, so the mapping is
        // rebuilt and a new frame is requested.
        DpiChanged += (_, _) =>
        {
            UpdateCoordinateMapping();
            _vm.Compositor.RequestRender();
        };
        // IsPublishing feeds HideImageTextOverlays, so it triggers an overlay refresh. LogText
        // only auto-scrolls while the log panel is expanded.
        _vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == "SelectedSource")
                OnSelectedSourceChanged(_vm.SelectedSource);
            if (e.PropertyName == "IsPublishing")
                UpdatePreviewOverlays();
            if (e.PropertyName == "LogText" && _isLogPanelExpanded)
                txtLog?.ScrollToEnd();
        };
    }

    /// <summary>
    /// OnSourceInitialized runs once the window handle exists, which the capture include/exclude
    /// calls need. The AllowWindowCapture setting picks one of the two.
    /// </summary>
    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        if (AppSettings.Current.AllowWindowCapture)
        {
            WindowCaptureExclusion.AllowCapture(this);
            return;
        }

        WindowCaptureExclusion.ExcludeFromCapture(this);
    }

    /// <summary>
    /// Builds an opaque brush and freezes it so it can be held in a static field and shared.
    /// </summary>
    private static System.Windows.Media.SolidColorBrush CreateFrozenBrush(byte r, byte g, byte b)
    {
        var brush = new System.Windows.Media.SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }

    private static System.Windows.Media.SolidColorBrush CreateFrozenArgb(byte a, byte r, byte g, byte b)
    {
        var brush = new System.Windows.Media.SolidColorBrush(Color.FromArgb(a, r, g, b));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Raised by the overlay canvas; it only recomputes the letterbox mapping.
    /// </summary>
    private void Canvas_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdateCoordinateMapping();
    }

    /// <summary>
    /// Fits the canvas aspect ratio inside the overlay and centres it. Example: a 1000x700 overlay
    /// with a 1920x1080 canvas has a view ratio of 1.43, below the aspect of 1.78. The width fills,
    /// giving fitHeight 562.5, offsetY 68.75, offsetX 0, and both scales about 0.5208.
    /// </summary>
    private void UpdateCoordinateMapping()
    {
        double viewWidth = canvasOverlay.ActualWidth;
        double viewHeight = canvasOverlay.ActualHeight;
        // Before the first layout pass the size is 0. Returning early keeps the previous scale
        // instead of storing zero or infinite values.
        if (viewWidth <= 0 || viewHeight <= 0) return;

        int canvasWidth = _vm.Compositor.CanvasWidth;
        int canvasHeight = _vm.Compositor.CanvasHeight;
        double aspect = (double)canvasWidth / canvasHeight;
        double fitWidth, fitHeight;
        // A view wider than the canvas aspect keeps full height and pillarboxes; otherwise it
        // keeps full width and letterboxes. Either way the fit keeps the aspect ratio, so _scaleX
        // and _scaleY come out equal.
        if (viewWidth / viewHeight > aspect)
        {
            fitHeight = viewHeight;
            fitWidth = viewHeight * aspect;
        }
        else
        {
            fitWidth = viewWidth;
            fitHeight = viewWidth / aspect;
        }

        _offsetX = (viewWidth - fitWidth) / 2;
        _offsetY = (viewHeight - fitHeight) / 2;
        _scaleX = fitWidth / canvasWidth;
        _scaleY = fitHeight / canvasHeight;
        UpdatePreviewOverlays();
        UpdateSelectionVisuals();
    }

    /// <summary>
    /// Moves the PropertyChanged subscription from removed items to added items, so only sources
    /// currently in the collection drive overlay updates.
    /// </summary>
    private void OnCompositorSourcesChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.OldItems != null)
        {
            foreach (SourceItem item in e.OldItems)
                item.PropertyChanged -= OnSourceLayoutPropertyChanged;
        }

        if (e.NewItems != null)
        {
            foreach (SourceItem item in e.NewItems)
                item.PropertyChanged += OnSourceLayoutPropertyChanged;
        }

        UpdatePreviewOverlays();
    }

    /// <summary>
    /// The first list holds every property that changes how a local overlay looks. The second is
    /// the subset that also changes compositor output. ZOrder, Name, Text, Bold, FontSize,
    /// FontColor and BgColor therefore refresh overlays without requesting a render here.
    /// </summary>
    private void OnSourceLayoutPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        bool overlayChanged = e.PropertyName is "X" or "Y" or "Width" or "Height" or "ZOrder"
            or "IsVisible" or "Name" or "Text" or "Bold" or "FontSize" or "FontColor" or "BgColor"
            or "Opacity" or "ColorHex" or "FilePath"
            or "CropLeft" or "CropTop" or "CropRight" or "CropBottom";
        if (!overlayChanged) return;

        UpdatePreviewOverlays();

        bool renderChanged = e.PropertyName is "X" or "Y" or "Width" or "Height"
            or "IsVisible" or "Opacity" or "ColorHex" or "FilePath"
            or "CropLeft" or "CropTop" or "CropRight" or "CropBottom";
        if (renderChanged)
            _vm.Compositor.RequestRender();
    }

    /// <summary>
    /// Each pass rebuilds its own pool from the current Sources list, so they can run in any order.
    /// </summary>
    private void UpdatePreviewOverlays()
    {
        UpdateImageOverlays();
        UpdateTextOverlays();
        UpdateNameOverlays();
    }

    /// <summary>
    /// 推流且预览画面已包含图片/文本时隐藏本地叠加层；拖拽/缩放等交互预览期间仍显示，方便定位。
    /// </summary>
    private bool HideImageTextOverlays =>
        _vm.Compositor.IsPushingToTrtc &&
        _vm.Compositor.PreviewContainsImageText &&
        !_vm.Compositor.IsInteractivePreview;

    /// <summary>
    /// Adds hidden-until-positioned Image elements until the pool holds at least count entries.
    /// HighQuality scaling is set because the bitmap is stretched to the rounded target size.
    /// </summary>
    private void EnsureImageOverlayCapacity(int count)
    {
        while (_imageOverlays.Count < count)
        {
            var img = new System.Windows.Controls.Image
            {
                Stretch = System.Windows.Media.Stretch.Fill,
                IsHitTestVisible = false,
                SnapsToDevicePixels = true,
                UseLayoutRounding = true,
                ClipToBounds = true
            };
            System.Windows.Media.RenderOptions.SetBitmapScalingMode(
                img, System.Windows.Media.BitmapScalingMode.HighQuality);
            canvasOverlay.Children.Add(img);
            _imageOverlays.Add(img);
        }
    }

    /// <summary>
    /// Binds pool slot i to the i-th visible ImageSourceItem in Sources order. Stacking comes from
    /// ZIndex, not slot order. Slots beyond the item count are collapsed.
    /// </summary>
    private void UpdateImageOverlays()
    {
        // A non-positive scale would give zero or negative target sizes, so nothing is updated
        // until a valid mapping exists.
        if (_scaleX <= 0 || _scaleY <= 0) return;

        // When the compositor's own preview already shows images and text, the local copies are
        // hidden. Their Source and Clip are dropped so they do not hold on to bitmaps or geometry.
        if (HideImageTextOverlays)
        {
            foreach (var img in _imageOverlays)
            {
                img.Visibility = Visibility.Collapsed;
                img.Source = null;
                img.Clip = null;
            }
            return;
        }

        var canvasRect = new System.Windows.Rect(0, 0, _vm.Compositor.CanvasWidth, _vm.Compositor.CanvasHeight);
        var items = _vm.Compositor.Sources.OfType<ImageSourceItem>().Where(s => s.IsVisible).ToList();
        EnsureImageOverlayCapacity(items.Count);

        for (int i = 0; i < _imageOverlays.Count; i++)
        {
            var img = _imageOverlays[i];
            if (i >= items.Count)
            {
                img.Visibility = Visibility.Collapsed;
                img.Source = null;
                img.Clip = null;
                continue;
            }

            var source = items[i];
            var bounds = CanvasToScreenRect(source.GetBounds(canvasRect));
            // Rounded to whole pixels with a floor of 1, so the bitmap size and element size
            // match. For example, 312.6 becomes 313 and 0.3 becomes 1.
            int targetWidth = Math.Max(1, (int)Math.Round(bounds.Width));
            int targetHeight = Math.Max(1, (int)Math.Round(bounds.Height));

            // The bitmap is requested at the exact on-screen pixel size. A null result (nothing to
            // draw) hides the slot instead of showing a stale image.
            ImageSource? overlayBmp = source.GetOverlayBitmap(targetWidth, targetHeight);
            if (overlayBmp == null)
            {
                img.Visibility = Visibility.Collapsed;
                img.Source = null;
                img.Clip = null;
                continue;
            }

            img.Source = overlayBmp;
            img.Opacity = Math.Clamp(source.Opacity, 0, 1);
            img.Width = targetWidth;
            img.Height = targetHeight;
            Canvas.SetLeft(img, Math.Round(bounds.X));
            Canvas.SetTop(img, Math.Round(bounds.Y));
            // ZIndex follows the source's ZOrder so overlays stack like the composite. They stay
            // below the guides and selection chrome as long as 10 + ZOrder stays under 9990.
            Panel.SetZIndex(img, OverlayZIndexBase + source.ZOrder);
            // Must run after Left, Top, Width and Height are set, because ApplyOverlayClip reads
            // them back from the element.
            ApplyOverlayClip(img, source);
            img.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Each pool entry is a Border wrapping a TextBlock. The Border carries background, padding and
    /// clip, and the TextBlock carries the text styling.
    /// </summary>
    private void EnsureTextOverlayCapacity(int count)
    {
        while (_textOverlays.Count < count)
        {
            var textBlock = new System.Windows.Controls.TextBlock
            {
                FontFamily = SourceTextFont,
                TextWrapping = TextWrapping.Wrap,
                TextTrimming = TextTrimming.None,
                IsHitTestVisible = false
            };
            System.Windows.Media.TextOptions.SetTextFormattingMode(
                textBlock, System.Windows.Media.TextFormattingMode.Display);
            System.Windows.Media.TextOptions.SetTextRenderingMode(
                textBlock, System.Windows.Media.TextRenderingMode.ClearType);

            var border = new Border
            {
                Child = textBlock,
                IsHitTestVisible = false,
                SnapsToDevicePixels = true,
                UseLayoutRounding = true,
                ClipToBounds = true
            };
            canvasOverlay.Children.Add(border);
            _textOverlays.Add(border);
        }
    }

    /// <summary>
    /// Mirrors UpdateImageOverlays for visible TextSource items. Font size and padding are
    /// multiplied by the canvas scale, so text keeps its size relative to the canvas. For example,
    /// FontSize 48 at scale 0.5208 gives about 25, with a floor of 1.
    /// </summary>
    private void UpdateTextOverlays()
    {
        if (_scaleX <= 0 || _scaleY <= 0) return;

        if (HideImageTextOverlays)
        {
            foreach (var border in _textOverlays)
            {
                border.Visibility = Visibility.Collapsed;
                border.Clip = null;
            }
            return;
        }

        var canvasRect = new System.Windows.Rect(0, 0, _vm.Compositor.CanvasWidth, _vm.Compositor.CanvasHeight);
        var items = _vm.Compositor.Sources.OfType<TextSource>().Where(s => s.IsVisible).ToList();
        EnsureTextOverlayCapacity(items.Count);

        for (int i = 0; i < _textOverlays.Count; i++)
        {
            var border = _textOverlays[i];
            if (i >= items.Count)
            {
                border.Visibility = Visibility.Collapsed;
                border.Clip = null;
                continue;
            }

            var source = items[i];
            var bounds = CanvasToScreenRect(source.GetBounds(canvasRect));
            var textBlock = border.Child as System.Windows.Controls.TextBlock;
            // Child is always the TextBlock created in EnsureTextOverlayCapacity; the pattern
            // match only guards the cast.
            if (textBlock == null) continue;

            textBlock.Text = source.Text ?? "";
            textBlock.FontSize = Math.Max(1, source.FontSize * _scaleY);
            textBlock.FontWeight = source.Bold ? FontWeights.Bold : FontWeights.Normal;
            textBlock.Foreground = ParseOverlayBrush(source.FontColor, Colors.White);

            Color bg;
            // Any parse failure in BgColor falls back to transparent. A zero-alpha colour reuses
            // the shared Transparent brush instead of allocating a new one.
            try { bg = (Color)ColorConverter.ConvertFromString(source.BgColor); }
            catch { bg = Colors.Transparent; }
            border.Background = bg.A == 0 ? System.Windows.Media.Brushes.Transparent : new System.Windows.Media.SolidColorBrush(bg);

            // The 4x2 canvas-pixel padding is scaled the same way as the text.
            border.Padding = new Thickness(4 * _scaleX, 2 * _scaleY, 4 * _scaleX, 2 * _scaleY);
            border.Opacity = Math.Clamp(source.Opacity, 0, 1);
            border.Width = Math.Max(1, bounds.Width);
            border.Height = Math.Max(1, bounds.Height);
            Canvas.SetLeft(border, Math.Round(bounds.X));
            Canvas.SetTop(border, Math.Round(bounds.Y));
            Panel.SetZIndex(border, OverlayZIndexBase + source.ZOrder);
            ApplyOverlayClip(border, source);
            border.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Parses a colour string into a frozen brush. Any exception from the converter returns a brush
    /// of the fallback colour instead.
    /// </summary>
    private static System.Windows.Media.Brush ParseOverlayBrush(string hex, System.Windows.Media.Color fallback)
    {
        try
        {
            var c = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex);
            var b = new System.Windows.Media.SolidColorBrush(c);
            b.Freeze();
            return b;
        }
        catch
        {
            return new System.Windows.Media.SolidColorBrush(fallback);
        }
    }

    /// <summary>
    /// 预览层级模拟：当前元素为图片/文本时，用 Z 序更高的可见元素挖掉重叠区域。
    /// 屏幕、摄像头等 L1 元素只在播放器里渲染，不放入本地单元素预览层。
    /// </summary>
    private void ApplyOverlayClip(FrameworkElement el, SourceItem self)
    {
        // Works entirely in overlay coordinates, using the position and size already applied to
        // the element.
        var canvasRect = new System.Windows.Rect(0, 0, _vm.Compositor.CanvasWidth, _vm.Compositor.CanvasHeight);
        double left = Canvas.GetLeft(el);
        double top = Canvas.GetTop(el);
        // An unset Width or Height is NaN, and NaN > 0 is false, so the measured actual size is
        // used instead.
        double w = el.Width > 0 ? el.Width : el.ActualWidth;
        double h = el.Height > 0 ? el.Height : el.ActualHeight;
        // Elements that are too small or not yet positioned keep their current clip.
        if (w < 1 || h < 1 || double.IsNaN(left) || double.IsNaN(top)) return;

        var selfRect = new System.Windows.Rect(left, top, w, h);
        var visibleOnScreen = CanvasToScreenRect(canvasRect);
        var elementRect = System.Windows.Rect.Intersect(selfRect, visibleOnScreen);
        // The element lies entirely outside the visible canvas area, so an empty clip hides it
        // completely.
        if (elementRect.IsEmpty || elementRect.Width < 0.5 || elementRect.Height < 0.5)
        {
            el.Clip = System.Windows.Media.Geometry.Empty;
            return;
        }

        // The clip starts as the element's visible part, moved into element-local coordinates by
        // subtracting left and top.
        System.Windows.Media.Geometry clip = new System.Windows.Media.RectangleGeometry(new System.Windows.Rect(
            elementRect.X - left, elementRect.Y - top, elementRect.Width, elementRect.Height));
        foreach (var other in _vm.Compositor.Sources)
        {
            // Only visible, non-audio sources that are not image or text overlays, and that have a
            // strictly higher ZOrder, cut holes. A source with equal ZOrder does not.
            if (other == self || !other.IsVisible || other.Type == SourceType.AudioFile) continue;
            bool imageOrText = other is ImageSourceItem || other is TextSource;
            if (imageOrText) continue;
            if (other.ZOrder <= self.ZOrder) continue;

            var otherRect = CanvasToScreenRect(other.GetBounds(canvasRect));
            otherRect.Intersect(visibleOnScreen);
            if (otherRect.IsEmpty) continue;
            if (!otherRect.IntersectsWith(selfRect)) continue;

            // The hole is also in element-local coordinates. Example: an element at (100,50) sized
            // 200x100 and another source at screen (250,80,100,100) give a hole at
            // (150,30,100,100), which removes the element's right 50 pixels from y 30 down.
            var hole = new System.Windows.Media.RectangleGeometry(new System.Windows.Rect(
                otherRect.X - left, otherRect.Y - top, otherRect.Width, otherRect.Height));
            clip = System.Windows.Media.Geometry.Combine(
                clip, hole, System.Windows.Media.GeometryCombineMode.Exclude,
                System.Windows.Media.Transform.Identity);
        }

        // The combined geometry is frozen when possible before it is assigned as the clip.
        if (clip.CanFreeze) clip.Freeze();
        el.Clip = clip;
    }

    /// <summary>
    /// Draws a caption with a drop shadow in the bottom-left of each visible MeetingTile source.
    /// Unlike images and text, these captions are not hidden by HideImageTextOverlays.
    /// </summary>
    private void UpdateNameOverlays()
    {
        if (_scaleX <= 0 || _scaleY <= 0) return;

        var canvasRect = new System.Windows.Rect(0, 0, _vm.Compositor.CanvasWidth, _vm.Compositor.CanvasHeight);
        var items = _vm.Compositor.Sources.Where(s => s.IsVisible && s.MeetingTile).ToList();
        EnsureNameLabelCapacity(items.Count);

        for (int i = 0; i < _nameLabels.Count; i++)
        {
            var label = _nameLabels[i];
            var shadow = _nameShadows[i];
            if (i >= items.Count)
            {
                label.Visibility = Visibility.Collapsed;
                shadow.Visibility = Visibility.Collapsed;
                continue;
            }

            var source = items[i];
            var bounds = source.GetBounds(canvasRect);
            var screen = CanvasToScreenRect(bounds);
            // OverlayLabel takes priority, then Name, then the localized co-host default when both
            // are blank or whitespace.
            string name = string.IsNullOrWhiteSpace(source.OverlayLabel)
                ? source.Name
                : source.OverlayLabel;
            if (string.IsNullOrWhiteSpace(name))
                name = I18n.T("Main.CoHostUser");

            // Font size is 8% of the tile's smaller screen side, clamped to 13..26. A 400x225 tile
            // gives 18; a 100-pixel side would give 8 and is raised to 13.
            double fontSize = Math.Clamp(Math.Min(screen.Width, screen.Height) * 0.08, 13, 26);
            // Leaves an 8-pixel inset on each side of the tile; the floor of 8 keeps very narrow
            // tiles from getting a zero or negative width.
            double maxTextWidth = Math.Max(8, screen.Width - 16);

            label.Text = name;
            shadow.Text = name;
            label.FontSize = fontSize;
            shadow.FontSize = fontSize;
            label.MaxWidth = maxTextWidth;
            shadow.MaxWidth = maxTextWidth;
            label.Visibility = Visibility.Visible;
            shadow.Visibility = Visibility.Visible;

            // Measured explicitly because DesiredSize is needed now to bottom-align the text,
            // before the next layout pass.
            label.Measure(new System.Windows.Size(maxTextWidth, double.PositiveInfinity));
            double textHeight = label.DesiredSize.Height;
            double left = Math.Round(screen.X + 8);
            double top = Math.Round(screen.Bottom - textHeight - 8);

            // The shadow sits one pixel down and right of the label with the same ZIndex. It is
            // drawn beneath because it was added to the canvas first.
            Canvas.SetLeft(shadow, left + 1);
            Canvas.SetTop(shadow, top + 1);
            Canvas.SetLeft(label, left);
            Canvas.SetTop(label, top);
            Panel.SetZIndex(shadow, OverlayZIndexBase + source.ZOrder);
            Panel.SetZIndex(label, OverlayZIndexBase + source.ZOrder);
        }
    }

    /// <summary>
    /// Creates shadow/label pairs, shadow first, so at equal ZIndex every shadow is drawn under its
    /// label.
    /// </summary>
    private void EnsureNameLabelCapacity(int count)
    {
        while (_nameLabels.Count < count)
        {
            var shadow = CreateNameText(NameDimBrush);
            var label = CreateNameText(NameFillBrush);
            _nameShadows.Add(shadow);
            _nameLabels.Add(label);
        }
    }

    /// <summary>
    /// Creates one caption TextBlock and adds it to the canvas. Display formatting and fixed
    /// hinting are set for small text.
    /// </summary>
    private TextBlock CreateNameText(System.Windows.Media.Brush foreground)
    {
        var text = new TextBlock
        {
            Foreground = foreground,
            FontFamily = NameFont,
            FontWeight = FontWeights.SemiBold,
            IsHitTestVisible = false,
            TextTrimming = TextTrimming.CharacterEllipsis,
            SnapsToDevicePixels = true,
            UseLayoutRounding = true
        };
        System.Windows.Media.TextOptions.SetTextFormattingMode(
            text, System.Windows.Media.TextFormattingMode.Display);
        System.Windows.Media.TextOptions.SetTextRenderingMode(
            text, System.Windows.Media.TextRenderingMode.ClearType);
        System.Windows.Media.TextOptions.SetTextHintingMode(
            text, System.Windows.Media.TextHintingMode.Fixed);
        canvasOverlay.Children.Add(text);
        return text;
    }

    #region 坐标映射
    /// <summary>
    /// Inverse of CanvasToScreen. With the 1000x700 example mapping, the overlay point (500,350)
    /// maps to about (960,540), the centre of a 1920x1080 canvas.
    /// </summary>
    private System.Windows.Point ScreenToCanvas(System.Windows.Point screenPt)
    {
        double cx = (screenPt.X - _offsetX) / _scaleX;
        double cy = (screenPt.Y - _offsetY) / _scaleY;
        return new System.Windows.Point(cx, cy);
    }

    private System.Windows.Point CanvasToScreen(System.Windows.Point canvasPt)
    {
        double sx = canvasPt.X * _scaleX + _offsetX;
        double sy = canvasPt.Y * _scaleY + _offsetY;
        return new System.Windows.Point(sx, sy);
    }

    /// <summary>
    /// Maps the two corners separately. The Rect(Point, Point) constructor normalises them into a
    /// positive-size rectangle.
    /// </summary>
    private System.Windows.Rect CanvasToScreenRect(System.Windows.Rect canvasRect)
    {
        var tl = CanvasToScreen(canvasRect.TopLeft);
        var br = CanvasToScreen(canvasRect.BottomRight);
        return new System.Windows.Rect(tl, br);
    }
    #endregion

    #region 源选择项编辑
    /// <summary>
    /// Local copy of the view model's SelectedSource, kept so the property handler can be detached
    /// from the previous source when the selection changes.
    /// </summary>
    private SourceItem? _selectedSource;
    private readonly Rectangle _selectionBorder;
    private readonly TextBlock _selectionLabel;

    /// <summary>
    /// Moves the property subscription from the old selection to the new one, then redraws or hides
    /// the chrome.
    /// </summary>
    private void OnSelectedSourceChanged(SourceItem? source)
    {
        if (_selectedSource != null)
            _selectedSource.PropertyChanged -= SelectedSource_PropertyChanged;
        _selectedSource = source;
        if (_selectedSource != null)
            _selectedSource.PropertyChanged += SelectedSource_PropertyChanged;
        UpdateSelectionVisuals();
    }

    /// <summary>
    /// Layout-related changes move the chrome; content-related changes request a render. IsMirrored
    /// appears only in the content list, because it changes what the compositor draws but not the
    /// selection box.
    /// </summary>
    private void SelectedSource_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        bool layoutChanged = e.PropertyName is "X" or "Y" or "Width" or "Height"
            or "IsVisible" or "Name" or "Text" or "Bold" or "FontSize"
            or "CropLeft" or "CropTop" or "CropRight" or "CropBottom";
        bool contentChanged = e.PropertyName is "Text" or "Bold" or "FontSize"
            or "FontColor" or "BgColor" or "ColorHex" or "FilePath"
            or "IsVisible" or "Opacity" or "CropLeft" or "CropTop" or "CropRight" or "CropBottom"
            or "Width" or "Height" or "X" or "Y" or "IsMirrored";

        if (layoutChanged)
            UpdateSelectionVisuals();
        if (contentChanged)
            _vm.Compositor.RequestRender();
    }

    /// <summary>
    /// The event is subscribed before _vm is assigned in the constructor, hence the null check.
    /// Calls from another thread are posted to the dispatcher.
    /// </summary>
    private void OnUiLanguageChanged(object? sender, EventArgs e)
    {
        if (_vm == null) return;
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(UpdateSelectionVisuals);
            return;
        }

        UpdateSelectionVisuals();
    }
    /// <summary>
    /// Positions the border, label and handles over the selected source, or collapses all of them
    /// when there is no selection or the source is hidden.
    /// </summary>
    private void UpdateSelectionVisuals()
    {
        if (_selectedSource == null || !_selectedSource.IsVisible)
        {
            _selectionBorder.Visibility = System.Windows.Visibility.Collapsed;
            _selectionLabel.Visibility = System.Windows.Visibility.Collapsed;
            foreach (var h in _handles) h.Visibility = System.Windows.Visibility.Collapsed;
            return;
        }

        var canvasRect = new System.Windows.Rect(0, 0, _vm.Compositor.CanvasWidth, _vm.Compositor.CanvasHeight);
        var source = _selectedSource;
        var bounds = source.GetBounds(canvasRect);

        var screen = CanvasToScreenRect(bounds);
        Canvas.SetLeft(_selectionBorder, screen.X);
        Canvas.SetTop(_selectionBorder, screen.Y);
        _selectionBorder.Width = Math.Max(1, screen.Width);
        _selectionBorder.Height = Math.Max(1, screen.Height);
        _selectionBorder.Visibility = System.Windows.Visibility.Visible;
        ApplySelectionChrome();

        // The label shows the crop text while the crop UI is active, and otherwise the name with
        // the integer canvas width and height. It is placed 18 pixels above the box.
        string cropTag = source.HasCrop ? I18n.T("Main.CropTag") : "";
        bool cropUi = IsCropUiActive();
        _selectionLabel.Text = cropUi
            ? I18n.F("Main.CroppingAlt", source.Name, cropTag)
            : I18n.F("Main.SelectionSize", source.Name, (int)bounds.Width, (int)bounds.Height, cropTag);
        _selectionLabel.Foreground = cropUi ? SelectionStrokeCrop : System.Windows.Media.Brushes.White;
        Canvas.SetLeft(_selectionLabel, screen.X);
        Canvas.SetTop(_selectionLabel, screen.Y - 18);
        _selectionLabel.Visibility = System.Windows.Visibility.Visible;

        // Each handle is centred on a corner or edge midpoint by subtracting half its size.
        // Example: a box at (100,50) sized 200x100 puts handle 3 (E) at (295,95). Locked or
        // non-resizable sources get no handles.
        if (source.IsResizable && !source.IsLayoutLocked)
        {
            double hs = HANDLE_SIZE / 2;
            var positions = new[]
            {
                new { X = screen.X - hs, Y = screen.Y - hs },                        // 0: NW
                new { X = screen.X + screen.Width / 2 - hs, Y = screen.Y - hs },     // 1: N
                new { X = screen.X + screen.Width - hs, Y = screen.Y - hs },         // 2: NE
                new { X = screen.X + screen.Width - hs, Y = screen.Y + screen.Height / 2 - hs }, // 3: E
                new { X = screen.X + screen.Width - hs, Y = screen.Y + screen.Height - hs },     // 4: SE
                new { X = screen.X + screen.Width / 2 - hs, Y = screen.Y + screen.Height - hs },  // 5: S
                new { X = screen.X - hs, Y = screen.Y + screen.Height - hs },        // 6: SW
                new { X = screen.X - hs, Y = screen.Y + screen.Height / 2 - hs },    // 7: W
            };
            for (int i = 0; i < 8; i++)
            {
                Canvas.SetLeft(_handles[i], positions[i].X);
                Canvas.SetTop(_handles[i], positions[i].Y);
                _handles[i].Visibility = System.Windows.Visibility.Visible;
            }
        }
        else
        {
            foreach (var h in _handles) h.Visibility = System.Windows.Visibility.Collapsed;
        }
    }
    /// <summary>
    /// Lighter version used on every mouse move while dragging. It assumes the chrome is already
    /// visible, so it only moves things, uses the "Main.Cropping" text, and also refreshes the
    /// preview overlays.
    /// </summary>
    private void UpdateSelectionVisualsDrag()
    {
        if (_selectedSource == null || !_selectedSource.IsVisible) return;

        var canvasRect = new System.Windows.Rect(0, 0, _vm.Compositor.CanvasWidth, _vm.Compositor.CanvasHeight);
        var source = _selectedSource;
        var bounds = source.GetBounds(canvasRect);

        var screen = CanvasToScreenRect(bounds);
        Canvas.SetLeft(_selectionBorder, screen.X);
        Canvas.SetTop(_selectionBorder, screen.Y);
        _selectionBorder.Width = Math.Max(1, screen.Width);
        _selectionBorder.Height = Math.Max(1, screen.Height);
        ApplySelectionChrome();

        Canvas.SetLeft(_selectionLabel, screen.X);
        Canvas.SetTop(_selectionLabel, screen.Y - 18);
        if (_selectedSource != null)
        {
            string cropTag = _selectedSource.HasCrop ? I18n.T("Main.CropTag") : "";
            bool cropUi = IsCropUiActive();
            _selectionLabel.Text = cropUi
                ? I18n.F("Main.Cropping", _selectedSource.Name, cropTag)
                : I18n.F("Main.SelectionSize", _selectedSource.Name, (int)bounds.Width, (int)bounds.Height, cropTag);
            _selectionLabel.Foreground = cropUi ? SelectionStrokeCrop : System.Windows.Media.Brushes.White;
        }

        if (_selectedSource is { IsResizable: true, IsLayoutLocked: false })
        {
            double hs = HANDLE_SIZE / 2;
            var positions = new[]
            {
                new { X = screen.X - hs, Y = screen.Y - hs },
                new { X = screen.X + screen.Width / 2 - hs, Y = screen.Y - hs },
                new { X = screen.X + screen.Width - hs, Y = screen.Y - hs },
                new { X = screen.X + screen.Width - hs, Y = screen.Y + screen.Height / 2 - hs },
                new { X = screen.X + screen.Width - hs, Y = screen.Y + screen.Height - hs },
                new { X = screen.X + screen.Width / 2 - hs, Y = screen.Y + screen.Height - hs },
                new { X = screen.X - hs, Y = screen.Y + screen.Height - hs },
                new { X = screen.X - hs, Y = screen.Y + screen.Height / 2 - hs },
            };
            for (int i = 0; i < 8; i++)
            {
                Canvas.SetLeft(_handles[i], positions[i].X);
                Canvas.SetTop(_handles[i], positions[i].Y);
            }
        }

        UpdatePreviewOverlays();
    }
    #endregion

    #region 拖拽和缩放
    /// <summary>
    /// The eight Resize values match handle indices 0..7 one-to-one, through the switch in
    /// Handle_MouseLeftButtonDown.
    /// </summary>
    private enum DragMode { None, Move, ResizeNW, ResizeN, ResizeNE, ResizeE, ResizeSE, ResizeS, ResizeSW, ResizeW }
    private DragMode _dragMode = DragMode.None;
    /// <summary>
    /// Non-null only between a press that starts a drag and EndCanvasDrag.
    /// </summary>
    private SourceItem _dragSource;
    /// <summary>
    /// Every move computes its delta from this press-time point and applies it to the _orig*
    /// snapshot, instead of adding up small steps.
    /// </summary>
    private System.Windows.Point _dragStartCanvas;
    private System.Windows.Point _dragStartScreen;
    /// <summary>
    /// Snapshot of the source at press time. The _origCrop fields and a fresh aspect ratio are only
    /// captured by PrepareResizeDrag, because move drags do not use them.
    /// </summary>
    private double _origX, _origY, _origW, _origH, _origAspectRatio = 1;
    private double _origCropL, _origCropT, _origCropR, _origCropB;
    /// <summary>
    /// Canvas coordinates of the guide line currently held on each axis; null means no line is
    /// held. SnapHelper uses them to keep a snap until the pointer moves past the release margin.
    /// </summary>
    private double? _stickySnapLineX;
    private double? _stickySnapLineY;
    /// <summary>
    /// Shift state tracked from key events, as a fallback for the live keyboard queries in
    /// IsSnapEnabledModifierDown.
    /// </summary>
    private bool _snapKeyDown;

    /// <summary>
    /// Stacking order on the overlay: source overlays at 10 + ZOrder, snap guides at 9990,
    /// selection border at 10000, handles at 10001 and the selection label at 10002.
    /// </summary>
    private const int OverlayZIndexBase = 10;
    private const int SelectionZIndex = 10000;
    private const int SnapGuideZIndex = 9990;
    /// <summary>
    /// The compositor's interactive preview starts only once the pointer is at least this many
    /// pixels from the press point.
    /// </summary>
    private const double InteractivePreviewSlopPx = 5;
    private const double HANDLE_SIZE = 10;
    private readonly Rectangle[] _handles = new Rectangle[8];
    private readonly List<Line> _snapGuides = new();
    private static readonly Cursor[] HANDLE_CURSORS = new[]
    {
        Cursors.SizeNWSE, Cursors.SizeNS, Cursors.SizeNESW,
        Cursors.SizeWE, Cursors.SizeNWSE, Cursors.SizeNS,
        Cursors.SizeNESW, Cursors.SizeWE
    };

    /// <summary>
    /// Returns the visible, non-audio source with the highest ZOrder whose screen rectangle
    /// contains the point. Because OrderByDescending is stable, ties go to the source that comes
    /// first in Sources.
    /// </summary>
    private SourceItem? HitTestSourceAtScreen(System.Windows.Point screenPt)
    {
        var canvasRect = new System.Windows.Rect(0, 0, _vm.Compositor.CanvasWidth, _vm.Compositor.CanvasHeight);
        foreach (var source in _vm.Compositor.Sources.OrderByDescending(s => s.ZOrder))
        {
            if (!source.IsVisible || source.Type == SourceType.AudioFile) continue;
            if (CanvasToScreenRect(source.GetBounds(canvasRect)).Contains(screenPt))
                return source;
        }
        return null;
    }

    private void BeginMoveDrag(SourceItem hit, System.Windows.Point screenPt)
    {
        // Keyboard focus is taken so the window's preview key handlers see Shift and Alt during
        // the drag.
        Focus();
        System.Windows.Input.Keyboard.Focus(this);
        _vm.SelectedSource = hit;
        _dragSource = hit;
        var canvasRect = new System.Windows.Rect(0, 0, _vm.Compositor.CanvasWidth, _vm.Compositor.CanvasHeight);
        // Called before X, Y, Width and Height are read, so the snapshot holds concrete sizes.
        hit.EnsureSizeFromBounds(canvasRect);
        _dragStartCanvas = ScreenToCanvas(screenPt);
        _dragStartScreen = screenPt;
        _origX = hit.X;
        _origY = hit.Y;
        _origW = hit.Width;
        _origH = hit.Height;
        _dragMode = DragMode.Move;
        _stickySnapLineX = null;
        _stickySnapLineY = null;
        // pointerMoved is false, so this does nothing yet; the preview starts from
        // Canvas_MouseMove once the slop is exceeded.
        TryBeginInteractivePreview(hit, pointerMoved: false);
        // Capture keeps MouseMove events arriving outside the canvas. Losing capture ends the drag
        // through Canvas_LostMouseCapture.
        canvasOverlay.CaptureMouse();
    }

    /// <summary>
    /// Switches the compositor to interactive preview once per drag. While pushing, only image and
    /// text sources qualify.
    /// </summary>
    private void TryBeginInteractivePreview(SourceItem source, bool pointerMoved)
    {
        if (_vm.Compositor.IsInteractivePreview) return;
        if (!pointerMoved) return;
        if (_vm.Compositor.IsPushingToTrtc && source is not ImageSourceItem && source is not TextSource) return;
        _vm.Compositor.SetInteractivePreview(true);
    }

    /// <summary>
    /// Compares squared distances, so no square root is needed. For example, dx 3 and dy 4 give 25,
    /// which equals 5 squared, so it counts as moved.
    /// </summary>
    private bool MovedPastInteractiveSlop(System.Windows.Point screenPt)
    {
        double dx = screenPt.X - _dragStartScreen.X;
        double dy = screenPt.Y - _dragStartScreen.Y;
        return dx * dx + dy * dy >= InteractivePreviewSlopPx * InteractivePreviewSlopPx;
    }

    /// <summary>
    /// The border covers the selected source, but another source may lie on top at the click point,
    /// so the click is hit-tested again. Locked sources are selected but not dragged or edited.
    /// </summary>
    private void SelectionBorder_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        var screenPt = e.GetPosition(canvasOverlay);
        var hit = HitTestSourceAtScreen(screenPt);
        if (hit == null) return;

        if (e.ClickCount == 2)
        {
            _vm.SelectedSource = hit;
            if (!hit.IsLayoutLocked)
                OpenSourcePropertyDialog(hit);
            e.Handled = true;
            return;
        }

        _vm.SelectedSource = hit;
        if (!hit.IsLayoutLocked)
            BeginMoveDrag(hit, screenPt);
        e.Handled = true;
    }

    /// <summary>
    /// A double-click on a source opens its dialog. A single click selects it and starts a move. A
    /// click on empty canvas clears the selection.
    /// </summary>
    private void Canvas_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        Focus();
        System.Windows.Input.Keyboard.Focus(this);
        var screenPt = e.GetPosition(canvasOverlay);
        var hit = HitTestSourceAtScreen(screenPt);

        if (e.ClickCount == 2)
        {
            if (hit != null)
            {
                _vm.SelectedSource = hit;
                if (!hit.IsLayoutLocked)
                    OpenSourcePropertyDialog(hit);
                e.Handled = true;
            }
            return;
        }

        if (hit != null)
        {
            _vm.SelectedSource = hit;
            if (!hit.IsLayoutLocked)
                BeginMoveDrag(hit, screenPt);
            e.Handled = true;
            return;
        }

        _vm.SelectedSource = null;
        _dragMode = DragMode.None;
    }

    /// <summary>
    /// Both mouse-up and lost capture end the drag. ReleaseMouseCapture in EndCanvasDrag raises
    /// LostMouseCapture again, which returns at once because the state is already cleared.
    /// </summary>
    private void Canvas_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        EndCanvasDrag();
    }

    private void Canvas_LostMouseCapture(object sender, System.Windows.Input.MouseEventArgs e)
    {
        EndCanvasDrag();
    }

    /// <summary>
    /// Resets all drag state, hides guides and always turns interactive preview off, even when it
    /// never started.
    /// </summary>
    private void EndCanvasDrag()
    {
        if (_dragMode == DragMode.None && _dragSource == null) return;
        _dragMode = DragMode.None;
        _dragSource = null;
        _stickySnapLineX = null;
        _stickySnapLineY = null;
        ClearSnapGuides();
        _vm.Compositor.SetInteractivePreview(false);
        if (canvasOverlay.IsMouseCaptured) canvasOverlay.ReleaseMouseCapture();
    }

    /// <summary>
    /// Applies the move, resize or crop from the press-time snapshot, then lets snapping adjust the
    /// result, then redraws the chrome and requests an interactive flush.
    /// </summary>
    private void Canvas_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
        if (_dragMode == DragMode.None || _dragSource == null) return;

        var screenPt = e.GetPosition(canvasOverlay);
        TryBeginInteractivePreview(_dragSource, MovedPastInteractiveSlop(screenPt));
        var canvasPt = ScreenToCanvas(screenPt);
        // Deltas are in canvas units, so a given mouse movement moves the source by more canvas
        // pixels when the preview is scaled down.
        double dx = canvasPt.X - _dragStartCanvas.X;
        double dy = canvasPt.Y - _dragStartCanvas.Y;

        if (_dragMode == DragMode.Move)
        {
            _dragSource.X = _origX + dx;
            _dragSource.Y = _origY + dy;
        }
        else if (TryToResizeMode(_dragMode, out var resizeMode))
        {
            // With Alt held, handle drags change the crop of crop-capable sources instead of their
            // size.
            if (IsCropModifierDown() && _dragSource.SupportsCrop)
            {
                SourceCropHelper.ApplyCrop(_dragSource, resizeMode, _origX, _origY, _origW, _origH,
                    _origCropL, _origCropT, _origCropR, _origCropB, dx, dy);
            }
            else
            {
                SourceResizeHelper.ApplyResize(_dragSource, resizeMode, _origX, _origY, _origW, _origH,
                    dx, dy, _origAspectRatio, _dragSource.LockAspectRatio);
            }
        }

        ApplySnapToDragSource();
        UpdateSelectionVisualsDrag();
        _vm.Compositor.RequestInteractiveFlush();
        e.Handled = true;
    }

    private static bool IsCropModifierDown()
    {
        return System.Windows.Input.Keyboard.IsKeyDown(Key.LeftAlt)
               || System.Windows.Input.Keyboard.IsKeyDown(Key.RightAlt);
    }

    /// <summary>
    /// 吸附参考线的修饰键（Shift）。
    /// </summary>
    private bool IsSnapEnabledModifierDown()
    {
        // Three checks are combined: the tracked key-down flag, the physical Shift keys, and the
        // aggregate Modifiers value. Any one of them enables snapping.
        if (_snapKeyDown) return true;
        if (System.Windows.Input.Keyboard.IsKeyDown(Key.LeftShift)
            || System.Windows.Input.Keyboard.IsKeyDown(Key.RightShift))
            return true;
        return (System.Windows.Input.Keyboard.Modifiers & ModifierKeys.Shift)
               == ModifierKeys.Shift;
    }

    /// <summary>
    /// The crop UI applies only to crop-capable sources, while Alt is held or once a crop already
    /// exists.
    /// </summary>
    private bool IsCropUiActive()
    {
        if (_selectedSource == null || !_selectedSource.SupportsCrop) return false;
        return IsCropModifierDown() || _selectedSource.HasCrop;
    }

    /// <summary>
    /// 按是否处于裁剪状态切换选框与手柄的样式。
    /// </summary>
    private void ApplySelectionChrome()
    {
        // Crop state uses the crop stroke with a tighter 2/2 dash and the crop handle fill;
        // otherwise the normal stroke with a 4/3 dash and white handles.
        bool crop = IsCropUiActive();
        var stroke = crop ? SelectionStrokeCrop : SelectionStrokeNormal;
        _selectionBorder.Stroke = stroke;
        _selectionBorder.StrokeDashArray = crop
            ? new DoubleCollection { 2, 2 }
            : new DoubleCollection { 4, 3 };
        foreach (var h in _handles)
        {
            h.Stroke = stroke;
            h.Fill = crop ? HandleFillCrop : System.Windows.Media.Brushes.White;
        }
    }

    /// <summary>
    /// Called on Alt and focus changes so the chrome switches between crop and normal styling even
    /// without mouse movement.
    /// </summary>
    private void RefreshSelectionChrome()
    {
        if (_selectedSource == null) return;
        ApplySelectionChrome();
        UpdateSelectionVisuals();
    }

    private void MainWindow_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // When Alt is involved WPF reports Key.System with the real key in SystemKey, so the key
        // is unwrapped before it is compared.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        if (key is Key.LeftShift or Key.RightShift)
            _snapKeyDown = true;
        if (key is Key.LeftAlt or Key.RightAlt or Key.System)
            RefreshSelectionChrome();
    }

    private void MainWindow_PreviewKeyUp(object sender, System.Windows.Input.KeyEventArgs e)
    {
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        // Both Shift keys are read again, so releasing one while the other is held keeps snapping
        // on.
        if (key is Key.LeftShift or Key.RightShift)
            _snapKeyDown =
                System.Windows.Input.Keyboard.IsKeyDown(Key.LeftShift)
                || System.Windows.Input.Keyboard.IsKeyDown(Key.RightShift);
        if (key is Key.LeftAlt or Key.RightAlt or Key.System)
            RefreshSelectionChrome();
    }

    /// <summary>
    /// Lazy sequence of the bounds of every other visible, non-audio source. EnsureSizeFromBounds
    /// runs on each one as it is enumerated, which ApplySnapToDragSource forces with ToList.
    /// </summary>
    private IEnumerable<System.Windows.Rect> GetSnapTargetBounds(SourceItem exclude)
    {
        var canvasRect = new System.Windows.Rect(0, 0, _vm.Compositor.CanvasWidth, _vm.Compositor.CanvasHeight);
        foreach (var s in _vm.Compositor.Sources)
        {
            if (s == exclude || !s.IsVisible || s.Type == SourceType.AudioFile) continue;
            s.EnsureSizeFromBounds(canvasRect);
            yield return s.GetBounds(canvasRect);
        }
    }

    private System.Windows.Rect GetDragSourceBounds()
    {
        var canvasRect = new System.Windows.Rect(0, 0, _vm.Compositor.CanvasWidth, _vm.Compositor.CanvasHeight);
        _dragSource.EnsureSizeFromBounds(canvasRect);
        return _dragSource.GetBounds(canvasRect);
    }

    /// <summary>
    /// Writes snapped bounds back to the source, with a minimum size of 20 canvas pixels on each
    /// side.
    /// </summary>
    private static void ApplyBoundsToSource(SourceItem source, System.Windows.Rect bounds)
    {
        source.X = bounds.X;
        source.Y = bounds.Y;
        source.SetSize(Math.Max(20, bounds.Width), Math.Max(20, bounds.Height));
    }

    /// <summary>
    /// 拖动/缩放时吸附参考线。
    /// 吸附后保持当前参考线，移出释放距离（屏幕约 40 像素）后再解锁。
    /// </summary>
    private void ApplySnapToDragSource()
    {
        if (_dragSource == null) return;
        // Without Shift, any held guide is released, so pressing Shift again starts snapping
        // fresh.
        if (!IsSnapEnabledModifierDown())
        {
            ClearSnapGuides();
            _stickySnapLineX = null;
            _stickySnapLineY = null;
            return;
        }

        double canvasWidth = _vm.Compositor.CanvasWidth;
        double canvasHeight = _vm.Compositor.CanvasHeight;
        // The 22-pixel snap distance and 40-pixel release distance are screen values, converted to
        // canvas units with the smaller scale. The scale is floored at 0.05 so tiny previews do
        // not produce huge thresholds.
        double minScale = Math.Max(0.05, Math.Min(_scaleX, _scaleY));
        double thresholdPx = SnapHelper.CanvasThresholdFromScreen(22, minScale);
        double releaseMarginPx = SnapHelper.CanvasThresholdFromScreen(40, minScale);

        var targets = GetSnapTargetBounds(_dragSource).ToList();
        var linesX = SnapHelper.BuildSnapLinesX(targets, canvasWidth);
        var linesY = SnapHelper.BuildSnapLinesY(targets, canvasHeight);
        var dragBounds = GetDragSourceBounds();

        if (_dragMode == DragMode.Move)
        {
            var result = SnapHelper.SnapMove(
                dragBounds,
                linesX,
                linesY,
                thresholdPx,
                releaseMarginPx,
                _stickySnapLineX,
                _stickySnapLineY);
            _dragSource.X = result.Rect.X;
            _dragSource.Y = result.Rect.Y;
            // Only the first active line per axis is kept as sticky for the next move.
            _stickySnapLineX = result.ActiveGuideLinesX.Count > 0 ? result.ActiveGuideLinesX[0] : null;
            _stickySnapLineY = result.ActiveGuideLinesY.Count > 0 ? result.ActiveGuideLinesY[0] : null;
            UpdateSnapGuides(result.ActiveGuideLinesX, result.ActiveGuideLinesY);
        }
        else if (TryToResizeMode(_dragMode, out var resizeMode))
        {
            // Crop drags are never snapped; guides and sticky lines are cleared instead.
            if (IsCropModifierDown() && _dragSource.SupportsCrop)
            {
                ClearSnapGuides();
                _stickySnapLineX = null;
                _stickySnapLineY = null;
                return;
            }

            var result = SnapHelper.SnapResize(
                dragBounds,
                resizeMode,
                linesX,
                linesY,
                thresholdPx,
                releaseMarginPx,
                _origAspectRatio,
                _dragSource.LockAspectRatio,
                _stickySnapLineX,
                _stickySnapLineY);
            ApplyBoundsToSource(_dragSource, result.Rect);
            _stickySnapLineX = result.ActiveGuideLinesX.Count > 0 ? result.ActiveGuideLinesX[0] : null;
            _stickySnapLineY = result.ActiveGuideLinesY.Count > 0 ? result.ActiveGuideLinesY[0] : null;
            UpdateSnapGuides(result.ActiveGuideLinesX, result.ActiveGuideLinesY);
        }
        else ClearSnapGuides();
    }

    /// <summary>
    /// Creates dashed guide lines that are not hit-testable, stacked just under the selection
    /// chrome.
    /// </summary>
    private void EnsureSnapGuideCapacity(int count)
    {
        while (_snapGuides.Count < count)
        {
            var line = new Line
            {
                Stroke = new System.Windows.Media.SolidColorBrush(
                    (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#00E5FF")),
                StrokeThickness = 2,
                StrokeDashArray = new DoubleCollection { 6, 3 },
                IsHitTestVisible = false,
                Visibility = Visibility.Collapsed,
                Opacity = 0.95
            };
            Panel.SetZIndex(line, SnapGuideZIndex);
            canvasOverlay.Children.Add(line);
            _snapGuides.Add(line);
        }
    }

    /// <summary>
    /// X lines fill the pool first, then Y lines. For example, two X lines and one Y line use
    /// entries 0 and 1 as verticals and entry 2 as a horizontal, and the rest are collapsed. Each
    /// line spans the visible canvas area, not the whole overlay.
    /// </summary>
    private void UpdateSnapGuides(IReadOnlyList<double> linesX, IReadOnlyList<double> linesY)
    {
        int total = linesX.Count + linesY.Count;
        if (total == 0)
        {
            ClearSnapGuides();
            return;
        }

        EnsureSnapGuideCapacity(total);
        var visCanvas = new System.Windows.Rect(
            0, 0, _vm.Compositor.CanvasWidth, _vm.Compositor.CanvasHeight);
        var visScreen = CanvasToScreenRect(visCanvas);
        int li = 0;

        foreach (double x in linesX)
        {
            double sx = CanvasToScreen(new System.Windows.Point(x, 0)).X;
            var line = _snapGuides[li++];
            line.X1 = sx;
            line.Y1 = visScreen.Top;
            line.X2 = sx;
            line.Y2 = visScreen.Bottom;
            line.Visibility = Visibility.Visible;
        }

        foreach (double y in linesY)
        {
            double sy = CanvasToScreen(new System.Windows.Point(0, y)).Y;
            var line = _snapGuides[li++];
            line.X1 = visScreen.Left;
            line.Y1 = sy;
            line.X2 = visScreen.Right;
            line.Y2 = sy;
            line.Visibility = Visibility.Visible;
        }

        for (; li < _snapGuides.Count; li++)
            _snapGuides[li].Visibility = Visibility.Collapsed;
    }

    private void ClearSnapGuides()
    {
        foreach (var line in _snapGuides)
            line.Visibility = Visibility.Collapsed;
    }

    /// <summary>将拖拽模式映射为缩放方向；非缩放模式返回 false。</summary>
    private static bool TryToResizeMode(DragMode mode, out DragResizeMode resizeMode)
    {
        // For None and Move the out value falls to ResizeSE, but the false return tells callers to
        // ignore it.
        resizeMode = mode switch
        {
            DragMode.ResizeNW => DragResizeMode.ResizeNW,
            DragMode.ResizeN => DragResizeMode.ResizeN,
            DragMode.ResizeNE => DragResizeMode.ResizeNE,
            DragMode.ResizeE => DragResizeMode.ResizeE,
            DragMode.ResizeSE => DragResizeMode.ResizeSE,
            DragMode.ResizeS => DragResizeMode.ResizeS,
            DragMode.ResizeSW => DragResizeMode.ResizeSW,
            DragMode.ResizeW => DragResizeMode.ResizeW,
            _ => DragResizeMode.ResizeSE
        };
        return mode is not (DragMode.None or DragMode.Move);
    }

    /// <summary>
    /// Snapshots position, on-screen bounds size and crop before a handle drag. The aspect ratio is
    /// the content ratio when locking is on and supported; otherwise it is the current box ratio,
    /// e.g. 320x180 gives about 1.78, or 1 if the height is 0.
    /// </summary>
    private void PrepareResizeDrag(SourceItem source)
    {
        var canvasRect = new System.Windows.Rect(0, 0, _vm.Compositor.CanvasWidth, _vm.Compositor.CanvasHeight);
        source.EnsureSizeFromBounds(canvasRect);
        var bounds = source.GetBounds(canvasRect);
        _origX = source.X;
        _origY = source.Y;
        _origW = bounds.Width;
        _origH = bounds.Height;
        _origCropL = source.CropLeft;
        _origCropT = source.CropTop;
        _origCropR = source.CropRight;
        _origCropB = source.CropBottom;
        var aspect = source.ContentAspectRatio;
        _origAspectRatio = source.LockAspectRatio && source.SupportsAspectRatioLock && aspect > 0
            ? aspect
            : (_origH > 0 ? _origW / _origH : 1);
    }

    private void Handle_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Tag holds the handle index set in the constructor; no drag starts without a selection or
        // on a locked source.
        if (sender is not Rectangle rect || rect.Tag is not int handleIndex) return;
        if (_selectedSource == null || _selectedSource.IsLayoutLocked) return;
        Focus();
        System.Windows.Input.Keyboard.Focus(this);
        var screenPt = e.GetPosition(canvasOverlay);
        _dragSource = _selectedSource;
        _dragStartCanvas = ScreenToCanvas(screenPt);
        _dragStartScreen = screenPt;
        PrepareResizeDrag(_selectedSource);
        _stickySnapLineX = null;
        _stickySnapLineY = null;

        _dragMode = handleIndex switch
        {
            0 => DragMode.ResizeNW, 1 => DragMode.ResizeN, 2 => DragMode.ResizeNE,
            3 => DragMode.ResizeE, 4 => DragMode.ResizeSE, 5 => DragMode.ResizeS,
            6 => DragMode.ResizeSW, 7 => DragMode.ResizeW, _ => DragMode.None
        };
        // Resize drags start the interactive preview at press time instead of waiting for the
        // movement slop.
        TryBeginInteractivePreview(_selectedSource, pointerMoved: true);
        canvasOverlay.CaptureMouse();
        e.Handled = true;
    }
    #endregion

    #region 源属性编辑对话框
    /// <summary>
    /// Modal; the chrome is refreshed after the dialog closes because the dialog may have changed
    /// position, size or crop.
    /// </summary>
    private void OpenSourcePropertyDialog(SourceItem source)
    {
        if (source.IsLayoutLocked) return;
        var dlg = new SourcePropertyWindow(source) { Owner = this };
        dlg.ShowDialog();
        UpdateSelectionVisuals();
    }
    #endregion

    #region 右键菜单
    private void BtnEditSource_Click(object sender, RoutedEventArgs e)
    {
        if (_vm.SelectedSource == null) return;
        OpenSourcePropertyDialog(_vm.SelectedSource);
    }

    /// <summary>
    /// Right-click selects the source under the pointer. Marking the event handled stops the menu
    /// from opening over empty canvas or a locked source. The menu is offset from the pointer by
    /// the handle size.
    /// </summary>
    private void Canvas_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        var screenPt = System.Windows.Input.Mouse.GetPosition(canvasOverlay);
        var hit = HitTestSourceAtScreen(screenPt);
        if (hit != null)
        {
            _vm.SelectedSource = hit;
            if (hit.IsLayoutLocked)
            {
                e.Handled = true;
                return;
            }
            UpdateSourceContextMenu(sourceContextMenu, hit);
            sourceContextMenu.Placement = PlacementMode.MousePoint;
            sourceContextMenu.HorizontalOffset = HANDLE_SIZE;
            sourceContextMenu.VerticalOffset = HANDLE_SIZE;
        }
        else
        {
            e.Handled = true;
            _vm.SelectedSource = null;
        }
    }

    /// <summary>
    /// Opening the menu from the list cancels any pending list drag and blocks new ones until the
    /// mouse button is released.
    /// </summary>
    private void SourceListItem_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        if (sender is not ListBoxItem item || item.DataContext is not SourceItem source) return;

        _vm.SelectedSource = source;
        if (source.IsLayoutLocked)
        {
            e.Handled = true;
            return;
        }

        _suppressSourceListDragUntilMouseUp = true;
        _listDragSource = null;
        _listDragActive = false;

        if (item.ContextMenu is not { } menu) return;
        UpdateSourceContextMenu(menu, source);
        menu.Placement = PlacementMode.MousePoint;
        menu.HorizontalOffset = HANDLE_SIZE;
        menu.VerticalOffset = HANDLE_SIZE;
    }

    /// <summary>
    /// If the menu was dismissed by a left click, the button is still down after input is
    /// processed, so suppression stays until SourceList_PreviewMouseLeftButtonUp. Otherwise it is
    /// lifted right away.
    /// </summary>
    private void SourceListContextMenu_Closed(object sender, RoutedEventArgs e)
    {
        _suppressSourceListDragUntilMouseUp = true;
        _listDragSource = null;
        _listDragActive = false;
        Dispatcher.BeginInvoke(() =>
        {
            if (System.Windows.Input.Mouse.LeftButton != MouseButtonState.Pressed)
                _suppressSourceListDragUntilMouseUp = false;
        }, System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>
    /// 仅可复位原始尺寸的元素显示「复位内容宽高」菜单项。
    /// </summary>
    private static void UpdateSourceContextMenu(ContextMenu menu, SourceItem? source)
    {
        // Only menu items tagged "ResetNativeSize" are touched; the rest of the menu is left
        // alone.
        bool canResetSize = source?.CanResetToNativeSize == true;
        foreach (var child in menu.Items)
        {
            if (child is not MenuItem { Tag: "ResetNativeSize" } mi) continue;
            mi.Visibility = canResetSize ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    private void MenuItemResetNativeSize_Click(object sender, RoutedEventArgs e)
    {
        // Locked sources are left unchanged. After a reset, a render is requested and the chrome
        // is redrawn for the new size.
        if (_vm.SelectedSource?.IsLayoutLocked == true) return;
        if (_vm.SelectedSource?.CanResetToNativeSize == true)
        {
            _vm.SelectedSource.ResetToNativeSize();
            _vm.Compositor.RequestRender();
            UpdateSelectionVisuals();
        }
    }

    private void MenuItemProperties_Click(object sender, RoutedEventArgs e)
    {
        if (_vm.SelectedSource == null) return;
        OpenSourcePropertyDialog(_vm.SelectedSource);
    }

    /// <summary>
    /// Bring to front and send to back are ignored for locked sources; the compositor does the
    /// actual reordering.
    /// </summary>
    private void MenuItemBringToFront_Click(object sender, RoutedEventArgs e)
    {
        if (_vm.SelectedSource != null && !_vm.SelectedSource.IsLayoutLocked)
            _vm.Compositor.BringToFront(_vm.SelectedSource);
    }

    private void MenuItemSendToBack_Click(object sender, RoutedEventArgs e)
    {
        if (_vm.SelectedSource != null && !_vm.SelectedSource.IsLayoutLocked)
            _vm.Compositor.SendToBack(_vm.SelectedSource);
    }

    /// <summary>
    /// Removal goes through the view model command, which acts on the current selection.
    /// </summary>
    private void MenuItemDelete_Click(object sender, RoutedEventArgs e)
    {
        if (_vm.SelectedSource == null) return;
        _vm.RemoveSelectedSourceCommand.Execute(null);
    }
    #endregion

    #region 左侧源列表交互
    private SourceItem? _listDragSource;
    private System.Windows.Point _listDragStart;
    private bool _listDragActive;
    private bool _suppressSourceListDragUntilMouseUp;

    /// <summary>
    /// Double-clicking a list row selects the source and opens its dialog unless it is locked;
    /// marking it handled keeps the ListBox from processing the click.
    /// </summary>
    private void SourceItem_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (e.ClickCount == 2 && sender is FrameworkElement fe && fe.DataContext is SourceItem source)
        {
            _vm.SelectedSource = source;
            if (!source.IsLayoutLocked)
                OpenSourcePropertyDialog(source);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Flips visibility directly on the source. The resulting PropertyChanged refreshes overlays,
    /// rerenders and hides the chrome when needed.
    /// </summary>
    private void ToggleVisibility_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.DataContext is SourceItem source)
        {
            source.IsVisible = !source.IsVisible;
            e.Handled = true;
        }
    }

    /// <summary>
    /// The press point is stored in window coordinates, matching GetPosition(null) in the move
    /// handler. While suppressed, the click still selects the row but arms no drag.
    /// </summary>
    private void SourceList_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        _listDragStart = e.GetPosition(null);
        _listDragActive = false;

        if (_suppressSourceListDragUntilMouseUp)
        {
            _listDragSource = null;
            if (sender is ListBox listBox)
            {
                var source = GetSourceFromListPoint(listBox, e.GetPosition(listBox));
                if (source != null)
                    _vm.SelectedSource = source;
            }
            return;
        }

        if (sender is ListBox lb)
        {
            _listDragSource = GetSourceFromListPoint(lb, e.GetPosition(lb));
            if (_listDragSource != null)
                _vm.SelectedSource = _listDragSource;
        }
    }


    private void SourceList_PreviewMouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        _listDragSource = null;
        _listDragActive = false;
        _suppressSourceListDragUntilMouseUp = false;
    }

    /// <summary>
    /// A drag starts only after the pointer passes the system minimum drag distance on either axis.
    /// DoDragDrop does not return until the drop finishes, so the state is reset right after it.
    /// </summary>
    private void SourceList_PreviewMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
        if (e.LeftButton != MouseButtonState.Pressed || _listDragSource == null || _listDragActive)
            return;

        var pos = e.GetPosition(null);
        var diff = _listDragStart - pos;
        if (Math.Abs(diff.X) <= SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs(diff.Y) <= SystemParameters.MinimumVerticalDragDistance)
            return;

        _listDragActive = true;
        var data = new DataObject(typeof(SourceItem), _listDragSource);
        DragDrop.DoDragDrop((DependencyObject)sender, data, DragDropEffects.Move);
        _listDragActive = false;
        _listDragSource = null;
    }

    /// <summary>
    /// Only SourceItem payloads are accepted as moves; anything else is refused.
    /// </summary>
    private void SourceList_DragOver(object sender, DragEventArgs e)
    {
        if (e.Data.GetDataPresent(typeof(SourceItem)))
            e.Effects = DragDropEffects.Move;
        else
            e.Effects = DragDropEffects.None;
        e.Handled = true;
    }

    /// <summary>
    /// Drops onto the upper half of a row insert before it and onto the lower half insert after it.
    /// When the dragged item comes before the target, the index is reduced by one to account for
    /// its own slot. Dropping onto empty space or onto itself moves it to the last index.
    /// </summary>
    private void SourceList_Drop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(typeof(SourceItem)) is not SourceItem dragged)
            return;
        if (sender is not ListBox listBox)
            return;

        int fromIndex = _vm.Compositor.Sources.IndexOf(dragged);
        if (fromIndex < 0)
            return;

        var dropPoint = e.GetPosition(listBox);
        var targetItem = GetListBoxItemFromPoint(listBox, dropPoint);
        int toIndex;

        if (targetItem?.DataContext is SourceItem targetSource && targetSource != dragged)
        {
            int targetIndex = _vm.Compositor.Sources.IndexOf(targetSource);
            var targetTopLeft = targetItem.TranslatePoint(new System.Windows.Point(0, 0), listBox);
            bool dropBelowHalf = dropPoint.Y > targetTopLeft.Y + targetItem.ActualHeight / 2;

            // Example: with Sources [A,B,C,D], dragging A (index 0) onto the lower half of C
            // (index 2) gives 3, reduced to 2 because 0 < 3.
            toIndex = dropBelowHalf ? targetIndex + 1 : targetIndex;
            if (fromIndex < toIndex)
                toIndex--;
        }
        else
        {
            toIndex = _vm.Compositor.Sources.Count - 1;
        }

        // The clamp keeps the index within 0..Count-1 before the compositor moves the source.
        toIndex = Math.Max(0, Math.Min(toIndex, _vm.Compositor.Sources.Count - 1));
        _vm.Compositor.MoveSourceToIndex(dragged, toIndex);
        _vm.SelectedSource = dragged;
        e.Handled = true;
    }
    #endregion

    #region 云端成员头像拖拽排序
    /// <summary>
    /// Drag state for reordering co-host members, plus the hover preview: a one-shot delay timer, a
    /// repeating refresh timer, the member and stream being previewed, and the bitmap reused across
    /// refreshes.
    /// </summary>
    private CoHostMember? _coHostDragMember;
    private System.Windows.Point _coHostDragStart;
    private bool _coHostDragActive;
    private System.Windows.Threading.DispatcherTimer? _coHostPreviewDelay;
    private System.Windows.Threading.DispatcherTimer? _coHostPreviewRefresh;
    private CoHostMember? _coHostPreviewMember;
    private bool _coHostPreviewScreen;
    private WriteableBitmap? _coHostPreviewBitmap;

    /// <summary>
    /// Only arms a possible drag; the drag itself starts in CoHostMemberList_PreviewMouseMove after
    /// the threshold.
    /// </summary>
    private void CoHostMemberHandle_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement fe || fe.DataContext is not CoHostMember member)
            return;

        _coHostDragMember = member;
        _coHostDragStart = e.GetPosition(null);
        _coHostDragActive = false;
    }

    private void CoHostMemberList_PreviewMouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        _coHostDragMember = null;
        _coHostDragActive = false;
    }

    /// <summary>
    /// Same threshold logic as the source list. The hover preview is closed first so it does not
    /// stay open during the drag.
    /// </summary>
    private void CoHostMemberList_PreviewMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
        if (e.LeftButton != MouseButtonState.Pressed || _coHostDragMember == null || _coHostDragActive)
            return;

        var pos = e.GetPosition(null);
        var diff = _coHostDragStart - pos;
        if (Math.Abs(diff.X) <= SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs(diff.Y) <= SystemParameters.MinimumVerticalDragDistance)
            return;

        _coHostDragActive = true;
        HideCoHostMemberPreview();
        var data = new DataObject(typeof(CoHostMember), _coHostDragMember);
        DragDrop.DoDragDrop((DependencyObject)sender, data, DragDropEffects.Move);
        _coHostDragActive = false;
        _coHostDragMember = null;
    }

    private void CoHostMemberList_DragOver(object sender, DragEventArgs e)
    {
        e.Effects = e.Data.GetDataPresent(typeof(CoHostMember))
            ? DragDropEffects.Move
            : DragDropEffects.None;
        e.Handled = true;
    }

    /// <summary>
    /// Dropping outside any row passes a null target; the view model decides where the member ends
    /// up from the target and the half of the row it landed on.
    /// </summary>
    private void CoHostMemberList_Drop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(typeof(CoHostMember)) is not CoHostMember dragged)
            return;
        if (sender is not ListBox listBox)
            return;

        var dropPoint = e.GetPosition(listBox);
        var targetItem = GetListBoxItemFromPoint(listBox, dropPoint);
        CoHostMember? target = null;
        bool dropBelowHalf = false;

        if (targetItem?.DataContext is CoHostMember targetMember)
        {
            target = targetMember;
            var targetTopLeft = targetItem.TranslatePoint(new System.Windows.Point(0, 0), listBox);
            dropBelowHalf = dropPoint.Y > targetTopLeft.Y + targetItem.ActualHeight / 2;
        }

        _vm.MoveCoHostMemberTo(dragged, target, dropBelowHalf);
        e.Handled = true;
    }

    /// <summary>
    /// A Tag of "screen" (case-insensitive) selects the screen-share stream, anything else the
    /// camera. Tiles without that stream get no preview. Each enter replaces any pending 400 ms
    /// delay.
    /// </summary>
    private void CoHostStreamTile_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
    {
        if (_coHostDragActive) return;
        if (sender is not FrameworkElement fe || fe.DataContext is not CoHostMember member) return;

        bool screen = string.Equals(fe.Tag as string, "screen", StringComparison.OrdinalIgnoreCase);
        if (screen && !member.HasScreen) return;
        if (!screen && !member.HasCamera) return;

        CancelCoHostPreviewDelay();
        _coHostPreviewMember = member;
        _coHostPreviewScreen = screen;
        _coHostPreviewDelay = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(400)
        };
        // The tick stops and discards its own timer first, so the delay fires only once.
        _coHostPreviewDelay.Tick += (_, _) =>
        {
            CancelCoHostPreviewDelay();
            ShowCoHostMemberPreview(fe, member, screen);
        };
        _coHostPreviewDelay.Start();
    }

    private void CoHostStreamTile_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
    {
        CancelCoHostPreviewDelay();
        HideCoHostMemberPreview();
    }

    private void OnCoHostPreviewRefreshTick(object? sender, EventArgs e)
    {
        RefreshCoHostMemberPreview();
    }

    private void CancelCoHostPreviewDelay()
    {
        if (_coHostPreviewDelay == null) return;
        _coHostPreviewDelay.Stop();
        _coHostPreviewDelay = null;
    }

    /// <summary>
    /// Opens the popup in its waiting state, refreshes once at once, then keeps refreshing every 66
    /// ms. The timer is reused, and its handler is removed before being added so repeated shows do
    /// not attach it twice.
    /// </summary>
    private void ShowCoHostMemberPreview(FrameworkElement anchor, CoHostMember member, bool screen)
    {
        if (screen ? !member.HasScreen : !member.HasCamera) return;

        _coHostPreviewMember = member;
        _coHostPreviewScreen = screen;
        coHostPreviewTitle.Text = I18n.F(screen ? "Main.PreviewTitleScreen" : "Main.PreviewTitleCamera", member.DisplayName);
        coHostPreviewImage.Source = null;
        coHostPreviewWaiting.Visibility = Visibility.Visible;
        coHostPreviewPopup.PlacementTarget = anchor;
        coHostPreviewPopup.IsOpen = true;

        RefreshCoHostMemberPreview();

        _coHostPreviewRefresh ??= new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(66)
        };
        _coHostPreviewRefresh.Tick -= OnCoHostPreviewRefreshTick;
        _coHostPreviewRefresh.Tick += OnCoHostPreviewRefreshTick;
        _coHostPreviewRefresh.Start();
    }

    /// <summary>
    /// A closed popup or missing member tears the preview down, which also stops the refresh timer.
    /// A stream that disappears shows the no-video text instead.
    /// </summary>
    private void RefreshCoHostMemberPreview()
    {
        if (!coHostPreviewPopup.IsOpen || _coHostPreviewMember == null)
        {
            HideCoHostMemberPreview();
            return;
        }

        if (!(_coHostPreviewScreen ? _coHostPreviewMember.HasScreen : _coHostPreviewMember.HasCamera))
        {
            coHostPreviewImage.Source = null;
            coHostPreviewWaiting.Text = I18n.T("Preview.NoVideo");
            coHostPreviewWaiting.Visibility = Visibility.Visible;
            return;
        }

        // The bitmap is passed by ref so the view model can create or replace it. On success the
        // current bitmap is assigned to the image.
        if (_vm.TryCopyCoHostPreview(_coHostPreviewMember.UserId, _coHostPreviewScreen, ref _coHostPreviewBitmap))
        {
            coHostPreviewImage.Source = _coHostPreviewBitmap;
            coHostPreviewWaiting.Visibility = Visibility.Collapsed;
            return;
        }

        coHostPreviewWaiting.Text = I18n.T("Main.WaitingVideo");
        coHostPreviewWaiting.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Safe to call repeatedly: it cancels the delay, stops and unhooks the refresh timer, and
    /// closes the popup. The null checks on named elements guard the call during cleanup.
    /// </summary>
    private void HideCoHostMemberPreview()
    {
        CancelCoHostPreviewDelay();
        if (_coHostPreviewRefresh != null)
        {
            _coHostPreviewRefresh.Stop();
            _coHostPreviewRefresh.Tick -= OnCoHostPreviewRefreshTick;
        }

        _coHostPreviewMember = null;
        if (coHostPreviewPopup != null)
            coHostPreviewPopup.IsOpen = false;
        if (coHostPreviewImage != null)
            coHostPreviewImage.Source = null;
    }

    private static SourceItem? GetSourceFromListPoint(ListBox listBox, System.Windows.Point point)
    {
        var item = GetListBoxItemFromPoint(listBox, point);
        return item?.DataContext as SourceItem;
    }

    /// <summary>
    /// Walks up the visual tree from the element under the point to its ListBoxItem; returns null
    /// when the point is not over any row.
    /// </summary>
    private static ListBoxItem? GetListBoxItemFromPoint(ListBox listBox, System.Windows.Point point)
    {
        var element = listBox.InputHitTest(point) as DependencyObject;
        while (element != null && element is not ListBoxItem)
            element = System.Windows.Media.VisualTreeHelper.GetParent(element);
        return element as ListBoxItem;
    }
    #endregion

    #region 系统设置与托盘
    /// <summary>
    /// _isShuttingDown separates a real exit from close-to-tray, _resourcesCleanedUp makes
    /// CleanupResources run once, and _isLogPanelExpanded tracks the collapsible log panel.
    /// </summary>
    private TrayIconService? _trayIcon;
    private SystemSettingsWindow? _settingsWindow;
    private bool _isShuttingDown;
    private bool _resourcesCleanedUp;
    private bool _isLogPanelExpanded;

    private void BtnSettings_Click(object sender, RoutedEventArgs e)
        => OpenSystemSettings();

    /// <summary>
    /// The activation listener and tray events are marshalled onto the UI thread through
    /// Dispatcher.Invoke before they touch the window.
    /// </summary>
    public void InitializeTrayAndActivation(SingleInstanceApp singleInstance)
    {
        singleInstance.StartActivationListener(() =>
            Dispatcher.Invoke(RestoreFromTray));

        _trayIcon = new TrayIconService();
        _trayIcon.ShowMainWindowRequested += () => Dispatcher.Invoke(RestoreFromTray);
        _trayIcon.ShowSettingsRequested += () => Dispatcher.Invoke(OpenSystemSettings);
        _trayIcon.ExitRequested += () => Dispatcher.Invoke(ShutdownApplication);
    }

    public void HideToTray(bool showNotification = true)
    {
        // The scene is saved before hiding, so it is kept even if the process ends while in the
        // tray.
        _vm.SaveSceneNow();
        Hide();
        ShowInTaskbar = false;
        if (showNotification && AppSettings.Current.ShowTrayNotifications)
            _trayIcon?.ShowBalloon("示例直播推流助手", "程序已最小化到系统托盘，双击图标可恢复窗口");
    }

    public void RestoreFromTray()
    {
        Show();
        ShowInTaskbar = true;
        WindowState = WindowState.Normal;
        Activate();
        // Setting Topmost on and then off brings the restored window to the front without leaving
        // it always on top.
        Topmost = true;
        Topmost = false;
        Focus();
    }

    public void OpenSystemSettings()
    {
        // Only one settings window at a time: a visible one is activated instead of opening
        // another. The danmaku font size is reapplied only when the dialog returns true.
        if (_settingsWindow is { IsVisible: true })
        {
            _settingsWindow.Activate();
            return;
        }

        _settingsWindow = new SystemSettingsWindow(_vm) { Owner = this };
        _settingsWindow.Closed += (_, _) => _settingsWindow = null;
        if (_settingsWindow.ShowDialog() == true)
            danmakuOverlay?.ApplyFontSize();
    }

    private void ShutdownApplication()
    {
        // The guard stops a second exit path from running after shutdown has begun.
        if (_isShuttingDown)
            return;

        // While live, the exit needs confirmation, with No as the default; any answer other than
        // Yes cancels the exit.
        if (_vm.IsLiveSessionActive &&
            System.Windows.MessageBox.Show(this, I18n.T("Main.ExitWhileLive"), I18n.T("Main.ExitTitle"),
                MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            return;
        }

        // The flag is set before Application.Shutdown, so the Window_Closing raised by shutdown
        // takes the cleanup branch instead of cancelling the close.
        _isShuttingDown = true;
        SaveCurrentSettings();
        _trayIcon?.Dispose();
        _trayIcon = null;
        CleanupResources();
        System.Windows.Application.Current.Shutdown();
    }

    private void OnLogoutRequested()
    {
        if (System.Windows.Application.Current is App app)
            app.LogoutAndShowLogin();
    }

    /// <summary>推流或开播中，退出需确认。</summary>
    public bool IsLiveSessionActive => _vm.IsLiveSessionActive;

    /// <summary>登录态失效时交由视图模型处理。</summary>
    public void NotifyAuthExpiredStay()
    {
        _vm.NotifyAuthExpiredStay();
    }

    /// <summary>
    /// Same save-and-release sequence as ShutdownApplication, but without the live confirmation and
    /// without ending the application.
    /// </summary>
    public void PrepareForLogout()
    {
        _isShuttingDown = true;
        SaveCurrentSettings();
        _trayIcon?.Dispose();
        _trayIcon = null;
        CleanupResources();
    }

    private void SaveCurrentSettings()
    {
        _vm.SaveSceneNow();

        var settings = AppSettings.Current;
        // The last room is stored only when a room id is present; the settings file is saved
        // either way.
        if (!string.IsNullOrWhiteSpace(_vm.RoomId))
        {
            settings.SaveLastRoom(new LiveRoom
            {
                RoomId = _vm.RoomId,
                Title = _vm.CurrentRoomTitle
            });
        }

        settings.Save();
    }

    private void CleanupResources()
    {
        if (_resourcesCleanedUp)
            return;

        // The flag is set before any release step, so a failure partway through is not retried on
        // a later close.
        _resourcesCleanedUp = true;
        try
        {
            HideCoHostMemberPreview();
            DanmakuService.Instance.UnsubscribeAsync();
            // Callbacks are suppressed before the view model and compositor are torn down. The
            // service then waits for room exit, bounded by the 1500 argument, detaches callbacks
            // and marks itself destroyed, and only then is the shared instance destroyed.
            _vm.TrtcService.SuppressCallbacks();
            _vm.Cleanup();
            _vm.Compositor.Stop();
            _vm.Compositor.Dispose();
            _vm.TrtcService.WaitForExitRoom(1500);
            _vm.TrtcService.DetachCallbacks();
            _vm.TrtcService.MarkDestroyed();
            trtc.ITRTCCloud.destroyTRTCShareInstance();
        }
        catch (Exception ex)
        {
            Diagnostics.FileLogger.Error("关闭窗口时释放资源失败", ex);
        }
    }

    /// <summary>
    /// Three paths: during shutdown it only releases resources; with close-to-tray enabled it
    /// cancels and hides; otherwise it cancels and goes through ShutdownApplication, which may ask
    /// for confirmation.
    /// </summary>
    private void Window_Closing(object sender, CancelEventArgs e)
    {
        if (_isShuttingDown)
        {
            CleanupResources();
            return;
        }

        if (AppSettings.Current.MinimizeToTrayOnClose)
        {
            e.Cancel = true;
            HideToTray();
            return;
        }

        e.Cancel = true;
        ShutdownApplication();
    }

    /// <summary>
    /// Copies the selected log text when there is a selection, otherwise the whole log; an empty
    /// log copies nothing.
    /// </summary>
    private void LogCopy_Click(object sender, RoutedEventArgs e)
    {
        if (txtLog.SelectionLength > 0)
            System.Windows.Clipboard.SetText(txtLog.SelectedText);
        else if (!string.IsNullOrEmpty(_vm.LogText))
            System.Windows.Clipboard.SetText(_vm.LogText);
    }

    /// <summary>
    /// Toggles the panel and its arrow glyph, and scrolls to the newest entry when the panel opens.
    /// </summary>
    private void LogPanelToggle_Click(object sender, RoutedEventArgs e)
    {
        _isLogPanelExpanded = !_isLogPanelExpanded;
        logContentPanel.Visibility = _isLogPanelExpanded ? Visibility.Visible : Visibility.Collapsed;
        btnLogToggle.Content = _isLogPanelExpanded ? "▼" : "▶";
        if (_isLogPanelExpanded)
            txtLog.ScrollToEnd();
    }
    #endregion
}
