using System.Diagnostics;
using PrireVel.Services.StickRequest;

namespace PrireVel.Tests;

/// <summary>
/// The AT command executor against the modem stand-in (stubs/modem) on a socat pseudo-terminal.
/// </summary>
public sealed class ModemTests : IDisposable
{
    private readonly string home = ProgramRunner.TempDirectory();
    private readonly Process modem;

    private string Link => Path.Combine(home, "modem0");
    private string Log => Path.Combine(home, "commands.log");

    public ModemTests()
    {
        File.WriteAllText(Path.Combine(home, "table.json"), """{ "AT+CFUN=0": "OK", "AT+CFUN=1": "OK", "AT+CPIN?": "+CPIN: SIM PIN\r\n\r\nOK" }""");
        var script = Path.Combine(ProgramRunner.Root, "stubs", "modem", "modem.py");
        modem = Process.Start(new ProcessStartInfo("socat",
            [$"PTY,link={Link},rawer", $"EXEC:python3 -u {script} {Path.Combine(home, "table.json")} {Log}"]) { RedirectStandardError = true })!;
        for (var i = 0; i < 50 && !File.Exists(Link); i++) Thread.Sleep(100);
    }

    public void Dispose()
    {
        modem.Stop();
        Directory.Delete(home, true);
    }

    private static UsbDeviceHttpStep Step(int order, string command, string expected, int retries = 1) =>
        new() { ExecutorType = "at-command", Order = order, AtCommand = command, AtExpectedResponse = expected, MaxRetries = retries, RetryDelayMs = 100 };

    private string[] Commands() => File.Exists(Log) ? File.ReadAllLines(Log) : [];

    [Fact]
    public async Task The_executor_pings_probes_the_model_and_rotates_by_ordered_steps()
    {
        using var executor = new AtCommandExecutor();
        await executor.ConnectAsync(Link);
        Assert.True(await executor.PingAsync());
        Assert.Equal("SIM7600X-H", await executor.ProbeModelAsync());
        await executor.RotateIPAsync([Step(2, "AT+CFUN=1", "OK"), new UsbDeviceHttpStep { ExecutorType = "http", Order = 0 }, Step(1, "AT+CFUN=0", "OK")]);
        Assert.Equal(["AT", "AT+GMM", "AT+CFUN=0", "AT+CFUN=1"], Commands());
    }

    [Fact]
    public async Task A_step_whose_reply_lacks_the_expected_text_is_retried_then_fails()
    {
        using var executor = new AtCommandExecutor();
        await executor.ConnectAsync(Link);
        var failure = await Assert.ThrowsAsync<InvalidOperationException>(() => executor.RotateIPAsync([Step(1, "AT+CPIN?", "READY", retries: 2)]));
        Assert.Contains("READY", failure.Message);
        Assert.Equal(["AT+CPIN?", "AT+CPIN?"], Commands());
    }

    [Fact]
    public async Task A_rotate_ip_from_the_server_reaches_the_modem_through_the_program()
    {
        var config = Path.Combine(home, "tunnelserver.json");
        File.WriteAllText(config, $$"""{ "ControlHost": "127.0.0.1", "Tokens": { "{{ProgramRunner.Token}}": { "AuthTokenName": "test-token", "Tunnels": [] } } }""");
        var (server, api) = await ProgramRunner.StartServerAsync(config);
        using (server)
        using (var client = ProgramRunner.Start(home, new Dictionary<string, string> { ["TUNNEL_API_URL"] = api }, "--authtoken", ProgramRunner.Token))
        {
            await client.WaitForAsync("AuthTokenName loaded");
            using var http = new HttpClient();
            var steps = $$"""{ "PortName": "{{Link}}", "BaudRate": 115200, "Steps": [ { "ExecutorType": "at-command", "Order": 1, "AtCommand": "AT+CFUN=0", "AtExpectedResponse": "OK", "MaxRetries": 1 } ] }""";
            (await http.PostAsync(api.Replace("/api/", "/admin/send/RotateIp"), new StringContent(steps))).EnsureSuccessStatusCode();
            await server.WaitForAsync("<- RotateIpResult {\"Ok\":true");
            Assert.Equal(["AT+CFUN=0"], Commands());
        }
    }
}
