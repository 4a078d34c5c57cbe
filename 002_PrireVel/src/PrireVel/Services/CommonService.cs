namespace PrireVel.Services;

/// <summary>
/// Process-wide services: outbound network selection and request logs.
/// </summary>
public static class CommonService
{
    /// <summary>Binds outbound sockets to <paramref name="ip"/> on the interface named <paramref name="netName"/>.</summary>
    public static void SetGlobalIp(string netName, string ip) => throw new NotImplementedException("issue B");

    /// <summary>Queues one request log record for upload.</summary>
    public static void CreateRequestLogAndAddQueue(Guid guidId, string? clientIp, string destination, string requestIp,
        DateTime dateTime, string? token, string protocolType) => throw new NotImplementedException("issue I");
}
