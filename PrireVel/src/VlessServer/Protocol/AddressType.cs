using System.Security.Cryptography;

namespace VlessServer.Protocol;

/// <summary>
/// Address types supported by VLESS to define how host information is encoded in the request.
/// </summary>
/// <remarks>
/// - Mux  (0x00) - Multiplexing connection
/// - IPv4 (0x01) - 4 byte IPv4 address
/// - Domain (0x02) - Variable-length domain name (max 255 bytes, length-prefixed)
/// - IPv6 (0x03) - 16 byte IPv6 address
/// </remarks>
public enum AddressType : byte
{
    /// <summary>
    /// Mux.Cool multiplexing
    /// </summary>
    Mux = 0x00,

    /// <summary>
    /// IPv4 address
    /// </summary>
    IPv4 = 0x01,

    /// <summary>
    /// Domain name
    /// </summary>
    Domain = 0x02,

    /// <summary>
    /// IPv6 address
    /// </summary>
    IPv6 = 0x03
}
