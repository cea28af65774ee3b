using System;

namespace FenlaRex.Compositor
{
    /// <summary>
    /// BGRA → I420 转换（使用 OpenCV，要求调用方传入准备好的尺寸）
    /// </summary>
    internal static class BgraI420Converter
    {
        /// <summary>
        /// 将 BGRA 转换为 I420（3 平面紧凑布局: Y + U + V）
        ///
        /// DrawingContext BGRA 和 TRTC autoData 都是 BGRA 布局，无需 R/B 互换
        /// </summary>
        /// <param name="bgra">源 BGRA 数据 (width * height * 4 字节)</param>
        /// <param name="width">图像宽度</param>
        /// <param name="height">图像高度</param>
        /// <param name="i420Dest">目标 I420 缓冲区 (width * height * 3/2 字节)</param>
        public static void Convert(nint bgra, int width, int height, nint i420Dest)
        {
            // Non-positive sizes return without writing to the destination buffer.
            if (width <= 0 || height <= 0)
            {
                return;
            }

            // FromPixelData wraps the pointer without copying. Both buffers must stay valid until
            // CvtColor returns, and disposing the Mats does not free them. Rows are assumed
            // tightly packed at width * 4 bytes.
            using var src = OpenCvSharp.Mat.FromPixelData(height, width,
                OpenCvSharp.MatType.CV_8UC4, bgra);
            // I420 is viewed as one byte plane of height * 3/2 rows: Y, then U, then V. For
            // 1280x720 that is 1080 rows and 1382400 bytes. OpenCV rejects odd width or height
            // here.
            using var i420 = OpenCvSharp.Mat.FromPixelData(height * 3 / 2, width,
                OpenCvSharp.MatType.CV_8UC1, i420Dest);
            OpenCvSharp.Cv2.CvtColor(src, i420, OpenCvSharp.ColorConversionCodes.BGRA2YUV_I420);
        }

        /// <summary>
        /// 将 BGRA 转换为 I420（3 平面紧凑布局: Y + U + V）
        ///
        /// DrawingContext BGRA 和 TRTC autoData 都是 BGRA 布局，无需 R/B 互换
        /// </summary>
        /// <param name="bgra">源 BGRA 数据 (width * height * 4 字节)</param>
        /// <param name="width">图像宽度</param>
        /// <param name="height">图像高度</param>
        /// <param name="i420Dest">目标 I420 缓冲区 (width * height * 3/2 字节)</param>
        public static unsafe void Convert(byte* bgra, int width, int height, IntPtr i420Dest)
        {
            Convert((nint)bgra, width, height, i420Dest);
        }
    }
}
