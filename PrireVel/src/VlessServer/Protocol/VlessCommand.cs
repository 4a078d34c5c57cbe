namespace VlessServer.Protocol;

/// <summary>
/// VLESS request command
/// </summary>
public enum VlessCommand : byte
{
    /// <summary>
    /// TCP connection
    /// </summary>
    Tcp = 0x01,

    /// <summary>
    /// UDP connection
    /// </summary>
    Udp = 0x02,

    /// <summary>
    /// Mux.Cool multiplexing
    /// </summary>
    Mux = 0x03
}
