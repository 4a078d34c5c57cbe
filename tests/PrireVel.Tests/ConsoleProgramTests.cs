namespace PrireVel.Tests;

/// <summary>
/// The console program's options, run as a user runs them.
/// </summary>
public class ConsoleProgramTests : IDisposable
{
    private readonly string home = ProgramRunner.TempDirectory();

    public void Dispose() => Directory.Delete(home, true);

    [Fact]
    public async Task Help_and_version_print_and_exit()
    {
        var (code, output) = await ProgramRunner.RunAsync(home, null, "--help");
        Assert.Equal(0, code);
        foreach (var option in new[] { "--authtoken", "--version", "--net", "--network", "--install-service", "--proxy", "--proxy-user", "F7", "F12" })
            Assert.Contains(option, output);

        (code, output) = await ProgramRunner.RunAsync(home, null, "--version");
        Assert.Equal(0, code);
        Assert.Equal(PrireVel.StaticContent.StaticValues.version, output.Trim());
    }

    [Fact]
    public async Task Network_lists_the_interfaces_that_are_up()
    {
        var (code, output) = await ProgramRunner.RunAsync(home, null, "--network");
        Assert.Equal(0, code);
        Assert.Contains("Network: lo", output);
        Assert.Contains("IP: 127.0.0.1", output);
    }

    [Theory]
    [InlineData("--net nosuch0 --ip 127.0.0.1", "no network with this name")]
    [InlineData("--net lo --ip 192.0.2.77", "is not an address of network lo")]
    [InlineData("--proxy ftp://proxy:21", "Invalid proxy URL")]
    [InlineData("--proxy-user user:pass", "--proxy-user requires --proxy")]
    [InlineData("--proxy http://proxy:3128 --proxy-user nopassword", "--proxy-user must be user:password")]
    public async Task Bad_network_or_proxy_options_end_with_the_reason(string arguments, string reason)
    {
        var (code, output) = await ProgramRunner.RunAsync(home, null, [.. arguments.Split(' '), "--authtoken", ProgramRunner.Token]);
        Assert.Equal(1, code);
        Assert.Contains(reason, output.Replace("\n", " "));
    }

    [Fact]
    public async Task Without_a_token_or_a_console_the_program_ends()
    {
        var (code, output) = await ProgramRunner.RunAsync(home, null);
        Assert.Equal(1, code);
        Assert.Contains("pass authtoken <token>", output);
    }

    [Fact]
    public async Task A_token_given_once_is_saved_for_the_next_run()
    {
        using (var first = ProgramRunner.Start(home, null, "--authtoken", ProgramRunner.Token))
            await first.WaitForAsync("headless log");
        using var second = ProgramRunner.Start(home, null);
        await second.WaitForAsync("headless log");
        Assert.DoesNotContain("Wrong Token", second.Text);
    }

    [Fact]
    public async Task A_second_run_with_the_same_token_ends()
    {
        using var first = ProgramRunner.Start(home, null, "--authtoken", ProgramRunner.Token);
        await first.WaitForAsync("headless log");
        var (code, output) = await ProgramRunner.RunAsync(home, null, "--authtoken", ProgramRunner.Token);
        Assert.Equal(1, code);
        Assert.Contains("This token is used in another", output);
    }

    [Fact]
    public async Task Install_service_writes_a_unit_that_runs_the_same_arguments_as_the_service()
    {
        var calls = Path.Combine(home, "systemctl.calls");
        var environment = new Dictionary<string, string>
        {
            ["PATH"] = Path.Combine(ProgramRunner.Root, "stubs", "systemctl") + ":" + Environment.GetEnvironmentVariable("PATH"),
            ["SYSTEMCTL_LOG"] = calls
        };
        var unit = "/etc/systemd/system/Localtonet_TESTTOKEN.service";
        Directory.CreateDirectory(Path.GetDirectoryName(unit)!);
        try
        {
            var (code, output) = await ProgramRunner.RunAsync(home, environment, "--authtoken", ProgramRunner.Token, "--net", "lo", "--ip", "127.0.0.1", "--install-service");
            Assert.Equal(0, code);
            Assert.Contains("Localtonet_TESTTOKEN installed", output);
            var execStart = File.ReadAllLines(unit).Single(l => l.StartsWith("ExecStart="));
            Assert.EndsWith($"NorvoRio.dll --authtoken {ProgramRunner.Token} --net lo --ip 127.0.0.1 --iamservice", execStart);
            Assert.Equal(["daemon-reload", "enable --now Localtonet_TESTTOKEN"], File.ReadAllLines(calls));
        }
        finally
        {
            File.Delete(unit);
        }
    }
}
