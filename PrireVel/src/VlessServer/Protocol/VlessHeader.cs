/*
 * Parses a VLESS request header from a client stream and builds the two-byte response header.
 * ParseAsync reads into a pooled buffer only as far as the header's own length fields require,
 * validating version, command and address type along the way. ParseFromBuffer then decodes the
 * fields from that buffer. For BufferedNetworkStream and WebSocketStream, reads may run past the
 * header, and the surplus is handed back through InjectRemainingData. Other streams are read
 * exactly to each required length, so nothing is over-read.
 */
using System.Buffers;
using System.Net;
using System.Text;
using VlessServer.Reality;

using VlessServer.WebSocket;
namespace VlessServer.Protocol;

public class VlessRequestHeader
{

    public byte Version { get; private set; }

    public Guid UserId { get; private set; }

    public byte AdditionalInfoLength { get; private set; }

    public VlessCommand Command { get; private set; }

    public ushort Port { get; private set; }

    public string Flow { get; private set; } = string.Empty;

    public string Address { get; private set; } = string.Empty;

    public AddressType AddressType { get; private set; }

    /// <summary>
    /// Version (1) + UUID (16) + add-on length (1) + command (1) = 19, the size of a Mux header
    /// with no add-ons.
    /// </summary>
    public const int MinimumHeaderSize = 19;

    /// <summary>
    /// The layout is: version at 0, UUID at 1–16, add-on length L at 17, command at 18+L, port at
    /// 19+L, address type at 21+L, address from 22+L. With L = 0 and IPv4, the header spans 26
    /// bytes.
    /// </summary>
    public static async Task<VlessRequestHeader> ParseAsync(Stream stream, CancellationToken cancellationToken = default)
    {
        var canPushBack = stream is BufferedNetworkStream || stream is WebSocketStream;
        // The largest header is 18 + 255 + 4 + 1 + 255 = 533 bytes, so reading up to 4096 − rawLen
        // never overruns this buffer.
        var rawBuffer = ArrayPool<byte>.Shared.Rent(4096);
        var rawLen = 0;

        try
        {
            await EnsureAsync(18);
            if (rawBuffer[0] != 0x00)
                throw new InvalidOperationException($"Unsupported VLESS version: {rawBuffer[0]}");

            var commandOffset = 18 + rawBuffer[17];
            await EnsureAsync(commandOffset + 1);
            var cmd = (VlessCommand)rawBuffer[commandOffset];
            // Mux carries no port or address, so nothing past the command byte is required.
            if (cmd != VlessCommand.Mux)
            {
                if (cmd != VlessCommand.Tcp && cmd != VlessCommand.Udp)
                    throw new InvalidOperationException($"Unknown VLESS command: {(byte)cmd}");

                var addrOff = commandOffset + 4;
                await EnsureAsync(addrOff);
                var atyp = (AddressType)rawBuffer[addrOff - 1];
                switch (atyp)
                {
                    case AddressType.IPv4: await EnsureAsync(addrOff + 4); break;
                    case AddressType.IPv6: await EnsureAsync(addrOff + 16); break;
                    // The domain length byte must be present before the number of name bytes it
                    // announces can be required.
                    case AddressType.Domain: await EnsureAsync(addrOff + 1); await EnsureAsync(addrOff + 1 + rawBuffer[addrOff]); break;
                    default: throw new InvalidOperationException($"Unknown address type: {rawBuffer[addrOff - 1]}");
                }
            }

            return ParseFromBuffer(rawBuffer, rawLen, stream);
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(rawBuffer);
        }

        // Pushback-capable streams ask for as much as fits; others ask only for the missing bytes.
        // A zero-byte read means the peer closed mid-header.
        async ValueTask EnsureAsync(int required)
        {
            while (rawLen < required)
            {
                var toRead = canPushBack ? (4096 - rawLen) : (required - rawLen);
                var n = await stream.ReadAsync(rawBuffer.AsMemory(rawLen, toRead), cancellationToken).ConfigureAwait(false);
                if (n == 0)
                    throw new System.IO.EndOfStreamException("Connection closed while reading VLESS header");
                rawLen += n;
            }
        }
    }

    /// <summary>
    /// Assumes ParseAsync has already buffered every byte the header needs. The length checks here
    /// guard the same bounds again and throw EndOfStreamException when data is short.
    /// </summary>
    private static VlessRequestHeader ParseFromBuffer(byte[] raw, int rawLen, Stream stream)
    {
        var header = new VlessRequestHeader();
        var pos = 0;

        header.Version = raw[pos++];
        if (header.Version != 0x00)
            throw new InvalidOperationException($"Unsupported VLESS version: {header.Version}");

        if (pos + 16 > rawLen)
            throw new System.IO.EndOfStreamException("Header too short for UUID");

        var uuidBytes = new byte[16];
        Array.Copy(raw, pos, uuidBytes, 0, 16);
        pos += 16;
        // Guid(byte[]) reads the first three groups little-endian, while VLESS sends the UUID in
        // network order. Reversing those 4-, 2- and 2-byte groups makes UserId print as the
        // textual UUID.
        Array.Reverse(uuidBytes, 0, 4);
        Array.Reverse(uuidBytes, 4, 2);
        Array.Reverse(uuidBytes, 6, 2);
        header.UserId = new Guid(uuidBytes);

        header.AdditionalInfoLength = raw[pos++];
        // Add-ons are decoded as protobuf wire format: tag = field << 3 | wire type. For example,
        // tag 0x0A is field 1 with wire type 2, followed by a varint length (0x10 = 16) and that
        // many UTF-8 bytes for Flow.
        if (header.AdditionalInfoLength > 0)
        {
            if (pos + header.AdditionalInfoLength > rawLen)
                throw new System.IO.EndOfStreamException("Header too short for addon data");
            var end = pos + header.AdditionalInfoLength;
            var p = pos;
            while (p < end)
            {
                var tag = raw[p++];
                var fieldNum = tag >> 3;
                var wireType = tag & 0x07;
                if (wireType == 2)
                {
                    var len = 0;
                    var shift = 0;
                    while (p < end)
                    {
                        var b = raw[p++];
                        // Each varint byte contributes its low 7 bits, and a set high bit means
                        // another byte follows.
                        len |= (b & 0x7F) << shift;
                        if ((b & 0x80) == 0) break;
                        shift += 7;
                    }
                    // Flow is set only if its bytes fit inside the add-on block. Any other wire
                    // type stops decoding, yet pos still skips the full add-on length below.
                    if (fieldNum == 1 && p + len <= end)
                        header.Flow = System.Text.Encoding.UTF8.GetString(raw, p, len);
                    p += len;
                }
                else if (wireType == 0)
                {
                    while (p < end && (raw[p++] & 0x80) != 0) ;
                }
                else
                {
                    break;
                }
            }
            pos += header.AdditionalInfoLength;
        }

        // The command byte itself is not range-checked here; ParseAsync has already rejected
        // unknown values.
        header.Command = (VlessCommand)raw[pos++];

        if (header.Command == VlessCommand.Mux)
        {
            header.Port = 0;
            header.AddressType = AddressType.Mux;
            header.Address = "mux";
            // Mux returns port 0 and the address "mux", and any bytes read past the command go
            // back to the stream as payload.
            if (pos < rawLen)
                PushBackRemainingData(stream, raw, pos, rawLen - pos);
            return header;
        }

        if (pos + 2 > rawLen)
            throw new System.IO.EndOfStreamException("Header too short for port");
        // Big-endian: bytes 01 BB give port 443.
        header.Port = (ushort)((raw[pos] << 8) | raw[pos + 1]);
        pos += 2;

        header.AddressType = (AddressType)raw[pos++];
        switch (header.AddressType)
        {
            case AddressType.IPv4:
                if (pos + 4 > rawLen)
                    throw new System.IO.EndOfStreamException("Header too short for IPv4");
                header.Address = $"{raw[pos]}.{raw[pos+1]}.{raw[pos+2]}.{raw[pos+3]}";
                pos += 4;
                break;
            case AddressType.Domain:
                if (pos + 1 > rawLen)
                    throw new System.IO.EndOfStreamException("Header too short for domain length");
                var domainLen = raw[pos++];
                if (pos + domainLen > rawLen)
                    throw new System.IO.EndOfStreamException("Header too short for domain");
                header.Address = Encoding.UTF8.GetString(raw, pos, domainLen);
                pos += domainLen;
                break;
            case AddressType.IPv6:
                if (pos + 16 > rawLen)
                    throw new System.IO.EndOfStreamException("Header too short for IPv6");
                var ip6 = new byte[16];
                Array.Copy(raw, pos, ip6, 0, 16);
                header.Address = new IPAddress(ip6).ToString();
                pos += 16;
                break;
            default:
                throw new InvalidOperationException($"Unknown address type: {(byte)header.AddressType} at offset {pos - 1}");
        }

        if (header.Flow == "xtls-rprx-vision")
        {
            if (pos < rawLen)
                PushBackRemainingData(stream, raw, pos, rawLen - pos);
            return header;
        }

        // Bytes read past the address belong to the payload and are returned to the stream for the
        // next reader.
        if (pos < rawLen)
            PushBackRemainingData(stream, raw, pos, rawLen - pos);

        return header;
    }

    /// <summary>
    /// Only WebSocketStream and BufferedNetworkStream can take bytes back. ParseAsync never
    /// over-reads other stream types, so nothing is lost for them.
    /// </summary>
    private static void PushBackRemainingData(Stream stream, byte[] buffer, int offset, int count)
    {
        if (count <= 0) return;
        if (stream is WebSocketStream ws)
            ws.InjectRemainingData(buffer, offset, count);
        else if (stream is BufferedNetworkStream bns)
            bns.InjectRemainingData(buffer, offset, count);
    }
    /// <summary>
    /// UserId and Flow are left out of this text.
    /// </summary>
    public override string ToString()
    {
        return $"VLESS {{ Command: {Command}, Address: {Address}:{Port}, Type: {AddressType} }}";
    }
}

public class VlessResponseHeader
{
    public byte Version { get; set; }

    public byte AdditionalInfoLength { get; set; }

    /// <summary>
    /// Serialises to exactly two bytes: version, then add-on length.
    /// </summary>
    public byte[] ToBytes()
    {
        return [Version, AdditionalInfoLength];
    }

    /// <summary>
    /// Yields the bytes 00 00: version 0 with no add-ons.
    /// </summary>
    public static VlessResponseHeader CreateSuccess()
    {
        return new VlessResponseHeader
        {
            Version = 0x00,
            AdditionalInfoLength = 0x00
        };
    }
}
