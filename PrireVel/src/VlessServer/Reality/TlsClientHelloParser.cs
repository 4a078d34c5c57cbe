using System.Buffers.Binary;
using System.Text;

namespace VlessServer.Reality;

/// <summary>
/// Parses one TLS record holding a ClientHello; invalid input gives IsValid false.
/// </summary>
public static class TlsClientHelloParser
{
    private const int SessionIdOffset = 39;

    public static TlsClientHelloInfo Parse(byte[] buffer, int length)
    {
        var info = new TlsClientHelloInfo();
        try
        {
            // Record header (5), then the handshake message: type 1, 24-bit length.
            if (length < 9 || buffer[0] != 0x16 || buffer[5] != 0x01) return info;
            var messageLength = 4 + (buffer[6] << 16 | buffer[7] << 8 | buffer[8]);
            if (5 + messageLength > length || messageLength < SessionIdOffset) return info;
            var message = buffer.AsSpan(5, messageLength);
            var position = 6;
            info.Random = message.Slice(position, 32).ToArray();
            position += 32;
            int sessionIdLength = message[position++];
            info.SessionId = message.Slice(position, sessionIdLength).ToArray();
            position += sessionIdLength;
            var suitesEnd = position + 2 + BinaryPrimitives.ReadUInt16BigEndian(message[position..]);
            for (position += 2; position + 2 <= suitesEnd; position += 2)
                info.CipherSuites.Add(BinaryPrimitives.ReadUInt16BigEndian(message[position..]));
            position = suitesEnd;
            position += 1 + message[position];
            var extensionsEnd = position + 2 + BinaryPrimitives.ReadUInt16BigEndian(message[position..]);
            byte[]? hybridShare = null;
            for (position += 2; position + 4 <= extensionsEnd;)
            {
                var type = BinaryPrimitives.ReadUInt16BigEndian(message[position..]);
                var data = message.Slice(position + 4, BinaryPrimitives.ReadUInt16BigEndian(message[(position + 2)..]));
                position += 4 + data.Length;
                if (type == 0x0000 && data.Length > 5 && data[2] == 0)
                    info.ServerName = Encoding.ASCII.GetString(data.Slice(5, BinaryPrimitives.ReadUInt16BigEndian(data[3..])));
                if (type != 0x0033) continue;
                for (var share = 2; share + 4 <= data.Length;)
                {
                    var group = BinaryPrimitives.ReadUInt16BigEndian(data[share..]);
                    var key = data.Slice(share + 4, BinaryPrimitives.ReadUInt16BigEndian(data[(share + 2)..]));
                    share += 4 + key.Length;
                    if (group == 0x001D && key.Length == 32) info.KeyShareX25519 = key.ToArray();
                    // X25519MLKEM768 ends with an X25519 share.
                    if (group == 0x11EC && key.Length == 1216) hybridShare = key[^32..].ToArray();
                }
            }
            info.KeyShareX25519 ??= hybridShare;
            // The REALITY AAD: the handshake message with the session id zeroed.
            info.RawBytes = message.ToArray();
            if (sessionIdLength == 32) Array.Clear(info.RawBytes, SessionIdOffset, 32);
            info.IsValid = position == extensionsEnd && extensionsEnd == messageLength;
        }
        catch (Exception ex) when (ex is ArgumentOutOfRangeException or IndexOutOfRangeException)
        {
            info.IsValid = false;
        }
        return info;
    }
}
