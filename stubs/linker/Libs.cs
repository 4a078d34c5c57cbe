// Stand-in for the linker P2P/VPN library (not served by any package registry): logging.
namespace linker.libs;

public enum LoggerTypes : byte
{
    DEBUG = 0,
    INFO = 1,
    WARNING = 2,
    ERROR = 3,
    FATAL = 4
}

public sealed class LoggerInfo
{
    public LoggerTypes Type { get; set; }
    public string Content { get; set; } = "";
}

public sealed class LoggerHelper
{
    public static LoggerHelper Instance { get; } = new();

    /// <summary>Receives every log entry.</summary>
    public Action<LoggerInfo>? OnLogger { get; set; }

    internal void Log(LoggerTypes type, string content) => OnLogger?.Invoke(new LoggerInfo { Type = type, Content = content });
}
