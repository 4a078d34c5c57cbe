using System.Diagnostics;

namespace NorvoRio.Services
{
    /// <summary>
    /// Installs the client as an OS service (--install-service, F7).
    /// </summary>
    public static class AutoServiceHelper
    {
        /// <summary>
        /// Installs the service when --install-service is given and returns true, so the caller
        /// exits; returns false for any other run, the service itself included.
        /// </summary>
        public static async Task<bool> Service(Dictionary<string, string> arguments, List<string> argsList, string token)
        {
            if (!arguments.ContainsKey("--install-service") || arguments.ContainsKey("--iamservice"))
                return false;

            var serviceName = $"Localtonet_{token.Substring(0, 9)}";
            var command = new List<string>();
            var processPath = Environment.ProcessPath ?? "";
            command.Add(processPath);
            // Started through the dotnet host, the program is the entry assembly it was given.
            if (Path.GetFileNameWithoutExtension(processPath) == "dotnet")
                command.Add(System.Reflection.Assembly.GetEntryAssembly()!.Location);
            command.AddRange(argsList.Where(a => a != "--install-service"));
            if (!arguments.ContainsKey("authtoken") && !arguments.ContainsKey("--authtoken"))
                command.AddRange(["--authtoken", token]);
            command.Add("--iamservice");

            if (OperatingSystem.IsWindows())
            {
                var binPath = string.Join(" ", command.Select(Quote));
                await RunAsync("sc.exe", ["create", serviceName, "binPath=", binPath, "start=", "auto", "DisplayName=", serviceName]);
                await RunAsync("sc.exe", ["start", serviceName]);
            }
            else if (OperatingSystem.IsLinux())
            {
                var unit = $"""
                    [Unit]
                    Description={serviceName}
                    After=network-online.target
                    Wants=network-online.target

                    [Service]
                    Type=notify
                    ExecStart={string.Join(" ", command.Select(Quote))}
                    Restart=always
                    RestartSec=5

                    [Install]
                    WantedBy=multi-user.target
                    """;
                await File.WriteAllTextAsync($"/etc/systemd/system/{serviceName}.service", unit + "\n");
                await RunAsync("systemctl", ["daemon-reload"]);
                await RunAsync("systemctl", ["enable", "--now", serviceName]);
            }
            else
            {
                Console.WriteLine("Installing a service is supported on Windows and Linux only.");
                return true;
            }
            Console.WriteLine($"Service {serviceName} installed and started.");
            return true;
        }

        private static string Quote(string value) => value.Any(char.IsWhiteSpace) ? $"\"{value}\"" : value;

        private static async Task RunAsync(string fileName, string[] arguments)
        {
            var start = new ProcessStartInfo(fileName, arguments) { UseShellExecute = false };
            using var process = Process.Start(start) ?? throw new InvalidOperationException($"{fileName} did not start.");
            await process.WaitForExitAsync();
            if (process.ExitCode != 0)
                throw new InvalidOperationException($"{fileName} {string.Join(" ", arguments)} failed with exit code {process.ExitCode}.");
        }
    }
}
