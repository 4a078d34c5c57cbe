using VlessServer.Reality;

namespace VlessServer.WebSocket;

/// <summary>
/// VLESS over WebSocket: the payload of the frames as a stream, into which the VLESS header
/// parser pushes back what it read too far. The WebSocket transport that would make one is not
/// part of this program.
/// </summary>
public abstract class WebSocketStream : BufferedNetworkStream
{
    protected WebSocketStream(Stream inner) : base(inner)
    {
    }
}
