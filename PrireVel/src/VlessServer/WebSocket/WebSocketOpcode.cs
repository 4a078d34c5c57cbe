using System.Buffers.Binary;

namespace VlessServer.WebSocket;

/// <summary>
/// WebSocket frame opcodes
/// </summary>
public enum WebSocketOpcode : byte
{
    /// <summary>
    /// Continuation frame
    /// </summary>
    Continuation = 0x00,

    /// <summary>
    /// Text frame
    /// </summary>
    Text = 0x01,

    /// <summary>
    /// Binary frame
    /// </summary>
    Binary = 0x02,

    /// <summary>
    /// Close frame
    /// </summary>
    Close = 0x08,

    /// <summary>
    /// Ping frame
    /// </summary>
    Ping = 0x09,

    /// <summary>
    /// Pong frame
    /// </summary>
    Pong = 0x0A
}
