using System.Net.Sockets;
using Org.BouncyCastle.Tls;

namespace VlessServer.Reality;

/// <summary>
/// Base of the stream skeletons below until their issue fills them.
/// </summary>
public abstract class PendingStream : Stream
{
    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => true;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public override void Flush() { }
    public override int Read(byte[] buffer, int offset, int count) => throw new NotImplementedException("issue G");
    public override void Write(byte[] buffer, int offset, int count) => throw new NotImplementedException("issue G");
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
}

/// <summary>
/// Replays bytes already read from <c>inner</c>, then reads on from it; never disposes it.
/// </summary>
public class PrefixedStream : PendingStream
{
    public PrefixedStream(Stream inner, byte[] prefix, int offset, int count) => throw new NotImplementedException("issue G");

    /// <summary>Drops writes while set.</summary>
    public bool SuppressWrites { get; set; }
}

/// <summary>
/// Application data of a BouncyCastle TLS server connection as a stream.
/// </summary>
public class BouncyCastleTlsStream : PendingStream
{
    public BouncyCastleTlsStream(TlsServerProtocol protocol, NetworkStream raw, PrefixedStream transport) => throw new NotImplementedException("issue G");

    public Stream TransportStream => throw new NotImplementedException("issue G");
    public Task WaitForVisionAsync() => throw new NotImplementedException("issue G");
    public byte[]? GetFailedRecordBytes() => throw new NotImplementedException("issue G");
}

/// <summary>
/// A stream that bytes read too far can be pushed back into.
/// </summary>
public class BufferedNetworkStream : PendingStream
{
    public BufferedNetworkStream(Stream inner) => throw new NotImplementedException("issue G");

    public Stream InnerStream => throw new NotImplementedException("issue G");
    public void InjectRemainingData(byte[] buffer, int offset, int count) => throw new NotImplementedException("issue G");
}
