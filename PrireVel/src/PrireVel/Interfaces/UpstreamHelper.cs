using System.Net;
using System.Net.Sockets;
using PrireVel.Models;
using PrireVel.Networking;

namespace PrireVel.Interfaces;

/// <summary>
/// Makes the upstream proxy a tunnel forwards its traffic through: the proxy of the tunnel's
/// CascadeUrl, spoken to as SOCKS5 or HTTP CONNECT by its scheme.
/// </summary>
public static class UpstreamHelper
{
    public static IUpstreamProxy CreateUpstream(ClientRelayPort clientRelayPort, object? options = null) =>
        new ProxyUpstream(clientRelayPort.UserDomainGuidId, clientRelayPort.Cascade
            ?? throw new InvalidOperationException("The tunnel's upstream is enabled, but its CascadeUrl names no upstream proxy."));

    private sealed class ProxyUpstream(Guid tunnelId, ProxyOptions proxy) : IUpstreamProxy
    {
        private readonly CancellationTokenSource lifetime = new();

        public async Task<NetworkStream> ConnectAsync(IPAddress? destIp, string? destDomain, ushort destPort, CancellationToken ct)
        {
            var stream = await ProxyConnector.ConnectAsync(MySocket.GetSocket(tunnelId), proxy,
                destDomain ?? destIp!.ToString(), destPort, ct, "tunnel upstream").ConfigureAwait(false);
            if (stream is NetworkStream network) return network;
            // A TLS connection to an https proxy is handed over as a plain local socket.
            var consumer = MySocket.GetSocket();
            try
            {
                await ProxySocketBridge.AttachAsync(consumer, stream, lifetime.Token).ConfigureAwait(false);
                return new NetworkStream(consumer, ownsSocket: true);
            }
            catch
            {
                consumer.Dispose();
                await stream.DisposeAsync().ConfigureAwait(false);
                throw;
            }
        }

        /// <summary>
        /// SOCKS5 UDP ASSOCIATE: the proxy's relay endpoint, which takes datagrams with the SOCKS5
        /// UDP header, and the control connection that keeps the association open.
        /// </summary>
        public async Task<(IPEndPoint Endpoint, IDisposable Token)> CreateUdpAssociateAsync(CancellationToken ct)
        {
            if (!proxy.SupportsUdp) throw new NotSupportedException("UDP needs a SOCKS5 upstream proxy.");
            var socket = MySocket.GetSocket(tunnelId);
            try
            {
                await socket.ConnectAsync(proxy.Host, proxy.Port, ct).ConfigureAwait(false);
                var control = new NetworkStream(socket, ownsSocket: true);
                await ProxyConnector.AuthenticateSocksAsync(control, proxy, ct).ConfigureAwait(false);
                var relay = await ProxyConnector.SocksCommandAsync(control, 3, "0.0.0.0", 0, ct).ConfigureAwait(false);
                var address = IPAddress.TryParse(relay.Host, out var parsed) ? parsed
                    : (await Dns.GetHostAddressesAsync(relay.Host, ct).ConfigureAwait(false)).First();
                // An unspecified relay address is the proxy's own.
                if (address.Equals(IPAddress.Any) || address.Equals(IPAddress.IPv6Any))
                    address = ((IPEndPoint)socket.RemoteEndPoint!).Address;
                if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
                return (new IPEndPoint(address, relay.Port), control);
            }
            catch
            {
                socket.Dispose();
                throw;
            }
        }

        public ValueTask DisposeAsync()
        {
            lifetime.Cancel();
            lifetime.Dispose();
            return ValueTask.CompletedTask;
        }
    }
}
