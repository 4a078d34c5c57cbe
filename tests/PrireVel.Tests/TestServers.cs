using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace PrireVel.Tests;

/// <summary>
/// Real servers on loopback for the tests: Debian programs started as child processes and a TCP
/// echo server.
/// </summary>
internal static class TestServers
{
    private static int lastPort = 20000 + Environment.ProcessId % 100 * 100;

    /// <summary>
    /// A port free for TCP and UDP, below the ephemeral range, one after another: a port that the
    /// system hands out (a bind to port 0 or an outgoing connection of a test running beside)
    /// cannot take it between this call and its use.
    /// </summary>
    internal static int FreePort()
    {
        while (true)
        {
            var port = Interlocked.Increment(ref lastPort);
            try
            {
                using var tcp = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                tcp.Bind(new IPEndPoint(IPAddress.Loopback, port));
                using var udp = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                udp.Bind(new IPEndPoint(IPAddress.Loopback, port));
                return port;
            }
            catch (SocketException) { }
        }
    }

    /// <summary>Starts a program and returns once it accepts TCP connections on the port.</summary>
    internal static async Task<Process> StartAsync(string fileName, int port, params string[] arguments)
    {
        var process = Process.Start(new ProcessStartInfo(fileName, arguments)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true
        }) ?? throw new InvalidOperationException(fileName + " did not start");
        for (int i = 0; i < 100; i++)
        {
            try
            {
                using var probe = new TcpClient();
                await probe.ConnectAsync(IPAddress.Loopback, port);
                return process;
            }
            catch (SocketException) { await Task.Delay(50); }
        }
        process.Kill();
        throw new InvalidOperationException($"{fileName} did not listen on {port}: {await process.StandardError.ReadToEndAsync()}");
    }

    /// <summary>Debian's tinyproxy with Basic authentication user:pass, logging each CONNECT to its log.</summary>
    internal static async Task<(Process Process, int Port, string Log)> StartTinyproxyAsync(string directory)
    {
        var port = FreePort();
        var config = Path.Combine(directory, "tinyproxy.conf");
        var log = Path.Combine(directory, "tinyproxy.log");
        File.WriteAllText(config, $"Port {port}\nListen 127.0.0.1\nAllow 127.0.0.1\nBasicAuth user pass\nLogLevel Connect\nLogFile \"{log}\"\n");
        return (await StartAsync("tinyproxy", port, "-d", "-c", config), port, log);
    }

    /// <summary>Debian's dante SOCKS5 server with CONNECT and UDP ASSOCIATE, logging each to its log.</summary>
    internal static async Task<(Process Process, int Port, string Log)> StartDanteAsync(string directory)
    {
        var port = FreePort();
        var config = Path.Combine(directory, "danted.conf");
        var log = Path.Combine(directory, "danted.log");
        File.WriteAllText(config, $$"""
            logoutput: {{log}}
            internal: 127.0.0.1 port = {{port}}
            external: 127.0.0.1
            clientmethod: none
            socksmethod: none
            user.privileged: root
            user.unprivileged: nobody
            client pass { from: 0.0.0.0/0 to: 0.0.0.0/0 }
            socks pass {
              from: 0.0.0.0/0 to: 0.0.0.0/0
              command: connect udpassociate udpreply
              log: connect
            }
            """);
        return (await StartAsync("danted", port, "-f", config), port, log);
    }

    internal static void Stop(this Process process)
    {
        try { process.Kill(true); process.WaitForExit(2000); } catch { }
        process.Dispose();
    }

    internal const string Page = "hello from origin";
    internal const int BigSize = 600_000;

    /// <summary>
    /// An HTTP origin on loopback: /big is <see cref="BigSize"/> zero bytes, any other path
    /// <see cref="Page"/>. Each request's target and Connection header are added to
    /// <paramref name="requests"/>.
    /// </summary>
    internal static int StartOrigin(List<string> requests, CancellationToken token)
    {
        var port = FreePort();
        var origin = new HttpListener();
        origin.Prefixes.Add($"http://127.0.0.1:{port}/");
        origin.Prefixes.Add($"http://localhost:{port}/");
        origin.Start();
        token.Register(origin.Close);
        _ = Task.Run(async () =>
        {
            while (origin.IsListening)
            {
                var context = await origin.GetContextAsync();
                lock (requests) requests.Add($"{context.Request.RawUrl} {context.Request.Headers["Connection"]}");
                var body = context.Request.RawUrl == "/big" ? new byte[BigSize] : System.Text.Encoding.ASCII.GetBytes(Page);
                context.Response.ContentLength64 = body.Length;
                await context.Response.OutputStream.WriteAsync(body, token);
                context.Response.Close();
            }
        }, token);
        return port;
    }

    /// <summary>A UDP server on loopback that sends every datagram back; stops with the token.</summary>
    internal static int StartUdpEcho(CancellationToken token)
    {
        var socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        token.Register(socket.Dispose);
        _ = Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                var datagram = await socket.ReceiveAsync(token);
                await socket.SendAsync(datagram.Buffer, datagram.RemoteEndPoint, token);
            }
        }, token);
        return ((IPEndPoint)socket.Client.LocalEndPoint!).Port;
    }

    /// <summary>Sends a datagram every half second until one comes back, as a UDP client retries.</summary>
    internal static async Task<string> UdpExchangeAsync(int port, string text, CancellationToken token)
    {
        using var socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        socket.Connect(IPAddress.Loopback, port);
        while (true)
        {
            await socket.SendAsync(System.Text.Encoding.ASCII.GetBytes(text), token);
            using var wait = CancellationTokenSource.CreateLinkedTokenSource(token);
            wait.CancelAfter(500);
            try { return System.Text.Encoding.ASCII.GetString((await socket.ReceiveAsync(wait.Token)).Buffer); }
            catch (OperationCanceledException) when (!token.IsCancellationRequested) { }
            catch (SocketException) { await Task.Delay(500, token); }
        }
    }

    /// <summary>A TCP server that writes back what it reads; stops with the token.</summary>
    internal static int StartEcho(CancellationToken token)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        token.Register(listener.Stop);
        _ = Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                var client = await listener.AcceptTcpClientAsync(token);
                _ = Task.Run(async () =>
                {
                    using (client) await client.GetStream().CopyToAsync(client.GetStream(), token);
                }, token);
            }
        }, token);
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }
}
