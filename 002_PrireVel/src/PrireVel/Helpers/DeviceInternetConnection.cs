using PrireVel.Models;

namespace PrireVel.Helpers;

/// <summary>
/// Finds the network a USB device provides and records it for the tunnel.
/// </summary>
public static class DeviceInternetConnection
{
    /// <summary>Refreshes <c>StaticValues.tunnelsNetwork[tunnelId]</c> for the device.</summary>
    public static void Get(Guid tunnelId, UsbDevice device) => throw new NotImplementedException("issue H");
}
