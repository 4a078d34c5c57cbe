namespace VlessServer.Reality;

/// <summary>
/// Parses one TLS record holding a ClientHello; invalid input gives IsValid false.
/// </summary>
public static class TlsClientHelloParser
{
    public static TlsClientHelloInfo Parse(byte[] buffer, int length) => throw new NotImplementedException("issue G");
}
