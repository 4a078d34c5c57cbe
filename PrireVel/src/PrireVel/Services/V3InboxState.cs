namespace PrireVel.Services;

/// <summary>
/// One slot of the SDK's V3 element reorder buffer, keyed by sequence number.
/// </summary>
internal enum V3InboxState
{
    /// <summary>Received, not yet applied. Buffered until every lower sequence has applied.</summary>
    Processing,

    /// <summary>Applied. Lets a redelivered element be dropped instead of run twice.</summary>
    Final
}
