/*
 * A hit returns the cached frozen thumbnail. A miss downloads the bytes and decodes them at 320 px
 * width. Only successful results are stored, so failures propagate and are retried on the next
 * call.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace FenlaRex.Services;

/// <summary>远程图片（直播间封面）：按 URL 下载并解码，进程内缓存；下载成功后同一 URL 不再下载。</summary>
public static class RemoteImageCache
{
    /// <summary>封面只做缩略显示，限制解码宽度，避免大图占满内存。</summary>
    private const int DecodePixelWidth = 320;

    private static readonly HttpClient Http = new(new HttpClientHandler { UseProxy = false })
    {
        Timeout = TimeSpan.FromSeconds(15),
        DefaultRequestHeaders = { { "User-Agent", UserAgent.Current } }
    };

    private static readonly ConcurrentDictionary<string, ImageSource> Cache = new();

    public static async Task<ImageSource?> GetOrLoadAsync(string url, CancellationToken ct)
    {
        if (Cache.TryGetValue(url, out var cached)) return cached;

        var bytes = await Http.GetByteArrayAsync(url, ct);
        using var stream = new MemoryStream(bytes);
        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad decodes during EndInit, so the stream can be disposed when the method returns.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.DecodePixelWidth = DecodePixelWidth;
        image.StreamSource = stream;
        image.EndInit();
        // Frozen images can be shared across threads and used from UI code.
        image.Freeze();

        Cache[url] = image;
        return image;
    }
}
