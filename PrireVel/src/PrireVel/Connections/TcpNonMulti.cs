using System.Net.Sockets;
using PrireVel.Event;
using PrireVel.Models;

namespace PrireVel.Connections;

/// <summary>
/// Plain TCP tunnel: one relay connection per public client. One idle connection is kept open at
/// all times; the server hands it a public client by writing the client's IP as a line, and from
/// then on it carries that client's bytes.
/// </summary>
public sealed class TcpNonMulti : RelayAcceptor
{
    public event EventHandler<NonMultiStreamEventArgs>? _nonMultiStreamEventArgs;

    public override void Start(ClientRelayPort clientRelayPort, CancellationToken cancellationToken)
    {
        var token = UntilStopped(cancellationToken);
        _ = RelayLink.KeepAsync(clientRelayPort, nameof(TcpNonMulti), async linkToken =>
        {
            NetworkStream stream = await RelayLink.ConnectAsync(clientRelayPort, linkToken).ConfigureAwait(false);
            try
            {
                var ip = await RelayLink.ReadLineAsync(stream, linkToken).ConfigureAwait(false);
                if (ip is null)
                {
                    RelayLink.NotReady(clientRelayPort, stream);
                    throw new IOException("The relay closed the idle connection.");
                }
                _nonMultiStreamEventArgs?.Invoke(this, new NonMultiStreamEventArgs { Ip = ip, stream = stream });
            }
            catch
            {
                stream.Dispose();
                throw;
            }
        }, token);
    }
}
