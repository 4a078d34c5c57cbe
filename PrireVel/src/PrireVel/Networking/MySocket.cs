using System.Net;
using System.Net.Sockets;
using PrireVel.Services.TunnelPools;
using PrireVel.StaticContent;

namespace PrireVel.Networking;

/// <summary>
/// Creates the outbound sockets of the tunnels. Inside a pool network scope the scope makes them;
/// otherwise they are bound to the tunnel's own network, else to the address chosen with
/// --net/--ip, else left unbound.
/// </summary>
public static class MySocket
{
    public static Socket GetSocket(Guid? tunnelId = null, AddressFamily? family = null)
        => Create(tunnelId, SocketType.Stream, ProtocolType.Tcp, family);

    public static UdpClient GetUdpClient(Guid? tunnelId, AddressFamily? family = null)
    {
        var socket = Create(tunnelId, SocketType.Dgram, ProtocolType.Udp, family);
        // A receive may start before the first send, so the socket is always bound.
        if (!socket.IsBound)
            socket.Bind(new IPEndPoint(socket.AddressFamily == AddressFamily.InterNetwork ? IPAddress.Any : IPAddress.IPv6Any, 0));
        // The client's own socket is closed, not left to the finalizer, when it is replaced.
        var udp = new UdpClient();
        udp.Client.Dispose();
        udp.Client = socket;
        return udp;
    }

    public static TcpClient GetTcpClient(Guid? tunnelId, AddressFamily? family = null)
    {
        var socket = GetSocket(tunnelId, family);
        var tcp = new TcpClient();
        tcp.Client.Dispose();
        tcp.Client = socket;
        return tcp;
    }

    private static Socket Create(Guid? tunnelId, SocketType type, ProtocolType protocol, AddressFamily? family)
    {
        if (PoolNetworkScope.Current is { } scope)
            return scope.CreateSocket(type, protocol, family);
        IPEndPoint? binding = null;
        if (tunnelId is { } id && StaticValues.tunnelsNetwork.TryGetValue(id, out var route))
            binding = route.Endpoint;
        binding ??= StaticValues.globalLocalIp;
        if (binding != null && family != null && binding.AddressFamily != family)
            binding = null;
        var socket = binding != null ? new Socket(binding.AddressFamily, type, protocol)
            : family != null ? new Socket(family.Value, type, protocol)
            : new Socket(type, protocol);
        try
        {
            if (binding != null) socket.Bind(binding);
            if (type == SocketType.Stream) socket.NoDelay = true;
            return socket;
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    }
}
