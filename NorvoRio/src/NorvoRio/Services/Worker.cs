using Microsoft.Extensions.Hosting;
using NorvoRio.Helpers;
using PrireVel;
using PrireVel.Helpers;
using PrireVel.Services;
using PrireVel.StaticContent;

namespace NorvoRio.Services
{
    /// <summary>
    /// The headless client run by the service (--iamservice).
    /// </summary>
    public sealed class Worker(WorkerArguments workerArguments) : BackgroundService
    {
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            var arguments = ArgParser.Parse(string.Join(" ", workerArguments.Args));
            if (arguments.TryGetValue("--net", out var netName) && arguments.TryGetValue("--ip", out var ip)
                && !string.IsNullOrWhiteSpace(netName) && !string.IsNullOrWhiteSpace(ip))
                CommonService.SetGlobalIp(netName, ip);
            ProxySettings.Apply(arguments);
            if (!arguments.TryGetValue("authtoken", out var token) && !arguments.TryGetValue("--authtoken", out token))
                throw new InvalidOperationException("The service needs --authtoken.");

            StaticValues.IsAdmin = CrossPlatformElevation.IsElevated();
            new LocaltonetClient().StartLocaltonet(token.Trim());
            await Task.Delay(Timeout.Infinite, stoppingToken);
        }
    }
}
