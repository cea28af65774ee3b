namespace FenlaRex.Tests;

/// <summary>
/// 测试程序集的入口（代替测试 SDK 自动生成的空入口）：与 App 启动一样先把 <c>--cdn-worker &lt;pipe&gt;</c> 交给 worker，
/// 于是 CdnPusherProcess 能以 <c>dotnet FenlaRex.Tests.dll --cdn-worker &lt;pipe&gt;</c> 把本程序集当作推流子进程启动。
/// </summary>
internal static class Program
{
    /// <summary>
    /// Without a worker argument, exit with 0 and do nothing else.
    /// </summary>
    private static int Main(string[] args) =>
        FenlaRex.Services.CdnPusherProcess.TryRunWorker(args, out int exitCode) ? exitCode : 0;
}
