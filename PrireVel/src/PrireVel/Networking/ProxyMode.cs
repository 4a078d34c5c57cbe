namespace PrireVel.Networking;

/// <summary>
/// How a SOCKS5/HTTP proxy acceptor routes each accepted connection.
/// </summary>
public enum ProxyMode
{
    /// <summary>SDK connects to the destination itself and relays.</summary>
    Direct,

    /// <summary>Connected to a Jalvolor wire proxy; it forwards the client's handshake upstream.</summary>
    Explicit,

    /// <summary>Proxy taken from the environment.</summary>
    Environment
}
