using System.Net.WebSockets;
using System.Text;
using Newtonsoft.Json;
using PrireVel.Diagnostics;
using PrireVel.Interfaces;
using PrireVel.Models;
using PrireVel.Networking;
using PrireVel.StaticContent;

namespace PrireVel.Workers;

/// <summary>
/// The control connection: a WebSocket to the server, opened through the outbound proxy, that
/// carries one <see cref="MetaData"/> per text frame.
/// </summary>
internal sealed class SocketClient(Uri uri, Func<MetaData, Task> onMessage) : ISocketClient
{
    private readonly ClientWebSocket webSocket = new();
    private readonly HttpMessageInvoker invoker = new(OutboundProxy.CreateHttpHandler());
    private readonly SemaphoreSlim sending = new(1, 1);
    private readonly CancellationTokenSource stopping = new();

    /// <summary>Completes when the connection has ended.</summary>
    internal Task Completion { get; private set; } = Task.CompletedTask;

    /// <summary>Connects, signs in with the token and starts reading; false when the connection fails.</summary>
    public bool Start(string authToken)
    {
        try
        {
            webSocket.ConnectAsync(uri, invoker, stopping.Token).GetAwaiter().GetResult();
            SendToServer(new MetaData
            {
                Method = "Auth",
                Data = JsonConvert.SerializeObject(new { Token = authToken, Version = StaticValues.version })
            });
            Completion = ReceiveAsync();
            return true;
        }
        catch (Exception ex)
        {
            AppLog.Warning("SocketClient", $"Control connection to {uri} failed: {ex.Message}");
            return false;
        }
    }

    public void Stop()
    {
        stopping.Cancel();
        webSocket.Abort();
        webSocket.Dispose();
        invoker.Dispose();
    }

    /// <summary>Sends one message; throws when the connection is not open.</summary>
    public void SendToServer(MetaData metaData)
    {
        var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(metaData));
        sending.Wait(stopping.Token);
        try
        {
            webSocket.SendAsync(bytes, WebSocketMessageType.Text, true, stopping.Token).GetAwaiter().GetResult();
        }
        finally
        {
            sending.Release();
        }
    }

    private async Task ReceiveAsync()
    {
        var buffer = new byte[65536];
        var message = new MemoryStream();
        try
        {
            while (!stopping.IsCancellationRequested)
            {
                var result = await webSocket.ReceiveAsync(buffer, stopping.Token).ConfigureAwait(false);
                if (result.MessageType == WebSocketMessageType.Close)
                    return;
                message.Write(buffer, 0, result.Count);
                if (!result.EndOfMessage)
                    continue;
                var text = Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
                message.SetLength(0);
                var metaData = JsonConvert.DeserializeObject<MetaData>(text);
                if (metaData != null)
                    await onMessage(metaData).ConfigureAwait(false);
            }
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or ObjectDisposedException)
        {
            AppLog.Warning("SocketClient", $"Control connection ended: {ex.Message}");
        }
    }
}
