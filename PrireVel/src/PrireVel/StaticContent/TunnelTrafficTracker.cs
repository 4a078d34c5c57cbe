using System.Collections.Concurrent;

namespace PrireVel.StaticContent;

/// <summary>
/// Bytes relayed per tunnel since the last report.
/// </summary>
public static class TunnelTrafficTracker
{
    private sealed class Counter
    {
        internal long Upload;
        internal long Download;
    }

    private static readonly ConcurrentDictionary<Guid, Counter> counters = new();

    public static void RecordBytes(Guid tunnelId, long upload, long download)
    {
        var counter = counters.GetOrAdd(tunnelId, static _ => new Counter());
        if (upload != 0) Interlocked.Add(ref counter.Upload, upload);
        if (download != 0) Interlocked.Add(ref counter.Download, download);
    }
}
