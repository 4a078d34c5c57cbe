// Stand-in for the tunnel service's server, which cannot be had here: the control API
// (getsocketservers), the /socket control WebSocket, the tunnel relay (Relay.cs), the tunnel-pool
// relay (PoolRelay.cs, with "PoolRelay" in the file) and the HTTPS transport gateway (Gateway.cs,
// with "Gateway": {"Port", "CertificateFile"}), driven by a JSON file that lists the tokens it
// accepts and, per token, the tunnels it sends after sign-in.
//   curl -X POST http://127.0.0.1:7300/admin/send/<Method> -d '<Data JSON>'   sends a message to the client
//
//   dotnet run --project stubs/TunnelServer -- [config.json] --urls http://127.0.0.1:7300
//   curl -X POST http://127.0.0.1:7300/admin/tunnels/<UserDomainGuidId>/stop
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var configPath = args.FirstOrDefault(a => a.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
    ?? Path.Combine(AppContext.BaseDirectory, "tunnelserver.json");
var config = JsonNode.Parse(File.ReadAllText(configPath))!.AsObject();
var sessions = new ConcurrentDictionary<string, ControlSession>();

var builder = WebApplication.CreateBuilder(args.Where(a => a != configPath).ToArray());
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();
app.UseWebSockets();
new TunnelRelay(config).Start(app.Lifetime.ApplicationStopping);
if (config["PoolRelay"] is JsonObject poolRelay)
    new PoolRelay(poolRelay).Start(app.Lifetime.ApplicationStopping);
if (config["Gateway"] is JsonObject gateway)
    await TransportGateway.StartAsync(gateway, Path.GetDirectoryName(Path.GetFullPath(configPath))!, app.Lifetime.ApplicationStopping);

app.MapGet("/api/getsocketservers", () => Results.Json(new[] { (string?)config["ControlHost"] ?? "127.0.0.1" }));

app.Map("/socket", async context =>
{
    if (!context.WebSockets.IsWebSocketRequest)
    {
        context.Response.StatusCode = StatusCodes.Status400BadRequest;
        return;
    }
    using var socket = await context.WebSockets.AcceptWebSocketAsync();
    // Sessions end with the server, so clients see the link drop at once.
    using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted, app.Lifetime.ApplicationStopping);
    await new ControlSession(socket, config, sessions, context.Connection.RemoteIpAddress?.ToString()).RunAsync(lifetime.Token);
});

app.MapPost("/admin/tunnels/{id:guid}/stop", async (Guid id) =>
{
    foreach (var session in sessions.Values)
        if (await session.StopTunnelAsync(id))
            return Results.Ok();
    return Results.NotFound();
});

// Sends one server-to-client message, its Data the request body, to every signed-in client.
app.MapPost("/admin/send/{method}", async (string method, HttpRequest request) =>
{
    var data = JsonNode.Parse(await new StreamReader(request.Body).ReadToEndAsync()) ?? new JsonObject();
    // The VPN secrets go out encrypted, as the program decrypts them: base64 of nonce, AES-256-GCM
    // ciphertext and tag under the SHA-256 of the config's VpnSecretKey.
    if (method == "StartVpn" && (string?)config["VpnSecretKey"] is { } secretKey)
        foreach (var field in new[] { "VpnMasterKey", "VpnMasterPassword" })
            if ((string?)data[field] is { } secret)
            {
                var sealedSecret = new byte[12 + Encoding.UTF8.GetByteCount(secret) + 16];
                System.Security.Cryptography.RandomNumberGenerator.Fill(sealedSecret.AsSpan(0, 12));
                using var aes = new System.Security.Cryptography.AesGcm(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(secretKey)), 16);
                aes.Encrypt(sealedSecret.AsSpan(0, 12), Encoding.UTF8.GetBytes(secret), sealedSecret.AsSpan(12, sealedSecret.Length - 28), sealedSecret.AsSpan(^16));
                data[field] = Convert.ToBase64String(sealedSecret);
            }
    foreach (var session in sessions.Values)
        await session.SendToClientAsync(method, data);
    return sessions.IsEmpty ? Results.NotFound() : Results.Ok();
});

app.Run();

/// <summary>
/// One client's control connection: messages are text frames holding {"Method","Data"}, Data
/// being JSON text.
/// </summary>
sealed class ControlSession(WebSocket socket, JsonObject config, ConcurrentDictionary<string, ControlSession> sessions, string? clientAddress)
{
    private readonly SemaphoreSlim sending = new(1, 1);
    private JsonObject? account;

    public async Task RunAsync(CancellationToken token)
    {
        string? authToken = null;
        try
        {
            await foreach (var (method, data) in ReceiveAsync(token))
            {
                Console.WriteLine($"<- {method} {data}");
                if (method != "Auth")
                    continue;
                authToken = (string?)JsonNode.Parse(data)?["Token"];
                account = authToken is null ? null : config["Tokens"]?[authToken]?.AsObject();
                if (account is null)
                {
                    await SendAsync("AuthFailed", new JsonObject { ["Message"] = "Invalid auth token." }, token);
                    await socket.CloseAsync(WebSocketCloseStatus.PolicyViolation, "auth failed", token);
                    return;
                }
                sessions[authToken!] = this;
                var version = (string?)JsonNode.Parse(data)?["Version"];
                await SendAsync("UserInfo", new JsonObject
                {
                    ["AuthTokenName"] = account["AuthTokenName"]?.DeepClone(),
                    ["Subscription"] = account["Subscription"]?.DeepClone(),
                    ["NeedUpdate"] = Version.TryParse(version, out var current) && Version.TryParse((string?)config["LatestVersion"], out var latest) && current < latest,
                    ["ServerCapabilities"] = config["ServerCapabilities"]?.DeepClone(),
                    ["IpAddress"] = clientAddress,
                    ["RequestLogBroker"] = config["RequestLogBroker"]?.DeepClone()
                }, token);
                foreach (var tunnel in account["Tunnels"]?.AsArray() ?? [])
                    await SendAsync("StartTunnel", tunnel!, token);
            }
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException)
        {
        }
        finally
        {
            if (authToken != null)
                sessions.TryRemove(new KeyValuePair<string, ControlSession>(authToken, this));
        }
    }

    /// <summary>Tells the client to stop a tunnel of this session; false when it has none with that id.</summary>
    public async Task<bool> StopTunnelAsync(Guid id)
    {
        var owned = account?["Tunnels"]?.AsArray().Any(t => (Guid?)t?["UserDomainGuidId"] == id) == true;
        if (owned)
            await SendAsync("StopTunnel", new JsonObject { ["UserDomainGuidId"] = id }, CancellationToken.None);
        return owned;
    }

    public Task SendToClientAsync(string method, JsonNode data) => SendAsync(method, data.DeepClone(), CancellationToken.None);

    private async Task SendAsync(string method, JsonNode data, CancellationToken token)
    {
        var frame = JsonSerializer.SerializeToUtf8Bytes(new { Method = method, Data = data.ToJsonString() });
        await sending.WaitAsync(token);
        try
        {
            await socket.SendAsync(frame, WebSocketMessageType.Text, true, token);
        }
        finally
        {
            sending.Release();
        }
        Console.WriteLine($"-> {method}");
    }

    private async IAsyncEnumerable<(string Method, string Data)> ReceiveAsync([System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken token)
    {
        var buffer = new byte[65536];
        var message = new MemoryStream();
        while (socket.State == WebSocketState.Open)
        {
            var result = await socket.ReceiveAsync(buffer, token);
            if (result.MessageType == WebSocketMessageType.Close)
                yield break;
            message.Write(buffer, 0, result.Count);
            if (!result.EndOfMessage)
                continue;
            var node = JsonNode.Parse(Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length));
            message.SetLength(0);
            yield return ((string?)node?["Method"] ?? "", (string?)node?["Data"] ?? "");
        }
    }
}
