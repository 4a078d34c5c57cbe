using System.Net;
using System.Net.Sockets;
using Localtonet.HttpTransport;
using PrireVel.Networking;

namespace PrireVel.Tests;

/// <summary>
/// The program's outbound routes to the stand-in server: through an HTTP or SOCKS5 proxy, and
/// through the stand-in's HTTPS transport gateway, forced or as the fallback of a refused native
/// route. Each test runs an HTTP proxy tunnel and a udp tunnel.
/// </summary>
public class OutboundRouteTests : IDisposable
{
    private readonly CancellationTokenSource cts = new(TimeSpan.FromSeconds(90));
    private readonly string home = ProgramRunner.TempDirectory();
    private readonly int originPort, echoPort, relayPort = TestServers.FreePort(), kcpPort = TestServers.FreePort(), gatewayPort = TestServers.FreePort();
    private readonly int httpTunnelPort = TestServers.FreePort(), udpTunnelPort = TestServers.FreePort();
    private readonly List<IDisposable> running = new();

    public OutboundRouteTests()
    {
        originPort = TestServers.StartOrigin([], cts.Token);
        echoPort = TestServers.StartUdpEcho(cts.Token);
    }

    public void Dispose()
    {
        running.ForEach(r => r.Dispose());
        cts.Cancel();
        Directory.Delete(home, true);
    }

    private string CertificateFile => Path.Combine(home, "gateway.pem");

    /// <summary>Starts the stand-in with its gateway and the program; returns the server once both tunnels are up.</summary>
    private async Task<RunningProgram> StartAsync(string relayHost, string model, Dictionary<string, string> environment, params string[] arguments)
    {
        var connection = $$"""{ "Host": "{{relayHost}}", "Port": {{relayPort}}, "KcpPort": {{kcpPort}} }""";
        var config = Path.Combine(home, "tunnelserver.json");
        File.WriteAllText(config, $$"""
            {
              "ControlHost": "127.0.0.1",
              "Gateway": { "Port": {{gatewayPort}}, "CertificateFile": "gateway.pem" },
              "Tokens": { "{{ProgramRunner.Token}}": { "AuthTokenName": "test-token", "Tunnels": [
                { "UserDomainGuidId": "00000000-0000-0000-0000-0000000000f1", "ProtocolType": "proxyhttp", "TcpModel": "{{model}}",
                  "ServerIp": "127.0.0.1", "ServerListenerPort": {{httpTunnelPort}}, "ConnectionInfo": {{connection}} },
                { "UserDomainGuidId": "00000000-0000-0000-0000-0000000000f2", "ProtocolType": "udp",
                  "ServerIp": "127.0.0.1", "ServerListenerPort": {{udpTunnelPort}}, "LocalIp": "127.0.0.1", "Port": {{echoPort}},
                  "ConnectionInfo": {{connection}} }
              ] } }
            }
            """);
        var (server, api) = await ProgramRunner.StartServerAsync(config);
        running.Add(server);
        environment["TUNNEL_API_URL"] = api;
        running.Add(ProgramRunner.Start(home, environment, ["--authtoken", ProgramRunner.Token, .. arguments]));
        await server.WaitForAsync("0000000000f2\",\"TunnelStatus\"");
        return server;
    }

    /// <summary>A page through the HTTP proxy tunnel.</summary>
    private async Task FetchAsync()
    {
        using var http = new HttpClient(new HttpClientHandler { Proxy = new WebProxy($"http://127.0.0.1:{httpTunnelPort}") });
        Assert.Equal(TestServers.Page, await http.GetStringAsync($"http://127.0.0.1:{originPort}/", cts.Token));
    }

    /// <summary>A page through the HTTP proxy tunnel and a datagram through the udp tunnel.</summary>
    private async Task UseTunnelsAsync()
    {
        await FetchAsync();
        Assert.Equal("datagram", await TestServers.UdpExchangeAsync(udpTunnelPort, "datagram", cts.Token));
    }

    private Dictionary<string, string> Gateway(string mode) => new()
    {
        [HttpTransportOptions.EnvironmentVariable] = $"https://127.0.0.1:{gatewayPort}/transport/v1/",
        [HttpTransportOptions.ModeEnvironmentVariable] = mode,
        ["SSL_CERT_FILE"] = CertificateFile
    };

    [Fact]
    public async Task An_http_proxy_with_basic_authentication_carries_the_relay_links()
    {
        var (tinyproxy, proxyPort, proxyLog) = await TestServers.StartTinyproxyAsync(home);
        try
        {
            // An HTTP proxy carries no UDP, so the proxy tunnel here is a plain TCP one.
            await StartAsync("127.0.0.1", "", new(), "--proxy", $"http://user:pass@127.0.0.1:{proxyPort}");
            await FetchAsync();
            Assert.Contains($"CONNECT 127.0.0.1:{relayPort} HTTP/1.1", File.ReadAllText(proxyLog));
        }
        finally
        {
            tinyproxy.Stop();
        }
    }

    [Fact]
    public async Task A_socks5_proxy_carries_the_tunnels_udp_through_udp_associate()
    {
        var (dante, proxyPort, danteLog) = await TestServers.StartDanteAsync(home);
        try
        {
            await StartAsync("127.0.0.1", "V4", new(), "--proxy", $"socks5://127.0.0.1:{proxyPort}");
            await UseTunnelsAsync();
            Assert.Contains("udp/udpassociate", File.ReadAllText(danteLog));
        }
        finally
        {
            dante.Stop();
        }
    }

    [Fact]
    public async Task A_socks5_proxy_that_refuses_udp_fails_the_udp_tunnel_with_its_reason()
    {
        var proxyPort = TestServers.FreePort();
        var microsocks = await TestServers.StartAsync("microsocks", proxyPort, "-i", "127.0.0.1", "-p", proxyPort.ToString());
        try
        {
            var server = await StartAsync("127.0.0.1", "", new(), "--proxy", $"socks5://127.0.0.1:{proxyPort}");
            Assert.Contains("0000000000f2\",\"TunnelStatus\":\"Failed: Native UDP and HTTPS datagram transport are unavailable. SOCKS5 proxy UDP ASSOCIATE rejected (reply 7).", server.Text);
        }
        finally
        {
            microsocks.Stop();
        }
    }

    [Fact]
    public async Task Https_mode_carries_every_tunnel_through_the_gateway()
    {
        var server = await StartAsync("127.0.0.1", "V4", Gateway("https"));
        await UseTunnelsAsync();
        Assert.Contains($"gateway: udp session to port {kcpPort}", server.Text);
        Assert.Contains($"gateway: udp session to port {relayPort}", server.Text);
    }

    [Fact]
    public async Task Auto_mode_falls_back_to_the_gateway_when_the_native_route_is_refused()
    {
        // The relay listens on 127.0.0.1 only, so 127.0.0.2 refuses; the gateway reaches it.
        var server = await StartAsync("127.0.0.2", "V4", Gateway("auto"));
        await UseTunnelsAsync();
        Assert.Contains($"gateway: udp session to port {kcpPort}", server.Text);
        Assert.Contains($"gateway: udp session to port {relayPort}", server.Text);
    }

    [Fact]
    public async Task A_gateway_refusal_carries_its_operation_and_status()
    {
        await StartAsync("127.0.0.1", "", new());
        var certificate = System.Security.Cryptography.X509Certificates.X509Certificate2.CreateFromPem(File.ReadAllText(CertificateFile));
        using var http = new HttpClient(new SocketsHttpHandler
        {
            SslOptions = { RemoteCertificateValidationCallback = (_, presented, _, _) => presented?.GetCertHashString() == certificate.GetCertHashString() }
        });
        var gateway = new Uri($"https://127.0.0.1:{gatewayPort}/transport/v1/");
        Assert.Equal(new HttpTransportCapabilities(1, true, true), await HttpDuplexStream.ProbeAsync(http, gateway, cts.Token));

        var closed = TestServers.FreePort();
        var refused = await Assert.ThrowsAsync<IOException>(() => HttpDuplexStream.ConnectAsync(http, gateway, "tcp", closed, cts.Token));
        Assert.Equal("HTTPS transport open failed: HTTP 502", ProxyDiagnostics.Error(refused));

        await using var echo = await HttpDuplexStream.ConnectAsync(http, gateway, "udp", echoPort, cts.Token);
        await DatagramFraming.WriteAsync(echo, "framed"u8.ToArray(), cts.Token);
        Assert.Equal("framed"u8.ToArray(), await DatagramFraming.ReadAsync(echo, cts.Token));
    }
}
