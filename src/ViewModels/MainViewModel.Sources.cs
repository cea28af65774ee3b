/*
 * Manages the items placed on the compositor canvas and the capture devices that feed them. Add
 * commands first count existing sources of a type by scanning Compositor.Sources and refuse at the
 * limit. Otherwise they build the source, size it against the canvas and add it. Camera and screen
 * sources also start a capturer that calls Compositor.RequestRender, and its log and failure
 * events are queued back through _dispatcher. TRTC device events stop the camera or warn about the
 * mic on unplug and offer a restart on replug; two flags make each unplug prompt once. Scene saves
 * are debounced through an 800 ms timer created by HookScenePersistence, and nothing is scheduled
 * until that runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FenlaRex.Compositor;
using FenlaRex.Diagnostics;
using FenlaRex.Localization;
using FenlaRex.Models;
using FenlaRex.Services;
using trtc;

namespace FenlaRex.ViewModels
{
    public partial class MainViewModel : ObservableObject
    {
        // ─── 系统音频 ───

        private void ApplySystemAudioVolume()
        {
            // With the channel off, loopback is stopped only if _systemLoopbackRunning says it is
            // running, so StopSystemAudioLoopback is not called twice.
            if (!IsSystemAudioActive)
            {
                if (_systemLoopbackRunning)
                {
                    _trtc.StopSystemAudioLoopback();
                    _systemLoopbackRunning = false;
                    FileLogger.Info("系统音频回环: 已停止（通道未启用）");
                }
                return;
            }

            // Mute or zero volume stops capture entirely rather than capturing silence, and the
            // SDK volume is still forced to 0 even when loopback was already stopped.
            if (AudioMixer.ScreenAudioMuted || AudioMixer.ScreenAudioVolume <= 0)
            {
                if (_systemLoopbackRunning)
                {
                    _trtc.StopSystemAudioLoopback();
                    _systemLoopbackRunning = false;
                    FileLogger.Info(AudioMixer.ScreenAudioMuted ? "系统音频回环: 已静音（停止采集）" : "系统音频回环: 音量为 0（停止采集）");
                }
                _trtc.SetSystemAudioLoopbackVolume(0);
                return;
            }

            // Loopback is started once per active period, while the volume below is re-applied on
            // every call.
            if (!_systemLoopbackRunning)
            {
                _trtc.StartSystemAudioLoopback();
                _systemLoopbackRunning = true;
                FileLogger.Info("系统音频回环: 已启动");
            }

            _trtc.SetSystemAudioLoopbackVolume(MapUiVolumeToSdk(AudioMixer.ScreenAudioVolume));
        }

        /// <summary>
        /// UI 0–100 (%) → SDK 0–150。系统声音占比较大，乘 1.5 增益，使 UI 几乎满量时 SDK 接近 150。
        /// </summary>
        private static int MapUiVolumeToSdk(int uiPercent)
        {
            const int sdkMax = 150;
            // The clamp keeps out-of-range UI values inside 0–150: -10 gives 0, 120 gives 150, and
            // 80 gives 120. Math.Round rounds halves to even, so 67 gives 100.5 and then 100.
            double mapped = Math.Clamp(uiPercent, 0, 100) * sdkMax / 100.0;
            return (int)Math.Round(mapped);
        }
        // ─── 摄像头 ───

        [RelayCommand]
        private void ToggleCamera()
        {
            // A manual toggle clears the unplug flag, so a later device-add event will not offer
            // to reopen the camera.
            _cameraStoppedDueToUnplug = false;
            // Only one camera source is allowed, and toggling while one exists shows a warning
            // instead of turning it off.
            if (GetSourceCount(SourceType.Camera) >= 1)
            {
                MessageBox.Show(I18n.T("Dialog.MaxCamera"), I18n.T("Common.Notice"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            string name = AppSettings.Current.PreferredCameraName?.Trim() ?? "";
            string pid = AppSettings.Current.PreferredCameraPid?.Trim() ?? "";
            // The preferred name and PID from settings are resolved to a capture index; a blank
            // name also gives the source the generic camera label.
            int deviceIdx = Helpers.CameraDeviceHelper.ResolveIndex(name, pid);

            var camSrc = new CameraSource
            {
                Name = string.IsNullOrEmpty(name) ? I18n.T("Common.Camera") : I18n.F("Source.CameraNamed", name),
                X = 40,
                Y = 40,
                LockAspectRatio = true
            };
            // The camera is sized as if it were native 1920×1080 at 0.35 of the canvas, with the
            // aspect ratio locked, before any real frame arrives.
            camSrc.SetDisplaySizeFromNative(1920, 1080, Compositor.CanvasWidth, Compositor.CanvasHeight, 0.35, initAspectRatio: true);
            Compositor.AddSource(camSrc);
            SelectedSource = camSrc;

            // Capture starts only after the source is on the canvas and selected, so the capturer
            // writes into a source already being rendered.
            StartCameraCapturer(camSrc, deviceIdx, name);
            IsCameraOn = true;
            OnLogMessage(string.IsNullOrEmpty(name) ? I18n.T("Log.CameraAdded") : I18n.F("Log.CameraAddedNamed", name));
        }

        /// <summary>应用设置中心选择的摄像头（切换采集与 SDK 设备）。</summary>
        public void ApplyPreferredCameraDevice(bool restartIfCapturing)
        {
            string name = AppSettings.Current.PreferredCameraName?.Trim() ?? "";
            string pid = AppSettings.Current.PreferredCameraPid?.Trim() ?? "";
            int deviceIdx = Helpers.CameraDeviceHelper.ResolveIndex(name, pid);

            // Only the first camera source is renamed, and only when a preferred name exists.
            var cam = Compositor.Sources.OfType<CameraSource>().FirstOrDefault();
            if (cam != null && !string.IsNullOrEmpty(name))
                cam.Name = I18n.F("Source.CameraNamed", name);

            try
            {
                // The SDK camera is switched only when a PID is set; a failure is only logged so
                // that local capture can still restart below.
                if (!string.IsNullOrWhiteSpace(pid))
                    _trtc.Cloud?.getDeviceManager()
                        ?.setCurrentDevice(TXMediaDeviceType.TXMediaDeviceTypeCamera, pid);
            }
            catch (Exception ex)
            {
                FileLogger.Warn($"切换 SDK 摄像头设备失败: {ex.Message}");
            }

            // The capturer is restarted only when the caller asks and both a camera source and a
            // running capturer exist; otherwise the new device applies on the next start.
            if (!restartIfCapturing || cam == null || _cameraCapturer == null)
                return;

            StartCameraCapturer(cam, deviceIdx, name);
            OnLogMessage(string.IsNullOrEmpty(name)
                ? I18n.T("Log.CameraSwitched")
                : I18n.F("Log.CameraSwitchedNamed", name));
        }

        private void StartCameraCapturer(CameraSource camSrc, int deviceIndex, string deviceName)
        {
            var devices = Helpers.CameraDeviceHelper.Enumerate();
            // The recorded active name and PID come from the enumerated device at this index, or
            // else the first device, or else the passed name. OnTrtcDeviceChanged later uses them
            // to recognise an unplug of the device in use.
            var actual = devices.Find(d => d.Index == deviceIndex) ?? devices.FirstOrDefault();
            _activeCameraName = actual?.Name ?? deviceName ?? "";
            _activeCameraPid = actual?.DevicePath ?? "";

            // The old capturer is disposed before its replacement is created, so a device switch
            // never leaves two capturers writing into one source.
            _cameraCapturer?.Dispose();
            _cameraCapturer = new CameraCapturer(camSrc, deviceIndex, string.IsNullOrWhiteSpace(deviceName) ? null : deviceName,
                () => Compositor.RequestRender());
            _cameraCapturer.Log += msg => _dispatcher.BeginInvoke(() => OnLogMessage(msg));
            // On an open failure the user is told, and then every camera source is removed, not
            // only this one.
            _cameraCapturer.OpenFailed += fail => _dispatcher.BeginInvoke(() =>
            {
                MessageBox.Show(fail, I18n.T("Common.Camera"), MessageBoxButton.OK, MessageBoxImage.Warning);
                StopCameraCapture(removeSource: true);
            });
            _cameraCapturer.Start();
        }

        private void StopCameraCapture(bool removeSource = true)
        {
            // The capturer is always released and IsCameraOn cleared; removeSource false keeps the
            // source and its layout on the canvas, which the unplug path relies on when reopening.
            _cameraCapturer?.Dispose();
            _cameraCapturer = null;
            IsCameraOn = false;
            if (!removeSource) return;

            // A snapshot is taken because RemoveSource changes Sources during the loop. The
            // selection is cleared first so it never points at a removed source.
            var toRemove = Compositor.Sources.OfType<CameraSource>().ToList();
            foreach (var src in toRemove)
            {
                if (SelectedSource == src) SelectedSource = null;
                Compositor.RemoveSource(src);
            }
        }

        private void OnTrtcDeviceChanged(string deviceId, TRTCDeviceType type, TRTCDeviceState state)
        {
            // Device events are ignored during cleanup.
            if (_isCleaningUp) return;

            if (type == TRTCDeviceType.TRTCDeviceTypeMic)
            {
                OnMicDeviceChanged(deviceId, state);
                return;
            }

            if (type != TRTCDeviceType.TRTCDeviceTypeCamera) return;

            string prefName = AppSettings.Current.PreferredCameraName?.Trim() ?? "";
            string prefPid = AppSettings.Current.PreferredCameraPid?.Trim() ?? "";

            if (state == TRTCDeviceState.TRTCDeviceStateRemove)
            {
                if (!IsCameraOn) return;
                // A removal counts when it matches the active device or the preferred device, or
                // when the active device can no longer be enumerated, which covers IDs in neither
                // form.
                bool isActive = Helpers.CameraDeviceHelper.IdMatches(deviceId, _activeCameraName, _activeCameraPid)
                               || Helpers.CameraDeviceHelper.IdMatches(deviceId, prefName, prefPid)
                               || !Helpers.CameraDeviceHelper.DeviceStillPresent(_activeCameraName, _activeCameraPid);
                if (!isActive) return;

                // Repeated removal events for one unplug produce a single stop and dialog.
                if (_cameraStoppedDueToUnplug) return;
                _cameraStoppedDueToUnplug = true;

                StopCameraCapture(removeSource: false);
                OnLogMessage(I18n.T("Log.CameraDisconnected"));
                MessageBox.Show(I18n.T("Dialog.CameraUnplugged"), I18n.T("Common.Camera"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (state == TRTCDeviceState.TRTCDeviceStateAdd)
            {
                // Replug is handled only after an unplug stop, and the flag is cleared before the
                // dialog. If the user declines, the camera stays off and no further prompt
                // follows.
                if (!_cameraStoppedDueToUnplug) return;
                _cameraStoppedDueToUnplug = false;
                OnLogMessage(string.IsNullOrWhiteSpace(deviceId)
                    ? I18n.T("Log.CameraPlugged")
                    : I18n.F("Log.CameraPluggedId", deviceId));

                var result = MessageBox.Show(I18n.T("Dialog.CameraReplug"),
                    I18n.T("Common.Camera"), System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question);

                if (result != System.Windows.MessageBoxResult.Yes) return;
                var cam = Compositor.Sources.OfType<CameraSource>().FirstOrDefault();
                if (cam != null)
                {
                    // Each of name and PID prefers the settings value and falls back field by
                    // field to the last active device.
                    int idx = Helpers.CameraDeviceHelper.ResolveIndex(
                        string.IsNullOrEmpty(prefName) ? _activeCameraName : prefName,
                        string.IsNullOrEmpty(prefPid) ? _activeCameraPid : prefPid);
                    StartCameraCapturer(cam, idx, string.IsNullOrEmpty(prefName) ? _activeCameraName : prefName);
                    IsCameraOn = true;
                    OnLogMessage(I18n.T("Log.CameraReopened"));
                }
                else
                {
                    // If the camera source was removed in the meantime, ToggleCamera builds a
                    // fresh one.
                    ToggleCamera();
                }
            }
        }

        private void OnMicDeviceChanged(string deviceId, TRTCDeviceState state)
        {
            if (state == TRTCDeviceState.TRTCDeviceStateRemove)
            {
                string prefMicPid = AppSettings.Current.PreferredMicPid?.Trim() ?? "";
                // With a preferred mic PID set, removal of any other device is ignored; with none
                // set, any mic removal counts.
                if (!string.IsNullOrEmpty(prefMicPid) && deviceId != prefMicPid) return;

                // The unplug only matters while the mic is on, the local CDN is pushing or program
                // audio is mixed.
                if (!IsMicOn && !_localCdn.IsPushing && !_cdnProgramAudio) return;

                if (_micStoppedDueToUnplug) return;
                // Nothing is stopped here; the flag only arms the replug prompt and suppresses
                // duplicate warnings.
                _micStoppedDueToUnplug = true;

                OnLogMessage(I18n.T("Log.MicDisconnected"));
                MessageBox.Show(I18n.T("Dialog.MicUnplugged"), I18n.T("Common.Mic"),
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (state == TRTCDeviceState.TRTCDeviceStateAdd)
            {
                if (!_micStoppedDueToUnplug) return;
                _micStoppedDueToUnplug = false;
                OnLogMessage(string.IsNullOrWhiteSpace(deviceId)
                    ? I18n.T("Log.MicPlugged")
                    : I18n.F("Log.MicPluggedId", deviceId));

                var result = System.Windows.MessageBox.Show(I18n.T("Dialog.MicReplug"),
                    I18n.T("Common.Mic"), System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question);

                if (result != System.Windows.MessageBoxResult.Yes) return;

                RestartMicAfterReplug();
            }
        }

        private void RestartMicAfterReplug()
        {
            try
            {
                // While the local CDN pushes or program audio is mixed, the mic is reopened
                // through the WASAPI mix with the preferred PID. Otherwise the always-on audio
                // path is rebuilt with a forced mic restart.
                if (_localCdn.IsPushing || _cdnProgramAudio)
                    _localCdn.StartWasapiMix(AppSettings.Current.PreferredMicPid);
                else
                    EnsureAlwaysOnAudio(forceRestartMic: true);
                OnLogMessage(I18n.T("Log.MicReopened"));
            }
            catch (Exception ex)
            {
                // The replug flag is already cleared, so a failure here is shown once and not
                // retried automatically.
                FileLogger.Error("重开麦克风失败", ex);
                MessageBox.Show(I18n.F("Dialog.MicReopenFailed", ex.Message), I18n.T("Common.Mic"),
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        [RelayCommand]
        private void ToggleMic()
        {
            // Only the mixer's mute flag flips; device capture keeps running.
            AudioMixer.MicMuted = !AudioMixer.MicMuted;
        }

        [RelayCommand]
        private void ToggleVideoMute()
        {
            // The flag is flipped before ApplyVideoPublishState so that it reads the new value.
            IsVideoMuted = !IsVideoMuted;
            ApplyVideoPublishState();
        }

        // ─── 屏幕共享 ───

        [RelayCommand]
        private void ToggleScreenShare()
        {
            // At most two screen sources are allowed, checked before the picker opens; without a
            // TRTC cloud the picker cannot list sources.
            if (GetSourceCount(SourceType.Screen) >= 2)
            {
                MessageBox.Show(I18n.T("Dialog.MaxScreen"), I18n.T("Common.Notice"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (_trtc.Cloud == null) return;

            var selectWindow = new ScreenSourceSelectWindow(_trtc.Cloud)
            {
                Owner = Application.Current.MainWindow
            };
            // A share starts only when the dialog returns true and the window also reports
            // confirmation.
            if (selectWindow.ShowDialog() == true && selectWindow.IsConfirmed)
            {
                StartScreenShareInternal(selectWindow.SelectedSource);
            }
        }

        private void StartScreenShareInternal(TRTCScreenCaptureSourceInfo source)
        {
            StartScreenShareCore(source);
        }

        private ScreenSource StartScreenShareCore(TRTCScreenCaptureSourceInfo source)
        {
            var captureBounds = ScreenCapturer.ResolveCaptureBounds(source);
            bool isWin = source.type == TRTCScreenCaptureSourceType.TRTCScreenCaptureSourceTypeWindow;

            double nativeW = captureBounds.Width;
            double nativeH = captureBounds.Height;
            double canvasW = Compositor.CanvasWidth;
            double canvasH = Compositor.CanvasHeight;

                // The share is placed at the origin with maxScale 1.0, so it can shrink to fit the
                // canvas but is never enlarged past its native size.
                var screenSrc = new ScreenSource
                {
                    Name = source.sourceName ?? I18n.T("Source.ScreenShare"),
                    X = 0,
                    Y = 0,
                    LockAspectRatio = true,
                    CaptureSourceName = source.sourceName ?? "",
                    CaptureIsWindow = isWin,
                    CaptureIsMainScreen = source.isMainScreen
                };
                screenSrc.SetDisplaySizeFromNative(nativeW, nativeH, canvasW, canvasH, maxScale: 1.0);
                Compositor.AddSource(screenSrc);

                // The geometry callback re-syncs the source to the new pixel size at Render
                // priority. It uses the canvas size captured when the share started.
                var screenCapturer = new ScreenCapturer(screenSrc, source.sourceId, isWin, captureBounds,
                    requestRender: () => Compositor.RequestRender(),
                    onCaptureGeometryChanged: (pw, ph) => _dispatcher.BeginInvoke(() =>
                    {
                        screenSrc.SyncCaptureGeometry(pw, ph, (int)canvasW, (int)canvasH);
                        Compositor.RequestRender();
                    }, DispatcherPriority.Render));

                // Publishing or being in a room selects performance mode; after registering, all
                // screen capturers are refreshed together.
                screenCapturer.SetPerformanceMode(IsPublishing || IsInRoom);

                screenCapturer.Log += msg => _dispatcher.BeginInvoke(() => OnLogMessage(msg));
                screenCapturer.Start();

                // Capturers are keyed by their source so that StopScreenSource can find and
                // dispose the right one.
                _screenCapturers[screenSrc] = screenCapturer;
                RefreshScreenCapturersPerformanceMode();
                IsScreenSharing = true;

                return screenSrc;
        }

        private void StopScreenSource(ScreenSource screenSource)
        {
            // The source is removed even if no capturer was registered for it.
            if (_screenCapturers.TryGetValue(screenSource, out var capturer))
            {
                capturer.Stop();
                capturer.Dispose();
                _screenCapturers.Remove(screenSource);
            }

            Compositor.RemoveSource(screenSource);

            // IsScreenSharing is cleared only when no screen source remains, since two can run at
            // once.
            if (GetSourceCount(SourceType.Screen) == 0)
                IsScreenSharing = false;
        }

        private void StopAllScreenShares()
        {
            // All capturers are stopped first. Sources are then removed back to front so indices
            // stay valid as RemoveSource shrinks the list.
            foreach (var kv in _screenCapturers)
            {
                kv.Value.Stop();
                kv.Value.Dispose();
            }
            _screenCapturers.Clear();

            for (int i = Compositor.Sources.Count - 1; i >= 0; i--)
            {
                if (Compositor.Sources[i] is ScreenSource)
                    Compositor.RemoveSource(Compositor.Sources[i]);
            }

            IsScreenSharing = false;
        }

        // ─── 素材 ───

        [RelayCommand]
        private void AddImageSource()
        {
            if (GetSourceCount(SourceType.Image) >= MaxImageSources)
            {
                MessageBox.Show(I18n.T("Dialog.MaxImage"), I18n.T("Common.Notice"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = I18n.T("Dialog.ImageFilter"),
                Title = I18n.T("Dialog.PickImage")
            };

            if (dialog.ShowDialog() == true)
            {
                // The item is created with an empty name, and if the file fails to load nothing is
                // added.
                var img = new ImageSourceItem("");
                if (!img.LoadImage(dialog.FileName))
                {
                    MessageBox.Show(I18n.T("Dialog.ImageLoadFailed"), I18n.T("Dialog.AddImageFailed"),
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                double canvasW = Compositor.CanvasWidth;
                double canvasH = Compositor.CanvasHeight;
                // Native bounds are measured against the full canvas and then fitted inside 60% of
                // it; zero-sized bounds skip sizing.
                var b = img.GetBounds(new System.Windows.Rect(0, 0, canvasW, canvasH));
                if (b.Width > 0 && b.Height > 0)
                    img.SetDisplaySizeFromNative(b.Width, b.Height, canvasW * 0.6, canvasH * 0.6);
                Compositor.AddSource(img);
            }
        }

        [RelayCommand]
        private void AddTextSource()
        {
            if (GetSourceCount(SourceType.Text) >= MaxTextSources)
            {
                MessageBox.Show(I18n.T("Dialog.MaxText"), I18n.T("Common.Notice"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var text = new TextSource
            {
                Text = I18n.T("Source.TextPlaceholder"),
                X = 20,
                Y = 20
            };
            Compositor.AddSource(text);
        }

        [RelayCommand]
        private void AddColorSource()
        {
            // Only one background is allowed. It fills the whole canvas and is sent to the back
            // behind every other source.
            const int MaxColor = 1;
            if (GetSourceCount(SourceType.Color) >= MaxColor)
            {
                MessageBox.Show(I18n.T("Dialog.MaxBackground"), I18n.T("Common.Notice"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var color = new ColorSource
            {
                ColorHex = "#1E1E2E"
            };
            color.SetSize(Compositor.CanvasWidth, Compositor.CanvasHeight);
            Compositor.AddSource(color);
            Compositor.SendToBack(color);
        }

        [RelayCommand]
        private void AddVideoFileSource()
        {
            if (GetSourceCount(SourceType.VideoFile) >= 2)
            {
                MessageBox.Show(I18n.T("Dialog.MaxVideo"), I18n.T("Common.Notice"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = I18n.T("Dialog.PickVideo"),
                Filter = I18n.T("Dialog.VideoFilter")
            };
            if (dialog.ShowDialog() != true) return;

            var src = new VideoFileSource();
            // The render hook is attached before LoadFile so that frame updates raised once
            // loading begins reach the compositor.
            src.FrameUpdated += () => Compositor.RequestRender();
            src.LoadFile(dialog.FileName);
            // The video is assumed to be 1280×720 and capped at 0.45 of the canvas.
            src.SetDisplaySizeFromNative(1280, 720, Compositor.CanvasWidth, Compositor.CanvasHeight, maxScale: 0.45);
            Compositor.AddSource(src);
            SelectedSource = src;
            OnLogMessage(I18n.F("Log.VideoAdded", src.Name));
        }

        [RelayCommand]
        private void AddAudioFileSource()
        {
            if (GetSourceCount(SourceType.AudioFile) >= 2)
            {
                MessageBox.Show(I18n.T("Dialog.MaxAudio"), I18n.T("Common.Notice"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = I18n.T("Dialog.PickAudio"),
                Filter = I18n.T("Dialog.AudioFilter")
            };
            if (dialog.ShowDialog() != true) return;

            var src = new AudioFileSource();
            // Audio sources are added without display sizing.
            src.LoadFile(dialog.FileName);
            Compositor.AddSource(src);
        }

        private int GetSourceCount(SourceType type)
        {
            int count = 0;
            foreach (var s in Compositor.Sources)
                if (s.Type == type) count++;
            return count;
        }

        // ─── 场景持久化 ───

        private void HookScenePersistence()
        {
            // Sources already present are hooked here; later ones are hooked by
            // OnSceneSourcesChanged.
            Compositor.Sources.CollectionChanged += OnSceneSourcesChanged;
            for (int i = 0; i < Compositor.Sources.Count; i++)
            {
                SourceItem s = Compositor.Sources[i]; 
                s.PropertyChanged += OnSceneSourcePropertyChanged;
            }
            _sceneSaveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(800) };
            // The tick stops its own timer, so a burst of changes produces one save.
            _sceneSaveTimer.Tick += (_, _) =>
            {
                _sceneSaveTimer!.Stop();
                SaveSceneNow();
            };
        }

        private void UnhookScenePersistence()
        {
            // Nulling the timer turns ScheduleSaveScene into a no-op until the next
            // HookScenePersistence.
            Compositor.Sources.CollectionChanged -= OnSceneSourcesChanged;
            foreach (var s in Compositor.Sources)
                s.PropertyChanged -= OnSceneSourcePropertyChanged;
            if (_sceneSaveTimer != null)
            {
                _sceneSaveTimer.Stop();
                _sceneSaveTimer = null;
            }
        }

        private void OnSceneSourcesChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems != null)
                foreach (SourceItem s in e.OldItems)
                    s.PropertyChanged -= OnSceneSourcePropertyChanged;
            if (e.NewItems != null)
                foreach (SourceItem s in e.NewItems)
                    s.PropertyChanged += OnSceneSourcePropertyChanged;
            // Any add, remove or move of a source schedules a save, not only property edits.
            ScheduleSaveScene();
        }

        private void OnSceneSourcePropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (!IsPersistedSceneProperty(e.PropertyName)) return;
            ScheduleSaveScene();
        }

        private static bool IsPersistedSceneProperty(string? name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            // 视频/音频播放进度属性高频触发，不应持久化，避免拖慢渲染
            if (name.StartsWith("Media", StringComparison.Ordinal)) return false;
            // Any property name not listed here is ignored for persistence.
            return name is "X" or "Y" or "Width" or "Height" or "ZOrder" or "Opacity"
                or "IsVisible" or "CropLeft" or "CropTop" or "CropRight" or "CropBottom"
                or "IsMirrored" or "LockAspectRatio"
                or "Text" or "FontSize" or "FontColor" or "Bold" or "BgColor" or "ColorHex"
                or "FilePath" or "Name";
        }

        private void ScheduleSaveScene()
        {
            // Saves are suppressed while a scene is being restored or the view model is cleaning
            // up.
            if (_restoringScene || _isCleaningUp) return;
            if (_sceneSaveTimer == null) return;
            // Stop then Start restarts the 800 ms interval. A drag that changes X every 16 ms
            // therefore saves once, 800 ms after the last move.
            _sceneSaveTimer.Stop();
            _sceneSaveTimer.Start();
        }

        public void SaveSceneNow()
        {
            // Even a direct call is blocked during restore, so a partially rebuilt scene never
            // overwrites the stored one.
            if (_restoringScene) return;
            try
            {
                var doc = new SceneDocument();
                for (int i = 0; i < Compositor.Sources.Count; i++)
                {
                    SourceItem s = Compositor.Sources[i];
                    // Remote video sources, and any source for which ToSceneDto returns null, are
                    // left out of the saved document.
                    if (s.Type == SourceType.RemoteVideo) continue;
                    var dto = ToSceneDto(s);
                    if (dto != null)
                        doc.Sources.Add(dto);
                }

                SceneStore.Save(doc);
            }
            catch (Exception ex)
            {
                // Save failures are logged only and never reach the user.
                FileLogger.Warn($"保存场景异常: {ex.Message}");
            }
        }
    }
}
