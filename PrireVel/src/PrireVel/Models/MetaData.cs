namespace PrireVel.Models;

/// <summary>
/// One control message: the method name and its JSON payload.
/// </summary>
public class MetaData
{
    public string Method { get; set; } = "";
    public string Data { get; set; } = "";
}
