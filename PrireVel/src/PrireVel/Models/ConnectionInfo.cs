using System.Net;
using System.Net.Sockets;

namespace PrireVel.Models;

/// <summary>
/// The tunnel server endpoint that a tunnel's acceptor and datagram legs dial.
/// </summary>
public class ConnectionInfo
{
    public string Host { get; set; } = "";

    /// <summary>TCP relay port, also the UDP datagram port.</summary>
    public int Port { get; set; }

    public int KcpPort { get; set; }
    public int QuicPort { get; set; }
    public string? KcpHostOverride { get; set; }
    public string? QuicHostOverride { get; set; }

    /// <summary>Local bridge that stands for the server's UDP port, when datagrams are bridged.</summary>
    public IPEndPoint? UdpProxyEndPoint { get; set; }

    public bool DisableDatagramTransports { get; set; }
    public AddressFamily? AddressFamily { get; set; }
}
