namespace PrireVel.Models;

/// <summary>
/// A USB modem that a tunnel sends its traffic through.
/// </summary>
public class UsbDevice
{
    public string? Name { get; set; }
}
