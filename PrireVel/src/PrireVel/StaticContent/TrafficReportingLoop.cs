using Newtonsoft.Json;
using PrireVel.Workers;

namespace PrireVel.StaticContent;

/// <summary>
/// Reports a tunnel's traffic to the server every ten seconds, and once more when the token is
/// cancelled.
/// </summary>
public static class TrafficReportingLoop
{
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(10);

    /// <param name="drain">Returns the bytes since the previous call and resets the counters.</param>
    public static void Start(CancellationToken token, Guid tunnelId, bool isClientRelay, string? userRelayId, Func<(long Upload, long Download)> drain)
    {
        _ = Task.Run(async () =>
        {
            long upload = 0, download = 0;
            while (true)
            {
                try { await Task.Delay(Interval, token).ConfigureAwait(false); }
                catch (OperationCanceledException) { }
                var (up, down) = drain();
                upload += up;
                download += down;
                if (upload != 0 || download != 0)
                {
                    try
                    {
                        SocketClientToWeb.Send("TrafficReport", JsonConvert.SerializeObject(new
                        {
                            UserDomainGuidId = tunnelId, UserRelayId = userRelayId, Upload = upload, Download = download
                        }));
                        // Kept after a failed send, so the next report carries these bytes too.
                        upload = download = 0;
                    }
                    catch (Exception) { }
                }
                if (token.IsCancellationRequested) return;
            }
        });
    }
}
