using System.Net;
using System.Net.Sockets;

namespace PrireVel.Models.Tunnel.Shadowsocks;

/// <summary>
/// One Shadowsocks UDP client talking to one target.
/// </summary>
public class UdpRelaySession
{
    public IPEndPoint ClientEp { get; set; } = new(IPAddress.Any, 0);
    public string TargetHost { get; set; } = "";
    public int TargetPort { get; set; }
    public UdpClient UdpClient { get; set; } = null!;

    /// <summary>UTC time of the last datagram either way.</summary>
    public DateTime LastActivity { get; set; }
}
