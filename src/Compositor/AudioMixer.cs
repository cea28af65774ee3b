/*
 * Keeps microphone and system-audio volume, mute flags and meter levels as bindable observable
 * properties. Each incoming level sample lifts the shown level to a new peak at once. A 50 ms
 * dispatcher timer then lowers it by 5 per tick unless a fresher, higher sample arrives. Muting a
 * channel or setting its volume to zero clears its level right away and makes later samples count
 * as zero.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using FenlaRex.Diagnostics;
using System;
using System.Windows;
using System.Windows.Threading;
using trtc;

namespace FenlaRex.Compositor
{
    /// <summary>
    /// 音频混音器 — 保存麦克风与系统音频的音量、静音状态及电平显示
    /// </summary>
    public partial class AudioMixer : ObservableObject
    {
        private ITRTCCloud? _cloud;
        private readonly DispatcherTimer _levelDecayTimer;
        /// <summary>
        /// Holds the latest sample since the previous tick; DecayLevels reads it and then sets it
        /// to 0, so a channel with no new samples falls steadily.
        /// </summary>
        private double _micLevelTarget;
        private double _screenLevelTarget;

        [ObservableProperty]
        private int _micVolume = 100;

        [ObservableProperty]
        private int _screenAudioVolume = 50;

        [ObservableProperty]
        private bool _micMuted;

        [ObservableProperty]
        private bool _screenAudioMuted;

        [ObservableProperty]
        private double _micLevel;

        [ObservableProperty]
        private double _screenAudioLevel;

        public AudioMixer()
        {
            // The timer runs on the dispatcher of the constructing thread and starts immediately,
            // ticking until StopLevelDecay is called.
            _levelDecayTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
            _levelDecayTimer.Tick += (_, _) => DecayLevels();
            _levelDecayTimer.Start();
        }

        /// <summary>
        /// 设置 TRTC SDK 实例
        /// </summary>
        public void SetCloud(ITRTCCloud? cloud)
        {
            _cloud = cloud;
        }

        public void StopLevelDecay()
        {
            _levelDecayTimer.Stop();
        }

        /// <summary>
        /// 更新麦克风电平（静音或音量为 0 时按 0 处理）
        /// </summary>
        public void SetMicLevel(uint volume)
        {
            // A muted channel or one at zero volume is still fed samples, but they are recorded as
            // silence so the meter cannot move.
            if (MicMuted || MicVolume <= 0)
            {
                volume = 0;
            }

            _micLevelTarget = volume;
            // Max keeps the peak between ticks: with the level at 40, a sample of 30 leaves it at
            // 40 until the timer lowers it.
            MicLevel = Math.Max(MicLevel, volume);
        }

        /// <summary>
        /// 更新屏幕音频电平（静音或音量为 0 时按 0 处理）
        /// </summary>
        public void SetScreenAudioLevel(double level)
        {
            if (ScreenAudioMuted || ScreenAudioVolume <= 0)
            {
                level = 0;
            }

            _screenLevelTarget = level;
            ScreenAudioLevel = Math.Max(ScreenAudioLevel, level);
        }

        /// <summary>
        /// 重置电平显示
        /// </summary>
        public void ResetLevels()
        {
            _micLevelTarget = 0;
            _screenLevelTarget = 0;
            MicLevel = 0;
            ScreenAudioLevel = 0;
        }

        private void ClearMicLevel()
        {
            _micLevelTarget = 0;
            MicLevel = 0;
        }

        private void ClearScreenAudioLevel()
        {
            _screenLevelTarget = 0;
            ScreenAudioLevel = 0;
        }

        private void DecayLevels()
        {
            MicLevel = ApproachLevel(MicLevel, _micLevelTarget);
            ScreenAudioLevel = ApproachLevel(ScreenAudioLevel, _screenLevelTarget);
            // Clearing the targets means the next tick only holds or raises a level if a new
            // sample arrives before it.
            _micLevelTarget = 0;
            _screenLevelTarget = 0;
        }

        private static double ApproachLevel(double current, double target)
        {
            const double floor = 0;
            const double fallPerTick = 5;

            // For example, current 40 with target 30 gives 35, while current 20 with target 30
            // jumps to 30; the result never goes below 0.
            if (current <= target)
            {
                return Math.Max(floor, target);
            }

            return Math.Max(floor, current - fallPerTick);
        }

        /// <summary>
        /// The toolkit calls these hooks after the property value has changed, so a volume of 0 or
        /// less clears the meter at once.
        /// </summary>
        partial void OnMicVolumeChanged(int value)
        {
            if (value <= 0)
            {
                ClearMicLevel();
            }
        }

        partial void OnScreenAudioVolumeChanged(int value)
        {
            if (value <= 0)
            {
                ClearScreenAudioLevel();
            }
        }

        partial void OnMicMutedChanged(bool value)
        {
            if (value)
            {
                ClearMicLevel();
            }

            FileLogger.Info($"音频: 麦克风 {(value ? "静音" : "取消静音")}");
        }

        partial void OnScreenAudioMutedChanged(bool value)
        {
            if (value)
            {
                ClearScreenAudioLevel();
            }

            FileLogger.Info($"音频: 系统音频 {(value ? "静音" : "取消静音")}");
        }
    }
}
