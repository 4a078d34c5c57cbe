using System.Collections.Concurrent;
using Jalvolor.Vpn.Shared;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PrireVel.Diagnostics;
using PrireVel.Enums;
using PrireVel.Models;
using PrireVel.Networking;
using PrireVel.Services;
using PrireVel.Services.StickRequest;
using PrireVel.Services.TunnelPools;
using PrireVel.StaticContent;
using PrireVel.Tunnels;
using PrireVel.VPN;
using PrireVel.Workers;

namespace PrireVel;

/// <summary>
/// The client session: finds the server through the API at TUNNEL_API_URL, signs in over the
/// control connection, runs what the server sends and reconnects with the same token when the
/// link drops.
/// </summary>
public class LocaltonetClient
{
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(5);
    private readonly CancellationTokenSource stopping = new();
    private readonly ConcurrentDictionary<Guid, CancellationTokenSource> tunnels = new();
    private TunnelBackendSession? pools;

    public static ConnectionStatus ConnectionStatus { get; private set; } = ConnectionStatus.NotStarted;

    /// <summary>The signed-in token; the acceptors name it in their hello to the relay.</summary>
    internal static string AuthToken { get; private set; } = "";

    /// <summary>Starts the session in the background and returns at once.</summary>
    public void StartLocaltonet(string authToken)
    {
        AuthToken = authToken;
        var api = Environment.GetEnvironmentVariable("TUNNEL_API_URL");
        if (!Uri.TryCreate(api, UriKind.Absolute, out var apiUri))
        {
            ConnectionStatus = ConnectionStatus.Disconnected;
            Console.Error.WriteLine("TUNNEL_API_URL is not set to the server's API address; not connecting.");
            return;
        }
        ConnectionStatus = ConnectionStatus.Connecting;
        // A VPN re-establishes its peer connections over the new network.
        System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged += (_, _) => VpnFactory.NotifyNetworkChanged();
        _ = Task.Run(() => RunAsync(apiUri, stopping.Token));
    }

    /// <summary>Ends the session and every tunnel.</summary>
    public void Stop()
    {
        stopping.Cancel();
        StopTunnels();
        SocketClientToWeb.Client?.Stop();
        SocketClientToWeb.Client = null;
        ConnectionStatus = ConnectionStatus.Disconnected;
    }

    private async Task RunAsync(Uri api, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                var host = await DiscoverAsync(api, token).ConfigureAwait(false);
                var socketUri = new UriBuilder(api.Scheme == Uri.UriSchemeHttps ? "wss" : "ws", host, api.Port, "socket").Uri;
                var client = new SocketClient(socketUri, HandleAsync);
                if (client.Start(AuthToken))
                {
                    SocketClientToWeb.Client = client;
                    await client.Completion.ConfigureAwait(false);
                    SocketClientToWeb.Client = null;
                    client.Stop();
                }
            }
            catch (Exception ex) when (!token.IsCancellationRequested)
            {
                AppLog.Warning("LocaltonetClient", "Server unreachable: " + ex.Message);
            }
            if (token.IsCancellationRequested) return;
            // The server forgets a dropped session's tunnels and sends them again after sign-in.
            StopTunnels();
            ConnectionStatus = ConnectionStatus.Reconnecting;
            try { await Task.Delay(RetryDelay, token).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }
        }
    }

    private static async Task<string> DiscoverAsync(Uri api, CancellationToken token)
    {
        using var http = OutboundProxy.CreateHttpClient();
        var request = HttpTransportDiscoveryParser.RequestUri(new Uri(api, "getsocketservers").ToString());
        using var response = await http.GetAsync(request, token).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        var hosts = HttpTransportDiscoveryParser.Parse(await response.Content.ReadAsStringAsync(token).ConfigureAwait(false),
            request, response.RequestMessage?.RequestUri);
        return hosts.FirstOrDefault() ?? throw new InvalidOperationException("The server list is empty.");
    }

    private async Task HandleAsync(MetaData message)
    {
        try
        {
            switch (message.Method)
            {
                case "UserInfo":
                    var user = JsonConvert.DeserializeObject<UserInfo>(message.Data)!;
                    StaticValues.userInfoStatic = user;
                    StaticValues.needUpdate = user.NeedUpdate;
                    StaticValues.ipAddress = user.IpAddress;
                    if (!string.IsNullOrEmpty(user.RequestLogBroker))
                        RequestLogService.Instance.StartBackPlane(user.RequestLogBroker);
                    ConnectionStatus = ConnectionStatus.Connected;
                    OpenPoolSession(user.ServerCapabilities);
                    break;
                case "AuthFailed":
                    Stop();
                    Console.Error.WriteLine(JObject.Parse(message.Data).Value<string>("Message"));
                    Environment.Exit(1);
                    break;
                case "StartTunnel":
                    StartTunnel(JsonConvert.DeserializeObject<ClientRelayPort>(message.Data)!);
                    break;
                case "StopTunnel":
                    StopTunnel(JObject.Parse(message.Data).Value<string>("UserDomainGuidId") is { } id ? Guid.Parse(id) : Guid.Empty);
                    break;
                case "StartVpn":
                    await VpnFactory.CreateVpnAsync(JsonConvert.DeserializeObject<VpnConfig>(message.Data)!).ConfigureAwait(false);
                    break;
                case "StopVpn":
                    await VpnFactory.StopVpnAsync().ConfigureAwait(false);
                    break;
                case "UpdateVpnTuntap":
                    await VpnFactory.TunTapSettingsAsync(JsonConvert.DeserializeObject<VpnTuntap>(message.Data)!).ConfigureAwait(false);
                    break;
                case "AddFirewallRule":
                    VpnFactory.AddFirewallRule(JsonConvert.DeserializeObject<VpnFirewallRule>(message.Data)!);
                    break;
                case "RemoveFirewallRule":
                    VpnFactory.RemoveFirewallRule(JObject.Parse(message.Data).Value<string>("Id") ?? "");
                    break;
                case "PoolCommand":
                    _ = Task.Run(() => RunPoolCommandAsync(JObject.Parse(message.Data)));
                    break;
                case "RotateIp":
                    _ = Task.Run(() => RotateIpAsync(JObject.Parse(message.Data)));
                    break;
                default:
                    AppLog.Warning("LocaltonetClient", "Unknown message from the server: " + message.Method);
                    break;
            }
        }
        catch (Exception ex)
        {
            AppLog.Error("LocaltonetClient", ex, message.Method + " failed.");
        }
    }

    private void StartTunnel(ClientRelayPort tunnel)
    {
        StopTunnel(tunnel.UserDomainGuidId);
        var lifetime = CancellationTokenSource.CreateLinkedTokenSource(stopping.Token);
        tunnels[tunnel.UserDomainGuidId] = lifetime;
        tunnel.StartedTime = DateTime.Now;
        tunnel.TunnelStatus = "";
        StaticValues.sessionStatus.UserTunnel[tunnel.UserDomainGuidId] = tunnel;
        _ = Task.Run(async () =>
        {
            try
            {
                await TunnelRunner.StartAsync(tunnel, lifetime.Token).ConfigureAwait(false);
                tunnel.TunnelStatus = "Online";
            }
            catch (Exception ex) when (!lifetime.IsCancellationRequested)
            {
                // Status text is console markup, so brackets in the message are escaped. The root
                // cause follows a wrapping error's message, e.g. a proxy's refusal of UDP.
                var reason = ex.InnerException is null ? ex.Message : ex.Message + " " + ex.GetBaseException().Message;
                tunnel.TunnelStatus = "Failed: " + reason.Replace("[", "[[").Replace("]", "]]");
                AppLog.Error("LocaltonetClient", ex, $"Tunnel {tunnel.UserDomainGuidId} did not start.");
            }
            ReportStatus(tunnel);
        });
    }

    private void StopTunnel(Guid id)
    {
        if (tunnels.TryRemove(id, out var lifetime))
        {
            lifetime.Cancel();
            lifetime.Dispose();
        }
        if (StaticValues.sessionStatus.UserTunnel.TryRemove(id, out var tunnel))
        {
            tunnel.TunnelStatus = "Stopped";
            ReportStatus(tunnel);
        }
    }

    private void StopTunnels()
    {
        foreach (var id in tunnels.Keys)
            StopTunnel(id);
    }

    private static void ReportStatus(ClientRelayPort tunnel)
    {
        try
        {
            SocketClientToWeb.Send("TunnelStatus", JsonConvert.SerializeObject(new { tunnel.UserDomainGuidId, tunnel.TunnelStatus }));
        }
        catch (Exception)
        {
            // No live connection: the server sends the tunnels again after the next sign-in.
        }
    }

    private void OpenPoolSession(string[]? capabilities)
    {
        pools?.Dispose();
        pools = new TunnelBackendSession(stopping.Token);
        if (!pools.Negotiate(capabilities)) return;
        SocketClientToWeb.Send("PoolSession", JsonConvert.SerializeObject(new { pools.SessionId, RuntimeProtocols = pools.RuntimeProtocols }));
    }

    private async Task RunPoolCommandAsync(JObject command)
    {
        var id = command.Value<string>("Id");
        object result;
        try
        {
            var session = pools ?? throw new TunnelBackendException("backend-not-negotiated", "No pool session.");
            var status = await session.ExecuteAsync(command.Value<string>("Process") ?? "",
                Convert.FromBase64String(command.Value<string>("Body") ?? "")).ConfigureAwait(false);
            result = new { Id = id, Status = status };
        }
        catch (TunnelBackendException ex)
        {
            result = new { Id = id, ErrorCode = ex.Code, ErrorMessage = ex.Message };
        }
        SocketClientToWeb.Send("PoolCommandResult", JsonConvert.SerializeObject(result));
    }

    private static async Task RotateIpAsync(JObject command)
    {
        string? error = null;
        try
        {
            using var modem = new AtCommandExecutor();
            await modem.ConnectAsync(command.Value<string>("PortName") ?? "", command.Value<int?>("BaudRate") ?? 115200).ConfigureAwait(false);
            await modem.RotateIPAsync(command["Steps"]?.ToObject<List<UsbDeviceHttpStep>>() ?? []).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            error = ex.Message;
        }
        SocketClientToWeb.Send("RotateIpResult", JsonConvert.SerializeObject(new { Ok = error == null, Error = error }));
    }
}
