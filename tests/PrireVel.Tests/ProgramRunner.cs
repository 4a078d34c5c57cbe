using System.Diagnostics;
using System.Text;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PrireVel.Tests;

/// <summary>
/// Runs the built console program and the stand-in server as a user would, from the solution's
/// build output.
/// </summary>
internal static class ProgramRunner
{
    internal static readonly string Root = FindRoot();
    private static readonly string Configuration = new DirectoryInfo(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory)).Parent!.Name;

    internal const string Token = "TESTTOKEN0123456789abcdefghijklmn";

    private static string FindRoot()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(directory.FullName, "NorvoRio.slnx")))
            directory = directory.Parent!;
        return directory.FullName;
    }

    private static string Output(string project, string name) => Path.Combine(Root, project, "bin", Configuration, "net10.0", name);

    /// <summary>Starts the program with its input and output redirected, in a HOME of its own.</summary>
    internal static RunningProgram Start(string home, IDictionary<string, string>? environment, params string[] arguments)
    {
        var start = new ProcessStartInfo("dotnet", [Output("NorvoRio/src", "NorvoRio.dll"), .. arguments])
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        start.Environment["HOME"] = home;
        start.Environment.Remove("TUNNEL_API_URL");
        foreach (var (name, value) in environment ?? new Dictionary<string, string>())
            start.Environment[name] = value;
        return new RunningProgram(Process.Start(start)!);
    }

    /// <summary>Runs the program to its end and returns its exit code and output.</summary>
    internal static async Task<(int ExitCode, string Output)> RunAsync(string home, IDictionary<string, string>? environment, params string[] arguments)
    {
        using var program = Start(home, environment, arguments);
        program.Process.StandardInput.Close();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        await program.Process.WaitForExitAsync(timeout.Token);
        return (program.Process.ExitCode, program.Text);
    }

    /// <summary>Starts the stand-in server with the given config on a free port; returns its API base.</summary>
    internal static async Task<(RunningProgram Server, string Api)> StartServerAsync(string config, int? port = null)
    {
        port ??= TestServers.FreePort();
        var start = new ProcessStartInfo("dotnet", [Output("stubs/TunnelServer", "TunnelServer.dll"), config, "--urls", $"http://127.0.0.1:{port}"])
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        var server = new RunningProgram(Process.Start(start)!);
        var api = $"http://127.0.0.1:{port}/api/";
        using var http = new HttpClient();
        for (int i = 0; i < 100; i++)
        {
            try
            {
                await http.GetStringAsync(api + "getsocketservers");
                return (server, api);
            }
            catch (HttpRequestException) { await Task.Delay(100); }
        }
        server.Dispose();
        throw new InvalidOperationException("The stand-in server did not start: " + server.Text);
    }

    internal static string TempDirectory()
    {
        var path = Path.Combine(Path.GetTempPath(), "prirevel-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }
}

/// <summary>A child process whose standard output and error are collected as they come.</summary>
internal sealed class RunningProgram : IDisposable
{
    private readonly StringBuilder text = new();

    internal RunningProgram(Process process)
    {
        Process = process;
        process.OutputDataReceived += (_, e) => { lock (text) text.AppendLine(e.Data); };
        process.ErrorDataReceived += (_, e) => { lock (text) text.AppendLine(e.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
    }

    internal Process Process { get; }

    internal string Text
    {
        get { lock (text) return text.ToString(); }
    }

    /// <summary>Waits until the output contains <paramref name="expected"/>.</summary>
    internal async Task<string> WaitForAsync(string expected, int seconds = 20)
    {
        for (int i = 0; i < seconds * 10; i++)
        {
            if (Text.Contains(expected)) return Text;
            await Task.Delay(100);
        }
        throw new TimeoutException($"'{expected}' did not appear in:\n{Text}");
    }

    public void Dispose()
    {
        try { Process.Kill(true); Process.WaitForExit(5000); } catch { }
        Process.Dispose();
    }
}

/// <summary>
/// A class fixture that runs the stand-in server with a config of its own and the program signed
/// in to it, in a temporary home, until the tests of its class are done.
/// </summary>
public abstract class ServerAndProgram : IAsyncLifetime
{
    protected readonly CancellationTokenSource Stopping = new();
    protected readonly string Home = ProgramRunner.TempDirectory();
    internal RunningProgram Server { get; private set; } = null!;
    internal RunningProgram Program { get; private set; } = null!;

    /// <summary>The server's API base, http://127.0.0.1:port/api/.</summary>
    internal string Api { get; private set; } = "";

    public abstract Task InitializeAsync();

    /// <summary>Starts the server with this config and the program against it.</summary>
    protected async Task StartAsync(string config)
    {
        var path = Path.Combine(Home, "tunnelserver.json");
        File.WriteAllText(path, config);
        (Server, Api) = await ProgramRunner.StartServerAsync(path);
        Program = ProgramRunner.Start(Home, new Dictionary<string, string> { ["TUNNEL_API_URL"] = Api }, "--authtoken", ProgramRunner.Token);
    }

    public virtual Task DisposeAsync()
    {
        Program?.Dispose();
        Server?.Dispose();
        Stopping.Cancel();
        Directory.Delete(Home, true);
        return Task.CompletedTask;
    }
}
