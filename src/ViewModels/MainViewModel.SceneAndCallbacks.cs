/*
 * Turns canvas sources into scene records for saving, rebuilds them from the saved scene, runs the
 * layer, publish and log commands, and handles TRTC room and remote-user callbacks. Restore reads
 * the stored scene and adds sources from bottom to top. It checks a per-type cap against the
 * canvas before each add, and `_restoringScene` is raised for the whole pass. The room callbacks
 * share a set of flags: `_isCleaningUp`, `_isExitingRoom`, `_pendingLiveStart`,
 * `_pendingEnterAfterExit`, `_reclaimingHostSeat` and the enter-generation counters. Through
 * these, one callback can set up what a later callback does. The remote-user callbacks keep
 * co-host member flags, layout and audio in step with who TRTC reports in the room.
 */
using System.Diagnostics;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using trtc;
using FenlaRex.Diagnostics;
using FenlaRex.Helpers;
using FenlaRex.Localization;
using FenlaRex.Compositor;
using FenlaRex.Models;
using FenlaRex.Services;

namespace FenlaRex.ViewModels;

/// <summary>主窗口 ViewModel — 直接驱动 TRTC SDK</summary>
public partial class MainViewModel : ObservableObject
{
    /// <summary>把画布源转换为场景保存用的 DTO；不支持的类型返回 null</summary>
    private static SceneSourceDto? ToSceneDto(SourceItem src)
    {
        // The layout fields shared by every source are copied first, so each type case below only
        // has to add its own fields.
        var dto = new SceneSourceDto
        {
            Type = src.Type.ToString(),
            Name = src.Name,
            IsVisible = src.IsVisible,
            X = src.X, Y = src.Y, Width = src.Width, Height = src.Height,
            Opacity = src.Opacity,
            Volume = src.Volume,
            LockAspectRatio = src.LockAspectRatio,
            CropLeft = src.CropLeft, CropTop = src.CropTop, CropRight = src.CropRight, CropBottom = src.CropBottom,
        };

        // Only the runtime types listed here are saved. Any other source gives null, so the caller
        // can leave it out of the scene.
        switch (src)
        {
            case CameraSource cam:
                dto.IsMirrored = cam.IsMirrored;
                break;
            case ScreenSource scr:
                // Falls back to the display name when no capture name was recorded.
                // `RestoreScreen` matches against this value.
                dto.ScreenSourceName = string.IsNullOrEmpty(scr.CaptureSourceName) ? scr.Name : scr.CaptureSourceName;
                dto.ScreenIsWindow = scr.CaptureIsWindow;
                dto.ScreenIsMainScreen = scr.CaptureIsMainScreen;
                break;
            case ImageSourceItem img:
                dto.FilePath = img.FilePath;
                break;
            case VideoFileSource vid:
                dto.FilePath = vid.FilePath;
                break;
            case AudioFileSource aud:
                dto.FilePath = aud.FilePath;
                break;
            case TextSource txt:
                dto.Text = txt.Text;
                dto.FontSize = txt.FontSize;
                dto.FontColor = txt.FontColor;
                dto.BgColor = txt.BgColor;
                dto.Bold = txt.Bold;
                break;
            case ColorSource col:
                dto.ColorHex = col.ColorHex;
                break;
            default:
                return null;
        }

        return dto;
    }

    // ========== 场景恢复（仅恢复下播前的本地采集源，远端画面随会话重建） ==========

    private void RestoreScene()
    {
        // Nothing is restored when there is no saved document or it has no sources.
        SceneDocument? doc = SceneStore.Load();
        if (doc?.Sources == null || doc.Sources.Count == 0) return;

        // The flag stays raised for the whole pass and is cleared in `finally`, even when a
        // restore throws.
        _restoringScene = true;
        int restored = 0;
        try
        {
            // sources[0] 为画布最上层，按从底到顶依次添加。
            for (int i = doc.Sources.Count - 1; i >= 0; i--)
            {
                // Walks from the last index to the first. With saved [top, middle, bottom], bottom
                // is added first and top last. Only successful restores are counted.
                if (TryRestoreSceneSource(doc.Sources[i])) restored++;
            }
        }
        catch (Exception ex)
        {
            // An exception ends the loop early. Sources added before it stay on the canvas and are
            // still counted and logged below.
            FileLogger.Error("恢复场景异常", ex);
        }
        finally
        {
            _restoringScene = false;
        }

        // Logs only when something came back, for example "3/5", where two entries were skipped or
        // failed.
        if (restored > 0)
        {
            OnLogMessage(I18n.F("Log.SceneRestored", restored));
            FileLogger.Info($"恢复场景: {restored}/{doc.Sources.Count} 个源");
        }
    }

    private bool TryRestoreSceneSource(SceneSourceDto dto)
    {
        // Skips a type string that does not parse. Remote video is never restored, because remote
        // pictures come back with the room session.
        if (!Enum.TryParse(dto.Type, out SourceType type)) return false;
        if (type == SourceType.RemoteVideo) return false;

        // Each cap is checked against what is already on the canvas. Extra saved entries of a type
        // are dropped, for example a second camera or a second color. Text and color have no
        // device or file to check, so once under their cap they always succeed.
        switch (type)
        {
            case SourceType.Camera:
                if (GetSourceCount(SourceType.Camera) >= 1) return false;
                return RestoreCamera(dto);
            case SourceType.Screen:
                if (GetSourceCount(SourceType.Screen) >= 2) return false;
                return RestoreScreen(dto);
            case SourceType.Image:
                if (GetSourceCount(SourceType.Image) >= MaxImageSources) return false;
                return RestoreImage(dto);
            case SourceType.Text:
                if (GetSourceCount(SourceType.Text) >= MaxTextSources) return false;
                RestoreText(dto);
                return true;
            case SourceType.Color:
                if (GetSourceCount(SourceType.Color) >= 1) return false;
                RestoreColor(dto);
                return true;
            case SourceType.VideoFile:
                if (GetSourceCount(SourceType.VideoFile) >= 2) return false;
                return RestoreVideoFile(dto);
            case SourceType.AudioFile:
                if (GetSourceCount(SourceType.AudioFile) >= 2) return false;
                return RestoreAudioFile(dto);
            default:
                return false;
        }
    }

    /// <summary>
    /// `applySize` lets text sources keep their own size. Opacity is clamped to 0..1, so a saved
    /// 1.4 becomes 1, and volume is clamped to 0..MaxVolume.
    /// </summary>
    private void ApplyLayoutFromDto(SourceItem src, SceneSourceDto dto, bool applySize)
    {
        src.Name = string.IsNullOrWhiteSpace(dto.Name) ? src.Name : dto.Name;
        src.IsVisible = dto.IsVisible;
        src.Opacity = Math.Clamp(dto.Opacity, 0, 1);
        src.Volume = Math.Clamp(dto.Volume, 0, SourceItem.MaxVolume);
        src.X = dto.X;
        src.Y = dto.Y;
        src.KeepRestoredDisplaySize();
        // The saved size is used only when both sides are at least 2. The aspect lock is turned
        // off before `SetSize` and is put back to the saved value only after the crop is applied.
        if (applySize && dto.Width >= 2 && dto.Height >= 2)
        {
            src.LockAspectRatio = false;
            src.SetSize(dto.Width, dto.Height);
        }
        src.SetCrop(dto.CropLeft, dto.CropTop, dto.CropRight, dto.CropBottom);
        src.LockAspectRatio = dto.LockAspectRatio;
    }

    private bool RestoreCamera(SceneSourceDto dto)
    {
        // With no camera present, the entry fails and the user is told. No source is added.
        var cams = CameraDeviceHelper.Enumerate();
        if (cams.Count == 0)
        {
            FileLogger.Warn("恢复摄像头失败：当前没有摄像头");
            OnLogMessage(I18n.T("Log.NoCamera"));
            return false;
        }

        string preferredName = AppSettings.Current.PreferredCameraName?.Trim() ?? "";
        string preferredPid = AppSettings.Current.PreferredCameraPid?.Trim() ?? "";
        // The device is chosen from the preferred camera in settings, not from the scene record.
        // The saved name is used only as the display name.
        int cameraIndex = CameraDeviceHelper.ResolveIndex(preferredName, preferredPid);

        var cam = new CameraSource
        {
            LockAspectRatio = dto.LockAspectRatio,
            IsMirrored = dto.IsMirrored,
            Name = string.IsNullOrWhiteSpace(dto.Name)
                ? (string.IsNullOrEmpty(preferredName) ? I18n.T("Common.Camera") : I18n.F("Source.CameraNamed", preferredName))
                : dto.Name,
        };
        // Layout is applied before the source joins the compositor and before capture starts. The
        // camera is then marked on.
        ApplyLayoutFromDto(cam, dto, applySize: true);
        Compositor.AddSource(cam);
        StartCameraCapturer(cam, cameraIndex, preferredName);
        IsCameraOn = true;
        return true;
    }

    private bool RestoreScreen(SceneSourceDto dto)
    {
        // A null or empty list of capture targets fails the restore.
        var screens = _trtc.GetScreenCaptureSources();
        if (screens == null || screens.Length == 0)
        {
            FileLogger.Warn("恢复屏幕源失败：当前没有可采集的屏幕/窗口");
            return false;
        }

        TRTCScreenCaptureSourceInfo? match = null;
        // Prefers the recorded capture name, then the display name.
        string wantName = dto.ScreenSourceName ?? dto.Name ?? "";
        foreach (var s in screens)
        {
            bool isWin = s.type == TRTCScreenCaptureSourceType.TRTCScreenCaptureSourceTypeWindow;
            // A name match needs the same kind (window or screen) and a case-insensitive equal
            // name. A blank name never matches here.
            if (isWin == dto.ScreenIsWindow && !string.IsNullOrWhiteSpace(wantName) &&
                string.Equals(s.sourceName, wantName, StringComparison.OrdinalIgnoreCase))
            {
                match = s;
                break;
            }
        }

        // Fallback for a saved main screen only: take whichever screen is main now, even if its
        // name has changed. Saved windows get no fallback.
        if (match == null && !dto.ScreenIsWindow && dto.ScreenIsMainScreen)
        {
            foreach (var s in screens)
            {
                if (s.type == TRTCScreenCaptureSourceType.TRTCScreenCaptureSourceTypeScreen && s.isMainScreen)
                {
                    match = s;
                    break;
                }
            }
        }

        if (match == null)
        {
            FileLogger.Warn($"恢复屏幕源失败：找不到「{wantName}」");
            OnLogMessage(I18n.F("Log.ScreenMissing", wantName));
            return false;
        }

        // `StartScreenShareCore` creates and returns the source. The saved layout then overrides
        // whatever it set.
        var src = StartScreenShareCore(match.Value);

        // 采集启动后再套用场景保存的布局
        ApplyLayoutFromDto(src, dto, applySize: true);
        return true;
    }

    private bool RestoreImage(SceneSourceDto dto)
    {
        // A blank path or a file that no longer exists fails without creating a source.
        if (string.IsNullOrWhiteSpace(dto.FilePath) || !File.Exists(dto.FilePath))
        {
            FileLogger.Warn($"恢复图片失败，文件不存在: {dto.FilePath}");
            OnLogMessage(I18n.F("Log.ImageMissing", Path.GetFileName(dto.FilePath ?? "")));
            return false;
        }

        var img = new ImageSourceItem("");
        // If the image does not load, nothing is added to the compositor.
        if (!img.LoadImage(dto.FilePath))
        {
            OnLogMessage(I18n.F("Log.ImageBad", Path.GetFileName(dto.FilePath)));
            return false;
        }
        ApplyLayoutFromDto(img, dto, applySize: true);
        Compositor.AddSource(img);
        return true;
    }

    private void RestoreText(SceneSourceDto dto)
    {
        // Empty or non-positive saved values are replaced with defaults. For example, a font size
        // of 0 becomes 36.
        var txt = new TextSource
        {
            Text = string.IsNullOrEmpty(dto.Text) ? I18n.T("Source.Text") : dto.Text,
            FontSize = dto.FontSize > 0 ? dto.FontSize : 36,
            FontColor = string.IsNullOrEmpty(dto.FontColor) ? "#FFFFFF" : dto.FontColor,
            BgColor = string.IsNullOrEmpty(dto.BgColor) ? "#00000000" : dto.BgColor,
            Bold = dto.Bold,
        };
        // Width and height are not applied to text; only position, crop and the other fields are.
        ApplyLayoutFromDto(txt, dto, applySize: false);
        Compositor.AddSource(txt);
    }

    private void RestoreColor(SceneSourceDto dto)
    {
        // An empty saved color falls back to a fixed default.
        var col = new ColorSource { ColorHex = string.IsNullOrEmpty(dto.ColorHex) ? "#1E1E2E" : dto.ColorHex };
        ApplyLayoutFromDto(col, dto, applySize: true);
        // If the size is still below 2 after the layout step, as with a saved 0×0, the color fills
        // the whole canvas.
        if (col.Width < 2 || col.Height < 2)
            col.SetSize(Compositor.CanvasWidth, Compositor.CanvasHeight);
        Compositor.AddSource(col);
    }

    private bool RestoreVideoFile(SceneSourceDto dto)
    {
        if (string.IsNullOrWhiteSpace(dto.FilePath) || !File.Exists(dto.FilePath))
        {
            FileLogger.Warn($"恢复视频失败，文件不存在: {dto.FilePath}");
            OnLogMessage(I18n.F("Log.VideoMissing", Path.GetFileName(dto.FilePath ?? "")));
            return false;
        }

        var vid = new VideoFileSource();
        // The frame handler is attached before loading, so every frame produced asks the
        // compositor to render.
        vid.FrameUpdated += Compositor.RequestRender;
        ApplyLayoutFromDto(vid, dto, applySize: true);
        vid.LoadFile(dto.FilePath);
        // The saved non-blank name is set after `LoadFile`, so it is what the source ends up with.
        if (!string.IsNullOrWhiteSpace(dto.Name)) vid.Name = dto.Name;
        Compositor.AddSource(vid);
        return true;
    }

    private bool RestoreAudioFile(SceneSourceDto dto)
    {
        if (string.IsNullOrWhiteSpace(dto.FilePath) || !File.Exists(dto.FilePath))
        {
            FileLogger.Warn($"恢复音频失败，文件不存在: {dto.FilePath}");
            OnLogMessage(I18n.F("Log.AudioMissing", Path.GetFileName(dto.FilePath ?? "")));
            return false;
        }
        var aud = new AudioFileSource();
        aud.LoadFile(dto.FilePath);
        // A file that exists but cannot be decoded is disposed and not added.
        if (!aud.IsPlayerReady)
        {
            FileLogger.Warn($"恢复音频失败，无法解码: {dto.FilePath}");
            OnLogMessage(I18n.F("Log.AudioBad", Path.GetFileName(dto.FilePath)));
            aud.Dispose();
            return false;
        }
        ApplyLayoutFromDto(aud, dto, applySize: true);
        Compositor.AddSource(aud);
        return true;
    }

    // ========== 命令 ==========

    [RelayCommand]
    private void RemoveSelectedSource()
    {
        // Does nothing when nothing is selected or the selection is a remote picture.
        if (SelectedSource == null || SelectedSource.Type == SourceType.RemoteVideo)
        {
            return;
        }

        // Camera and screen sources go through their stop paths rather than a plain removal; other
        // types are simply taken off the canvas.
        if (SelectedSource is CameraSource)
        {
            StopCameraCapture(removeSource: true);
        }
        else if (SelectedSource is ScreenSource screen)
        {
            StopScreenSource(screen);
        }
        else
        {
            Compositor.RemoveSource(SelectedSource);
        }
        // Selection is cleared after any removal.
        SelectedSource = null;
    }

    /// <summary>上移：将当前选中源往上移动一层（图画层级更高）</summary>
    [RelayCommand]
    private void MoveSourceUp()
    {
        // A layout-locked source keeps its layer. The same guard is on all four reorder commands.
        if (SelectedSource == null || SelectedSource.IsLayoutLocked) return;
        Compositor.MoveSourceUp(SelectedSource);
    }

    /// <summary>下移：将当前选中源往下移动一层（图画层级更低）</summary>
    [RelayCommand]
    private void MoveSourceDown()
    {
        if (SelectedSource == null || SelectedSource.IsLayoutLocked) return;
        Compositor.MoveSourceDown(SelectedSource);
    }

    /// <summary>置于顶层：将当前选中源直接移到最上层</summary>
    [RelayCommand]
    private void BringSourceToFront()
    {
        if (SelectedSource == null || SelectedSource.IsLayoutLocked) return;
        Compositor.BringToFront(SelectedSource);
    }

    /// <summary>置于底层：将当前选中源直接移到最下层</summary>
    [RelayCommand]
    private void SendSourceToBack()
    {
        if (SelectedSource == null || SelectedSource.IsLayoutLocked) return;
        Compositor.SendToBack(SelectedSource);
    }

    [RelayCommand]
    private void StartPublish()
    {
        StartLiveInternal();
    }
    [RelayCommand]
    private void StopPublish()
    {
        StopLiveInternal();
    }

    private void RefreshScreenCapturersPerformanceMode()
    {
        // Performance mode is on while publishing or in a room. It is pushed to every screen
        // capturer and to the compositor together.
        bool perf = IsPublishing || IsInRoom;
        foreach (var capturer in _screenCapturers.Values)
            capturer.SetPerformanceMode(perf);
        Compositor.SetPerformanceMode(perf);
    }

    // ========== SDK 回调 ==========

    private void OnLogMessage(string msg)
    {
        // Secrets are redacted before the line is timestamped and added to the visible log.
        msg = LogRedact.Secrets(msg);
        string line = $"[{DateTime.Now:HH:mm:ss}] {msg}\n";
        string next = LogText + line;
        // When the log would pass `MaxLogChars`, it keeps about the last `MaxLogChars - 30000`
        // characters. If the limit were 100000 and the text 100050, `keep` is 70000 and `cut` is
        // 30050. `cut` then moves past the next newline so the log starts on a whole line.
        if (next.Length > MaxLogChars)
        {
            int keep = MaxLogChars - 30000;
            int cut = Math.Max(0, next.Length - keep);
            int lineStart = next.IndexOf('\n', cut);
            // If the only newline after `cut` is the last character, `cut` stays where it is, so
            // the log is not left empty.
            if (lineStart >= 0 && lineStart < next.Length - 1) cut = lineStart + 1;
            next = next[cut..];
        }
        LogText = next;
    }

    private void OnRoomStatsUpdated(RoomStats stats)
    {
        // The counters are updated through the dispatcher's queue rather than on the calling
        // thread.
        _dispatcher.BeginInvoke(new Action(() =>
        {
            OnlineCount = stats.OnlineNum;
            LikeCount = stats.LikeNum;
            CommentCount = stats.CommentNum;
        }), Array.Empty<object>());
    }

    // ========== 运行日志（页脚按钮） ==========

    [RelayCommand(CanExecute = nameof(HasLogText))]
    private void CopyLog()
    {
        // Repeats the `CanExecute` check in case the command is invoked directly.
        if (string.IsNullOrEmpty(LogText)) return;
        Clipboard.SetText(LogText);
    }

    [RelayCommand(CanExecute = nameof(HasLogText))]
    private void ClearLog()
    {
        LogText = "";
    }

    [RelayCommand]
    private void OpenLogFolder()
    {
        string dir = FileLogger.LogDirectory;
        try
        {
            // `UseShellExecute` lets the shell open the folder path. If that fails, the error is
            // logged and shown in a dialog.
            Process.Start(new ProcessStartInfo
            {
                FileName = dir,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            FileLogger.Warn("打开日志目录失败: " + ex.Message);
            MessageBox.Show(I18n.F("Dialog.OpenLogFailed", dir, ex.Message),
                I18n.T("Dialog.OpenLogTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Drives `CanExecute` for both copy and clear.
    /// </summary>
    private bool HasLogText() => !string.IsNullOrEmpty(LogText);

    private void OnEnterRoomResult(int result)
    {
        // During cleanup, a room entry that arrives late is exited again at once, with any error
        // ignored, and no view state is touched.
        if (_isCleaningUp)
        {
            if (result > 0)
            {
                try { _trtc.ExitRoom(); } catch { }
            }
            return;
        }

        _connectionTimeoutTimer?.Stop();
        IsConnectingRoom = false;
        // A positive result is the time it took to enter, logged in ms. Zero or below is an error
        // code.
        if (result > 0)
        {
            // 丢弃过期的进房回调，避免残留「进入房间」
            if (_sdkEnterGeneration != _enterGeneration)
            {
                FileLogger.Warn($"忽略过期 onEnterRoom generation={_sdkEnterGeneration} current={_enterGeneration}");
                _isExitingRoom = true;
                try { _trtc.ExitRoom(); }
                catch
                {
                    _isExitingRoom = false;
                }
                ScheduleExitRoomFallback();
                return;
            }

            // Room state, performance mode and audio are set before publishing is resumed or
            // started.
            IsInRoom = true;
            RefreshScreenCapturersPerformanceMode();
            EnsureAlwaysOnAudio(forceRestartMic: false);
            ApplyAudioPublishState();
            _trtc.EnableVolumeEvaluation(true);
            // A live start queued while connecting is started now. Otherwise, if publishing was
            // already on, as after re-entering to reclaim the host seat, the push and the publish
            // states are restored and the mic is restarted.
            if (_pendingLiveStart)
            {
                _pendingLiveStart = false;
                BeginPublish();
            }
            else if (IsPublishing)
            {
                if (!Compositor.EnableTrtcPush(true))
                    FileLogger.Warn("夺回主持席后推流线程未能启动");
                ApplyVideoPublishState();
                ApplyAudioPublishState();
                EnsureAlwaysOnAudio(forceRestartMic: true);
                if (_reclaimingHostSeat)
                {
                    _reclaimingHostSeat = false;
                    ClearStatusOverride();
                    OnLogMessage(I18n.T("Log.HostReclaimed"));
                    RecoverPublishAfterNetworkAsync(forceFullRestart: false, reason: "host-seat-reclaim");
                }
            }
            UpdateStatusText();
            FileLogger.Info($"已连接房间 ({result}ms)");
            OnLogMessage(I18n.T("Log.RoomConnected"));
        }
        else
        {
            // On failure, any queued live start is dropped and the room is marked not joined.
            IsInRoom = false;
            _pendingLiveStart = false;
            string reason = GetEnterRoomErrorMessage(result);
            ShowStatus("Status.EnterRoomFailed", result);
            OnLogMessage(I18n.F("Log.RoomConnectFailed", reason, result));
            FileLogger.Error($"onEnterRoom 失败 result={result} reason={reason}");
            // These two codes count as a duplicate user. While a reclaim is under way for a
            // publishing or co-hosting host, another reclaim is scheduled and no dialog is shown.
            bool isDuplicateUser = result == -3307 || result == -3302;
            if (_reclaimingHostSeat && (IsPublishing || IsCoHostEnabled) && isDuplicateUser)
            {
                ScheduleHostSeatReclaim($"重进失败 {result}");
                return;
            }
            _reclaimingHostSeat = false;
            MessageBox.Show(I18n.F("Dialog.EnterRoomFailed", reason, result),
                I18n.T("Dialog.ConnectFailed"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void OnExitRoomResult(int reason)
    {
        // The exit fallback is stopped first, because a real exit result has now arrived.
        StopExitRoomFallback();

        if (_isCleaningUp)
        {
            _isExitingRoom = false;
            IsInRoom = false;
            IsConnectingRoom = false;
            return;
        }

        // Captured before the reset, so the code below can tell a self-made exit from an
        // unexpected one.
        bool wasExiting = _isExitingRoom;
        _connectionTimeoutTimer?.Stop();
        _isExitingRoom = false;
        IsInRoom = false;
        IsConnectingRoom = false;
        NotifyAccountRoomCommandsCanExecuteChanged();
        RefreshScreenCapturersPerformanceMode();
        EnsureAlwaysOnAudio(forceRestartMic: true);
        ApplyAudioPublishState();
        ApplyVideoPublishState();

        UpdateStatusText();
        FileLogger.Info($"房间连接已断开 reason={reason}");
        OnLogMessage(I18n.T("Log.RoomLost"));
        // A queued enter or live start re-enters the room. If entering cannot be started, the
        // queued live start is dropped.
        if (_pendingEnterAfterExit || _pendingLiveStart)
        {
            _pendingEnterAfterExit = false;
            if (!TryEnterRoom())
                _pendingLiveStart = false;
            return;
        }
        // A reason of 1 that this client did not ask for, while publishing or co-hosting, is
        // logged as removal by the server and starts a host-seat reclaim.
        if (!wasExiting && reason == 1 && (IsPublishing || IsCoHostEnabled))
            ScheduleHostSeatReclaim("被服务器移出房间（可能有其他 Windows 端用同一 rtcUserId 进房）");
    }

    private static string GetEnterRoomErrorMessage(int result)
    {
        // Maps each listed code to its own localized text. Any other code, including positive
        // values, gets the unknown-error text.
        return result switch
        {
            -1 => I18n.T("Enter.M1"),
            -2 => I18n.T("Enter.M2"),
            -3 => I18n.T("Enter.M3"),
            -4 => I18n.T("Enter.M4"),
            -5 => I18n.T("Enter.M5"),
            -7 => I18n.T("Enter.M7"),
            -3301 => I18n.T("Enter.M3301"),
            -3302 => I18n.T("Enter.M3302"),
            -3303 => I18n.T("Enter.M3303"),
            -3304 => I18n.T("Enter.M3304"),
            -3305 => I18n.T("Enter.M3305"),
            -3306 => I18n.T("Enter.M3306"),
            -3307 => I18n.T("Enter.M3307"),
            -3308 => I18n.T("Enter.M3308"),
            -3309 => I18n.T("Enter.M3309"),
            -100001 => I18n.T("Enter.M100001"),
            -100002 => I18n.T("Enter.M100002"),
            -100003 => I18n.T("Enter.M100003"),
            -100004 => I18n.T("Enter.M100004"),
            -100018 => I18n.T("Enter.M100018"),
            _ => I18n.T("Enter.Unknown")
        };
    }

    /// <summary>
    /// Shows a placeholder while no RTC user id has been set yet.
    /// </summary>
    private string RtcUserIdOrPending() =>
        string.IsNullOrWhiteSpace(_rtcUserId) ? "(待 userSig)" : _rtcUserId!;

    /// <summary>
    /// Adds the suffix only when it is not already there, checked without regard to case, so
    /// calling this twice changes nothing. A blank id is returned unchanged.
    /// </summary>
    private static string ExpectedWinRtcUserId(string loginUserId)
    {
        if (string.IsNullOrWhiteSpace(loginUserId)) return loginUserId;
        var t = loginUserId.Trim();
        return t.EndsWith(TrtcWinUserSuffix, StringComparison.OrdinalIgnoreCase)
            ? t
            : t + TrtcWinUserSuffix;
    }

    /// <summary>
    /// 应用服务端下发的 RTC 账号（与进房 userId、麦位列表 rtcUserId 一致）
    /// </summary>
    private void ApplyRtcUserIdFromServer(string? rtcUserId, string source)
    {
        // Blank values are ignored. The host identity is remembered even when the id is unchanged,
        // but only a real change is stored and logged.
        if (string.IsNullOrWhiteSpace(rtcUserId)) return;
        string next = rtcUserId.Trim();
        RememberHostIdentity(next);
        if (SameUserId(_rtcUserId, next)) return;
        _rtcUserId = next;
        FileLogger.Info($"本端 rtcUserId={next} source={source}");
    }

    /// <summary>连麦成员心跳：与房间进房账号对齐；未拿到服务端值时退回登录账号</summary>
    private string ResolveCoHostHeartbeatUserId()
    {
        // Uses the login id only when no server RTC id has been set yet.
        if (!string.IsNullOrWhiteSpace(_rtcUserId)) return _rtcUserId!;
        FileLogger.Warn("连麦心跳缺少服务端 rtcUserId，暂用登录 id（可能对不上麦位）");
        return UserId;
    }

    /// <summary>
    /// 优先使用非 0 的 NumericUserId；否则用正数 UserId；最后退回用户名。
    /// </summary>
    private static string ResolveTrtcUserIdFromSession(UserSession session)
    {
        // For example, `NumericUserId` "0" and `UserId` 42 give "42". A non-positive `UserId`
        // falls back to the user name.
        if (!string.IsNullOrWhiteSpace(session.NumericUserId) && session.NumericUserId != "0")
            return session.NumericUserId;
        if (session.UserId > 0)
            return session.UserId.ToString();
        return session.Username;
    }

    // ========== TRTC 远端画面回调 ==========

    private void OnRemoteUserEnter(string userId)
    {
        // Ignored when co-hosting is off or the user is the host.
        if (!IsCoHostEnabled || IsHostUser(userId)) return;
        MarkTrtcPresent(userId);
        EnsureCoHostMemberFromTrtc(userId);
    }

    private void OnRemoteUserLeave(string userId, int reason)
    {
        if (IsHostUser(userId)) return;

        // Reason 0 gets a 30-second grace before the user leaves the on-mic list; any other reason
        // gets 12 seconds. This runs even when co-hosting is off.
        int graceSec = reason == 0 ? 30 : 12;
        MarkTrtcLeft(userId, graceSec);
        ForgetMikeKeep(userId);
        DetachCoHostVideo(userId);

        // The member's media flags are all cleared. Layout and audio are reapplied, and the
        // stale-mic pruning is armed.
        var member = CoHostMembers.FirstOrDefault(m => SameUserId(m.UserId, userId));
        if (member != null)
        {
            member.HasCamera = false;
            member.HasScreen = false;
            member.IsCameraOnAir = false;
            member.IsScreenOnAir = false;
            member.HasAudio = false;
        }
        ApplyCoHostLayout();
        ApplyAudioPublishState();
        ArmStaleMikePrune();
        FileLogger.Info($"远端离房 {userId} reason={reason}，{graceSec}s 后移出在麦列表");
    }

    private void OnRemoteUserVideoAvailable(string userId, bool available)
    {
        if (!IsCoHostEnabled || IsHostUser(userId)) return;
        // Only an "available" event counts as presence. An "unavailable" event does not mark the
        // user as gone.
        if (available) MarkTrtcPresent(userId);

        var member = CoHostMembers.FirstOrDefault(m => SameUserId(m.UserId, userId));
        // An unknown user gets a member entry only when video becomes available. An "unavailable"
        // event for an unknown user is ignored.
        if (member == null)
        {
            if (!available) return;
            EnsureCoHostMemberFromTrtc(userId);
            member = CoHostMembers.FirstOrDefault(m => SameUserId(m.UserId, userId));
        }
        // Stops here if no member exists even after `EnsureCoHostMemberFromTrtc`.
        if (member == null) return;

        // The camera flag and the remote camera picture are set to the same value, named by the
        // member's nickname.
        member.HasCamera = available;
        SetRemoteCameraEnabled(userId, available, member.NickName);
    }
}
