/*
 * Writes one Warn line holding a token, an RTMP push key and a query secret, plus one Info line,
 * then reads the log file back to check masking and the default level.
 */
using FenlaRex.Diagnostics;
using Xunit;

namespace FenlaRex.Tests;

public class FileLoggerTests
{
    [Fact]
    public void WarnLineIsMaskedAndInfoIsLeftOutAtDefaultLevel()
    {
        FileLogger.Initialize();
        // A random marker picks this test's line out of everything else in the shared log file.
        var marker = Guid.NewGuid().ToString("N");
        FileLogger.Warn(marker + " 登录响应 {\"appToken\":\"tok-secret\"} 推流 rtmp://push.example.com/live/room1?txSecret=abc123&txTime=1"
                        + " 查询 https://api.example.com/push?txSecret=query-secret");
        FileLogger.Info(marker + " 只在 Info 级别出现");

        Assert.StartsWith(Path.Combine(TestEnvironment.Root, "data"), FileLogger.LogFilePath);
        using var reader = new StreamReader(new FileStream(FileLogger.LogFilePath!, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        // Both lines carry the marker, so Assert.Single also fails if the Info line was written.
        var line = Assert.Single(reader.ReadToEnd().Split('\n'), l => l.Contains(marker));
        Assert.Contains("[WARN]", line);
        Assert.Contains("{\"appToken\":\"***\"}", line);
        Assert.Contains("rtmp://push.example.com/live/***", line);
        Assert.Contains("push?txSecret=***", line);
        Assert.DoesNotContain("tok-secret", line);
        Assert.DoesNotContain("room1", line);
        Assert.DoesNotContain("abc123", line);
        Assert.DoesNotContain("query-secret", line);
    }
}
