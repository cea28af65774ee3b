/*
 * Sets up the test process before any test code runs. A module initializer creates a per-process
 * temp root, deletes it at exit, and points the XDG config and data homes into it. It also finds a
 * free loopback port for the server double. FENLAREX_HTTP_BASE and FENLAREX_WS_HOST then aim the
 * app's HTTP and WebSocket addresses at that port.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Xunit;

// 测试共用进程级静态状态（AppSettings.Current、I18n 当前语言、ApiAuth），不并行执行。
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FenlaRex.Tests;

/// <summary>
/// 测试进程环境：设置与日志写入临时目录，不碰本机用户目录；
/// 选一个空闲的本机端口给服务端替身，并在任何服务类型初始化前把 App 指向它。
/// </summary>
internal static class TestEnvironment
{
    /// <summary>
    /// The process ID in the folder name keeps parallel test runs apart.
    /// </summary>
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "fenlarex-tests-" + Environment.ProcessId);

    public static int ServerPort { get; private set; }

    /// <summary>
    /// Runs when the module loads, before any test type touches settings or the server addresses.
    /// </summary>
    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Root);
        // IOException is ignored so a locked file cannot fail process exit.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(Root, true); } catch (IOException) { } };
        // 目录须先存在，否则 GetFolderPath 返回空串，文件会落到当前目录
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(Root, "config")).FullName);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Root, "data")).FullName);

        // Port 0 lets the OS pick a free port; the listener is stopped right away so the server
        // double can bind to it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        ServerPort = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Environment.SetEnvironmentVariable("FENLAREX_HTTP_BASE", $"http://127.0.0.1:{ServerPort}");
        // The WebSocket base uses the same port as HTTP.
        Environment.SetEnvironmentVariable("FENLAREX_WS_HOST", $"ws://127.0.0.1:{ServerPort}/ws/trtc/");
    }
}
