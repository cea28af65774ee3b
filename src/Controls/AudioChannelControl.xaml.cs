/*
 * Implements a compact audio channel strip with a mute button, a twelve-bar level meter and a
 * volume slider. Five dependency properties carry its state, and the change callbacks for level,
 * volume, mute and capture all end in UpdateMeter. UpdateMeter blanks the meter whenever the
 * source is muted, not capturing or at zero volume. The meter bars are created in code and placed
 * into the meterBars list from the markup, and the constructor draws the initial state itself.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace FenlaRex.Controls
{
    /// <summary>
    /// AudioChannelControl.xaml 的交互逻辑
    /// 紧凑型音频通道控制条：Mute + 电平表 + 音量滑块
    /// </summary>
    public partial class AudioChannelControl : UserControl
    {
        public static readonly DependencyProperty TitleProperty =
            DependencyProperty.Register(nameof(Title), typeof(string), typeof(AudioChannelControl), new PropertyMetadata("音频"));

        public static readonly DependencyProperty LevelProperty =
            DependencyProperty.Register(nameof(Level), typeof(double), typeof(AudioChannelControl),
                new PropertyMetadata(0.0, OnLevelChanged));

        /// <summary>
        /// Volume binds two-way by default, so slider changes reach the bound source. Its callback
        /// also redraws the meter, since a volume of 0 or less blanks it.
        /// </summary>
        public static readonly DependencyProperty VolumeProperty =
            DependencyProperty.Register(nameof(Volume), typeof(int), typeof(AudioChannelControl),
                new FrameworkPropertyMetadata(100, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnVolumeChanged));

        /// <summary>
        /// Two-way by default, so toggling mute with the button writes back to a bound source.
        /// </summary>
        public static readonly DependencyProperty IsMutedProperty =
            DependencyProperty.Register(nameof(IsMuted), typeof(bool), typeof(AudioChannelControl),
                new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnIsMutedChanged));

        public static readonly DependencyProperty IsCaptureEnabledProperty =
            DependencyProperty.Register(nameof(IsCaptureEnabled), typeof(bool), typeof(AudioChannelControl),
                new PropertyMetadata(true, OnCaptureEnabledChanged));

        public string Title
        {
            get => (string)GetValue(TitleProperty);
            set => SetValue(TitleProperty, value);
        }

        /// <summary>
        /// 音频电平 (0-100)
        /// </summary>
        public double Level
        {
            get => (double)GetValue(LevelProperty);
            set => SetValue(LevelProperty, value);
        }

        /// <summary>
        /// 音量 (0-200)
        /// </summary>
        public int Volume
        {
            get => (int)GetValue(VolumeProperty);
            set => SetValue(VolumeProperty, value);
        }

        /// <summary>
        /// 是否静音
        /// </summary>
        public bool IsMuted
        {
            get => (bool)GetValue(IsMutedProperty);
            set => SetValue(IsMutedProperty, value);
        }

        /// <summary>
        /// 当前源是否真的参与输出采集
        /// </summary>
        public bool IsCaptureEnabled
        {
            get => (bool)GetValue(IsCaptureEnabledProperty);
            set => SetValue(IsCaptureEnabledProperty, value);
        }

        /// <summary>
        /// Holds the meter's Border elements in index order so UpdateMeter can recolour them
        /// directly; BuildMeterBars fills it.
        /// </summary>
        private readonly Border[] _bars = new Border[BarCount];
        private const int BarCount = 12;

        public AudioChannelControl()
        {
            // Change callbacks do not run for default values, so the icon, hint and meter are
            // drawn here explicitly. BuildMeterBars must come first because UpdateMeter indexes
            // _bars.
            InitializeComponent();
            BuildMeterBars();
            UpdateMuteIcon(IsMuted);
            UpdateCaptureVisuals();
            UpdateMeter(Level);
        }

        private void MuteButton_Click(object sender, RoutedEventArgs e)
        {
            // Setting IsMuted raises OnIsMutedChanged, which also redraws the meter with the new
            // mute state.
            IsMuted = !IsMuted;
            UpdateMuteIcon(IsMuted);
        }

        private void BuildMeterBars()
        {
            for (int i = 0; i < BarCount; i++)
            {
                // Heights grow by 1.5 per bar, from 6 for bar 0 to 22.5 for bar 11, forming a
                // rising staircase aligned to the bottom.
                var bar = new Border
                {
                    Width = 4,
                    Height = 6 + (i * 1.5),
                    Margin = new Thickness(1, 0, 1, 0),
                    CornerRadius = new CornerRadius(1),
                    VerticalAlignment = VerticalAlignment.Bottom,
                    Background = new SolidColorBrush(Color.FromRgb(0x44, 0x44, 0x55))
                };
                _bars[i] = bar;
                meterBars.Items.Add(bar);
            }
        }

        /// <summary>
        /// Frozen brushes are read-only, so one instance can serve every bar of every control.
        /// GetBarBrush gives bars 0-7 green, 8-9 yellow and 10-11 red.
        /// </summary>
        private static readonly SolidColorBrush GreenBrush = CreateFrozenBrush(0x52, 0xC4, 0x1A);
        private static readonly SolidColorBrush YellowBrush = CreateFrozenBrush(0xFA, 0xAD, 0x14);
        private static readonly SolidColorBrush RedBrush = CreateFrozenBrush(0xFF, 0x4D, 0x4F);
        private static readonly SolidColorBrush InactiveBrush = CreateFrozenBrush(0x44, 0x44, 0x55);

        private static SolidColorBrush CreateFrozenBrush(byte r, byte g, byte b)
        {
            var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
            brush.Freeze();
            return brush;
        }

        private static void OnVolumeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is AudioChannelControl control && control.volumeSlider != null)
            {
                var val = Convert.ToDouble(e.NewValue);
                // Leaves the slider untouched when it already shows this value within 0.5, so a
                // change that came from the slider is not written back to it.
                if (System.Math.Abs(control.volumeSlider.Value - val) > 0.5)
                {
                    control.volumeSlider.Value = val;
                }

                control.UpdateMeter(control.Level);
            }
        }

        private static void OnLevelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is AudioChannelControl control)
                control.UpdateMeter((double)e.NewValue);
        }

        private static void OnIsMutedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is AudioChannelControl control)
            {
                control.UpdateMuteIcon((bool)e.NewValue);
                control.UpdateMeter(control.Level);
            }
        }

        private static void OnCaptureEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is AudioChannelControl control)
            {
                control.UpdateCaptureVisuals();
            }
        }

        private void UpdateMuteIcon(bool muted)
        {
            txtMuteIcon.Text = muted ? "\U0001F507" : "\U0001F50A";
            // Muting also dims the whole control to 80% opacity.
            Opacity = muted ? 0.8 : 1.0;
        }

        private void UpdateCaptureVisuals()
        {
            txtInactiveHint.Visibility = IsCaptureEnabled ? Visibility.Collapsed : Visibility.Visible;
            UpdateMeter(Level);
        }

        private void UpdateMeter(double level)
        {
            // Each of these states means no output reaches the capture, so every bar goes dark.
            if (!IsCaptureEnabled || IsMuted || Volume <= 0)
            {
                level = 0;
            }

            for (int i = 0; i < BarCount; i++)
            {
                // Bar i lights when level plus a 2-point allowance reaches (i + 1) / 12 of 100.
                // For level 50, the value 52 clears the threshold of 50 for bar 5 but not 58.3, so
                // bars 0-5 light. Level 100 lights all 12 bars, and level 0 lights none because 2
                // is below 8.33. Unlit bars get the inactive brush at 35% opacity.
                var active = level + 2 >= ((i + 1) * 100.0 / BarCount);
                _bars[i].Background = active ? GetBarBrush(i) : InactiveBrush;
                _bars[i].Opacity = active ? 1.0 : 0.35;
            }
        }

        private static SolidColorBrush GetBarBrush(int index)
        {
            if (index >= 10) return RedBrush;
            if (index >= 8) return YellowBrush;
            return GreenBrush;
        }
    }
}
