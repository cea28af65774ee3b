/*
 * Drives a play/pause button, position and duration text and a seek slider for a MediaSource that
 * implements IMediaTransport, and collapses itself otherwise. Transport PropertyChanged events are
 * moved onto the UI thread and redrawn through RefreshUi, and a language change redraws as well.
 * _updatingSlider stops programmatic slider moves from seeking. _dragging stops refreshes from
 * moving the thumb under the user. Seeks happen live while dragging and once more on release.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using FenlaRex.Compositor;
using FenlaRex.Localization;

namespace FenlaRex.Controls
{
    public partial class MediaTransportBar : UserControl
    {
        private IMediaTransport? _transport;
        /// <summary>
        /// True from a left-button press on the slider until release or loss of mouse capture.
        /// </summary>
        private bool _dragging;
        /// <summary>
        /// Set while RefreshUi writes Maximum and Value, so Slider_ValueChanged ignores those
        /// writes instead of seeking.
        /// </summary>
        private bool _updatingSlider;

        public SourceItem MediaSource
        {
            get => (SourceItem)GetValue(MediaSourceProperty);
            set => SetValue(MediaSourceProperty, value);
        }

        public static readonly DependencyProperty MediaSourceProperty =
            DependencyProperty.Register(nameof(MediaSource), typeof(SourceItem),
                typeof(MediaTransportBar),
                new PropertyMetadata(null, OnMediaSourceChanged));

        public MediaTransportBar()
        {
            InitializeComponent();
            // Clears the drag flag when capture is lost without a mouse-up reaching the slider, so
            // refreshes are not blocked afterwards.
            sliderPosition.LostMouseCapture += (_, _) => _dragging = false;
            I18n.LanguageChanged += OnUiLanguageChanged;
            // Detaches from the language event when the bar is unloaded.
            Unloaded += (_, _) => I18n.LanguageChanged -= OnUiLanguageChanged;
        }

        private void OnUiLanguageChanged(object? sender, EventArgs e) => RefreshUi();

        private static void OnMediaSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((MediaTransportBar)d).AttachTransport(e.NewValue as SourceItem);
        }

        private void AttachTransport(SourceItem? source)
        {
            // Unsubscribes from the previous transport first, so an old source can no longer
            // trigger refreshes.
            if (_transport is INotifyPropertyChanged oldNotifier)
                oldNotifier.PropertyChanged -= Transport_PropertyChanged;

            // A source that is null or lacks IMediaTransport collapses the bar and leaves no
            // subscription.
            _transport = source as IMediaTransport;
            if (_transport == null)
            {
                Visibility = Visibility.Collapsed;
                return;
            }

            Visibility = Visibility.Visible;

            if (_transport is INotifyPropertyChanged notifier)
                notifier.PropertyChanged += Transport_PropertyChanged;

            RefreshUi();
        }

        private void Transport_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Transport events may come from another thread; the handler posts itself to the
            // dispatcher and runs the UI work there.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(() => Transport_PropertyChanged(sender, e));
                return;
            }

            // Only playback state, position and duration changes need a redraw; other properties
            // are ignored.
            if (e.PropertyName is nameof(IMediaTransport.IsMediaPlaying)
                or nameof(IMediaTransport.MediaPositionSeconds)
                or nameof(IMediaTransport.MediaDurationSeconds)
                or nameof(IMediaTransport.MediaPositionText)
                or nameof(IMediaTransport.MediaDurationText))
            {
                RefreshUi();
            }
        }

        private void RefreshUi()
        {
            if (_transport == null) return;

            btnPlayPause.Content = I18n.T(_transport.IsMediaPlaying ? "Common.Pause" : "Common.Play");

            txtPosition.Text = _transport.MediaPositionText;
            txtDuration.Text = _transport.MediaDurationText;

            var dur = _transport.MediaDurationSeconds;
            // Keeps Maximum positive when the duration is unknown or zero; a duration of 0 becomes
            // 0.1 and the position is clamped into 0 to 0.1.
            if (dur < 0.1) dur = 0.1;

            _updatingSlider = true;
            sliderPosition.Maximum = dur;
            // During a drag the thumb keeps the user's value, and only Maximum is refreshed.
            if (!_dragging)
            {
                sliderPosition.Value = Math.Clamp(_transport.MediaPositionSeconds, 0, dur);
            }
            _updatingSlider = false;
        }

        private void PlayPause_Click(object sender, RoutedEventArgs e)
        {
            _transport?.ToggleMediaPlayPause();
        }

        private void Slider_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _dragging = true;
        }

        private void Slider_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (_transport == null)
            {
                _dragging = false;
                return;
            }

            // Seeks to the release position even though the drag already sought, then refreshes
            // from the transport.
            _transport.SeekMedia(sliderPosition.Value);
            _dragging = false;
            RefreshUi();
        }

        private void Slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_updatingSlider || _transport == null) return;
            // 拖动中: 边拖边试(拖完松手会再次 seek)
            if (_dragging || Mouse.LeftButton == MouseButtonState.Pressed)
            {
                _transport.SeekMedia(e.NewValue);
                // Shows the transport's position text right away, because RefreshUi is not called
                // here.
                txtPosition.Text = _transport.MediaPositionText;
            }
        }
    }
}
