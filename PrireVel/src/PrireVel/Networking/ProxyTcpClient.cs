/*
 * Adapts a socket to RabbitMQ.Client's ITcpClient so broker connections go through OutboundProxy;
 * ConnectAsync ignores the given address and passes the host name from construction with the
 * requested port.
 */
using System.Net;
using System.Net.Sockets;
using RabbitMQ.Client;

namespace PrireVel.Networking;

internal sealed class ProxyTcpClient : ITcpClient
{
    private readonly string host;
    public ProxyTcpClient(string host)
    {
        this.host = host;
        Client = MySocket.GetSocket();
    }
    public Socket Client { get; }
    public bool Connected => Client.Connected;
    public TimeSpan ReceiveTimeout { get => TimeSpan.FromMilliseconds(Client.ReceiveTimeout); set => Client.ReceiveTimeout = (int)value.TotalMilliseconds; }
    public Task ConnectAsync(IPAddress address, int port, CancellationToken cancellationToken)
        => OutboundProxy.ConnectSocketAsync(Client, host, port, cancellationToken);
    /// <summary>
    /// The stream does not own the socket; Close and Dispose both dispose it.
    /// </summary>
    public NetworkStream GetStream() => new(Client, ownsSocket: false);
    public void Close() => Client.Dispose();
    public void Dispose() => Client.Dispose();
}
