namespace PrireVel.Models;

/// <summary>
/// The signed-in token as the server describes it.
/// </summary>
public class UserInfo
{
    public string? AuthTokenName { get; set; }
    public string? Subscription { get; set; }
    public bool NeedUpdate { get; set; }
    public string[]? ServerCapabilities { get; set; }

    /// <summary>This machine's public address as the server sees it.</summary>
    public string? IpAddress { get; set; }

    /// <summary>amqp URI of the request-log broker.</summary>
    public string? RequestLogBroker { get; set; }
}
