namespace Localtonet.HttpTransport;

/// <summary>
/// The probe datagram that tells whether native UDP reaches the tunnel server, which echoes it.
/// </summary>
internal static class UdpReachabilityProtocol
{
    internal static byte[] CreateRequest() => throw new NotImplementedException("issue F");

    internal static bool IsRequest(ReadOnlySpan<byte> datagram) => throw new NotImplementedException("issue F");
}
