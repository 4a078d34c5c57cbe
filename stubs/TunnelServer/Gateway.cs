// The HTTPS transport gateway of the stand-in server (protocol v1), on 127.0.0.1 with a
// self-signed certificate for 127.0.0.1 and localhost, which it writes as PEM for the client to
// trust through SSL_CERT_FILE. Under /transport/v1/: GET capabilities; POST sessions
// {"version":1,"kind":"tcp"|"udp","port":N} opens a session to 127.0.0.1:N (502 when the port
// refuses); GET sessions/{id}/down streams what the backend sends; POST sessions/{id}/up sends a
// body to it; POST sessions/{id}/eof half-closes it; DELETE sessions/{id} ends it. UDP sessions
// carry each datagram as a big-endian u16 length and the payload, both ways.
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;

/// <summary>
/// Makes a fresh P-256 certificate valid from a day ago for a year, writes it as PEM into the given
/// directory before Kestrel listens, maps the routes and returns once the app has started. Session
/// routes share one concurrent map through Find, which gives 404 for an unknown id and 401 unless
/// Authorization is exactly "Bearer " plus the session's random hex token. A backend connect that
/// takes over five seconds gives 504 rather than 502. A session's down stream can attach only once,
/// and a second GET gets 409. UDP uploads collect in the session's Frames list, so a frame split
/// across uploads is joined before its datagram is sent.
/// </summary>
static class TransportGateway
{
    private sealed class Session(string kind, Socket backend)
    {
        public readonly string Kind = kind;
        public readonly Socket Backend = backend;
        public readonly string Token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        public readonly List<byte> Frames = new();
        public int Attached;
    }

    public static async Task StartAsync(JsonObject settings, string directory, CancellationToken stopping)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("localhost");
        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        File.WriteAllText(Path.Combine(directory, (string?)settings["CertificateFile"] ?? "gateway.pem"), certificate.ExportCertificatePem());

        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, (int)settings["Port"]!, listen => listen.UseHttps(certificate)));
        var app = builder.Build();
        var sessions = new ConcurrentDictionary<string, Session>();
        // 404 for an unknown session, 401 for a wrong token, else the session.
        (int Status, Session? Session) Find(HttpContext context, string id) =>
            !sessions.TryGetValue(id, out var session) ? (404, null)
            : context.Request.Headers.Authorization != "Bearer " + session.Token ? (401, null) : (0, session);

        var routes = app.MapGroup("/transport/v1");
        routes.MapGet("/capabilities", () => Results.Json(new { version = 1, tcp = true, udp = true }));
        routes.MapPost("/sessions", async (JsonObject body) =>
        {
            var kind = (string?)body["kind"];
            var port = (int?)body["port"] ?? 0;
            if ((int?)body["version"] != 1 || kind is not ("tcp" or "udp") || port is < 1 or > 65535)
                return Results.BadRequest();
            var backend = kind == "tcp" ? new Socket(SocketType.Stream, ProtocolType.Tcp) : new Socket(SocketType.Dgram, ProtocolType.Udp);
            try
            {
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                await backend.ConnectAsync(IPAddress.Loopback, port, timeout.Token);
            }
            catch (Exception ex)
            {
                backend.Dispose();
                return Results.StatusCode(ex is OperationCanceledException ? 504 : 502);
            }
            var id = Guid.NewGuid().ToString("N");
            var session = sessions[id] = new Session(kind, backend);
            Console.WriteLine($"gateway: {kind} session to port {port}");
            return Results.Json(new { version = 1, id, token = session.Token }, statusCode: 201);
        });
        routes.MapGet("/sessions/{id}/down", async (HttpContext context, string id) =>
        {
            var (status, session) = Find(context, id);
            if (session is null || Interlocked.Exchange(ref session.Attached, 1) != 0)
            {
                context.Response.StatusCode = session is null ? status : 409;
                return;
            }
            context.Response.ContentType = "application/octet-stream";
            await context.Response.StartAsync();
            await context.Response.Body.FlushAsync();
            var udp = session.Kind == "udp";
            var buffer = new byte[2 + 65536];
            try
            {
                while (true)
                {
                    var read = await session.Backend.ReceiveAsync(buffer.AsMemory(2), context.RequestAborted);
                    if (read == 0 && !udp) break;
                    if (udp) BinaryPrimitives.WriteUInt16BigEndian(buffer, (ushort)read);
                    await context.Response.Body.WriteAsync(udp ? buffer.AsMemory(0, 2 + read) : buffer.AsMemory(2, read));
                    await context.Response.Body.FlushAsync();
                }
            }
            catch (Exception) { }
        });
        routes.MapPost("/sessions/{id}/up", async (HttpContext context, string id) =>
        {
            var (status, session) = Find(context, id);
            if (session is null) return Results.StatusCode(status);
            using var body = new MemoryStream();
            await context.Request.Body.CopyToAsync(body);
            if (session.Kind == "tcp")
            {
                await session.Backend.SendAsync(body.ToArray());
                return Results.NoContent();
            }
            // Frames may straddle uploads.
            lock (session.Frames) session.Frames.AddRange(body.ToArray());
            while (true)
            {
                byte[] datagram;
                lock (session.Frames)
                {
                    if (session.Frames.Count < 2) break;
                    var length = session.Frames[0] << 8 | session.Frames[1];
                    if (session.Frames.Count < 2 + length) break;
                    datagram = session.Frames.GetRange(2, length).ToArray();
                    session.Frames.RemoveRange(0, 2 + length);
                }
                await session.Backend.SendAsync(datagram);
            }
            return Results.NoContent();
        });
        routes.MapPost("/sessions/{id}/eof", (HttpContext context, string id) =>
        {
            var (status, session) = Find(context, id);
            if (session is null) return Results.StatusCode(status);
            if (session.Kind == "tcp") session.Backend.Shutdown(SocketShutdown.Send);
            return Results.NoContent();
        });
        routes.MapDelete("/sessions/{id}", (HttpContext context, string id) =>
        {
            var (status, session) = Find(context, id);
            if (session is null || !sessions.TryRemove(id, out _)) return Results.StatusCode(session is null ? status : 404);
            session.Backend.Dispose();
            return Results.NoContent();
        });
        await app.StartAsync(stopping);
    }
}
