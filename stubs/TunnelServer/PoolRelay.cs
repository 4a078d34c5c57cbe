// The tunnel-pool relay of the stand-in server, when the config has "PoolRelay": { "Port", "Pools":
// [{ "DeploymentId", "Secret", "PublicPort" }] }. Links come in over TLS on 127.0.0.1:Port with a
// self-signed certificate whose SHA-256 it prints; a link's first line is its grant
// ({"BackendId","Generation","Epoch","DeploymentId","Secret"}), answered OK when the deployment
// and secret are known, else DENIED. Then the frames of the tunnel relay. A grant with a backend
// id makes a backend link: each public TCP client and each UDP client of the pool's PublicPort
// becomes a flow opened on it ({"Kind":"tcp"|"udp","ClientIp":…}; a udp flow carries one datagram
// per Data frame). A grant without one is an ingress link, whose flows go on to a backend.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;

sealed class PoolRelay(JsonObject settings)
{
    private readonly ConcurrentDictionary<string, List<FrameLink>> backends = new();

    private JsonObject? Pool(JsonNode? grant) => settings["Pools"]?.AsArray().Select(p => p!.AsObject()).FirstOrDefault(p =>
        (string?)p["DeploymentId"] == (string?)grant?["deploymentId"] && !string.IsNullOrEmpty((string?)p["Secret"]) &&
        (string?)p["Secret"] == (string?)grant?["secret"]);

    public void Start(CancellationToken token)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var generated = new CertificateRequest("CN=pool-relay", key, HashAlgorithmName.SHA256)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        var certificate = X509CertificateLoader.LoadPkcs12(generated.Export(X509ContentType.Pkcs12), null);
        Console.WriteLine("pool relay certificate sha256: " + Convert.ToHexString(SHA256.HashData(certificate.RawData)));
        var listener = new TcpListener(IPAddress.Loopback, (int)settings["Port"]!);
        listener.Start();
        token.Register(listener.Stop);
        _ = Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                var client = await listener.AcceptTcpClientAsync(token);
                _ = Task.Run(() => ServeLinkAsync(client, certificate, token), token);
            }
        }, token);
        foreach (var pool in settings["Pools"]?.AsArray() ?? [])
        {
            var deployment = (string)pool!["DeploymentId"]!;
            var port = (int)pool["PublicPort"]!;
            var tcp = new TcpListener(IPAddress.Loopback, port);
            tcp.Start();
            token.Register(tcp.Stop);
            _ = Task.Run(async () =>
            {
                while (!token.IsCancellationRequested)
                {
                    var client = await tcp.AcceptSocketAsync(token);
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            var flow = await OpenFlowAsync(deployment, "tcp", ((IPEndPoint)client.RemoteEndPoint!).Address);
                            await Pipes.TcpAsync(client, flow, token);
                        }
                        catch (Exception) { client.Dispose(); }
                    }, token);
                }
            }, token);
            _ = ServeDatagramsAsync(deployment, port, token);
        }
    }

    private Task<LinkStream> OpenFlowAsync(string deployment, string kind, IPAddress client) =>
        OpenFlowAsync(deployment, new JsonObject { ["Kind"] = kind, ["ClientIp"] = client.MapToIPv4().ToString() }.ToJsonString());

    /// <summary>A flow on the newest backend link of the deployment.</summary>
    private Task<LinkStream> OpenFlowAsync(string deployment, string open)
    {
        var list = backends.GetValueOrDefault(deployment);
        FrameLink? link;
        lock (list ?? []) link = list?.LastOrDefault();
        Console.WriteLine($"pool {deployment}: flow {open}");
        return (link ?? throw new InvalidOperationException("The pool has no backend.")).OpenAsync(open);
    }

    private async Task ServeLinkAsync(TcpClient client, X509Certificate2 certificate, CancellationToken token)
    {
        using (client)
        await using (var tls = new SslStream(client.GetStream()))
        {
            try
            {
                await tls.AuthenticateAsServerAsync(certificate);
                var line = new List<byte>();
                var one = new byte[1];
                while (line.Count < 4096 && await tls.ReadAsync(one, token) == 1 && one[0] != '\n') line.Add(one[0]);
                var grant = JsonNode.Parse(Encoding.UTF8.GetString(line.ToArray()));
                if (Pool(grant) is not { } pool)
                {
                    Console.WriteLine("pool relay: grant denied");
                    await tls.WriteAsync("DENIED\n"u8.ToArray(), token);
                    return;
                }
                await tls.WriteAsync("OK\n"u8.ToArray(), token);
                var deployment = (string)pool["DeploymentId"]!;
                var isBackend = (Guid?)grant?["backendId"] is { } backend && backend != Guid.Empty;
                var link = new FrameLink(tls)
                {
                    Accepted = (open, flow) => _ = Task.Run(async () =>
                    {
                        try { await Pipes.StreamsAsync(flow, await OpenFlowAsync(deployment, open), token); }
                        catch (Exception) { await flow.FinishAsync(); flow.Forget(); }
                    }, token)
                };
                var list = backends.GetOrAdd(deployment, _ => new List<FrameLink>());
                if (isBackend) lock (list) list.Add(link);
                Console.WriteLine($"pool {deployment}: {(isBackend ? "backend" : "ingress")} link");
                try { await link.RunAsync(token); }
                finally { if (isBackend) lock (list) list.Remove(link); }
            }
            catch (Exception) { }
        }
    }

    /// <summary>Each UDP client of the public port is one udp flow; its datagrams and the answers are Data frames.</summary>
    private async Task ServeDatagramsAsync(string deployment, int port, CancellationToken token)
    {
        using var socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
        var flows = new ConcurrentDictionary<IPEndPoint, Task<LinkStream>>();
        while (!token.IsCancellationRequested)
        {
            UdpReceiveResult datagram;
            try { datagram = await socket.ReceiveAsync(token); }
            catch (SocketException) { continue; }
            var client = datagram.RemoteEndPoint;
            var created = false;
            var opening = flows.GetOrAdd(client, _ =>
            {
                created = true;
                return OpenFlowAsync(deployment, "udp", client.Address);
            });
            try
            {
                var flow = await opening;
                await flow.SendAsync(datagram.Buffer, token);
                if (created)
                    _ = Task.Run(async () =>
                    {
                        while (await flow.ReceiveAsync(token) is { } answer) await socket.SendAsync(answer, client, token);
                        flows.TryRemove(client, out _);
                    }, token);
            }
            catch (Exception) { flows.TryRemove(client, out _); }
        }
    }
}
