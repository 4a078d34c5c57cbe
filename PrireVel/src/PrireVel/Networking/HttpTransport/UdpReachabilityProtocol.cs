using System.Security.Cryptography;

namespace Localtonet.HttpTransport;

/// <summary>
/// The probe datagram that tells whether native UDP reaches the tunnel server, which echoes it:
/// 21 bytes, "LTUP", version 1 and a random 16-byte nonce.
/// </summary>
internal static class UdpReachabilityProtocol
{
    private static ReadOnlySpan<byte> Header => [(byte)'L', (byte)'T', (byte)'U', (byte)'P', 1];

    internal static byte[] CreateRequest()
    {
        var request = new byte[21];
        Header.CopyTo(request);
        RandomNumberGenerator.Fill(request.AsSpan(Header.Length));
        return request;
    }

    internal static bool IsRequest(ReadOnlySpan<byte> datagram) => datagram.Length == 21 && datagram.StartsWith(Header);
}
