using PrireVel.Enums;

namespace PrireVel;

/// <summary>
/// The client session: signs in over the control connection and runs the tunnels the server sends.
/// </summary>
public class LocaltonetClient
{
    public static ConnectionStatus ConnectionStatus { get; private set; } = ConnectionStatus.NotStarted;

    /// <summary>Starts the session in the background and returns at once.</summary>
    public void StartLocaltonet(string authToken) => throw new NotImplementedException("issue C");
}
