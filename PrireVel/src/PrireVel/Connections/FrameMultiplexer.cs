using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Text;
using PrireVel.Helpers;

namespace PrireVel.Connections;

/// <summary>
/// One relay link carrying many public clients' streams in frames of
/// <c>type u8 | stream u32 BE | length u16 BE | payload</c> (<see cref="FrameType"/>). The server
/// opens a stream with the public client's IP; Fin ends a stream from either side; a receiver with
/// more than 1 MiB unread on a stream sends Pause, and Resume once it is below 256 KiB. A pool
/// ingress opens streams itself, with ids that have the high bit set.
/// </summary>
internal sealed class FrameMultiplexer(Stream link, Action<string, Stream> opened)
{
    private const int HeaderSize = 7, PauseAbove = 1 << 20, ResumeBelow = 256 << 10;
    private readonly ConcurrentDictionary<uint, Channel> channels = new();
    private readonly SemaphoreSlim writing = new(1, 1);
    private int nextId;

    /// <summary>At least one frame has come from the server.</summary>
    internal bool Received { get; private set; }

    /// <summary>Reads frames until the link ends, then ends every stream on it.</summary>
    internal async Task RunAsync(CancellationToken token)
    {
        var header = new byte[HeaderSize];
        try
        {
            while (true)
            {
                await link.ReadExactlyAsync(header, token).ConfigureAwait(false);
                var id = BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(1));
                var payload = new byte[BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(5))];
                await link.ReadExactlyAsync(payload, token).ConfigureAwait(false);
                Received = true;
                channels.TryGetValue(id, out var channel);
                switch ((FrameType)header[0])
                {
                    case FrameType.Open:
                        channel = new Channel(this, id);
                        channels[id] = channel;
                        opened(Encoding.UTF8.GetString(payload), channel);
                        break;
                    case FrameType.Data:
                        channel?.Receive(payload);
                        break;
                    case FrameType.Fin:
                        channel?.Receive(null);
                        break;
                    case FrameType.Pause:
                    case FrameType.Resume:
                        channel?.Hold((FrameType)header[0] == FrameType.Pause);
                        break;
                }
            }
        }
        finally
        {
            foreach (var id in channels.Keys)
                if (channels.TryRemove(id, out var channel))
                {
                    channel.Hold(false);
                    channel.Receive(null);
                }
        }
    }

    /// <summary>Opens a stream to the other side, with its Open payload.</summary>
    internal async Task<Stream> OpenAsync(string payload, CancellationToken token)
    {
        var id = 0x80000000u | (uint)Interlocked.Increment(ref nextId);
        var channel = channels[id] = new Channel(this, id);
        await SendAsync(FrameType.Open, id, Encoding.UTF8.GetBytes(payload), token).ConfigureAwait(false);
        return channel;
    }

    /// <summary>The next Data frame of a stream whole, as one datagram; null at its end.</summary>
    internal static ValueTask<byte[]?> ReceiveDatagramAsync(Stream stream, CancellationToken token) =>
        ((Channel)stream).ReceiveFrameAsync(token);

    private async Task SendAsync(FrameType type, uint id, ReadOnlyMemory<byte> payload, CancellationToken token)
    {
        var frame = new byte[HeaderSize + payload.Length];
        frame[0] = (byte)type;
        BinaryPrimitives.WriteUInt32BigEndian(frame.AsSpan(1), id);
        BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(5), (ushort)payload.Length);
        payload.CopyTo(frame.AsMemory(HeaderSize));
        await writing.WaitAsync(token).ConfigureAwait(false);
        try
        {
            await link.WriteAsync(frame, token).ConfigureAwait(false);
        }
        finally
        {
            writing.Release();
        }
    }

    /// <summary>Sends a control frame in the background; a dead link ends the streams anyway.</summary>
    private async void SendQuietly(FrameType type, uint id)
    {
        try { await SendAsync(type, id, default, CancellationToken.None).ConfigureAwait(false); }
        catch (Exception) { }
    }

    /// <summary>One public client's stream; disposing it sends Fin.</summary>
    private sealed class Channel(FrameMultiplexer owner, uint id) : DuplexStream
    {
        private readonly Queue<byte[]> received = new();
        private int offset, unread;
        private bool ended, pausedPeer;
        private TaskCompletionSource arrived = new(TaskCreationOptions.RunContinuationsAsynchronously);
        private TaskCompletionSource resumed = Completed();

        private static TaskCompletionSource Completed()
        {
            var done = new TaskCompletionSource();
            done.SetResult();
            return done;
        }

        /// <summary>Queues data from the server; null is its Fin.</summary>
        internal void Receive(byte[]? payload)
        {
            lock (received)
            {
                if (payload is null) ended = true;
                else
                {
                    received.Enqueue(payload);
                    unread += payload.Length;
                }
                arrived.TrySetResult();
                if (pausedPeer || unread <= PauseAbove) return;
                pausedPeer = true;
            }
            owner.SendQuietly(FrameType.Pause, id);
        }

        /// <summary>The server's Pause holds this stream's writes until its Resume.</summary>
        internal void Hold(bool pause)
        {
            lock (received)
            {
                if (!pause) resumed.TrySetResult();
                else if (resumed.Task.IsCompleted) resumed = new(TaskCreationOptions.RunContinuationsAsynchronously);
            }
        }

        internal async ValueTask<byte[]?> ReceiveFrameAsync(CancellationToken token)
        {
            while (true)
            {
                Task wait;
                lock (received)
                {
                    if (received.Count > 0)
                    {
                        var frame = received.Dequeue();
                        unread -= frame.Length;
                        return frame;
                    }
                    if (ended) return null;
                    wait = (arrived = new(TaskCreationOptions.RunContinuationsAsynchronously)).Task;
                }
                await wait.WaitAsync(token).ConfigureAwait(false);
            }
        }

        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
        {
            while (true)
            {
                Task? wait = null;
                var count = 0;
                var resume = false;
                lock (received)
                {
                    if (received.Count > 0)
                    {
                        while (count < buffer.Length && received.Count > 0)
                        {
                            var head = received.Peek();
                            var take = Math.Min(head.Length - offset, buffer.Length - count);
                            head.AsSpan(offset, take).CopyTo(buffer.Span[count..]);
                            count += take;
                            offset += take;
                            if (offset < head.Length) continue;
                            received.Dequeue();
                            offset = 0;
                        }
                        unread -= count;
                        resume = pausedPeer && unread < ResumeBelow;
                        if (resume) pausedPeer = false;
                    }
                    else if (ended) return 0;
                    else wait = (arrived = new(TaskCreationOptions.RunContinuationsAsynchronously)).Task;
                }
                if (wait != null)
                {
                    await wait.WaitAsync(cancellationToken).ConfigureAwait(false);
                    continue;
                }
                if (resume) owner.SendQuietly(FrameType.Resume, id);
                return count;
            }
        }

        public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
        {
            while (buffer.Length > 0)
            {
                Task hold;
                lock (received) hold = resumed.Task;
                await hold.WaitAsync(cancellationToken).ConfigureAwait(false);
                var size = Math.Min(ushort.MaxValue, buffer.Length);
                await owner.SendAsync(FrameType.Data, id, buffer[..size], cancellationToken).ConfigureAwait(false);
                buffer = buffer[size..];
            }
        }

        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
            ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
            WriteAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

        public override int Read(byte[] buffer, int offset, int count) => ReadAsync(buffer, offset, count).GetAwaiter().GetResult();

        public override void Write(byte[] buffer, int offset, int count) => WriteAsync(buffer, offset, count).GetAwaiter().GetResult();

        public override void Flush() { }

        protected override void Dispose(bool disposing)
        {
            // A stream that the link's end already removed has no one to tell.
            if (disposing && owner.channels.TryRemove(id, out _))
                owner.SendQuietly(FrameType.Fin, id);
            base.Dispose(disposing);
        }
    }
}
