using PrireVel.Diagnostics;

namespace VlessServer.Utilities;

/// <summary>
/// Leveled log of the VLESS server, written through <see cref="AppLog"/>.
/// </summary>
public class Logger
{
    private const string Source = "VlessServer";

    public void Debug(string message) => AppLog.Debug(Source, message);
    public void Info(string message) => AppLog.Information(Source, message);
    public void Success(string message) => AppLog.Information(Source, message);
    public void Warning(string message) => AppLog.Warning(Source, message);
    public void Error(string message, Exception ex) => AppLog.Error(Source, ex, message);
}
