/*
 * Drives the tunnel pool end to end through a running server and client program. PoolServer starts
 * a loopback HTTP origin and a UDP echo server, launches the server with one pool relay and one
 * Shadowsocks tunnel, and reads the pool session id and the relay certificate fingerprint from the
 * server's output. Each test posts pool commands to the server's admin endpoint through
 * CommandAsync and finds the client's PoolCommandResult by that command's fresh Id. All tests in
 * the class share one PoolServer fixture, so each test uses its own backend ids. The last test
 * checks PoolNetworkScope access rules directly, without any server.
 */
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using PrireVel.Models;
using PrireVel.Services.TunnelPools;

namespace PrireVel.Tests;

/// <summary>
/// The stand-in server with the pool capabilities and its pool relay, and the program with a
/// Shadowsocks tunnel on this machine that can become a pool's ingress; pool commands go through
/// the server's admin endpoint, as the server would send them.
/// </summary>
public sealed class PoolServer : ServerAndProgram
{
    /// <summary>
    /// Deployment and Secret must match the PoolRelay entry written into the server configuration
    /// and the connect grants sent later; Tunnel is the id both in the token's tunnel list and in
    /// every pool identity.
    /// </summary>
    internal const string Deployment = "11111111-1111-1111-1111-111111111111", Secret = "pool-secret", Tunnel = "00000000-0000-0000-0000-0000000000c1";
    internal const string Method = "aes-256-gcm", Password = "pool-pass";
    /// <summary>
    /// RelayPort is where backends and ingress link to the relay, PoolPort is the relay's public
    /// port for the deployment, and IngressPort is the listener of the local tunnel that can become
    /// the ingress.
    /// </summary>
    internal int RelayPort { get; } = TestServers.FreePort();
    internal int PoolPort { get; } = TestServers.FreePort();
    internal int IngressPort { get; } = TestServers.FreePort();
    /// <summary>
    /// Known only once InitializeAsync has started the origin and echo servers.
    /// </summary>
    internal int OriginPort { get; private set; }
    internal int EchoPort { get; private set; }
    /// <summary>
    /// Empty until the server has logged the client's PoolSession message.
    /// </summary>
    internal string SessionId { get; private set; } = "";
    internal string Certificate { get; private set; } = "";

    public override async Task InitializeAsync()
    {
        // Both stop when the fixture's Stopping token is cancelled; the origin's request list is
        // discarded here.
        OriginPort = TestServers.StartOrigin([], Stopping.Token);
        EchoPort = TestServers.StartUdpEcho(Stopping.Token);
        await StartAsync($$"""
            {
              "ControlHost": "127.0.0.1",
              "ServerCapabilities": ["tunnel-backend-prepare-v1", "tunnel-pool-data-v1"],
              "PoolRelay": { "Port": {{RelayPort}}, "Pools": [ { "DeploymentId": "{{Deployment}}", "Secret": "{{Secret}}", "PublicPort": {{PoolPort}} } ] },
              "Tokens": { "{{ProgramRunner.Token}}": { "AuthTokenName": "test-token", "Tunnels": [
                { "UserDomainGuidId": "{{Tunnel}}", "ProtocolType": "clientrelay_proxysocks",
                  "BasicAuthenticationUsername": "{{Method}}", "BasicAuthenticationPassword": "{{Password}}",
                  "ServerIp": "127.0.0.1", "ServerListenerPort": {{IngressPort}}, "ConnectionInfo": { "Host": "127.0.0.1", "Port": {{TestServers.FreePort()}} } }
              ] } }
            }
            """);
        // Waits until the server output holds the client's PoolSession message, then takes the
        // session id and the uppercase hex certificate fingerprint from that text; a pattern that
        // does not match leaves an empty string.
        var text = await Server.WaitForAsync("<- PoolSession");
        SessionId = Regex.Match(text, "\"SessionId\":\"([0-9a-f-]+)\"").Groups[1].Value;
        Certificate = Regex.Match(text, "pool relay certificate sha256: ([0-9A-F]+)").Groups[1].Value;
    }

    /// <summary>
    /// A base address ending in /api/ becomes one ending in /admin/send/PoolCommand.
    /// </summary>
    internal string AdminSend => Api.Replace("/api/", "/admin/send/PoolCommand");

    /// <summary>
    /// The generation is a fixed prefix with the epoch appended, so only single-digit epochs give a
    /// 12-digit last group, e.g. epoch 2 ends in 000000000002; poolVersion is always 1.
    /// </summary>
    internal object Identity(string backend, long epoch) => new
    {
        sessionId = SessionId, tunnelId = Tunnel, backendId = backend, generation = "bbbbbbbb-0000-0000-0000-00000000000" + epoch, epoch, poolVersion = 1
    };

    /// <summary>Sends one pool command and returns the client's PoolCommandResult for it.</summary>
    internal async Task<JsonNode> CommandAsync(string process, object body)
    {
        // The "N" format has no hyphens; this Id is the marker used to find this command's result
        // in the shared server output.
        var id = Guid.NewGuid().ToString("N");
        using var http = new HttpClient();
        // The command body is serialized to UTF-8 JSON and carried as base64 inside the JSON
        // envelope the admin endpoint takes.
        var data = JsonSerializer.Serialize(new { Id = id, Process = process, Body = Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(body)) });
        (await http.PostAsync(AdminSend, new StringContent(data))).EnsureSuccessStatusCode();
        // Any output containing the Id ends the wait, and the regex then captures the JSON
        // following "<- PoolCommandResult " on that line. If nothing matches, JsonNode.Parse gets
        // an empty string and throws.
        var text = await Server.WaitForAsync($"\"Id\":\"{id}\"");
        return JsonNode.Parse(Regex.Match(text, "<- PoolCommandResult (.*\"Id\":\"" + id + "\".*)").Groups[1].Value)!;
    }
}

/// <summary>Tunnel pool backends and ingress, driven by the server's pool commands.</summary>
public class TunnelPoolTests(PoolServer pool) : IClassFixture<PoolServer>
{
    /// <summary>
    /// xUnit builds a new class instance per test, so each test gets its own 60-second token.
    /// </summary>
    private readonly CancellationTokenSource cts = new(TimeSpan.FromSeconds(60));

    /// <summary>
    /// Asks the client to prepare a TCP backend that forwards to the given local port.
    /// </summary>
    private object Prepare(string backend, long epoch, int port) =>
        new { contractVersion = 1, identity = pool.Identity(backend, epoch), transport = "Tcp", localHost = "127.0.0.1", localPort = port };

    [Fact]
    public async Task Backends_are_prepared_and_probed_and_a_stale_epoch_is_refused()
    {
        const string reachable = "aaaaaaaa-0000-0000-0000-000000000001", unreachable = "aaaaaaaa-0000-0000-0000-000000000002";
        // Epoch 2 is prepared against the live origin, so the probe that follows can reach it.
        Assert.Equal("prepared", (string?)(await pool.CommandAsync("PrepareTunnelBackendV1", Prepare(reachable, 2, pool.OriginPort)))["Status"]!["State"]);
        var probe = (await pool.CommandAsync("ProbeTunnelBackendV1", new { contractVersion = 1, identity = pool.Identity(reachable, 2) }))["Status"]!;
        Assert.Equal(("prepared", true), ((string?)probe["State"], (bool?)probe["LocalTcpReachable"]));

        // A freshly freed port has no listener, so the probe of this epoch-1 backend reports
        // local-tcp-unreachable.
        await pool.CommandAsync("PrepareTunnelBackendV1", Prepare(unreachable, 1, TestServers.FreePort()));
        probe = (await pool.CommandAsync("ProbeTunnelBackendV1", new { contractVersion = 1, identity = pool.Identity(unreachable, 1) }))["Status"]!;
        Assert.Equal((false, "local-tcp-unreachable"), ((bool?)probe["LocalTcpReachable"], (string?)probe["ProbeError"]));

        // Epoch 1 is lower than the epoch 2 already accepted for this backend, so the client
        // answers "stale".
        Assert.Equal("stale", (string?)(await pool.CommandAsync("PrepareTunnelBackendV1", Prepare(reachable, 1, pool.OriginPort)))["Status"]!["State"]);
    }

    [Fact]
    public async Task A_started_shadowsocks_backend_serves_the_pool_and_a_pool_ingress_feeds_it()
    {
        const string backend = "cccccccc-0000-0000-0000-000000000001";
        // Sent as a JSON string inside the command; it points the backend's Shadowsocks service at
        // the pool's public port with the tunnel's method and password.
        var configuration = JsonSerializer.Serialize(new
        {
            userDomainGuidId = PoolServer.Tunnel, protocolType = "proxysocks", basicAuthenticationUsername = PoolServer.Method,
            basicAuthenticationPassword = PoolServer.Password, serverIp = "127.0.0.1", serverListenerPort = pool.PoolPort
        });
        // The grant carries the deployment id and secret registered on the relay, so the relay
        // accepts the backend's link.
        var grant = new { backendId = backend, generation = "bbbbbbbb-0000-0000-0000-000000000001", epoch = 1, deploymentId = PoolServer.Deployment, secret = PoolServer.Secret };
        var started = await pool.CommandAsync("StartTunnelBackendV1", new
        {
            identity = pool.Identity(backend, 1), backend = new { backendId = backend }, connect = grant,
            relayHost = "127.0.0.1", relayPort = pool.RelayPort, certificateSha256 = pool.Certificate, protocolType = 4, configuration
        });
        // The command only reports "connecting"; the link itself shows up later in the server
        // output.
        Assert.Equal("connecting", (string?)started["Status"]!["State"]);
        await pool.Server.WaitForAsync("backend link");

        // A public client of the pool reaches the origin through the relay and the backend.
        var (ssLocal, http) = await ShadowsocksTunnelTests.SsLocalAsync(pool.PoolPort, PoolServer.Method, PoolServer.Password);
        try { Assert.Equal(TestServers.Page, await http.GetStringAsync($"http://127.0.0.1:{pool.OriginPort}/", cts.Token)); }
        finally { ssLocal.Stop(); }
        // Waits for the program to report the pool's public port as an added PROXYSOCKS tunnel.
        await pool.Program.WaitForAsync($"ADDED   127.0.0.1:{pool.PoolPort} PROXYSOCKS");

        // The tunnel on this machine becomes the pool's ingress: its datagrams are served by the pool.
        var ingress = await pool.CommandAsync("SetPoolIngressV1", new
        {
            identity = pool.Identity("dddddddd-0000-0000-0000-000000000001", 1),
            route = new { definition = new { tunnelId = PoolServer.Tunnel }, connect = new { deploymentId = PoolServer.Deployment, secret = PoolServer.Secret }, relayHost = "127.0.0.1", relayPort = pool.RelayPort, certificateSha256 = pool.Certificate }
        });
        Assert.Equal("ingress-connecting", (string?)ingress["Status"]!["State"]);
        // The ingress is used only once the server has logged its link.
        await pool.Server.WaitForAsync("ingress link");
        var tunnelPort = TestServers.FreePort();
        // ss-tunnel in UDP mode (-U) sends datagrams from tunnelPort through the ingress port to
        // the UDP echo server.
        using var ssTunnel = Process.Start(new ProcessStartInfo("ss-tunnel", ["-s", "127.0.0.1", "-p", pool.IngressPort.ToString(), "-l", tunnelPort.ToString(),
            "-L", $"127.0.0.1:{pool.EchoPort}", "-k", PoolServer.Password, "-m", PoolServer.Method, "-U"]) { RedirectStandardError = true, RedirectStandardOutput = true })!;
        // UdpExchangeAsync resends every half second, so datagrams lost while the path comes up do
        // not fail the test.
        try { Assert.Equal("into the pool", await TestServers.UdpExchangeAsync(tunnelPort, "into the pool", cts.Token)); }
        finally { ssTunnel.Stop(); }
        // The server output records the UDP flow that passed through the pool.
        Assert.Contains("flow {\"Kind\":\"udp\"", pool.Server.Text);
    }

    [Fact]
    public async Task A_malformed_ingress_command_is_refused_as_invalid()
    {
        using var http = new HttpClient();
        // The body is the base64 of a truncated JSON object, so the command cannot be parsed.
        var data = JsonSerializer.Serialize(new { Id = "malformed", Process = "SetPoolIngressV1", Body = Convert.ToBase64String("{\"identity\":"u8.ToArray()) });
        (await http.PostAsync(pool.AdminSend, new StringContent(data))).EnsureSuccessStatusCode();
        Assert.Contains("\"Id\":\"malformed\",\"ErrorCode\":\"pool-invalid-command\"", await pool.Server.WaitForAsync("\"Id\":\"malformed\""));
    }

    [Fact]
    public async Task A_bare_address_in_the_access_rules_is_that_one_host()
    {
        var scope = new PoolNetworkScope(Guid.NewGuid(), new ClientRelayPort { PoolAccessControlAddresses = ["10.1.2.3", "192.168.0.0/16"], PoolAllowAccessControl = true });
        Assert.True(await scope.AllowsAsync("10.1.2.3"));
        Assert.True(await scope.AllowsAsync("192.168.7.7"));
        Assert.False(await scope.AllowsAsync("10.9.9.9"));
    }
}
