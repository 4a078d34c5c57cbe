namespace PrireVel.Event;

/// <summary>
/// A public client's connection on a plain (one connection per client) tunnel.
/// </summary>
public class NonMultiStreamEventArgs : EventArgs
{
    /// <summary>Public client IP.</summary>
    public string Ip { get; set; } = "";

    /// <summary>The client's stream; disposing it closes the connection.</summary>
    public Stream stream { get; set; } = Stream.Null;
}
