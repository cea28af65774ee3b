namespace FenlaRex.Compositor;

/// <summary>接收每一帧合成后的 I420 画面（与送 TRTC 的同一帧），供本地 CDN 航道推流。</summary>
public interface IComposedFrameSink
{
    /// <param name="i420">I420 数据指针，仅在本次调用内有效</param>
    /// <param name="ptsMs">单调递增的时间戳（毫秒）</param>
    void OnComposedI420(nint i420, int size, int width, int height, ulong ptsMs);
}
