// 替身：代替 TRTC SDK（LiteAV 直播推流部分）的枚举，按项目调用处编写。
namespace liteav;

/// <summary>推流错误码：0 为成功，负值为失败（-5 即 license 无效）。</summary>
public enum V2TXLiveCode
{
    V2TXLIVE_OK = 0,
    V2TXLIVE_ERROR_FAILED = -1,
    V2TXLIVE_ERROR_INVALID_PARAMETERS = -2,
    V2TXLIVE_ERROR_REFUSED = -3,
    V2TXLIVE_ERROR_INVALID_LICENSE = -5,
}

public enum V2TXLivePushStatus
{
    V2TXLivePushStatusDisconnected,
    V2TXLivePushStatusConnecting,
    V2TXLivePushStatusConnectSuccess,
    V2TXLivePushStatusReconnecting,
}
