using System.Net;
using PrireVel.Networking;
using PrireVel.Services;
using PrireVel.StaticContent;

namespace PrireVel.Tests;

/// <summary>
/// Where outbound sockets are bound: the tunnel's own network first, then the address chosen with
/// --net/--ip.
/// </summary>
public class OutboundSocketTests : IDisposable
{
    public void Dispose()
    {
        StaticValues.globalLocalIp = null;
        StaticValues.globalLocalNetworkInterface = null;
        StaticValues.tunnelsNetwork.Clear();
    }

    [Fact]
    public void Sockets_bind_to_the_tunnel_network_else_to_the_chosen_address()
    {
        using (var unbound = MySocket.GetSocket())
            Assert.False(unbound.IsBound);

        CommonService.SetGlobalIp("lo", "127.0.0.1");
        Assert.Equal("lo", StaticValues.globalLocalNetworkInterface?.Name);
        using (var socket = MySocket.GetSocket(Guid.NewGuid()))
            Assert.Equal(IPAddress.Loopback, ((IPEndPoint)socket.LocalEndPoint!).Address);

        var tunnel = Guid.NewGuid();
        StaticValues.tunnelsNetwork[tunnel] = (null, new IPEndPoint(IPAddress.Parse("127.0.0.2"), 0));
        using (var udp = MySocket.GetUdpClient(tunnel))
            Assert.Equal(IPAddress.Parse("127.0.0.2"), ((IPEndPoint)udp.Client.LocalEndPoint!).Address);
    }
}
