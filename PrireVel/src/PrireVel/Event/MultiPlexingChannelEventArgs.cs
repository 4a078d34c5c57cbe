namespace PrireVel.Event;

/// <summary>
/// A public client's stream on a multiplexed tunnel connection.
/// </summary>
public class MultiPlexingChannelEventArgs : EventArgs
{
    /// <summary>Public client IP.</summary>
    public string Ip { get; set; } = "";

    /// <summary>The client's logical stream; disposing it ends the stream.</summary>
    public Stream channel { get; set; } = Stream.Null;
}
