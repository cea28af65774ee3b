// 替身：代替 TRTC SDK 的回调接口，成员与项目实现类（TRTCService、AudioLevelMonitor）一一对应。
namespace trtc;

public interface ITRTCCloudCallback
{
    void onEnterRoom(int result);
    void onExitRoom(int reason);
    void onRemoteUserEnterRoom(string userId);
    void onRemoteUserLeaveRoom(string userId, int reason);
    void onUserVideoAvailable(string userId, bool available);
    void onUserAudioAvailable(string userId, bool available);
    void onUserSubStreamAvailable(string userId, bool available);
    void onError(TXLiteAVError errCode, string errMsg, IntPtr extraInfo);
    void onWarning(TXLiteAVWarning warningCode, string warningMsg, IntPtr extraInfo);
    void onNetworkQuality(TRTCQualityInfo localQuality, TRTCQualityInfo[] remoteQuality, uint remoteQualityCount);
    void onStatistics(TRTCStatistics statistics);
    void onSwitchRole(TXLiteAVError errCode, string errMsg);
    void onSwitchRoom(TXLiteAVError errCode, string errMsg);
    void onConnectOtherRoom(string userId, TXLiteAVError errCode, string errMsg);
    void onDisconnectOtherRoom(TXLiteAVError errCode, string errMsg);
    void onFirstVideoFrame(string userId, TRTCVideoStreamType streamType, int width, int height);
    void onFirstAudioFrame(string userId);
    void onSendFirstLocalVideoFrame(TRTCVideoStreamType streamType);
    void onSendFirstLocalAudioFrame();
    void onSpeedTestResult(TRTCSpeedTestResult result);
    void onConnectionLost();
    void onTryToReconnect();
    void onConnectionRecovery();
    void onCameraDidReady();
    void onMicDidReady();
    void onAudioRouteChanged(TRTCAudioRoute route, TRTCAudioRoute fromRoute);
    void onUserVoiceVolume(TRTCVolumeInfo[] userVolumes, uint userVolumesCount, uint totalVolume);
    void onDeviceChange(string deviceId, TRTCDeviceType type, TRTCDeviceState state);
    void onAudioDeviceCaptureVolumeChanged(int volume, bool muted);
    void onAudioDevicePlayoutVolumeChanged(int volume, bool muted);
    void onTestMicVolume(int volume);
    void onTestSpeakerVolume(int volume);
    void onMissCustomCmdMsg(string userId, int cmdID, int errCode, int missed);
    void onRecvCustomCmdMsg(string userId, int cmdID, int seq, byte[] message, int messageSize);
    void onRecvSEIMsg(string userId, byte[] message, uint messageSize);
    void onStartPublishing(int errCode, string errMsg);
    void onStopPublishing(int errCode, string errMsg);
    void onSetMixTranscodingConfig(int errCode, string errMsg);
    void onStartPublishMediaStream(string taskId, int errCode, string errMsg, string extraInfo);
    void onUpdatePublishMediaStream(string taskId, int errCode, string errMsg, string extraInfo);
    void onStopPublishMediaStream(string taskId, int errCode, string errMsg, string extraInfo);
    void onCdnStreamStateChanged(string cdnUrl, int state, int errCode, string errMsg, string extraInfo);
    void onScreenCaptureStarted();
    void onScreenCapturePaused(int reason);
    void onScreenCaptureResumed(int reason);
    void onScreenCaptureStoped(int reason);
    void onSnapshotComplete(string userId, TRTCVideoStreamType type, byte[] data, uint length, uint width, uint height, TRTCVideoPixelFormat format);
}

public interface ITRTCLogCallback
{
    void onLog(string log, TRTCLogLevel level, string module);
}

public interface ITRTCAudioFrameCallback
{
    void onCapturedRawAudioFrame(TRTCAudioFrame frame);
    void onLocalProcessedAudioFrame(TRTCAudioFrame frame);
    void onPlayAudioFrame(TRTCAudioFrame frame, string userId);
    void onMixedPlayAudioFrame(TRTCAudioFrame frame);
}

public interface ITRTCVideoRenderCallback
{
    void onRenderVideoFrame(string userId, TRTCVideoStreamType streamType, TRTCVideoFrame frame);
}
