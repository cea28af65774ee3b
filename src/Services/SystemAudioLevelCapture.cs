/*
 * A timer polls the loopback ring every 50 ms, mixes pending samples into a scratch buffer at gain
 * 256, and reports the peak as a percent.
 */
using FenlaRex.Helpers;
using Timer = System.Threading.Timer;

namespace FenlaRex.Services;

/// <summary>
/// 常驻的系统输出电平表：独立于 TRTC 与 CDN，开一路系统回环（<see cref="WasapiPcmRing.StartLoopback"/>），
/// 每 50 ms 取出积压样本的峰值，换算为 [0,100] 回调 UI。
/// </summary>
sealed class SystemAudioLevelCapture : IDisposable
{
    private const int PollMs = 50;

    private readonly Action<double> _onLevel;
    /// <summary>
    /// Holds 100 ms of interleaved samples, twice the poll interval.
    /// </summary>
    private readonly short[] _scratch = new short[WasapiPcmRing.OutputRate / 10 * WasapiPcmRing.OutputChannels];
    private WasapiPcmRing? _ring;
    private Timer? _timer;

    public SystemAudioLevelCapture(Action<double> onLevel) => _onLevel = onLevel;

    public void Start()
    {
        // A second Start is ignored; a failed loopback leaves the capture stopped, and it never
        // reports.
        if (_ring != null) return;
        var ring = new WasapiPcmRing();
        if (!ring.StartLoopback())
        {
            ring.Dispose();
            return;
        }
        _ring = ring;
        _timer = new Timer(_ => Poll(), null, PollMs, PollMs);
    }

    private void Poll()
    {
        var ring = _ring;
        if (ring == null) return;
        int peak = ring.MixInto(_scratch, _scratch.Length / WasapiPcmRing.OutputChannels, 256);
        // Runs on a thread-pool timer thread, so a UI handler must marshal to its own thread.
        _onLevel(AudioLevelHelper.PeakToPercent(peak));
    }

    public void Dispose()
    {
        _timer?.Dispose();
        _timer = null;
        _ring?.Dispose();
        _ring = null;
    }
}
