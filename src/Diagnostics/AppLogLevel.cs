namespace FenlaRex.Diagnostics;

/// <summary>日志级别（有序：Debug &lt; Info &lt; Warn &lt; Error）。</summary>
public enum AppLogLevel
{
    Debug,
    Info,
    Warn,
    Error
}
