namespace PrireVel.Networking;

/// <summary>
/// Auto picks Https or Raw from the destination server's mode; the other two ignore it.
/// </summary>
public enum HttpTransportMode
{
    /// <summary>
    /// Choose the least surprising mode for the destination server mode.
    /// </summary>
    Auto,

    /// <summary>
    /// Always terminate the client connection with an SDK-side HTTPS listener.
    /// </summary>
    Https,

    /// <summary>
    /// Always deliver bytes through the raw/pass-through transport.
    /// </summary>
    Raw
}
