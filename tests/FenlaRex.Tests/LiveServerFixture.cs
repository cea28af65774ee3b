/*
 * Runs the LiveServer stub as a child process for the LiveServer test collection, and offers
 * helpers for logging in and counting session expiries. The constructor finds the stub's built DLL
 * relative to this test output and starts it on TestEnvironment.ServerPort. It returns only once
 * that port accepts TCP connections, and Stop or Dispose kills the process. SessionExpiryCounter
 * wraps ApiAuth's static SessionExpired event, so a test counts only the expiries raised while it
 * holds the counter.
 */
using System.Diagnostics;
using System.Net.Sockets;
using FenlaRex.Services;
using Xunit;

namespace FenlaRex.Tests;

/// <summary>
/// 启动已构建的服务端替身（stubs/LiveServer）于 TestEnvironment 选定的端口，整组测试共用一次，结束时停掉。
/// LiveServer.dll 按本测试程序集的输出路径推得：&lt;仓库&gt;/stubs/LiveServer/bin/&lt;配置&gt;/&lt;框架&gt;/。
/// </summary>
public sealed class LiveServerFixture : IDisposable
{
    private Process? _server;

    public LiveServerFixture() => Start();

    public void Start()
    {
        // The trailing separator is trimmed so that Parent and Name refer to the output folder
        // itself, and the search then walks upward to the directory holding FenlaRex.slnx.
        var outputDir = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
        var root = outputDir;
        while (root != null && !File.Exists(Path.Combine(root.FullName, "FenlaRex.slnx"))) root = root.Parent;
        if (root == null) throw new InvalidOperationException("找不到仓库根目录（FenlaRex.slnx）");
        // The last two folder names of the test output, configuration and then framework, are
        // reused, so the stub must be built with the same configuration and framework.
        var dll = Path.Combine(root.FullName, "stubs", "LiveServer", "bin", outputDir.Parent!.Name, outputDir.Name, "LiveServer.dll");

        // When DOTNET_HOST_PATH is set it names the dotnet host to use; otherwise dotnet is looked
        // up on PATH.
        var psi = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        psi.ArgumentList.Add(dll);
        psi.ArgumentList.Add("--urls");
        psi.ArgumentList.Add($"http://127.0.0.1:{TestEnvironment.ServerPort}");
        psi.ArgumentList.Add("--test-wallet");
        psi.ArgumentList.Add("true");
        _server = Process.Start(psi)!;
        // Output and error are drained asynchronously so that the server never blocks on a full
        // pipe.
        _server.BeginOutputReadLine();
        _server.BeginErrorReadLine();

        var deadline = DateTime.UtcNow.AddSeconds(30);
        // The loop polls every 100 ms. Once 30 s have passed the exception filter stops matching
        // and the SocketException escapes, and a server that has exited fails at once with its
        // exit code.
        while (true)
        {
            if (_server.HasExited) throw new InvalidOperationException($"服务端替身退出（{_server.ExitCode}）：{dll}");
            try
            {
                using var client = new TcpClient();
                client.Connect("127.0.0.1", TestEnvironment.ServerPort);
                return;
            }
            catch (SocketException) when (DateTime.UtcNow < deadline)
            {
                Thread.Sleep(100);
            }
        }
    }

    public void Stop()
    {
        // Because _server is set to null below, a second Stop does nothing.
        if (_server == null) return;
        if (!_server.HasExited)
        {
            _server.Kill(entireProcessTree: true);
            _server.WaitForExit();
        }
        _server.Dispose();
        _server = null;
    }

    public void Dispose() => Stop();

    /// <summary>经应用的 AuthService 登录替身，返回 appToken。</summary>
    public static async Task<string> LoginAsync(string user = "demo", string password = "demo123")
    {
        var (success, session, message) = await new AuthService().LoginAsync(user, password);
        // The login message becomes the failure text if the login fails.
        Assert.True(success, message);
        return session!.AppToken;
    }
}

/// <summary>统计 ApiAuth.SessionExpired 的触发次数；开始与结束时各 Reset 一次。</summary>
internal sealed class SessionExpiryCounter : IDisposable
{
    public int Count { get; private set; }

    public SessionExpiryCounter()
    {
        ApiAuth.Reset();
        ApiAuth.SessionExpired += OnExpired;
    }

    private void OnExpired() => Count++;

    public void Dispose()
    {
        ApiAuth.SessionExpired -= OnExpired;
        ApiAuth.Reset();
    }
}

/// <summary>
/// Test classes marked [Collection("LiveServer")] share one fixture instance, and xUnit runs them
/// one after another, not in parallel.
/// </summary>
[CollectionDefinition("LiveServer")]
public sealed class LiveServerCollection : ICollectionFixture<LiveServerFixture>;
