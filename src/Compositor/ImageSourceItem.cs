/*
 * Decodes a local image into one full-size BGRA byte buffer, then builds cropped and resized BGRA
 * copies of it for drawing, frame copies and overlays. LoadImage tries OpenCV first and falls back
 * to WPF; either path publishes _fullW, _fullH and _fullBgra together under _imgLock.
 * EnsureFitCache takes a snapshot of the source, crop and size under the lock, scales outside it
 * through ScaleBgra (CropMat, then HqResize.To), and writes the result back only if the source and
 * size are still the same. Render and CopyBgraFrame each call EnsureFitCache first, so the fitted
 * pixels are rebuilt lazily, while GetOverlayBitmap keeps its own cache keyed by pixel size and
 * crop.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using OpenCvSharp;
using FenlaRex.Diagnostics;
using FenlaRex.Localization;
using Rect = System.Windows.Rect;
using Size = OpenCvSharp.Size;

namespace FenlaRex.Compositor;

/// <summary>
/// Shrinks in halving steps before one final Lanczos4 pass, so large reductions are not done in a
/// single interpolation.
/// </summary>
internal static class HqResize
{
    /// <summary>
    /// Example: 4000x3000 to 500x400 halves to 2000x1500 and then 1000x750. It stops there because
    /// 750 &lt; 800, and Lanczos4 then produces 500x400.
    /// </summary>
    public static void To(Mat src, Mat dst, int dstW, int dstH)
    {
        // A target of 0 would make the loop test true for any width and never end, so both sides
        // are forced to at least 1.
        dstW = Math.Max(1, dstW);
        dstH = Math.Max(1, dstH);
        // At the same size a plain copy is made and no interpolation happens.
        if (src.Width == dstW && src.Height == dstH)
        {
            src.CopyTo(dst);
            return;
        }

        Mat cur = src;
        // tmp owns the one intermediate Mat made here; src belongs to the caller and is never
        // disposed.
        Mat? tmp = null;
        try
        {
            while (cur.Width >= dstW * 2 && cur.Height >= dstH * 2)
            {
                var next = new Mat();
                // Even sizes use PyrDown, which gives exactly half. Odd sizes use an Area resize
                // to half that never drops below the target.
                if ((cur.Width & 1) == 0 && (cur.Height & 1) == 0)
                    Cv2.PyrDown(cur, next);
                else
                    Cv2.Resize(cur, next,
                        new Size(Math.Max(dstW, cur.Width / 2), Math.Max(dstH, cur.Height / 2)),
                        interpolation: InterpolationFlags.Area);
                // The previous intermediate is released only after next has been made from it.
                tmp?.Dispose();
                tmp = next;
                cur = next;
            }

            // The final pass covers the ratio of less than 2 that remains, and also any upscaling.
            Cv2.Resize(cur, dst, new Size(dstW, dstH), interpolation: InterpolationFlags.Lanczos4);
        }
        finally
        {
            // The last intermediate is disposed only after the final resize has read it.
            tmp?.Dispose();
        }
    }
}

/// <summary>
/// 图片源：加载本地图片，按裁切区域与目标尺寸合成 BGRA 位图，供预览与输出使用。
/// </summary>
public partial class ImageSourceItem : SourceItem
{
    /// <summary>
    /// 原图原始像素 BGRA（不叠加裁切）；预览和输出的裁切合成都从这里出发。
    /// </summary>
    private byte[]? _fullBgra;

    /// <summary>
    /// 原图宽度。
    /// </summary>
    private int _fullW;

    /// <summary>
    /// 原图高度。
    /// </summary>
    private int _fullH;

    /// <summary>
    /// 按当前尺寸与裁切合成后的 BGRA 像素缓存。
    /// </summary>
    private byte[]? _fitBgra;

    /// <summary>
    /// 合成缓存像素宽。
    /// </summary>
    private int _fitW;

    /// <summary>
    /// 合成缓存像素高。
    /// </summary>
    private int _fitH;

    /// <summary>
    /// 缓存键：生成缓存时的宽度。
    /// </summary>
    private double _fitKeyW;

    /// <summary>
    /// 缓存键：生成缓存时的高度。
    /// </summary>
    private double _fitKeyH;

    /// <summary>
    /// 缓存键：左裁切。
    /// </summary>
    private double _fitCropL;

    /// <summary>
    /// 缓存键：上裁切。
    /// </summary>
    private double _fitCropT;

    /// <summary>
    /// 缓存键：右裁切。
    /// </summary>
    private double _fitCropR;

    /// <summary>
    /// 缓存键：下裁切。
    /// </summary>
    private double _fitCropB;

    /// <summary>
    /// 缓存的合成输出位图。
    /// </summary>
    private WriteableBitmap? _fitBmp;

    /// <summary>
    /// 叠加位图的 BGRA 像素缓存。
    /// </summary>
    private byte[]? _overlayBgra;

    /// <summary>
    /// 叠加位图像素宽。
    /// </summary>
    private int _overlayW;

    /// <summary>
    /// 叠加位图像素高。
    /// </summary>
    private int _overlayH;

    /// <summary>
    /// 叠加缓存键：左裁切。
    /// </summary>
    private double _overlayCropL;

    /// <summary>
    /// 叠加缓存键：上裁切。
    /// </summary>
    private double _overlayCropT;

    /// <summary>
    /// 叠加缓存键：右裁切。
    /// </summary>
    private double _overlayCropR;

    /// <summary>
    /// 叠加缓存键：下裁切。
    /// </summary>
    private double _overlayCropB;

    /// <summary>
    /// 缓存的叠加位图。
    /// </summary>
    private WriteableBitmap? _overlayBmp;

    /// <summary>
    /// 本地图片路径（相对或绝对）。
    /// </summary>
    [ObservableProperty]
    private string _filePath = "";

    /// <summary>
    /// Guards the full buffer, both caches and their keys. It is held only for snapshots and
    /// write-backs, never around decoding or scaling.
    /// </summary>
    private readonly object _imgLock = new();

    /// <summary>
    /// Only stores the path; pixels exist only after LoadImage succeeds.
    /// </summary>
    public ImageSourceItem(string filePath = "")
        : base(SourceType.Image, I18n.T("Source.Image"))
    {
        FilePath = filePath;
    }

    /// <summary>
    /// Every buffer produced here is BGRA with alpha, even for sources without it.
    /// </summary>
    public override bool HasPerPixelAlpha => true;

    /// <summary>
    /// The crop is already applied to the pixels, so the whole texture range is used.
    /// </summary>
    public override void GetContentUv(out double u0, out double v0, out double u1, out double v1)
    {
        u0 = 0;
        v0 = 0;
        u1 = 1;
        v1 = 1;
    }

    /// <summary>
    /// Reuses the caller's buffer when it is big enough and writes only the first len bytes. With
    /// no image it reports 0x0 and returns false.
    /// </summary>
    public override bool CopyBgraFrame(ref byte[]? buffer, out int width, out int height)
    {
        EnsureFitCache();
        lock (_imgLock)
        {
            if (_fitBgra == null || _fitW <= 0 || _fitH <= 0)
            {
                width = 0;
                height = 0;
                return false;
            }

            width = _fitW;
            height = _fitH;
            // Four bytes per pixel, so 640x480 gives 1,228,800 bytes.
            var len = width * height * 4;
            if (buffer == null || buffer.Length < len)
                buffer = new byte[len];
            Buffer.BlockCopy(_fitBgra, 0, buffer, 0, len);
            return true;
        }
    }

    public bool LoadImage(string path)
    {
        FilePath = path;
        // Pixel buffers and bitmaps are cleared before decoding, so the draw and copy paths do not
        // show the previous image's pixels during the load.
        lock (_imgLock)
        {
            _fullBgra = null;
            _fitBgra = null;
            _overlayBgra = null;
            _fitBmp = null;
            _overlayBmp = null;
        }

        try
        {
            Name = Path.GetFileName(path);
            var decoded = false;
            try
            {
                // An OpenCV exception is only logged and the WPF decoder is tried; a WPF exception
                // reaches the outer catch.
                decoded = TryLoadBgraWithOpenCv(path);
            }
            catch (Exception cvEx)
            {
                FileLogger.Warn($"OpenCV 解码图片失败，回退 WPF: {cvEx.Message}");
            }

            if (!decoded)
                TryLoadBgraWithWpf(path);

            // These fields were set by whichever decoder succeeded.
            if (_fullW > 0 && _fullH > 0)
            {
                SetNativeDimensions(_fullW, _fullH);
                InitializeAspectRatio(_fullW, _fullH);
                return true;
            }
        }
        catch (Exception ex)
        {
            FileLogger.Warn($"加载图片失败 path={path}: {ex.Message}");
            lock (_imgLock)
            {
                _fullBgra = null;
                _fitBgra = null;
            }
        }

        return false;
    }

    /// <summary>
    /// 优先用 OpenCV 解码，避免 WPF 的 BmpBitmapDecoder 丢弃含 ICC/IPTC/EXIF 元数据的 alpha 通道导致图片不可见。
    /// </summary>
    private bool TryLoadBgraWithOpenCv(string path)
    {
        // ImreadModes.Unchanged 会保留 4 通道 alpha；灰度/24 位图则保持其通道数
        using var raw = Cv2.ImRead(path, ImreadModes.Unchanged);
        // An empty Mat means OpenCV could not read the file; returning false lets LoadImage try
        // WPF.
        if (raw.Empty())
            return false;

        // CV_16U / CV_32F 等深度统一缩到 8 位，避免后续拷贝位图为不支持的格式
        using var norm = new Mat();
        Mat srcForConvert = raw;
        if (raw.Depth() != MatType.CV_8U)
        {
            // 16-bit values are divided by 256, so 65535 saturates to 255 and 32768 becomes 128.
            // Other depths keep scale 1 and are saturated into 0..255.
            var srcScale = raw.Depth() == MatType.CV_16U ? 1.0 / 256.0 : 1.0;
            // Any channel count other than 3 or 4 is treated as single-channel.
            raw.ConvertTo(norm, raw.Channels() == 3 ? MatType.CV_8UC3 : (raw.Channels() == 4 ? MatType.CV_8UC4 : MatType.CV_8UC1), srcScale);
            srcForConvert = norm;
        }

        using var bgra = new Mat();
        // Four channels are kept as they are, three get an opaque alpha, and anything else is
        // expanded from gray.
        if (srcForConvert.Channels() == 4)
            srcForConvert.CopyTo(bgra);
        else if (srcForConvert.Channels() == 3)
            Cv2.CvtColor(srcForConvert, bgra, ColorConversionCodes.BGR2BGRA);
        else
            Cv2.CvtColor(srcForConvert, bgra, ColorConversionCodes.GRAY2BGRA);

        // bgra was newly made by CopyTo or CvtColor, so it is continuous and its rows can be
        // copied as one block of width*height*4 bytes.
        var buf = new byte[bgra.Width * bgra.Height * 4];
        System.Runtime.InteropServices.Marshal.Copy(bgra.Data, buf, 0, buf.Length);

        // Width, height and buffer are published together so readers never see one without the
        // others.
        lock (_imgLock)
        {
            _fullW = bgra.Width;
            _fullH = bgra.Height;
            _fullBgra = buf;
        }

        return true;
    }

    /// <summary>
    /// WPF 原生解码兜底。
    /// </summary>
    private void TryLoadBgraWithWpf(string path)
    {
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        // UriKind.Absolute rejects relative paths; the resulting exception is caught in LoadImage.
        bitmap.UriSource = new Uri(path, UriKind.Absolute);
        // OnLoad decodes fully during EndInit, so the file is not read again later.
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.CreateOptions = BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreColorProfile;
        bitmap.EndInit();
        bitmap.Freeze();

        var srcW = bitmap.PixelWidth;
        var srcH = bitmap.PixelHeight;
        // A zero-size result leaves the fields unset, and LoadImage then returns false.
        if (srcW <= 0 || srcH <= 0)
            return;

        // Converting to Bgra32 with stride srcW*4 gives the same byte layout as the OpenCV path.
        var converted = new FormatConvertedBitmap(bitmap, PixelFormats.Bgra32, null, 0);
        converted.Freeze();
        var buf = new byte[srcW * srcH * 4];
        converted.CopyPixels(buf, srcW * 4, 0);

        lock (_imgLock)
        {
            _fullW = srcW;
            _fullH = srcH;
            _fullBgra = buf;
        }
    }

    private void EnsureFitCache()
    {
        // The target is the rounded Width/Height, or the source size when unset, and at least 1.
        // For example, Width 320.4 gives 320, and Width 0 on a 1920-wide image gives 1920.
        var dstW = Math.Max(1, (int)Math.Round(Width > 0 ? Width : _fullW));
        var dstH = Math.Max(1, (int)Math.Round(Height > 0 ? Height : _fullH));

        byte[]? full;
        int fw;
        int fh;
        double curCropL;
        double curCropT;
        double curCropR;
        double curCropB;
        double curW;
        double curH;
        lock (_imgLock)
        {
            if (_fullBgra == null || _fullW <= 0 || _fullH <= 0)
                return;

            // A cache hit needs the same pixel size, logical size within 0.01, and exactly equal
            // crop values.
            if (_fitBgra != null
                && _fitW == dstW
                && _fitH == dstH
                && Math.Abs(_fitKeyW - Width) < 0.01
                && Math.Abs(_fitKeyH - Height) < 0.01
                && _fitCropL == CropLeft
                && _fitCropT == CropTop
                && _fitCropR == CropRight
                && _fitCropB == CropBottom)
                return;

            full = _fullBgra;
            fw = _fullW;
            fh = _fullH;
            curCropL = CropLeft;
            curCropT = CropTop;
            curCropR = CropRight;
            curCropB = CropBottom;
            curW = Width;
            curH = Height;
        }

        // Scaling runs outside the lock so rendering and copies on other threads are not blocked.
        var scaled = ScaleBgra(full, fw, fh, dstW, dstH, curCropL, curCropT, curCropR, curCropB);

        lock (_imgLock)
        {
            // 缓存期间图源被替换或尺寸改变则丢弃写回
            if (_fullBgra != full || Math.Abs(Width - curW) > 0.01 || Math.Abs(Height - curH) > 0.01)
                return;
            _fitBgra = scaled;
            _fitW = dstW;
            _fitH = dstH;
            _fitKeyW = curW;
            _fitKeyH = curH;
            _fitCropL = curCropL;
            _fitCropT = curCropT;
            _fitCropR = curCropR;
            _fitCropB = curCropB;
            // Clearing _fitBmp makes Render build a new bitmap from these pixels.
            _fitBmp = null;
        }
    }

    /// <summary>
    /// 先对原图做裁切，再把裁切区域高质量缩放到目标像素。
    /// </summary>
    private byte[] ScaleBgra(
        byte[] full,
        int fw,
        int fh,
        int dw,
        int dh,
        double cropL,
        double cropT,
        double cropR,
        double cropB)
    {
        // Wraps the buffer as fh rows by fw columns of 4-channel bytes.
        using var srcMat = Mat.FromPixelData(fh, fw, MatType.CV_8UC4, full);
        using var cropped = CropMat(srcMat, cropL, cropT, cropR, cropB);
        using var dst = new Mat();
        HqResize.To(cropped, dst, dw, dh);
        var len = dw * dh * 4;
        var result = new byte[len];
        // A non-continuous result is cloned first so the copied bytes are packed rows of dw*4.
        if (!dst.IsContinuous())
        {
            using var clone = dst.Clone();
            System.Runtime.InteropServices.Marshal.Copy(clone.Data, result, 0, len);
        }
        else
        {
            System.Runtime.InteropServices.Marshal.Copy(dst.Data, result, 0, len);
        }
        return result;
    }

    /// <summary>
    /// 按当前裁切参数裁切原图。
    /// </summary>
    private Mat CropMat(Mat full) => CropMat(full, CropLeft, CropTop, CropRight, CropBottom);

    /// <summary>
    /// 按百分比区域裁切；无裁切时返回完整副本。
    /// </summary>
    private Mat CropMat(Mat full, double cropL, double cropT, double cropR, double cropB)
    {
        // Crops at or below 0.0005 count as none.
        if (cropL <= 0.0005 && cropT <= 0.0005 && cropR <= 0.0005 && cropB <= 0.0005)
            return full.Clone();

        GetCropPixels(full.Width, full.Height, cropL, cropT, cropR, cropB, out var cx, out var cy, out var cw, out var ch);
        // The ROI Mat shares the parent's data; Clone gives an owned copy that outlives srcMat.
        return new Mat(full, new OpenCvSharp.Rect(cx, cy, cw, ch)).Clone();
    }

    private void GetCropPixels(int srcW, int srcH, out int x, out int y, out int w, out int h) =>
        GetCropPixels(srcW, srcH, CropLeft, CropTop, CropRight, CropBottom, out x, out y, out w, out h);

    /// <summary>
    /// Crop values are fractions removed from each edge. Example: srcW 1000, cropL 0.1, cropR 0.2
    /// give x=100, right=800, w=700.
    /// </summary>
    private static void GetCropPixels(
        int srcW,
        int srcH,
        double cropL,
        double cropT,
        double cropR,
        double cropB,
        out int x,
        out int y,
        out int w,
        out int h)
    {
        var clampedL = Math.Clamp(cropL, 0, 0.98);
        var clampedT = Math.Clamp(cropT, 0, 0.98);
        // The kept span is at least 0.02 wide even if the crops overlap. With cropL 0.6 and cropR
        // 0.6, the right edge 0.4 is raised to 0.62.
        var clampedR = Math.Clamp(1 - cropR, clampedL + 0.02, 1);
        var clampedB = Math.Clamp(1 - cropB, clampedT + 0.02, 1);
        // Floor on the left and top and ceiling on the right and bottom keep partly covered edge
        // pixels, and the clamps keep at least one pixel.
        x = Math.Clamp((int)Math.Floor(clampedL * srcW), 0, srcW - 1);
        y = Math.Clamp((int)Math.Floor(clampedT * srcH), 0, srcH - 1);
        var right = Math.Clamp((int)Math.Ceiling(clampedR * srcW), x + 1, srcW);
        var bottom = Math.Clamp((int)Math.Ceiling(clampedB * srcH), y + 1, srcH);
        w = right - x;
        h = bottom - y;
    }

    /// <summary>
    /// 按裁切区域与目标像素尺寸生成叠加位图（带缓存），显示时使用最近邻缩放模式。
    /// </summary>
    public ImageSource? GetOverlayBitmap(int pixelW, int pixelH)
    {
        // Non-positive sizes are raised to 1, matching HqResize.
        pixelW = Math.Max(1, pixelW);
        pixelH = Math.Max(1, pixelH);

        byte[]? full;
        int fw;
        int fh;
        double curCropL;
        double curCropT;
        double curCropR;
        double curCropB;
        lock (_imgLock)
        {
            if (_fullBgra == null || _fullW <= 0 || _fullH <= 0)
                return null;
            if (_overlayBmp != null
                && _overlayW == pixelW
                && _overlayH == pixelH
                && _overlayCropL == CropLeft
                && _overlayCropT == CropTop
                && _overlayCropR == CropRight
                && _overlayCropB == CropBottom)
                return _overlayBmp;
            full = _fullBgra;
            fw = _fullW;
            fh = _fullH;
            curCropL = CropLeft;
            curCropT = CropTop;
            curCropR = CropRight;
            curCropB = CropBottom;
        }

        // Scaling happens without the lock, like EnsureFitCache.
        var scaled = ScaleBgra(full, fw, fh, pixelW, pixelH, curCropL, curCropT, curCropR, curCropB);
        var bmp = new WriteableBitmap(pixelW, pixelH, 96, 96, PixelFormats.Bgra32, null);
        bmp.WritePixels(new Int32Rect(0, 0, pixelW, pixelH), scaled, pixelW * 4, 0);
        // Nearest-neighbour scaling stops WPF from smoothing when the bitmap is shown at another
        // size; freezing allows use from other threads.
        RenderOptions.SetBitmapScalingMode(bmp, BitmapScalingMode.NearestNeighbor);
        bmp.Freeze();
        lock (_imgLock)
        {
            // If the image was replaced during scaling, the bitmap is still returned but not
            // cached.
            if (_fullBgra != full)
                return bmp;
            _overlayBgra = scaled;
            _overlayW = pixelW;
            _overlayH = pixelH;
            _overlayCropL = curCropL;
            _overlayCropT = curCropT;
            _overlayCropR = curCropR;
            _overlayCropB = curCropB;
            _overlayBmp = bmp;
            return _overlayBmp;
        }
    }

    /// <summary>
    /// 返回图像在画布坐标系中的矩形；未设置尺寸时使用原图尺寸，仍无尺寸时为 100x100。
    /// </summary>
    public override Rect GetBounds(Rect canvasRect)
    {
        // Both sides must be positive; otherwise the source size is used, and 100x100 when there
        // is no image.
        if (Width > 0 && Height > 0)
            return new Rect(X, Y, Width, Height);
        if (_fullW > 0 && _fullH > 0)
            return new Rect(X, Y, _fullW, _fullH);
        return new Rect(X, Y, 100, 100);
    }

    /// <summary>
    /// 使用缓存的合成位图绘制图像。
    /// </summary>
    public override void Render(DrawingContext dc, Rect canvasRect)
    {
        // The cache is refreshed first; the bitmap is rebuilt when EnsureFitCache cleared it or
        // its size no longer matches.
        EnsureFitCache();
        WriteableBitmap? bmp;
        lock (_imgLock)
        {
            if (_fitBgra == null || _fitW <= 0 || _fitH <= 0)
                return;
            if (_fitBmp == null || _fitBmp.PixelWidth != _fitW || _fitBmp.PixelHeight != _fitH)
            {
                _fitBmp = new WriteableBitmap(_fitW, _fitH, 96, 96, PixelFormats.Bgra32, null);
                _fitBmp.WritePixels(new Int32Rect(0, 0, _fitW, _fitH), _fitBgra, _fitW * 4, 0);
                RenderOptions.SetBitmapScalingMode(_fitBmp, BitmapScalingMode.NearestNeighbor);
            }

            bmp = _fitBmp;
        }

        // Drawing happens outside the lock; the rounded pixel size is stretched to the logical
        // bounds.
        dc.DrawImage(bmp, GetBounds(canvasRect));
    }

    public override void Dispose()
    {
        // References are dropped under the lock before base cleanup runs.
        lock (_imgLock)
        {
            _fullBgra = null;
            _fitBgra = null;
            _overlayBgra = null;
            _fitBmp = null;
            _overlayBmp = null;
        }

        base.Dispose();
    }
}
