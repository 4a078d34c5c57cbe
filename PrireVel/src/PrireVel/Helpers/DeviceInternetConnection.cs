using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using PrireVel.Models;
using PrireVel.StaticContent;

namespace PrireVel.Helpers;

/// <summary>
/// Finds the network a USB device provides (the interface of the device's name) and records it
/// for the tunnel.
/// </summary>
public static class DeviceInternetConnection
{
    /// <summary>
    /// Refreshes <c>StaticValues.tunnelsNetwork[tunnelId]</c> for the device: its interface and
    /// IPv4 address while it is up, nothing while it is not.
    /// </summary>
    public static void Get(Guid tunnelId, UsbDevice device)
    {
        var network = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n =>
            n.Name == device.Name && n.OperationalStatus == OperationalStatus.Up);
        var address = network?.GetIPProperties().UnicastAddresses
            .FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork)?.Address;
        if (address is null) StaticValues.tunnelsNetwork.TryRemove(tunnelId, out _);
        else StaticValues.tunnelsNetwork[tunnelId] = (network, new IPEndPoint(address, 0));
    }
}
