using System.Net.Sockets;
using System.Text;
using PrireVel.Enums;

namespace PrireVel.Tests;

/// <summary>
/// The client against the stand-in server: sign-in, the tunnel table, stopping a tunnel, a wrong
/// token and reconnecting.
/// </summary>
public class ControlConnectionTests : IDisposable
{
    private readonly string home = ProgramRunner.TempDirectory();
    private readonly CancellationTokenSource cts = new(TimeSpan.FromSeconds(60));
    private readonly int echoPort;
    private readonly int relayPort = TestServers.FreePort();
    private readonly string config;

    public ControlConnectionTests()
    {
        echoPort = TestServers.StartEcho(cts.Token);
        config = Path.Combine(home, "tunnelserver.json");
        File.WriteAllText(config, $$"""
            {
              "ControlHost": "127.0.0.1",
              "Tokens": {
                "{{ProgramRunner.Token}}": {
                  "AuthTokenName": "test-token",
                  "Subscription": "test plan",
                  "Tunnels": [
                    { "UserDomainGuidId": "00000000-0000-0000-0000-00000000000a", "ProtocolType": "clientrelay_tcp",
                      "ServerIp": "127.0.0.1", "ServerListenerPort": {{relayPort}}, "LocalIp": "127.0.0.1", "Port": {{echoPort}} }
                  ]
                }
              }
            }
            """);
    }

    public void Dispose()
    {
        cts.Cancel();
        Directory.Delete(home, true);
    }

    private Dictionary<string, string> Environment(string api) => new() { ["TUNNEL_API_URL"] = api };

    [Fact]
    public async Task Headless_run_signs_in_serves_the_tunnels_and_drops_a_stopped_one()
    {
        var (server, api) = await ProgramRunner.StartServerAsync(config);
        using (server)
        using (var client = ProgramRunner.Start(home, Environment(api), "--authtoken", ProgramRunner.Token))
        {
            await client.WaitForAsync("AuthTokenName loaded: test-token");
            await client.WaitForAsync($"ADDED   127.0.0.1:{relayPort} CLIENTRELAY_TCP -> 127.0.0.1:{echoPort}");
            await server.WaitForAsync("\"TunnelStatus\":\"Online\"");

            using (var tcp = new TcpClient())
            {
                await tcp.ConnectAsync("127.0.0.1", relayPort, cts.Token);
                var sent = Encoding.ASCII.GetBytes("through the tunnel");
                await tcp.GetStream().WriteAsync(sent, cts.Token);
                var received = new byte[sent.Length];
                await tcp.GetStream().ReadExactlyAsync(received, cts.Token);
                Assert.Equal(sent, received);
            }

            using var http = new HttpClient();
            var stop = await http.PostAsync(api.Replace("/api/", "/admin/tunnels/00000000-0000-0000-0000-00000000000a/stop"), null, cts.Token);
            Assert.True(stop.IsSuccessStatusCode);
            await client.WaitForAsync($"DELETED 127.0.0.1:{relayPort} CLIENTRELAY_TCP");
            await server.WaitForAsync("\"TunnelStatus\":\"Stopped\"");
        }
    }

    [Fact]
    public async Task The_control_connection_follows_the_proxy_option()
    {
        var (tinyproxy, proxyPort, proxyLog) = await TestServers.StartTinyproxyAsync(home);
        var (server, api) = await ProgramRunner.StartServerAsync(config);
        try
        {
            using var client = ProgramRunner.Start(home, Environment(api), "--authtoken", ProgramRunner.Token,
                "--proxy", $"http://127.0.0.1:{proxyPort}", "--proxy-user", "user:pass");
            await client.WaitForAsync("AuthTokenName loaded: test-token");
            Assert.Contains($"CONNECT {new Uri(api).Authority} HTTP/1.1", File.ReadAllText(proxyLog));
        }
        finally
        {
            server.Dispose();
            tinyproxy.Stop();
        }
    }

    [Fact]
    public async Task A_wrong_token_ends_with_the_servers_message()
    {
        var (server, api) = await ProgramRunner.StartServerAsync(config);
        using (server)
        {
            var (code, output) = await ProgramRunner.RunAsync(home, Environment(api), "--authtoken", "WRONGTOKEN123456789abcdefghijklmn");
            Assert.Equal(1, code);
            Assert.Contains("Invalid auth token.", output);
        }
    }

    [Fact]
    public async Task Service_mode_runs_the_client_headless()
    {
        var (server, api) = await ProgramRunner.StartServerAsync(config);
        using (server)
        using (ProgramRunner.Start(home, Environment(api), "--authtoken", ProgramRunner.Token, "--iamservice"))
            await server.WaitForAsync("\"TunnelStatus\":\"Online\"");
    }

    [Fact]
    public async Task The_client_reconnects_when_the_server_returns()
    {
        var port = TestServers.FreePort();
        var (server, api) = await ProgramRunner.StartServerAsync(config, port);
        System.Environment.SetEnvironmentVariable("TUNNEL_API_URL", api);
        var client = new LocaltonetClient();
        try
        {
            client.StartLocaltonet(ProgramRunner.Token);
            await WaitForStatusAsync(ConnectionStatus.Connected);
            Assert.Equal("test-token", StaticContent.StaticValues.userInfoStatic?.AuthTokenName);

            server.Dispose();
            await WaitForStatusAsync(ConnectionStatus.Reconnecting);
            Assert.Empty(StaticContent.StaticValues.sessionStatus.UserTunnel);

            (server, _) = await ProgramRunner.StartServerAsync(config, port);
            await WaitForStatusAsync(ConnectionStatus.Connected);
            await server.WaitForAsync("\"TunnelStatus\":\"Online\"");
        }
        finally
        {
            client.Stop();
            server.Dispose();
            System.Environment.SetEnvironmentVariable("TUNNEL_API_URL", null);
        }
    }

    private async Task WaitForStatusAsync(ConnectionStatus status)
    {
        while (LocaltonetClient.ConnectionStatus != status)
            await Task.Delay(100, cts.Token);
    }
}
