using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;

namespace PrireVel.Interfaces;

/// <summary>
/// One datagram received through a proxy egress, with the address it came from.
/// </summary>
public readonly record struct ProxyDatagram(IPEndPoint RemoteEndPoint, ReadOnlyMemory<byte> Payload)
{
    /// <summary>
    /// The Shadowsocks UDP plaintext: address type (1 IPv4, 4 IPv6), address, big-endian port,
    /// payload.
    /// </summary>
    public byte[] ToShadowsocksPacket()
    {
        var address = RemoteEndPoint.Address.IsIPv4MappedToIPv6 ? RemoteEndPoint.Address.MapToIPv4() : RemoteEndPoint.Address;
        var bytes = address.GetAddressBytes();
        var packet = new byte[1 + bytes.Length + 2 + Payload.Length];
        packet[0] = address.AddressFamily == AddressFamily.InterNetwork ? (byte)1 : (byte)4;
        bytes.CopyTo(packet, 1);
        BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(1 + bytes.Length), (ushort)RemoteEndPoint.Port);
        Payload.Span.CopyTo(packet.AsSpan(3 + bytes.Length));
        return packet;
    }
}
