using PrireVel.Models;

namespace PrireVel.Interfaces;

/// <summary>
/// Contract for socket client
/// </summary>
internal interface ISocketClient
{
    /// <summary>
    /// Stopping client
    /// </summary>
    void Stop();

    /// <summary>
    /// Starting client with auth token
    /// </summary>
    /// <param name="authToken"></param>
    /// <returns></returns>
    bool Start(string authToken);

    /// <summary>
    /// Sending data to main server
    /// </summary>
    /// <param name="metaData"></param>
    void SendToServer(MetaData metaData);
}
