using System.Net;
using System.Net.NetworkInformation;
using PrireVel.StaticContent;

namespace PrireVel.Services;

/// <summary>
/// Process-wide services: outbound network selection and request logs.
/// </summary>
public static class CommonService
{
    /// <summary>
    /// Binds outbound sockets to <paramref name="ip"/> on the interface named
    /// <paramref name="netName"/>; throws <see cref="ArgumentException"/> when no interface that is
    /// up has that name and address.
    /// </summary>
    public static void SetGlobalIp(string netName, string ip)
    {
        if (!IPAddress.TryParse(ip, out var address))
            throw new ArgumentException($"--ip {ip} is not an IP address.");
        var network = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n =>
            n.Name == netName && n.OperationalStatus == OperationalStatus.Up)
            ?? throw new ArgumentException($"--net {netName}: no network with this name is up. --network lists them.");
        if (!network.GetIPProperties().UnicastAddresses.Any(a => a.Address.Equals(address)))
            throw new ArgumentException($"--ip {ip} is not an address of network {netName}. --network lists them.");
        StaticValues.globalLocalNetworkInterface = network;
        StaticValues.globalLocalIp = new IPEndPoint(address, 0);
    }

    /// <summary>Queues one request log record for upload.</summary>
    public static void CreateRequestLogAndAddQueue(Guid guidId, string? clientIp, string destination, string requestIp,
        DateTime dateTime, string? token, string protocolType) => throw new NotImplementedException("issue I");
}
