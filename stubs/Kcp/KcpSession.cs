// Stand-in for the KCP protocol library (reliable, ordered delivery over UDP), which no package
// registry serves here. Own code, one KCP session in stream mode: segments carry KCP's 24-byte
// little-endian header (conv, cmd, frg, wnd, ts, sn, una, len); PUSH segments are acknowledged one
// by one and cumulatively (una), resent on timeout with a backed-off RTO and sent only within the
// peer's receive window; window probes (WASK/WINS) also keep an idle session alive. A session that
// hears nothing for IdleTimeout, or whose segment goes unacknowledged DeadLink times, is broken:
// reads end and writes fail.
using System.Buffers.Binary;
using System.Diagnostics;
using System.Net.Sockets;

namespace Kcp;

public sealed class KcpSession : Stream
{
    private const byte CmdPush = 81, CmdAck = 82, CmdWask = 83, CmdWins = 84;
    private const int Overhead = 24, Mtu = 1400, Mss = Mtu - Overhead;
    /// <summary>
    /// Window is 256 here for both sending and receiving, unlike the KCP library, whose defaults
    /// are 32 and 128. The library's RTO cap is 60000 ms rather than 5000, and its default update
    /// interval is 100 ms.
    /// </summary>
    private const int Window = 256, DeadLink = 20, Interval = 10, MaxRto = 5000;
    private const uint IdleTimeout = 30_000, ProbeInterval = 10_000;

    private sealed class Segment(uint sn, byte[] data)
    {
        internal readonly uint Sn = sn;
        internal readonly byte[] Data = data;
        internal uint ResendAt;
        internal int Rto, Transmits;
    }

    private readonly object gate = new();
    private readonly uint conv;
    private readonly Func<byte[], Task> output;
    private readonly Stopwatch clock = Stopwatch.StartNew();
    private readonly CancellationTokenSource closing = new();
    private readonly Queue<byte[]> sendQueue = new();
    private readonly List<Segment> sendBuffer = new();
    private readonly SortedDictionary<uint, byte[]> receiveBuffer = new();
    private readonly Queue<byte[]> receiveQueue = new();
    private readonly List<(uint Sn, uint Ts)> acks = new();
    private TaskCompletionSource changed = NewSignal();
    private uint sendUna, sendNext, receiveNext, lastInput, lastOutput, probeAt;
    private int remoteWindow = Window, readOffset, srtt, rttVariance, rto = 200;
    private bool tellWindow, broken;

    /// <summary>The peer has sent at least one datagram.</summary>
    public bool Heard { get; private set; }

    /// <param name="conv">Session id; both ends use the same.</param>
    /// <param name="output">Sends one datagram to the peer.</param>
    public KcpSession(uint conv, Func<byte[], Task> output)
    {
        this.conv = conv;
        this.output = output;
        _ = Task.Run(UpdateLoopAsync);
    }

    /// <summary>Runs a session over a connected UDP socket, which the session then owns.</summary>
    public static KcpSession Connect(UdpClient udp, uint conv)
    {
        var session = new KcpSession(conv, datagram => udp.SendAsync(datagram, datagram.Length));
        _ = Task.Run(async () =>
        {
            try
            {
                while (true)
                    session.Input((await udp.ReceiveAsync(session.closing.Token).ConfigureAwait(false)).Buffer);
            }
            catch (Exception)
            {
                session.Break();
            }
            finally
            {
                udp.Dispose();
            }
        });
        return session;
    }

    /// <summary>The session id of a datagram, read before a session exists for it.</summary>
    public static bool TryReadConv(ReadOnlySpan<byte> datagram, out uint conv, out bool opens)
    {
        conv = datagram.Length >= Overhead ? BinaryPrimitives.ReadUInt32LittleEndian(datagram) : 0;
        // Only the first data segment of a session opens one, so stray probes of an ended
        // session do not bring it back.
        opens = datagram.Length >= Overhead && datagram[4] == CmdPush && BinaryPrimitives.ReadUInt32LittleEndian(datagram[12..]) == 0;
        return datagram.Length >= Overhead;
    }

    private uint Now => (uint)clock.ElapsedMilliseconds;

    private int ReceiveWindow => Math.Max(0, Window - receiveQueue.Count);

    private static TaskCompletionSource NewSignal() => new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>Wakes readers and writers; called under the lock.</summary>
    private void Signal()
    {
        var signal = changed;
        changed = NewSignal();
        signal.TrySetResult();
    }

    private void Break()
    {
        lock (gate)
        {
            broken = true;
            Signal();
        }
        closing.Cancel();
    }

    /// <summary>Takes one datagram from the peer.</summary>
    public void Input(ReadOnlySpan<byte> datagram)
    {
        lock (gate)
        {
            if (broken) return;
            lastInput = Now;
            Heard = true;
            while (datagram.Length >= Overhead)
            {
                if (BinaryPrimitives.ReadUInt32LittleEndian(datagram) != conv) break;
                var cmd = datagram[4];
                remoteWindow = BinaryPrimitives.ReadUInt16LittleEndian(datagram[6..]);
                var ts = BinaryPrimitives.ReadUInt32LittleEndian(datagram[8..]);
                var sn = BinaryPrimitives.ReadUInt32LittleEndian(datagram[12..]);
                var una = BinaryPrimitives.ReadUInt32LittleEndian(datagram[16..]);
                var length = BinaryPrimitives.ReadUInt32LittleEndian(datagram[20..]);
                if (length > datagram.Length - Overhead) break;
                var data = datagram.Slice(Overhead, (int)length);
                datagram = datagram[(Overhead + (int)length)..];
                sendBuffer.RemoveAll(s => (int)(s.Sn - una) < 0);
                switch (cmd)
                {
                    case CmdAck:
                        if ((int)(Now - ts) >= 0) UpdateRtt((int)(Now - ts));
                        sendBuffer.RemoveAll(s => s.Sn == sn);
                        break;
                    case CmdPush:
                        // Segments beyond the receive window are dropped unacknowledged and come again.
                        if ((int)(sn - (receiveNext + Window)) >= 0) break;
                        acks.Add((sn, ts));
                        if ((int)(sn - receiveNext) >= 0) receiveBuffer.TryAdd(sn, data.ToArray());
                        MoveReceived();
                        break;
                    case CmdWask:
                        tellWindow = true;
                        break;
                }
            }
            sendUna = sendBuffer.Count > 0 ? sendBuffer[0].Sn : sendNext;
            Signal();
        }
    }

    private void MoveReceived()
    {
        while (receiveQueue.Count < Window && receiveBuffer.Remove(receiveNext, out var data))
        {
            receiveQueue.Enqueue(data);
            receiveNext++;
        }
    }

    private void UpdateRtt(int rtt)
    {
        if (srtt == 0)
        {
            srtt = Math.Max(1, rtt);
            rttVariance = rtt / 2;
        }
        else
        {
            rttVariance = (3 * rttVariance + Math.Abs(rtt - srtt)) / 4;
            srtt = Math.Max(1, (7 * srtt + rtt) / 8);
        }
        // The 30 ms floor is the library's nodelay minimum; in its default mode the floor is 100
        // ms.
        rto = Math.Clamp(srtt + Math.Max(Interval, 4 * rttVariance), 30, MaxRto);
    }

    private async Task UpdateLoopAsync()
    {
        try
        {
            while (true)
            {
                await Task.Delay(Interval, closing.Token).ConfigureAwait(false);
                await SendDueAsync().ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>Sends acknowledgements, probes, new segments and resends that are due.</summary>
    private async Task SendDueAsync()
    {
        var datagrams = new List<byte[]>();
        lock (gate)
        {
            if (broken) return;
            var now = Now;
            // The KCP library has no idle timeout. Here, 30 s without any datagram from the peer
            // breaks the session.
            if (now - lastInput > IdleTimeout)
            {
                broken = true;
                Signal();
            }
            var buffer = new byte[Mtu];
            var used = 0;
            void Put(byte cmd, uint sn, uint ts, byte[]? data)
            {
                var size = Overhead + (data?.Length ?? 0);
                if (used + size > Mtu)
                {
                    datagrams.Add(buffer[..used]);
                    used = 0;
                }
                var span = buffer.AsSpan(used);
                BinaryPrimitives.WriteUInt32LittleEndian(span, conv);
                span[4] = cmd;
                span[5] = 0;
                BinaryPrimitives.WriteUInt16LittleEndian(span[6..], (ushort)ReceiveWindow);
                BinaryPrimitives.WriteUInt32LittleEndian(span[8..], ts);
                BinaryPrimitives.WriteUInt32LittleEndian(span[12..], sn);
                BinaryPrimitives.WriteUInt32LittleEndian(span[16..], receiveNext);
                BinaryPrimitives.WriteUInt32LittleEndian(span[20..], (uint)(data?.Length ?? 0));
                data?.CopyTo(span[Overhead..]);
                used += size;
            }

            foreach (var (sn, ts) in acks) Put(CmdAck, sn, ts, null);
            acks.Clear();
            // The library sends window probes only while the peer's window is zero, starting after
            // 7000 ms and backing off. This stub probes at most once a second while the window is
            // zero, and also after 10 s with nothing sent.
            if ((remoteWindow == 0 || now - lastOutput >= ProbeInterval) && (int)(now - probeAt) >= 0)
            {
                Put(CmdWask, 0, now, null);
                probeAt = now + 1000;
            }
            if (tellWindow) Put(CmdWins, 0, now, null);
            tellWindow = false;

            var moved = false;
            // Only the peer's window and the local one limit what is sent. The library's
            // congestion window, on by default, has no counterpart here.
            while (sendQueue.Count > 0 && (int)(sendNext - sendUna) < Math.Min(Window, remoteWindow))
            {
                sendBuffer.Add(new Segment(sendNext++, sendQueue.Dequeue()));
                moved = true;
            }
            foreach (var segment in sendBuffer)
            {
                // Each timeout grows a segment's RTO by half, as the library does only in nodelay
                // mode; in its default mode it adds at least the whole RTO.
                if (segment.Transmits == 0)
                    segment.Rto = rto;
                else if ((int)(now - segment.ResendAt) >= 0)
                    segment.Rto = Math.Min(segment.Rto + segment.Rto / 2, MaxRto);
                else
                    continue;
                if (++segment.Transmits > DeadLink)
                {
                    broken = true;
                    Signal();
                    break;
                }
                segment.ResendAt = now + (uint)segment.Rto;
                Put(CmdPush, segment.Sn, now, segment.Data);
            }
            if (used > 0)
            {
                datagrams.Add(buffer[..used]);
                lastOutput = now;
            }
            if (moved) Signal();
        }
        foreach (var datagram in datagrams)
        {
            try { await output(datagram).ConfigureAwait(false); }
            catch (Exception) { }
        }
        if (broken) closing.Cancel();
    }

    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
    {
        while (true)
        {
            Task wait;
            lock (gate)
            {
                if (receiveQueue.Count > 0)
                {
                    var wasFull = ReceiveWindow == 0;
                    var count = 0;
                    while (count < buffer.Length && receiveQueue.Count > 0)
                    {
                        var head = receiveQueue.Peek();
                        var take = Math.Min(head.Length - readOffset, buffer.Length - count);
                        head.AsSpan(readOffset, take).CopyTo(buffer.Span[count..]);
                        count += take;
                        readOffset += take;
                        if (readOffset < head.Length) continue;
                        receiveQueue.Dequeue();
                        readOffset = 0;
                    }
                    MoveReceived();
                    // The peer stopped sending at a full window; it hears at once that there is room.
                    if (wasFull && ReceiveWindow > 0) tellWindow = true;
                    return count;
                }
                if (broken) return 0;
                wait = changed.Task;
            }
            await wait.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
    {
        while (buffer.Length > 0)
        {
            Task wait;
            lock (gate)
            {
                if (broken) throw new IOException("The KCP session is closed.");
                while (buffer.Length > 0 && sendQueue.Count < Window)
                {
                    var size = Math.Min(Mss, buffer.Length);
                    sendQueue.Enqueue(buffer[..size].ToArray());
                    buffer = buffer[size..];
                }
                wait = changed.Task;
            }
            await SendDueAsync().ConfigureAwait(false);
            if (buffer.Length > 0) await wait.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
        ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

    public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
        WriteAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

    public override int Read(byte[] buffer, int offset, int count) => ReadAsync(buffer, offset, count).GetAwaiter().GetResult();

    public override void Write(byte[] buffer, int offset, int count) => WriteAsync(buffer, offset, count).GetAwaiter().GetResult();

    public override bool CanRead => true;
    public override bool CanWrite => true;
    public override bool CanSeek => false;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public override void Flush() { }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();

    protected override void Dispose(bool disposing)
    {
        if (disposing) Break();
        base.Dispose(disposing);
    }
}
