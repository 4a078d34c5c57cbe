using System.Net.Sockets;
using Org.BouncyCastle.Tls;
using PrireVel.Helpers;

namespace VlessServer.Reality;

/// <summary>
/// Replays bytes already read from <c>inner</c>, then reads on from it; never disposes it, since
/// the socket outlives the TLS engine that reads through this stream. It keeps the bytes of the
/// TLS record being read, so that a record the engine fails on can be handed on.
/// </summary>
public class PrefixedStream : DuplexStream
{
    private readonly Stream inner;
    private readonly byte[] prefix;
    private readonly int prefixEnd;
    private int prefixOffset;
    private readonly List<byte> record = new();
    private int recordLength = -1;

    public PrefixedStream(Stream inner, byte[] prefix, int offset, int count)
    {
        this.inner = inner;
        this.prefix = prefix;
        prefixOffset = offset;
        prefixEnd = offset + count;
    }

    /// <summary>Drops writes while set.</summary>
    public bool SuppressWrites { get; set; }

    /// <summary>The bytes of the record read last, or of the part of it read so far.</summary>
    internal byte[] CurrentRecord
    {
        get { lock (record) return record.ToArray(); }
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        int read;
        if (prefixOffset < prefixEnd)
        {
            read = Math.Min(count, prefixEnd - prefixOffset);
            Buffer.BlockCopy(prefix, prefixOffset, buffer, offset, read);
            prefixOffset += read;
        }
        else read = inner.Read(buffer, offset, count);
        lock (record)
        {
            // Up to the header's end, then up to the record's end, so a read that runs into the
            // next record starts it afresh.
            for (var position = offset; position < offset + read;)
            {
                if (record.Count == recordLength)
                {
                    record.Clear();
                    recordLength = -1;
                }
                var take = Math.Min((recordLength < 0 ? 5 : recordLength) - record.Count, offset + read - position);
                record.AddRange(buffer.AsSpan(position, take));
                position += take;
                if (record.Count == 5) recordLength = 5 + (record[3] << 8 | record[4]);
            }
        }
        return read;
    }

    public override void Write(byte[] buffer, int offset, int count)
    {
        if (!SuppressWrites) inner.Write(buffer, offset, count);
    }

    public override void Flush()
    {
        if (!SuppressWrites) inner.Flush();
    }

}

/// <summary>
/// Application data of a BouncyCastle TLS server connection (blocking mode) as a stream. Only one
/// read of the engine runs at a time: a read its caller gave up is taken over by the next call, so
/// no record is lost.
/// </summary>
public class BouncyCastleTlsStream : DuplexStream
{
    private readonly TlsServerProtocol protocol;
    private readonly PrefixedStream transport;
    private readonly object writing = new();
    private readonly byte[] received = new byte[1 << 16];
    private int receivedOffset, receivedCount;
    private Task<int>? pendingRead;
    private volatile bool readFailed;

    public BouncyCastleTlsStream(TlsServerProtocol protocol, NetworkStream raw, PrefixedStream transport)
    {
        this.protocol = protocol;
        this.transport = transport;
    }

    public Stream TransportStream => transport;

    /// <summary>
    /// Vision signalling is application data, which the blocking engine gives only after Accept
    /// has returned, so this never completes before it.
    /// </summary>
    public Task WaitForVisionAsync() => new TaskCompletionSource().Task;

    /// <summary>The bytes of the record the engine failed to read, e.g. the first raw bytes after a Vision switch.</summary>
    public byte[]? GetFailedRecordBytes() => readFailed ? transport.CurrentRecord : null;

    private int ReadRecord()
    {
        try
        {
            return protocol.ReadApplicationData(received, 0, received.Length);
        }
        catch
        {
            readFailed = true;
            throw;
        }
    }

    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
    {
        if (receivedCount == 0)
        {
            var read = pendingRead ??= Task.Run(ReadRecord);
            int count;
            try { count = await read.WaitAsync(cancellationToken).ConfigureAwait(false); }
            finally { if (read.IsCompleted) pendingRead = null; }
            if (count <= 0) return 0;
            receivedOffset = 0;
            receivedCount = count;
        }
        var take = Math.Min(buffer.Length, receivedCount);
        received.AsSpan(receivedOffset, take).CopyTo(buffer.Span);
        receivedOffset += take;
        receivedCount -= take;
        return take;
    }

    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
        ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

    public override int Read(byte[] buffer, int offset, int count) => ReadAsync(buffer, offset, count).GetAwaiter().GetResult();

    public override void Write(byte[] buffer, int offset, int count)
    {
        lock (writing) protocol.WriteApplicationData(buffer, offset, count);
    }

    public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
    {
        Write(buffer, offset, count);
        return Task.CompletedTask;
    }

    public override ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
    {
        Write(buffer.ToArray(), 0, buffer.Length);
        return ValueTask.CompletedTask;
    }

    public override void Flush() => transport.Flush();

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // close_notify, unless the connection already failed or went raw.
            try { lock (writing) protocol.Close(); }
            catch (Exception) { }
        }
        base.Dispose(disposing);
    }
}

/// <summary>
/// A stream that bytes read too far can be pushed back into; they are read again before
/// anything more of <see cref="InnerStream"/>.
/// </summary>
public class BufferedNetworkStream : DuplexStream
{
    private readonly Stream inner;
    private byte[] pushed = [];
    private int pushedOffset;

    public BufferedNetworkStream(Stream inner) => this.inner = inner;

    public Stream InnerStream => inner;

    public void InjectRemainingData(byte[] buffer, int offset, int count)
    {
        pushed = [.. buffer.AsSpan(offset, count), .. pushed.AsSpan(pushedOffset)];
        pushedOffset = 0;
    }

    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
    {
        if (pushedOffset == pushed.Length)
            return await inner.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
        var take = Math.Min(buffer.Length, pushed.Length - pushedOffset);
        pushed.AsSpan(pushedOffset, take).CopyTo(buffer.Span);
        pushedOffset += take;
        return take;
    }

    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
        ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

    public override int Read(byte[] buffer, int offset, int count) => ReadAsync(buffer, offset, count).GetAwaiter().GetResult();

    public override void Write(byte[] buffer, int offset, int count) => inner.Write(buffer, offset, count);

    public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
        inner.WriteAsync(buffer, offset, count, cancellationToken);

    public override ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default) =>
        inner.WriteAsync(buffer, cancellationToken);

    public override void Flush() => inner.Flush();

    public override Task FlushAsync(CancellationToken cancellationToken) => inner.FlushAsync(cancellationToken);

    protected override void Dispose(bool disposing)
    {
        if (disposing) inner.Dispose();
        base.Dispose(disposing);
    }
}
