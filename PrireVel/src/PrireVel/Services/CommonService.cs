using System.Net;
using System.Net.NetworkInformation;
using System.Threading.Channels;
using Newtonsoft.Json;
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

    /// <summary>
    /// Request log records waiting for <see cref="RequestLogService"/>; the oldest are dropped
    /// when the broker stays away too long.
    /// </summary>
    internal static readonly Channel<string> RequestLogs = Channel.CreateBounded<string>(
        new BoundedChannelOptions(10000) { FullMode = BoundedChannelFullMode.DropOldest, SingleReader = true });

    /// <summary>
    /// Queues one request log record for upload: a public client (<paramref name="requestIp"/>) of
    /// a tunnel reached <paramref name="destination"/> through this machine
    /// (<paramref name="clientIp"/>, its public address). It also opens the data exchange of that
    /// client on the tunnel, which its connection's end finishes.
    /// </summary>
    public static void CreateRequestLogAndAddQueue(Guid guidId, string? clientIp, string destination, string requestIp,
        DateTime dateTime, string? token, string protocolType)
    {
        StaticValues.dataExchanges.TryAdd(guidId.ToString() + requestIp, dateTime);
        RequestLogs.Writer.TryWrite(JsonConvert.SerializeObject(new
        {
            UserDomainGuidId = guidId, ClientIp = clientIp, Destination = destination, RequestIp = requestIp,
            Date = dateTime, TokenName = token, ProtocolType = protocolType
        }));
    }
}
