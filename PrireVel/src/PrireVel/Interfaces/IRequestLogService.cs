namespace PrireVel.Interfaces;

/// <summary>
/// Request log service
/// </summary>
internal interface IRequestLogService
{
    /// <summary>
    /// Queue logging
    /// </summary>
    void QueueLogAsync();

    /// <summary>
    /// Starting back plane
    /// </summary>
    /// <param name="token"></param>
    void StartBackPlane(string token);

    /// <summary>
    /// Sending message to queue for web request log
    /// </summary>
    /// <param name="metaData"></param>
    /// <returns></returns>
    Task SendMessageToQueueForWebAsync(string metaData);
}
