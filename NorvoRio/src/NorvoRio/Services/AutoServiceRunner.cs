using Microsoft.Extensions.Hosting;

namespace CrossPlatformService.Auto
{
    /// <summary>
    /// Runs the client under the generic host, as a systemd or Windows service where one manages it.
    /// </summary>
    public static class AutoServiceRunner
    {
        public static async Task<int> RunAsync(string serviceName, string displayName, Action<IHostBuilder> configure, CancellationToken cancellationToken)
        {
            var builder = Host.CreateDefaultBuilder()
                .UseSystemd()
                .UseWindowsService(options => options.ServiceName = serviceName);
            configure(builder);
            try
            {
                using var host = builder.Build();
                await host.RunAsync(cancellationToken);
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"{displayName} stopped: {ex.Message}");
                return 1;
            }
        }
    }
}
