namespace PrireVel.Helpers;

/// <summary>
/// TCP frame types.
/// </summary>
public enum FrameType : byte
{
    /// <summary>
    /// Creating a new stream
    /// </summary>
    Open = 0,

    /// <summary>
    /// Data transmission frame.
    /// </summary>
    Data = 1,

    /// <summary>
    /// Transmission is complete.
    /// </summary>
    Fin = 2,

    /// <summary>
    /// Pause data transfer
    /// </summary>
    Pause = 3,

    /// <summary>
    /// Continue data transfer
    /// </summary>
    Resume = 4,
}
