namespace NorvoRio.Services
{
    /// <summary>
    /// The command line the service was started with.
    /// </summary>
    public sealed record WorkerArguments(string[] Args);
}
