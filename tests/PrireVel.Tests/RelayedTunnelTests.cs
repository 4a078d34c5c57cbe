using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace PrireVel.Tests;

/// <summary>
/// The stand-in server and the program with tunnels that the server relays: HTTP proxy tunnels on
/// the default, V3 and V4 acceptors (the default one with Basic authentication and a download
/// limit), a tcp tunnel to an echo server, and an HTTP origin on loopback.
/// </summary>
public sealed class RelayedTunnels : ServerAndProgram
{
    internal const int DownloadLimit = 200_000;

    internal int OriginPort { get; private set; }
    internal Dictionary<string, int> PublicPorts { get; } = new()
    {
        ["default"] = TestServers.FreePort(), ["V3"] = TestServers.FreePort(), ["V4"] = TestServers.FreePort(), ["tcp"] = TestServers.FreePort()
    };

    /// <summary>The request line targets and Connection headers the origin saw.</summary>
    internal List<string> OriginRequests { get; } = new();

    public override async Task InitializeAsync()
    {
        OriginPort = TestServers.StartOrigin(OriginRequests, Stopping.Token);
        var echoPort = TestServers.StartEcho(Stopping.Token);
        var relay = $$"""{ "Host": "127.0.0.1", "Port": {{TestServers.FreePort()}}, "KcpPort": {{TestServers.FreePort()}} }""";
        await StartAsync($$"""
            {
              "ControlHost": "127.0.0.1",
              "Tokens": {
                "{{ProgramRunner.Token}}": {
                  "AuthTokenName": "test-token",
                  "Tunnels": [
                    { "UserDomainGuidId": "00000000-0000-0000-0000-0000000000d1", "UserRelayId": "relay-d1", "ProtocolType": "proxyhttp",
                      "BasicAuthentication": true, "BasicAuthenticationUsername": "user", "BasicAuthenticationPassword": "pass",
                      "DownloadRateLimit": {{DownloadLimit}},
                      "ServerIp": "127.0.0.1", "ServerListenerPort": {{PublicPorts["default"]}}, "ConnectionInfo": {{relay}} },
                    { "UserDomainGuidId": "00000000-0000-0000-0000-0000000000d3", "ProtocolType": "proxyhttp", "TcpModel": "V3",
                      "ServerIp": "127.0.0.1", "ServerListenerPort": {{PublicPorts["V3"]}}, "ConnectionInfo": {{relay}} },
                    { "UserDomainGuidId": "00000000-0000-0000-0000-0000000000d4", "ProtocolType": "proxyhttp", "TcpModel": "V4",
                      "ServerIp": "127.0.0.1", "ServerListenerPort": {{PublicPorts["V4"]}}, "ConnectionInfo": {{relay}} },
                    { "UserDomainGuidId": "00000000-0000-0000-0000-0000000000d5", "ProtocolType": "tcp",
                      "ServerIp": "127.0.0.1", "ServerListenerPort": {{PublicPorts["tcp"]}}, "LocalIp": "127.0.0.1", "Port": {{echoPort}},
                      "ConnectionInfo": {{relay}} }
                  ]
                }
              }
            }
            """);
        await Server.WaitForAsync("0000000000d1: idle connection");
        await Server.WaitForAsync("0000000000d3: V3 link");
        await Server.WaitForAsync("0000000000d4: V4 link");
        await Server.WaitForAsync("0000000000d5: idle connection");
    }
}

/// <summary>Public clients of relayed tunnels, as curl would be.</summary>
public class RelayedTunnelTests(RelayedTunnels tunnels) : IClassFixture<RelayedTunnels>
{
    private readonly CancellationTokenSource cts = new(TimeSpan.FromSeconds(60));
    private static readonly string Credentials = "Proxy-Authorization: Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes("user:pass")) + "\r\n";

    /// <summary>Writes the text and reads until the reply holds <paramref name="until"/> or ends.</summary>
    private async Task<string> ExchangeAsync(Stream stream, string text, string until)
    {
        await stream.WriteAsync(Encoding.ASCII.GetBytes(text), cts.Token);
        var reply = new StringBuilder();
        var buffer = new byte[65536];
        int read;
        while (!reply.ToString().Contains(until) && (read = await stream.ReadAsync(buffer, cts.Token)) > 0)
            reply.Append(Encoding.Latin1.GetString(buffer, 0, read));
        return reply.ToString();
    }

    private async Task<NetworkStream> ConnectAsync(string tunnel)
    {
        var tcp = new TcpClient();
        await tcp.ConnectAsync(IPAddress.Loopback, tunnels.PublicPorts[tunnel], cts.Token);
        return tcp.GetStream();
    }

    [Theory]
    [InlineData("default")]
    [InlineData("V3")]
    [InlineData("V4")]
    public async Task An_http_proxy_tunnel_fetches_a_page_with_get_and_connect(string model)
    {
        var auth = model == "default" ? Credentials : "";
        await using (var get = await ConnectAsync(model))
            Assert.EndsWith(TestServers.Page, await ExchangeAsync(get,
                $"GET http://127.0.0.1:{tunnels.OriginPort}/ HTTP/1.1\r\nHost: 127.0.0.1:{tunnels.OriginPort}\r\n{auth}\r\n", TestServers.Page));

        await using var connect = await ConnectAsync(model);
        Assert.StartsWith("HTTP/1.1 200", await ExchangeAsync(connect,
            $"CONNECT 127.0.0.1:{tunnels.OriginPort} HTTP/1.1\r\nHost: 127.0.0.1:{tunnels.OriginPort}\r\n{auth}\r\n", "\r\n\r\n"));
        Assert.EndsWith(TestServers.Page, await ExchangeAsync(connect, $"GET / HTTP/1.1\r\nHost: 127.0.0.1:{tunnels.OriginPort}\r\n\r\n", TestServers.Page));
    }

    [Fact]
    public async Task Basic_authentication_challenges_refuses_and_admits()
    {
        var request = $"GET http://127.0.0.1:{tunnels.OriginPort}?q=1 HTTP/1.1\r\nHost: 127.0.0.1:{tunnels.OriginPort}\r\nConnection: keep-alive\r\n";
        await using (var none = await ConnectAsync("default"))
            Assert.StartsWith("HTTP/1.1 407", await ExchangeAsync(none, request + "\r\n", "\r\n\r\n"));
        await using (var wrong = await ConnectAsync("default"))
            Assert.StartsWith("HTTP/1.1 403", await ExchangeAsync(wrong,
                request + "Proxy-Authorization: Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes("user:wrong")) + "\r\n\r\n", "\r\n\r\n"));
        await using (var right = await ConnectAsync("default"))
            Assert.EndsWith(TestServers.Page, await ExchangeAsync(right, request + Credentials + "\r\n", TestServers.Page));

        // The query right after the host stays, and the origin is asked to close after its answer,
        // so that a next request of the client, maybe for another host, comes on a new connection.
        lock (tunnels.OriginRequests) Assert.Contains("/?q=1 close", tunnels.OriginRequests);
    }

    [Fact]
    public async Task Downloads_keep_to_the_tunnels_limit_and_the_traffic_is_reported()
    {
        var watch = Stopwatch.StartNew();
        await using (var stream = await ConnectAsync("default"))
        {
            var reply = await ExchangeAsync(stream, $"GET http://127.0.0.1:{tunnels.OriginPort}/big HTTP/1.1\r\nHost: 127.0.0.1:{tunnels.OriginPort}\r\n{Credentials}\r\n",
                "\r\n\r\n");
            var body = reply.Length - reply.IndexOf("\r\n\r\n") - 4;
            var buffer = new byte[65536];
            while (body < TestServers.BigSize)
                body += await stream.ReadAsync(buffer, cts.Token);
        }
        // One second's worth passes at once, the rest at the limit.
        Assert.InRange(watch.Elapsed.TotalSeconds, 0.8 * (TestServers.BigSize - RelayedTunnels.DownloadLimit) / RelayedTunnels.DownloadLimit, 20);

        await tunnels.Server.WaitForAsync("<- TrafficReport {\"UserDomainGuidId\":\"00000000-0000-0000-0000-0000000000d1\",\"UserRelayId\":\"relay-d1\"");
    }

    [Fact]
    public async Task A_connect_tunnel_ends_when_either_side_closes()
    {
        var upstream = new TcpListener(IPAddress.Loopback, 0);
        upstream.Start();
        var connect = $"CONNECT 127.0.0.1:{((IPEndPoint)upstream.LocalEndpoint).Port} HTTP/1.1\r\n\r\n";
        using var ends = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        try
        {
            // The upstream answers and closes: the client gets the answer, then the end.
            await using (var client = await ConnectAsync("V3"))
            {
                await client.WriteAsync(Encoding.ASCII.GetBytes(connect), ends.Token);
                using (var server = await upstream.AcceptTcpClientAsync(ends.Token))
                    await server.GetStream().WriteAsync("bye"u8.ToArray(), ends.Token);
                Assert.EndsWith("\r\n\r\nbye", await new StreamReader(client, Encoding.Latin1).ReadToEndAsync(ends.Token));
            }

            // The client closes: the idle upstream is closed too.
            var closing = await ConnectAsync("V3");
            Assert.StartsWith("HTTP/1.1 200", await ExchangeAsync(closing, connect, "\r\n\r\n"));
            using var idle = await upstream.AcceptTcpClientAsync(ends.Token);
            await closing.DisposeAsync();
            Assert.Equal(0, await idle.GetStream().ReadAsync(new byte[1], ends.Token));
        }
        finally
        {
            upstream.Stop();
        }
    }

    [Fact]
    public async Task A_tcp_tunnel_carries_an_echo()
    {
        await using var stream = await ConnectAsync("tcp");
        Assert.Equal("through the relay", await ExchangeAsync(stream, "through the relay", "through the relay"));
    }
}
