namespace PrireVel.Networking;

public static partial class ProxyDiagnostics
{
    /// <summary>
    /// Host text that is safe to log: control characters and whitespace are dropped and the
    /// length is capped at a DNS name's 253 characters.
    /// </summary>
    internal static string SanitizeHost(string host)
    {
        var text = new string(host.Where(c => !char.IsControl(c) && !char.IsWhiteSpace(c)).ToArray());
        return text.Length > 253 ? text[..253] : text;
    }

    /// <summary>Logs a failure as the message followed by the error's safe description.</summary>
    internal static void Exception(string message, Exception error)
    {
        if (Enabled) Write($"{message}: {Error(error)}");
    }
}
