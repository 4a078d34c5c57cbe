using System.Collections.Concurrent;
using System.Net;
using System.Net.NetworkInformation;
using PrireVel.Models;

namespace PrireVel.StaticContent;

/// <summary>
/// Process-wide state shared by the console, the control connection and the tunnels.
/// </summary>
public static class StaticValues
{
    /// <summary>Client version, sent to the server at sign-in and shown in the caption.</summary>
    public static string version = typeof(StaticValues).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>The server reports a newer client version.</summary>
    public static bool needUpdate;

    /// <summary>The process runs elevated (needed by the VPN adapter).</summary>
    public static bool IsAdmin { get; set; }

    /// <summary>Tunnels go out through USB modems; read once when the console table is built.</summary>
    public static bool isUsbDeviceMode;

    /// <summary>The signed-in token, after the server's UserInfo.</summary>
    public static UserInfo? userInfoStatic;

    /// <summary>Running tunnels.</summary>
    public static SessionStatus sessionStatus = new();

    /// <summary>Interface chosen with --net/--ip.</summary>
    public static NetworkInterface? globalLocalNetworkInterface;

    /// <summary>Address chosen with --net/--ip; outbound sockets bind to it.</summary>
    public static IPEndPoint? globalLocalIp;

    /// <summary>Raised once the VPN services are built.</summary>
    public static event EventHandler? vpnActive;

    /// <summary>Enables debug logging of relayed connections.</summary>
    public static bool IsTelemetryEnabled;

    /// <summary>This machine's public address as the server sees it.</summary>
    public static string? ipAddress;

    /// <summary>Access rules per "{tunnel id}-{allow}" key.</summary>
    public static ConcurrentDictionary<string, List<IPNetwork2>> accessControlListDic = new();

    /// <summary>Per-tunnel network binding (device or --net/--ip of the tunnel).</summary>
    public static ConcurrentDictionary<Guid, (NetworkInterface? Interface, IPEndPoint? Endpoint)> tunnelsNetwork = new();

    /// <summary>
    /// Open data exchanges, keyed by tunnel id text followed by the public client's IP, with the
    /// time the first request log of the exchange was made.
    /// </summary>
    public static ConcurrentDictionary<string, DateTime> dataExchanges = new();

    public static void VpnActive() => vpnActive?.Invoke(null, EventArgs.Empty);

    /// <summary>Ends the data exchange of one public client of one tunnel.</summary>
    public static void FinishDataExhange(string key) => dataExchanges.TryRemove(key, out _);
}
