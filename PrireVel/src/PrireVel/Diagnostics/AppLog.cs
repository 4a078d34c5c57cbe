using System.Collections.Concurrent;

namespace PrireVel.Diagnostics;

/// <summary>
/// Library log. Lines go to standard error when it is redirected and to a file otherwise, so they
/// never land in the live console table.
/// </summary>
public static class AppLog
{
    private static readonly object Gate = new();
    private static readonly ConcurrentDictionary<(string, string), DateTime> lastWritten = new();

    /// <summary>The log file used while standard error is a terminal.</summary>
    public static string FilePath { get; set; } = Path.Combine(Path.GetTempPath(), "prirevel.log");

    public static void Debug(string source, string message) => Write("debug", source, message);
    public static void Information(string source, string message) => Write("info", source, message);
    public static void Warning(string source, string message) => Write("warn", source, message);
    public static void Error(string source, Exception ex, string message) => Write("error", source, $"{message} {ex.GetType().Name}: {ex.Message}");

    /// <summary>Logs at most once per key and interval.</summary>
    public static void ErrorThrottled(string source, string key, TimeSpan interval, Exception ex, string message)
    {
        var now = DateTime.UtcNow;
        var last = lastWritten.GetOrAdd((source, key), DateTime.MinValue);
        if (now - last < interval || !lastWritten.TryUpdate((source, key), now, last)) return;
        Error(source, ex, message);
    }

    private static void Write(string level, string source, string message)
    {
        var line = $"[{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss}][{level}][{source}] {message}";
        lock (Gate)
        {
            try
            {
                if (Console.IsErrorRedirected) Console.Error.WriteLine(line);
                else File.AppendAllText(FilePath, line + Environment.NewLine);
            }
            catch { }
        }
    }
}
