// 替身：代替 TRTC SDK 的数据结构与枚举，只含项目读写到的字段与成员。
namespace trtc;

/// <summary>
/// TRTCAppSceneLIVE and TRTCRoleAnchor both have the value 0 here, unlike the SDK, where other
/// members come before them and their numeric values are not 0.
/// </summary>
public enum TRTCAppScene { TRTCAppSceneLIVE }
public enum TRTCRoleType { TRTCRoleAnchor }

/// <summary>按好→差升序：调用方以 &gt;= Bad 判定网络较差。</summary>
public enum TRTCQuality
{
    TRTCQuality_Unknown, TRTCQuality_Excellent, TRTCQuality_Good, TRTCQuality_Poor,
    TRTCQuality_Bad, TRTCQuality_Vbad, TRTCQuality_Down,
}

public enum TRTCAudioQuality { TRTCAudioQualitySpeech, TRTCAudioQualityDefault, TRTCAudioQualityMusic }

/// <summary>Warn &lt; Error：调用方按大小过滤。</summary>
public enum TRTCLogLevel { TRTCLogLevelWarn, TRTCLogLevelError }

public enum TRTCVideoStreamType { TRTCVideoStreamTypeBig, TRTCVideoStreamTypeSub }
public enum TRTCVideoPixelFormat { TRTCVideoPixelFormat_Unknown, TRTCVideoPixelFormat_I420, TRTCVideoPixelFormat_BGRA32 }
public enum TRTCVideoBufferType { TRTCVideoBufferType_Unknown, TRTCVideoBufferType_Buffer }
public enum TRTCVideoRotation { TRTCVideoRotation0, TRTCVideoRotation90, TRTCVideoRotation180, TRTCVideoRotation270 }
public enum TRTCVideoResolution { TRTCVideoResolution_1920_1080 }
public enum TRTCVideoResolutionMode { TRTCVideoResolutionModeLandscape }
public enum TRTCAudioFrameFormat { TRTCAudioFrameFormatPCM }
public enum TRTCAudioFrameOperationMode { TRTCAudioFrameOperationModeReadWrite, TRTCAudioFrameOperationModeReadOnly }
public enum TRTCPublishMode { TRTCPublishBigStreamToCdn }
public enum TRTCDeviceType { TRTCDeviceTypeMic, TRTCDeviceTypeCamera }
public enum TRTCDeviceState { TRTCDeviceStateAdd, TRTCDeviceStateRemove }
public enum TRTCAudioRoute { }
public enum TRTCScreenCaptureSourceType { TRTCScreenCaptureSourceTypeWindow, TRTCScreenCaptureSourceTypeScreen }
public enum TXMediaDeviceType { TXMediaDeviceTypeMic, TXMediaDeviceTypeSpeaker, TXMediaDeviceTypeCamera }

/// <summary>调用方按名字（ToString）识别这几个非致命的音频设备错误。</summary>
public enum TXLiteAVError
{
    /// <summary>
    /// These error codes are small positive numbers here, while the SDK's device error codes are
    /// negative.
    /// </summary>
    ERR_MIC_START_FAIL = 1, ERR_MIC_STOP_FAIL, ERR_SPEAKER_START_FAIL, ERR_SPEAKER_STOP_FAIL, ERR_SPEAKER_SET_PARAM_FAIL,
}

/// <summary>取值互不相同：调用方以 (int) 作告警节流键。</summary>
public enum TXLiteAVWarning
{
    WARNING_MICROPHONE_DEVICE_EMPTY = 1, WARNING_SPEAKER_DEVICE_EMPTY, WARNING_MICROPHONE_DEVICE_ABNORMAL,
    WARNING_SPEAKER_DEVICE_ABNORMAL, WARNING_MICROPHONE_IS_OCCUPIED,
}

public struct TRTCParams
{
    public uint sdkAppId;
    public uint roomId;
    public string userId;
    public string userSig;
    public TRTCRoleType role;
    public string streamId;
}

public struct TRTCAudioFrame
{
    public TRTCAudioFrameFormat audioFormat;
    public byte[] data;
    public uint length;
    public uint sampleRate;
    public uint channel;
    public ulong timestamp;
    public byte[] extraData;
    public uint extraDatalength;
}

public struct TRTCVideoFrame
{
    public TRTCVideoPixelFormat videoFormat;
    public TRTCVideoBufferType bufferType;
    public IntPtr data;
    public uint length;
    public uint width;
    public uint height;
    public ulong timestamp;
    public TRTCVideoRotation rotation;
}

public struct TRTCVideoEncParam
{
    public TRTCVideoResolution videoResolution;
    public TRTCVideoResolutionMode resMode;
    public uint videoFps;
    public uint videoBitrate;
    public uint minVideoBitrate;
    public bool enableAdjustRes;
}

public struct TRTCAudioFrameCallbackFormat
{
    public int sampleRate;
    public int channel;
    public int samplesPerCall;
    public TRTCAudioFrameOperationMode mode;
}

public struct TRTCAudioVolumeEvaluateParams
{
    public uint interval;
    public bool enableVadDetection;
    public bool enablePitchCalculation;
    public bool enableSpectrumCalculation;
}

public struct TRTCQualityInfo
{
    public TRTCQuality quality;
}

public struct TRTCStatistics
{
    public uint upLoss;
    public uint rtt;
    public TRTCLocalStatistics[] localStatisticsArray;
}

public struct TRTCLocalStatistics
{
    public TRTCVideoStreamType streamType;
    public uint videoBitrate;
    public uint frameRate;
    public uint width;
    public uint height;
}

public struct TRTCVolumeInfo
{
    public string userId;
    public uint volume;
}

public struct TRTCSpeedTestResult { }

public struct TRTCScreenCaptureSourceInfo
{
    public TRTCScreenCaptureSourceType type;
    public string sourceName;
    public bool isMainScreen;
    public IntPtr sourceId;
}

public struct SIZE
{
    public int width;
    public int height;
}

public struct TRTCPublishTarget
{
    public TRTCPublishMode mode;
    public TRTCPublishCdnUrl[] cdnUrlList;
    public uint cdnUrlListSize;
}

public struct TRTCPublishCdnUrl
{
    public string rtmpUrl;
    public bool isInternalLine;
}

public struct TRTCStreamEncoderParam
{
    public uint videoEncodedWidth;
    public uint videoEncodedHeight;
    public uint videoEncodedFps;
    public uint videoEncodedGop;
    public uint videoEncodedKbps;
    public uint audioEncodedSampleRate;
    public uint audioEncodedChannelNum;
    public uint audioEncodedKbps;
    public uint audioEncodedCodecType;
    public uint videoEncodedCodecType;
}

public struct TRTCStreamMixingConfig
{
    public uint backgroundColor;
    public TRTCVideoLayout[] videoLayoutList;
    public TRTCUserParam[] audioMixUserList;
    public TRTCWaterMark[] watermarkList;
}

public struct TRTCVideoLayout { }
public struct TRTCUserParam { }
public struct TRTCWaterMark { }

public struct TXDeviceInfo
{
    public string devicePID;
    public string deviceName;
}
