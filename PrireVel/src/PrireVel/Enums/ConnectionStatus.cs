namespace PrireVel.Enums;

/// <summary>
/// Service connection statuses.
/// </summary>
public enum ConnectionStatus
{
    /// <summary>
    /// Not working. Queue service no started
    /// </summary>
    NotStarted = 0,

    /// <summary>
    /// Connected. Queue service connected
    /// </summary>
    Connected = 1,

    /// <summary>
    /// Connecting. Trying to connect
    /// </summary>
    Connecting = 2,

    /// <summary>
    /// Disconnected. Queue service disconnected
    /// </summary>
    Disconnected = 3,

    /// <summary>
    /// Reconnecting. The link dropped and is being retried
    /// </summary>
    Reconnecting = 4
}
