namespace Localtonet.HttpTransport;

/// <summary>
/// A transport stream that can end its sending direction and keep reading.
/// </summary>
internal interface IHttpTransportHalfClose
{
    /// <summary>Ends the client-to-backend direction (a FIN at the backend).</summary>
    Task CompleteWritesAsync(CancellationToken token);
}
