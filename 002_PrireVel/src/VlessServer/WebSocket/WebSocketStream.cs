using VlessServer.Reality;

namespace VlessServer.WebSocket;

/// <summary>
/// VLESS over WebSocket: the payload of the frames as a stream.
/// </summary>
public class WebSocketStream : PendingStream
{
    public void InjectRemainingData(byte[] buffer, int offset, int count) => throw new NotImplementedException("issue G");
}
