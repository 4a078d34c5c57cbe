namespace Localtonet.HttpTransport;

/// <summary>
/// The client side of one HTTPS transport gateway session: reads come from the session's
/// download, each write is one upload.
/// </summary>
internal sealed class HttpDuplexStream : Stream, IHttpTransportHalfClose
{
    internal static Task<HttpDuplexStream> ConnectAsync(HttpClient http, Uri gateway, string transport, int port, CancellationToken token)
        => throw new NotImplementedException("issue F");

    internal static Task<HttpTransportCapabilities?> ProbeAsync(HttpClient http, Uri gateway, CancellationToken token)
        => throw new NotImplementedException("issue F");

    public Task CompleteWritesAsync(CancellationToken token) => throw new NotImplementedException("issue F");

    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => true;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public override void Flush() { }
    public override int Read(byte[] buffer, int offset, int count) => throw new NotImplementedException("issue F");
    public override void Write(byte[] buffer, int offset, int count) => throw new NotImplementedException("issue F");
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
}
