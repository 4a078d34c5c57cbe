using System.Buffers.Binary;

namespace PrireVel.Networking;

/// <summary>
/// Datagrams carried over a byte stream: a big-endian u16 length, then the payload.
/// </summary>
internal static class DatagramFraming
{
    /// <summary>Reads one datagram; null at a clean end of stream, which may not fall inside a frame.</summary>
    internal static async Task<byte[]?> ReadAsync(Stream stream, CancellationToken token)
    {
        var header = new byte[2];
        var read = await stream.ReadAtLeastAsync(header, header.Length, throwOnEndOfStream: false, token).ConfigureAwait(false);
        if (read == 0) return null;
        if (read < header.Length) throw new EndOfStreamException("The stream ended inside a datagram frame.");
        var payload = new byte[BinaryPrimitives.ReadUInt16BigEndian(header)];
        await stream.ReadExactlyAsync(payload, token).ConfigureAwait(false);
        return payload;
    }

    /// <summary>Writes one frame in one write, then flushes.</summary>
    internal static async Task WriteAsync(Stream stream, byte[] payload, CancellationToken token)
    {
        var frame = new byte[2 + payload.Length];
        BinaryPrimitives.WriteUInt16BigEndian(frame, (ushort)payload.Length);
        payload.CopyTo(frame, 2);
        await stream.WriteAsync(frame, token).ConfigureAwait(false);
        await stream.FlushAsync(token).ConfigureAwait(false);
    }
}
