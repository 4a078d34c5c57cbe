namespace PrireVel.Networking;

/// <summary>
/// Datagrams carried over a byte stream: a big-endian u16 length, then the payload.
/// </summary>
internal static class DatagramFraming
{
    /// <summary>Reads one datagram; null at a clean end of stream.</summary>
    internal static Task<byte[]?> ReadAsync(Stream stream, CancellationToken token) => throw new NotImplementedException("issue F");

    internal static Task WriteAsync(Stream stream, byte[] payload, CancellationToken token) => throw new NotImplementedException("issue F");
}
