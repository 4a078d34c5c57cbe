/*
 * Runs the VPN as the server drives it. VpnFactory first rejects invalid configurations; the test
 * then starts the server from a written configuration, connects an in-process LocaltonetClient,
 * and posts StartVpn, AddFirewallRule, RemoveFirewallRule and StopVpn to the server's admin send
 * endpoint. After each post it polls the linker services until the adapter, the tuntap store or
 * the firewall list shows the change. The finally block stops the client and the server and clears
 * the environment variable.
 */
using System.Net.Http.Json;
using Jalvolor.Vpn.Shared;
using linker.messenger.entry;
using linker.messenger.firewall;
using linker.messenger.store.file;
using linker.messenger.tuntap;
using linker.nat;
using PrireVel.Enums;
using PrireVel.VPN;

namespace PrireVel.Tests;

/// <summary>
/// The VPN as the server drives it: the client in this process against the stand-in server, the
/// linker stand-in behind it.
/// </summary>
public class VpnTests : IDisposable
{
    // The key the program decrypts the server's VPN secrets with (VpnFactory's linker host).
    private const string SecretKey = "proxyvpn.jalvolor.com";
    /// <summary>
    /// Bounds every wait: UntilAsync's delay throws once this token is cancelled, which ends a test
    /// that never reaches its condition.
    /// </summary>
    private readonly CancellationTokenSource cts = new(TimeSpan.FromSeconds(90));
    private readonly string home = ProgramRunner.TempDirectory();

    /// <summary>
    /// Cancels any pending polls before deleting the temporary home directory and its contents.
    /// </summary>
    public void Dispose()
    {
        cts.Cancel();
        Directory.Delete(home, true);
    }

    private static VpnFirewallRule Rule(string id, VpnFirewallAction action, string? port = null) => new() { Id = id, Action = action, Port = port };

    // The server's message fields keep their names as written.
    private static readonly System.Text.Json.JsonSerializerOptions AsWritten = new();

    /// <summary>
    /// Polls every 100 ms. A condition that throws InvalidOperationException counts as not yet met.
    /// </summary>
    private async Task UntilAsync(Func<bool> condition)
    {
        while (true)
        {
            try { if (condition()) return; }
            catch (InvalidOperationException) { }
            await Task.Delay(100, cts.Token);
        }
    }

    [Fact]
    public async Task A_server_started_vpn_runs_keeps_its_firewall_policy_and_stops()
    {
        // Invalid settings are refused before anything is changed.
        var tuntap = new VpnTuntap { IP = "not-an-address", Name = "office" };
        var invalid = new VpnConfig { VpnKey = "group", VpnMasterKey = Convert.ToBase64String(new byte[40]), VpnMasterPassword = Convert.ToBase64String(new byte[40]), Tuntap = tuntap };
        await Assert.ThrowsAsync<ArgumentException>(() => VpnFactory.CreateVpnAsync(invalid));
        // With the address fixed, two rules sharing the id "same" make the configuration invalid
        // again.
        tuntap.IP = "10.6.0.2";
        invalid.FirewallRules = [Rule("same", VpnFirewallAction.Allow), Rule("same", VpnFirewallAction.Reject)];
        await Assert.ThrowsAsync<ArgumentException>(() => VpnFactory.CreateVpnAsync(invalid));
        // The refused attempts must not have switched the file store to in-memory mode.
        Assert.False(FileConfig.ForceInMemory);

        var config = Path.Combine(home, "tunnelserver.json");
        // No tunnels are configured. VpnSecretKey must equal the key the program decrypts the
        // server's VPN secrets with.
        File.WriteAllText(config, $$"""
            { "ControlHost": "127.0.0.1", "VpnSecretKey": "{{SecretKey}}",
              "Tokens": { "{{ProgramRunner.Token}}": { "AuthTokenName": "test-token", "Tunnels": [] } } }
            """);
        var (server, api) = await ProgramRunner.StartServerAsync(config);
        // Set before the client is created and cleared in finally.
        Environment.SetEnvironmentVariable("TUNNEL_API_URL", api);
        var client = new LocaltonetClient();
        using var http = new HttpClient { BaseAddress = new Uri(api.Replace("/api/", "/admin/send/")) };
        try
        {
            client.StartLocaltonet(ProgramRunner.Token);
            await UntilAsync(() => LocaltonetClient.ConnectionStatus == ConnectionStatus.Connected);
            // Given out of id order, so the firewall list is compared with the policy's ordering,
            // not with insertion order.
            List<VpnFirewallRule> rules = [Rule("b", VpnFirewallAction.Allow, "80"), Rule("a", VpnFirewallAction.Reject)];
            (await http.PostAsJsonAsync("StartVpn", new
            {
                Name = "office", UserId = Guid.NewGuid(), Host = "127.0.0.1:1802", VpnMasterKey = "master-key", VpnMasterPassword = "master-password",
                VpnKey = "group-key", VpnPassword = "group-password", FirewallRules = rules,
                Tuntap = new { IP = "10.6.0.2", PrefixLength = 24, Name = "VPN-Office", TuntapLanInfo = new[] { new { IP = "192.168.50.0", PrefixLength = 24 } } }
            }, AsWritten, cts.Token)).EnsureSuccessStatusCode();
            // A lambda, so each poll fetches the service again.
            var adapter = () => LinkerMessengerEntry.GetService<TuntapTransfer>();
            await UntilAsync(() => adapter().Status == TuntapStatus.Running);
            Assert.Equal("10.6.0.2", LinkerMessengerEntry.GetService<ITuntapClientStore>().Info.IP.ToString());

            // Rules added and removed come back in the order the policy gives them.
            IEnumerable<string> Ids() => LinkerMessengerEntry.GetService<FirewallTransfer>().Get().Select(r => r.Id);
            // Recomputed from the live rules list on each call, so it follows the add and the
            // removal below.
            IEnumerable<string> Policy() => VpnFactory.BuildFirewallPolicy(rules).Select(r => r.Id);
            Assert.Equal(Policy(), Ids());
            rules.Add(Rule("0", VpnFirewallAction.Allow, "443"));
            (await http.PostAsJsonAsync("AddFirewallRule", rules[^1], AsWritten, cts.Token)).EnsureSuccessStatusCode();
            await UntilAsync(() => Ids().SequenceEqual(Policy()));
            rules.RemoveAll(r => r.Id == "a");
            (await http.PostAsJsonAsync("RemoveFirewallRule", new { Id = "a" }, AsWritten, cts.Token)).EnsureSuccessStatusCode();
            await UntilAsync(() => Ids().SequenceEqual(Policy()));

            (await http.PostAsJsonAsync("StopVpn", new { }, AsWritten, cts.Token)).EnsureSuccessStatusCode();
            // Stopping counts as done only when the adapter is back to Normal and the tuntap
            // configuration no longer reports Running.
            await UntilAsync(() => adapter().Status == TuntapStatus.Normal && !LinkerMessengerEntry.GetService<linker.messenger.tuntap.client.TuntapConfigTransfer>().Info.Running);
        }
        finally
        {
            // Runs even when an assertion fails, so no client, server or environment setting
            // outlives the test.
            client.Stop();
            server.Dispose();
            Environment.SetEnvironmentVariable("TUNNEL_API_URL", null);
        }
    }
}
