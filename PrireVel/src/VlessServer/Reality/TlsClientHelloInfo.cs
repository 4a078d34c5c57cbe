namespace VlessServer.Reality;

/// <summary>
/// The parts of a TLS ClientHello that REALITY authentication reads.
/// </summary>
public class TlsClientHelloInfo
{
    public bool IsValid { get; set; }
    public string? ServerName { get; set; }
    public byte[] Random { get; set; } = [];
    public byte[] SessionId { get; set; } = [];
    public List<ushort> CipherSuites { get; set; } = [];
    public byte[]? KeyShareX25519 { get; set; }

    /// <summary>The handshake message with its session id zeroed: the REALITY AAD.</summary>
    public byte[] RawBytes { get; set; } = [];
}
