// The tunnel relay of the stand-in server. For every relayed tunnel in the config it listens for
// public clients on ServerIp:ServerListenerPort, and for the client's acceptors on the relay ports,
// all on 127.0.0.1: TCP on ConnectionInfo.Port and KCP on UDP ConnectionInfo.KcpPort. An
// acceptor's first line names the tunnel and the token. Plain tunnels hand each public client to
// an idle relay connection, writing the client's IP as a line; V3 (TCP) and V4 (KCP) links carry
// every public client as a stream of frames: type u8 | stream u32 BE | length u16 BE | payload.
// Tunnels that carry datagrams (udp, Shadowsocks) also take public datagrams on the public port
// and pass them to the tunnel's datagram leg, which names itself with the same first line sent as
// a datagram to the UDP relay port ConnectionInfo.Port; datagrams there carry the public client's
// address in front. Reachability probes to that port are echoed.
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using Kcp;

sealed class TunnelRelay(JsonObject config)
{
    private static readonly TimeSpan HandOverWait = TimeSpan.FromSeconds(10);
    private readonly ConcurrentDictionary<Guid, Channel<NetworkStream>> idle = new();
    private readonly ConcurrentDictionary<Guid, FrameLink> links = new();
    private readonly ConcurrentDictionary<Guid, (UdpClient Relay, IPEndPoint Leg)> legs = new();
    private readonly ConcurrentDictionary<Guid, UdpClient> publicDatagrams = new();

    private IEnumerable<(string Token, JsonObject Tunnel)> Tunnels() =>
        from account in config["Tokens"]?.AsObject() ?? []
        from tunnel in account.Value?["Tunnels"]?.AsArray() ?? []
        select (account.Key, tunnel!.AsObject());

    private static IPAddress Address(JsonNode? text) => IPAddress.TryParse((string?)text, out var address) ? address : IPAddress.Loopback;

    public void Start(CancellationToken token)
    {
        var relayed = Tunnels().Select(t => t.Tunnel)
            .Where(t => !((string?)t["ProtocolType"] ?? "").StartsWith("clientrelay", StringComparison.OrdinalIgnoreCase)).ToList();
        foreach (var tunnel in relayed.Where(t => !"udp".Equals((string?)t["ProtocolType"], StringComparison.OrdinalIgnoreCase)))
        {
            var id = (Guid)tunnel["UserDomainGuidId"]!;
            var model = (string?)tunnel["TcpModel"];
            Listen(Address(tunnel["ServerIp"]), (int)tunnel["ServerListenerPort"]!, client => ServePublicAsync(id, model, client, token), token);
        }
        // The relay ports are on 127.0.0.1 whatever host the tunnels name, so that a host that
        // does not reach them natively can reach them through the gateway.
        foreach (var port in relayed.Select(t => (int?)t["ConnectionInfo"]?["Port"] ?? 0).Distinct())
            if (port > 0) Listen(IPAddress.Loopback, port, client => ServeRelayAsync(client, token), token);
        foreach (var port in relayed.Select(t => (int?)t["ConnectionInfo"]?["KcpPort"] ?? 0).Distinct())
            if (port > 0) _ = ListenKcpAsync(IPAddress.Loopback, port, token);
        var datagrams = relayed.Where(t => ((string?)t["ProtocolType"])?.ToLowerInvariant() is { } type
            && (type.Contains("udp") || type is "proxysocks" or "rotatingproxysocks")).ToList();
        foreach (var tunnel in datagrams)
            _ = ServePublicDatagramsAsync((Guid)tunnel["UserDomainGuidId"]!, Address(tunnel["ServerIp"]), (int)tunnel["ServerListenerPort"]!, token);
        foreach (var port in datagrams.Select(t => (int?)t["ConnectionInfo"]?["Port"] ?? 0).Distinct())
            if (port > 0) _ = ListenDatagramLegsAsync(IPAddress.Loopback, port, token);
    }

    private static async Task ReceiveEachAsync(UdpClient socket, Func<UdpReceiveResult, Task> received, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            UdpReceiveResult datagram;
            try { datagram = await socket.ReceiveAsync(token); }
            catch (SocketException) { continue; }
            try { await received(datagram); }
            catch (SocketException) { }
        }
    }

    private async Task ServePublicDatagramsAsync(Guid id, IPAddress address, int port, CancellationToken token)
    {
        using var socket = new UdpClient(new IPEndPoint(address, port));
        publicDatagrams[id] = socket;
        await ReceiveEachAsync(socket, async datagram =>
        {
            if (!legs.TryGetValue(id, out var leg)) return;
            var client = datagram.RemoteEndPoint.Address.IsIPv4MappedToIPv6 ? datagram.RemoteEndPoint.Address.MapToIPv4() : datagram.RemoteEndPoint.Address;
            var header = new byte[client.AddressFamily == AddressFamily.InterNetwork ? 7 : 19];
            header[0] = client.AddressFamily == AddressFamily.InterNetwork ? (byte)1 : (byte)4;
            client.GetAddressBytes().CopyTo(header, 1);
            BinaryPrimitives.WriteUInt16BigEndian(header.AsSpan(header.Length - 2), (ushort)datagram.RemoteEndPoint.Port);
            await leg.Relay.SendAsync(new ReadOnlyMemory<byte>([.. header, .. datagram.Buffer]), leg.Leg);
        }, token);
    }

    private async Task ListenDatagramLegsAsync(IPAddress address, int port, CancellationToken token)
    {
        using var relay = new UdpClient(new IPEndPoint(address, port));
        var tunnelOf = new ConcurrentDictionary<IPEndPoint, Guid>();
        await ReceiveEachAsync(relay, async datagram =>
        {
            var packet = datagram.Buffer;
            if (packet.Length == 21 && packet.AsSpan().StartsWith("LTUP\u0001"u8))
                await relay.SendAsync(packet, datagram.RemoteEndPoint);
            else if (packet.Length > 0 && packet[0] == '{')
            {
                if (ParseHello(packet) is not { } hello) return;
                tunnelOf[datagram.RemoteEndPoint] = hello.Id;
                if (!legs.TryGetValue(hello.Id, out var known) || !known.Leg.Equals(datagram.RemoteEndPoint))
                    Console.WriteLine($"relay {hello.Id}: datagram leg");
                legs[hello.Id] = (relay, datagram.RemoteEndPoint);
            }
            else if (tunnelOf.TryGetValue(datagram.RemoteEndPoint, out var id) && publicDatagrams.TryGetValue(id, out var socket))
            {
                var header = packet.Length == 0 ? 0 : packet[0] switch { 1 => 7, 4 => 19, _ => 0 };
                if (header == 0 || packet.Length < header) return;
                var client = new IPEndPoint(new IPAddress(packet.AsSpan(1, header - 3)), BinaryPrimitives.ReadUInt16BigEndian(packet.AsSpan(header - 2)));
                await socket.SendAsync(packet[header..], client);
            }
        }, token);
    }

    private static void Listen(IPAddress address, int port, Func<Socket, Task> serve, CancellationToken token)
    {
        var listener = new TcpListener(address, port);
        try { listener.Start(); }
        catch (SocketException ex)
        {
            Console.WriteLine($"relay: cannot listen on {address}:{port}: {ex.Message}");
            return;
        }
        token.Register(listener.Stop);
        _ = Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                var client = await listener.AcceptSocketAsync(token);
                client.NoDelay = true;
                _ = Task.Run(() => serve(client), token);
            }
        }, token);
    }

    /// <summary>Reads the acceptor's first line; the tunnel it names, when the token owns it.</summary>
    private async Task<(Guid Id, string? Model)?> ReadHelloAsync(Stream stream, CancellationToken token)
    {
        var line = new List<byte>();
        var one = new byte[1];
        while (line.Count < 4096 && await stream.ReadAsync(one, token) == 1 && one[0] != '\n')
            line.Add(one[0]);
        return ParseHello(line.ToArray());
    }

    private (Guid Id, string? Model)? ParseHello(byte[] line)
    {
        try
        {
            var hello = JsonNode.Parse(Encoding.UTF8.GetString(line));
            var id = (Guid?)hello?["TunnelId"];
            var tunnel = Tunnels().FirstOrDefault(t => t.Token == (string?)hello?["Token"] && (Guid?)t.Tunnel["UserDomainGuidId"] == id).Tunnel;
            return tunnel is null ? null : (id!.Value, (string?)tunnel["TcpModel"]);
        }
        catch (Exception)
        {
            return null;
        }
    }

    private async Task ServeRelayAsync(Socket socket, CancellationToken token)
    {
        var stream = new NetworkStream(socket, ownsSocket: true);
        if (await ReadHelloAsync(stream, token) is not { } hello)
        {
            Console.WriteLine("relay: hello refused");
            await stream.DisposeAsync();
            return;
        }
        if (hello.Model != "V3")
        {
            idle.GetOrAdd(hello.Id, _ => Channel.CreateUnbounded<NetworkStream>()).Writer.TryWrite(stream);
            Console.WriteLine($"relay {hello.Id}: idle connection");
            return;
        }
        await using (stream)
            await RunLinkAsync(hello.Id, "V3", stream, token);
    }

    private async Task RunLinkAsync(Guid id, string model, Stream stream, CancellationToken token)
    {
        var link = new FrameLink(stream);
        links[id] = link;
        Console.WriteLine($"relay {id}: {model} link");
        try { await link.RunAsync(token); }
        catch (Exception) { }
        finally { links.TryRemove(new KeyValuePair<Guid, FrameLink>(id, link)); }
    }

    private async Task ListenKcpAsync(IPAddress address, int port, CancellationToken token)
    {
        using var udp = new UdpClient(new IPEndPoint(address, port));
        var sessions = new ConcurrentDictionary<(IPEndPoint, uint), KcpSession>();
        while (!token.IsCancellationRequested)
        {
            UdpReceiveResult datagram;
            try { datagram = await udp.ReceiveAsync(token); }
            catch (SocketException) { continue; }
            if (!KcpSession.TryReadConv(datagram.Buffer, out var conv, out var opens)) continue;
            var key = (datagram.RemoteEndPoint, conv);
            if (!sessions.TryGetValue(key, out var session))
            {
                if (!opens) continue;
                var remote = datagram.RemoteEndPoint;
                session = new KcpSession(conv, d => udp.SendAsync(d, d.Length, remote));
                sessions[key] = session;
                _ = Task.Run(async () =>
                {
                    await using (session)
                        if (await ReadHelloAsync(session, token) is { } hello)
                            await RunLinkAsync(hello.Id, "V4", session, token);
                    sessions.TryRemove(key, out _);
                }, token);
            }
            session.Input(datagram.Buffer);
        }
    }

    private async Task ServePublicAsync(Guid id, string? model, Socket client, CancellationToken token)
    {
        var ip = ((IPEndPoint)client.RemoteEndPoint!).Address.MapToIPv4().ToString();
        using var wait = CancellationTokenSource.CreateLinkedTokenSource(token);
        wait.CancelAfter(HandOverWait);
        try
        {
            if (model is "V3" or "V4")
            {
                FrameLink? link;
                while (!links.TryGetValue(id, out link)) await Task.Delay(100, wait.Token);
                await Pipes.TcpAsync(client, await link.OpenAsync(ip), token);
                return;
            }
            var connections = idle.GetOrAdd(id, _ => Channel.CreateUnbounded<NetworkStream>());
            while (true)
            {
                var relay = await connections.Reader.ReadAsync(wait.Token);
                // An idle connection never sends; one that reads as ended was closed by the client.
                if (relay.Socket.Poll(0, SelectMode.SelectRead) && relay.Socket.Available == 0)
                {
                    await relay.DisposeAsync();
                    continue;
                }
                Console.WriteLine($"relay {id}: public client {ip}");
                await relay.WriteAsync(Encoding.UTF8.GetBytes(ip + "\n"), token);
                await PipeAsync(new NetworkStream(client, ownsSocket: true), relay, token);
                return;
            }
        }
        catch (Exception)
        {
            client.Dispose();
        }
    }

    /// <summary>Copies both ways, passing each end of stream on as a half close.</summary>
    private static async Task PipeAsync(NetworkStream a, NetworkStream b, CancellationToken token)
    {
        static async Task CopyAsync(NetworkStream from, NetworkStream to, CancellationToken token)
        {
            try
            {
                await from.CopyToAsync(to, token);
                to.Socket.Shutdown(SocketShutdown.Send);
            }
            catch (Exception)
            {
                from.Socket.Close(0);
                to.Socket.Close(0);
            }
        }
        await using (a)
        await using (b)
            await Task.WhenAll(CopyAsync(a, b, token), CopyAsync(b, a, token));
    }
}

/// <summary>
/// The server side of a frame link: streams the server opens (one per public client or pool flow)
/// and streams the other side opens (pool ingress flows).
/// </summary>
sealed class FrameLink(Stream link)
{
    public const byte Open = 0, Data = 1, Fin = 2, Pause = 3, Resume = 4;
    private readonly SemaphoreSlim writing = new(1, 1);
    private readonly ConcurrentDictionary<uint, LinkStream> streams = new();
    private int nextId;

    /// <summary>Called with the Open payload of each stream the other side opens.</summary>
    public Action<string, LinkStream>? Accepted { get; init; }

    public async Task RunAsync(CancellationToken token)
    {
        var header = new byte[7];
        try
        {
            while (true)
            {
                await link.ReadExactlyAsync(header, token);
                var id = BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(1));
                var payload = new byte[BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(5))];
                await link.ReadExactlyAsync(payload, token);
                if (header[0] == Open)
                {
                    var opened = streams[id] = new LinkStream(this, id);
                    if (Accepted is null) await opened.FinishAsync();
                    else Accepted(Encoding.UTF8.GetString(payload), opened);
                }
                else if (streams.TryGetValue(id, out var stream))
                    stream.Receive(header[0], payload);
            }
        }
        finally
        {
            foreach (var stream in streams.Values) stream.Abort();
        }
    }

    public async Task<LinkStream> OpenAsync(string payload)
    {
        var stream = new LinkStream(this, (uint)Interlocked.Increment(ref nextId));
        streams[stream.Id] = stream;
        await SendAsync(Open, stream.Id, Encoding.UTF8.GetBytes(payload));
        return stream;
    }

    public void Forget(LinkStream stream) => streams.TryRemove(stream.Id, out _);

    public async Task SendAsync(byte type, uint id, ReadOnlyMemory<byte> payload)
    {
        var frame = new byte[7 + payload.Length];
        frame[0] = type;
        BinaryPrimitives.WriteUInt32BigEndian(frame.AsSpan(1), id);
        BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(5), (ushort)payload.Length);
        payload.CopyTo(frame.AsMemory(7));
        await writing.WaitAsync();
        try { await link.WriteAsync(frame); }
        finally { writing.Release(); }
    }
}

/// <summary>One stream of a frame link: Data frames in and out, Pause above 1 MiB unread, Resume below 256 KiB.</summary>
sealed class LinkStream(FrameLink link, uint id)
{
    private const int PauseAbove = 1 << 20, ResumeBelow = 256 << 10;
    private readonly Channel<byte[]> received = Channel.CreateUnbounded<byte[]>();
    private int unread;
    private bool pausedPeer;
    private TaskCompletionSource resumed = Done();

    public uint Id { get; } = id;

    private static TaskCompletionSource Done()
    {
        var done = new TaskCompletionSource();
        done.SetResult();
        return done;
    }

    public void Receive(byte type, byte[] payload)
    {
        switch (type)
        {
            case FrameLink.Data:
                bool pause;
                lock (received)
                {
                    unread += payload.Length;
                    pause = !pausedPeer && unread > PauseAbove;
                    pausedPeer |= pause;
                }
                received.Writer.TryWrite(payload);
                if (pause) _ = link.SendAsync(FrameLink.Pause, Id, Array.Empty<byte>());
                break;
            case FrameLink.Fin:
                received.Writer.TryComplete();
                break;
            case FrameLink.Pause:
                lock (received) if (resumed.Task.IsCompleted) resumed = new(TaskCreationOptions.RunContinuationsAsynchronously);
                break;
            case FrameLink.Resume:
                lock (received) resumed.TrySetResult();
                break;
        }
    }

    public void Abort()
    {
        received.Writer.TryComplete();
        lock (received) resumed.TrySetResult();
    }

    /// <summary>The next Data frame; null after the other side's Fin.</summary>
    public async Task<byte[]?> ReceiveAsync(CancellationToken token)
    {
        if (!await received.Reader.WaitToReadAsync(token) || !received.Reader.TryRead(out var payload)) return null;
        bool resume;
        lock (received)
        {
            unread -= payload.Length;
            resume = pausedPeer && unread < ResumeBelow;
            if (resume) pausedPeer = false;
        }
        if (resume) await link.SendAsync(FrameLink.Resume, Id, Array.Empty<byte>());
        return payload;
    }

    public async Task SendAsync(ReadOnlyMemory<byte> data, CancellationToken token)
    {
        for (var offset = 0; offset < data.Length; offset += ushort.MaxValue)
        {
            Task hold;
            lock (received) hold = resumed.Task;
            await hold.WaitAsync(token);
            await link.SendAsync(FrameLink.Data, Id, data.Slice(offset, Math.Min(ushort.MaxValue, data.Length - offset)));
        }
    }

    public Task FinishAsync() => link.SendAsync(FrameLink.Fin, Id, Array.Empty<byte>());

    public void Forget() => link.Forget(this);
}

/// <summary>Copies between the ends of a relayed connection, passing each end of stream on.</summary>
static class Pipes
{
    /// <summary>Runs both directions; a failure in one ends the other.</summary>
    private static async Task BothAsync(Func<CancellationToken, Task> one, Func<CancellationToken, Task> other, CancellationToken token)
    {
        using var both = CancellationTokenSource.CreateLinkedTokenSource(token);
        async Task GuardAsync(Func<CancellationToken, Task> direction)
        {
            try { await direction(both.Token); }
            catch (Exception) { both.Cancel(); }
        }
        await Task.WhenAll(GuardAsync(one), GuardAsync(other));
    }

    /// <summary>A public TCP client and a link stream.</summary>
    public static async Task TcpAsync(Socket client, LinkStream stream, CancellationToken token)
    {
        try
        {
            await BothAsync(async t =>
            {
                var buffer = new byte[ushort.MaxValue];
                int read;
                while ((read = await client.ReceiveAsync(buffer, t)) > 0)
                    await stream.SendAsync(buffer.AsMemory(0, read), t);
                await stream.FinishAsync();
            }, async t =>
            {
                while (await stream.ReceiveAsync(t) is { } payload)
                    await client.SendAsync(payload, t);
                client.Shutdown(SocketShutdown.Send);
            }, token);
        }
        finally
        {
            stream.Forget();
            client.Dispose();
        }
    }

    /// <summary>Two link streams, frame by frame, so datagrams keep their bounds.</summary>
    public static async Task StreamsAsync(LinkStream a, LinkStream b, CancellationToken token)
    {
        static async Task CopyAsync(LinkStream from, LinkStream to, CancellationToken token)
        {
            while (await from.ReceiveAsync(token) is { } payload)
                await to.SendAsync(payload, token);
            await to.FinishAsync();
        }
        try { await BothAsync(t => CopyAsync(a, b, t), t => CopyAsync(b, a, t), token); }
        finally
        {
            a.Forget();
            b.Forget();
        }
    }
}
