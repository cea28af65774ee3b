/*
 * Appends timestamped lines to a log file named by date under the local application data folder.
 * All threads share one StreamWriter, guarded by _lock. Initialize opens the file lazily, on the
 * first write or the first read of LogFilePath, after pruning old files and starting a six-hourly
 * timer that prunes again. Shutdown stops the timer, writes a closing line and disposes the
 * writer. Messages are filtered by MinLevel, which is read once from the IXRANIX_LOG_LEVEL
 * environment variable. Messages sent through Write pass through LogRedact.Secrets before they
 * reach the file.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

namespace FenlaRex.Diagnostics;

/// <summary>按日滚动日志。Release 构建默认 Warn，调试环境变量可改为 Info/Debug。</summary>
public static class FileLogger
{
    private static readonly object _lock = new();
    /// <summary>
    /// Maps a caller-chosen key to the TickCount64 value of its last logged warning; only
    /// WarnThrottled reads or writes it.
    /// </summary>
    private static readonly ConcurrentDictionary<string, long> _warnThrottle = new();

    private const int RetentionDays = 7;
    /// <summary>
    /// The 400 MiB cap applies to the combined size of the files PruneLogs collects from the log
    /// folder and its subfolders.
    /// </summary>
    private const long MaxLogTotalBytes = 400L * 1024 * 1024;
    private static readonly TimeSpan PruneInterval = TimeSpan.FromHours(6);

    public static AppLogLevel MinLevel { get; } = ResolveMinLevel();

    public static bool Verbose => MinLevel <= AppLogLevel.Info;

    public static string? LogFilePath
    {
        get { EnsureInitialized(); return _logFilePath; }
    }

    private static string? _logFilePath;
    private static StreamWriter? _writer;
    private static Timer? _pruneTimer;
    /// <summary>
    /// Holds 1 while a timer-driven prune is running. The CompareExchange on it stops timer
    /// callbacks from overlapping when one prune takes longer than the interval.
    /// </summary>
    private static int _pruneRunning;

    public static string LogDirectory
    {
        get
        {
            // The path is recomputed and the folder created on every read; CreateDirectory does
            // nothing when the folder already exists.
            var baseDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FenlaRex", "logs");
            Directory.CreateDirectory(baseDir);
            return baseDir;
        }
    }

    /// <summary>启动时调用一次。构建配置决定日志级别，文件名保持带配置的写法。</summary>
    public static void Initialize()
    {
        lock (_lock)
        {
            // Once a writer is open, repeated calls return here, including calls from
            // EnsureInitialized.
            if (_writer != null) return;

            var dir = LogDirectory;
            // 治理上一版本的无限增长问题 (v1.0.17)。不等后台定时器：
            // 新进程启动后 6h 内看不见治理效果，占用也会逼近旧版本的 GB 级体量。
            PruneLogs(dir);
            if (_pruneTimer == null)
            {
                // The timer first fires one interval after start and then once per interval. The
                // callback runs on a thread-pool thread and does not take _lock.
                _pruneTimer = new Timer(_ =>
                {
                    if (Interlocked.CompareExchange(ref _pruneRunning, 1, 0) != 0) return;
                    try { PruneLogs(LogDirectory); }
                    catch { } // 治理失败对日志写入路径静默，绝不污染被记录的进程
                    finally { Interlocked.Exchange(ref _pruneRunning, 0); }
                }, null, PruneInterval, PruneInterval);
            }
            // The name carries the local date as yyyyMMdd. FileShare.ReadWrite lets other
            // processes open the file while this writer holds it.
            _logFilePath = Path.Combine(dir, $"app_{DateTime.Now:yyyyMMdd}.log");

            _writer = new StreamWriter(
                new FileStream(_logFilePath!, FileMode.Append, FileAccess.Write, FileShare.ReadWrite),
                Encoding.UTF8)
            { AutoFlush = false };

            // force=true writes the start line whatever MinLevel is. It goes straight to
            // WriteUnlocked, so it skips the redaction that Write applies.
            WriteUnlocked(AppLogLevel.Warn, true, $"===== 日志启动 {DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} " +
                                           $"config={BuildConfigName()} minLevel={MinLevel} PID={Environment.ProcessId} =====");
        }
    }

    public static void Info(string message)
    {
        if (MinLevel > AppLogLevel.Info) return;
        Write(AppLogLevel.Info, message);
    }

    public static void Warn(string message) =>
        Write(AppLogLevel.Warn, message);

    public static bool WarnThrottled(string key, string message, int intervalMs = 15000)
    {
        if (MinLevel > AppLogLevel.Warn) return false;
        // Example with the default 15000 ms: a warning logged at tick 1000 blocks the same key at
        // tick 10000 (9000 < 15000), but another call at tick 17000 logs again.
        var now = Environment.TickCount64;
        if (_warnThrottle.TryGetValue(key, out var last) && now - last < intervalMs)
            return false;
        _warnThrottle[key] = now;
        Warn(message);
        return true;
    }

    public static void Error(string message) =>
        Write(AppLogLevel.Error, message);

    public static void Error(string message, Exception ex)
    {
        // Builds one entry: the outer exception's type and message, then up to five inner
        // exceptions each with its own stack trace, then the outer stack trace last.
        var sb = new StringBuilder();
        sb.Append($"{message} | {ex.GetType().Name}: {ex.Message}");
        var inner = ex.InnerException;
        var depth = 0;
        while (inner != null && depth < 5)
        {
            sb.Append($"\n ---> Inner[{depth}] {inner.GetType().Name}: {inner.Message}");
            if (!string.IsNullOrEmpty(inner.StackTrace))
                sb.Append($"\n     InnerStack[{depth}]: {inner.StackTrace}");
            inner = inner.InnerException;
            depth++;
        }
        sb.Append($"\n{ex.StackTrace}");
        Write(AppLogLevel.Error, sb.ToString());
    }

    private static void Write(AppLogLevel level, string message)
    {
        if (level < MinLevel) return;

        // Initialization happens outside the lock. Initialize takes _lock itself and rechecks
        // _writer, so two threads making the first write open the file only once.
        EnsureInitialized();
        lock (_lock)
            WriteUnlocked(level, false, LogRedact.Secrets(message));
    }

    private static void EnsureInitialized()
    {
        if (_writer == null)
            Initialize();
    }

    private static void WriteUnlocked(AppLogLevel level, bool force, string message)
    {
        if (!force && level < MinLevel)
            return;

        var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}][{LevelName(level)}][T{Thread.CurrentThread.ManagedThreadId}] {message}";
        _writer?.WriteLine(line);
        // Warn and Error lines are flushed at once. Lower levels wait in the buffer because
        // AutoFlush is off, and are flushed by the next Warn line or by Shutdown.
        if (level >= AppLogLevel.Warn)
        {
            try { _writer?.Flush(); } catch { }
        }
    }

    /// <summary>
    /// 进程退出时落尾：停掉治理定时器，写结束行，flush 并释放写入器。
    /// </summary>
    public static void Shutdown()
    {
        lock (_lock)
        {
            _pruneTimer?.Dispose();
            _pruneTimer = null;
            // With no writer open, only the timer is stopped; a later write opens a new writer
            // through EnsureInitialized.
            if (_writer == null) return;
            WriteUnlocked(AppLogLevel.Warn, true,
                $"===== 日志结束 {DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} =====");
            try { _writer.Flush(); } catch { }
            _writer.Dispose();
            _writer = null;
        }
    }

    private static AppLogLevel ResolveMinLevel()
    {
        var env = Environment.GetEnvironmentVariable("IXRANIX_LOG_LEVEL");
        // An unset, blank or unrecognized value falls back to Warn.
        if (!string.IsNullOrWhiteSpace(env) && TryParseLevel(env, out var parsed))
            return parsed;
        return AppLogLevel.Warn;
    }

    private static string BuildConfigName()
    {
        return "Release";
    }

    private static string LevelName(AppLogLevel level) => level switch
    {
        AppLogLevel.Debug => "DEBUG",
        AppLogLevel.Info => "INFO",
        AppLogLevel.Warn => "WARN",
        AppLogLevel.Error => "ERROR",
        _ => "INFO"
    };

    /// <summary>只有认识 Error/Warn/Info/Debug 的关键词时才覆盖 Release 默认级别。</summary>
    private static bool TryParseLevel(string text, out AppLogLevel level)
    {
        level = AppLogLevel.Info;
        if (string.IsNullOrWhiteSpace(text)) return false;
        var trimmed = text.Trim();
        // Keywords are matched as substrings, in this order, and the first match wins:
        // "warn,error" gives Error, "information" gives Info, and "verbose" gives Debug.
        if (trimmed.Contains("error", StringComparison.OrdinalIgnoreCase) ||
            trimmed.Contains("fatal", StringComparison.OrdinalIgnoreCase))
        {
            level = AppLogLevel.Error;
            return true;
        }
        if (trimmed.Contains("warn", StringComparison.OrdinalIgnoreCase))
        {
            level = AppLogLevel.Warn;
            return true;
        }
        if (trimmed.Contains("debug", StringComparison.OrdinalIgnoreCase) ||
            trimmed.Contains("verbose", StringComparison.OrdinalIgnoreCase))
        {
            level = AppLogLevel.Debug;
            return true;
        }
        if (trimmed.Contains("info", StringComparison.OrdinalIgnoreCase))
        {
            level = AppLogLevel.Info;
            return true;
        }
        return false;
    }

    /// <summary>
    /// 保留 <see cref="RetentionDays"/> 天并封顶总量。当前活跃文件不参与治理；
    /// 其余文件超过保留期一律删除，总量仍超限时从最旧的开始删。
    /// 绝不连锁调用 <see cref="Write"/>/<see cref="Error(string)"/>/<see cref="Info"/>——
    /// 那会再次触发 <c>EnsureInitialized</c>/<c>lock(_lock)</c>。
    /// </summary>
    private static void PruneLogs(string dir)
    {
        // Files are compared with the active log by full path, ignoring case. Subfolders are
        // scanned too, so every file under the log folder is a candidate.
        var currentPath = _logFilePath;
        var candidates = new List<(string Path, long Size, DateTime LastWriteUtc)>();
        var totalBytes = 0L;

        try
        {
            foreach (var file in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
            {
                try
                {
                    var info = new FileInfo(file);
                    if (!info.Exists) continue;
                    if (string.Equals(info.FullName, currentPath, StringComparison.OrdinalIgnoreCase))
                        continue;
                    candidates.Add((info.FullName, info.Length, info.LastWriteTimeUtc));
                    totalBytes += info.Length;
                }
                catch { } // 单个文件损坏不阻断治理，继续枚举其余文件
            }
        }
        catch { } // 目录枚举失败时只处理已收集到的文件

        if (candidates.Count == 0) return;

        // Age is judged by each file's last write time in UTC, measured seven days back from now.
        var cutoff = DateTime.UtcNow.AddDays(-RetentionDays);
        var keep = new List<(string Path, long Size, DateTime LastWriteUtc)>();
        foreach (var c in candidates)
        {
            if (c.LastWriteUtc < cutoff)
            {
                // 保留期外一律删除
                if (TryDelete(c.Path)) totalBytes -= c.Size;
            }
            else keep.Add(c);
        }
        if (totalBytes <= MaxLogTotalBytes) return;

        // Example: if 500 MiB remain after the age pass, files are deleted from the oldest until
        // the total is 400 MiB or less. A file that cannot be deleted stays counted, and the loop
        // moves on to the next one.
        keep.Sort((a, b) => a.LastWriteUtc.CompareTo(b.LastWriteUtc)); // 最旧的先删
        foreach (var c in keep)
        {
            if (totalBytes <= MaxLogTotalBytes) break;
            if (TryDelete(c.Path)) totalBytes -= c.Size;
        }
    }

    private static bool TryDelete(string path)
    {
        try { File.Delete(path); return true; }
        catch { return false; } // 文件恰被写入占用时跳过，整体封顶是尽力而为
    }
}
