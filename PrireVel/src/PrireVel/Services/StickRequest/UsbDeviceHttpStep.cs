namespace PrireVel.Services.StickRequest;

/// <summary>
/// One step of a modem's IP rotation, as the server sends it.
/// </summary>
public class UsbDeviceHttpStep
{
    /// <summary>"at-command" steps are run by <see cref="AtCommandExecutor"/>.</summary>
    public string? ExecutorType { get; set; }
    public int Order { get; set; }
    public string? AtCommand { get; set; }

    /// <summary>Text the reply must contain (case-insensitive); empty accepts any reply.</summary>
    public string? AtExpectedResponse { get; set; }
    public int MaxRetries { get; set; }
    public int RetryDelayMs { get; set; }
    public int DelayAfterMs { get; set; }
}
