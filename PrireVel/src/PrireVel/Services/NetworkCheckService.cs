using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace PrireVel.Services;

/// <summary>
/// Lists the networks that --net/--ip can choose.
/// </summary>
public static class NetworkCheckService
{
    /// <summary>Prints every interface that is up with its IPv4 and IPv6 addresses.</summary>
    public static void CheckNetwork()
    {
        foreach (var network in NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus == OperationalStatus.Up))
        {
            var addresses = network.GetIPProperties().UnicastAddresses
                .Select(a => a.Address)
                .Where(a => a.AddressFamily is AddressFamily.InterNetwork or AddressFamily.InterNetworkV6);
            Console.WriteLine($"Network: {network.Name} ({network.NetworkInterfaceType})");
            foreach (var address in addresses)
                Console.WriteLine($"    IP: {address}");
        }
    }
}
