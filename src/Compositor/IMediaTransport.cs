/*
 * Playback state and controls that a media source exposes to the UI, with position and duration
 * given both as seconds and as text.
 */
namespace FenlaRex.Compositor;

/// <summary>音视频文件源的播放控制（播放 / 暂停 / 进度）；变更经实现者的 INotifyPropertyChanged 通知。</summary>
public interface IMediaTransport
{
    bool IsMediaPlaying { get; }
    double MediaPositionSeconds { get; }
    double MediaDurationSeconds { get; }
    string MediaPositionText { get; }
    string MediaDurationText { get; }
    void ToggleMediaPlayPause();
    void SeekMedia(double seconds);
}
