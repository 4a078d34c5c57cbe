using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using PrireVel.Helpers;

namespace Localtonet.HttpTransport;

/// <summary>
/// The client side of one HTTPS transport gateway session (protocol v1): POST sessions opens it,
/// reads come from its download (GET sessions/{id}/down), each write is one upload (POST
/// sessions/{id}/up), CompleteWritesAsync is POST sessions/{id}/eof and disposing it deletes the
/// session. A refused exchange throws an IOException that carries the operation and the HTTP
/// status under the Localtonet.HttpTransport.* data keys.
/// </summary>
internal sealed class HttpDuplexStream : DuplexStream, IHttpTransportHalfClose
{
    private const string OperationKey = "Localtonet.HttpTransport.Operation", StatusKey = "Localtonet.HttpTransport.StatusCode";
    private readonly HttpClient http;
    private readonly Uri session;
    private readonly AuthenticationHeaderValue bearer;
    private readonly HttpResponseMessage download;
    private readonly Stream body;
    private readonly CancellationTokenSource closing;
    private int disposed;

    private sealed record Session(int Version, string Id, string Token);

    private HttpDuplexStream(HttpClient http, Uri session, AuthenticationHeaderValue bearer, HttpResponseMessage download, Stream body, CancellationTokenSource closing)
    {
        this.http = http;
        this.session = session;
        this.bearer = bearer;
        this.download = download;
        this.body = body;
        this.closing = closing;
    }

    /// <summary>Opens a session to the backend port and attaches its download; the token bounds only that.</summary>
    internal static async Task<HttpDuplexStream> ConnectAsync(HttpClient http, Uri gateway, string transport, int port, CancellationToken token)
    {
        Session opened;
        using (var open = new HttpRequestMessage(HttpMethod.Post, new Uri(gateway, "sessions")) { Content = JsonContent.Create(new { version = 1, kind = transport, port }) })
        using (var response = await SendAsync(http, open, "open", HttpCompletionOption.ResponseContentRead, token).ConfigureAwait(false))
            opened = await response.Content.ReadFromJsonAsync<Session>(HttpTransportProtocol.JsonOptions, token).ConfigureAwait(false)
                ?? throw Failure("open", response.StatusCode);
        var session = new Uri(gateway, $"sessions/{Uri.EscapeDataString(opened.Id)}");
        var bearer = new AuthenticationHeaderValue("Bearer", opened.Token);
        var closing = new CancellationTokenSource();
        try
        {
            HttpResponseMessage download;
            using (token.Register(closing.Cancel))
            using (var request = new HttpRequestMessage(HttpMethod.Get, session + "/down") { Headers = { Authorization = bearer } })
                download = await SendAsync(http, request, "download", HttpCompletionOption.ResponseHeadersRead, closing.Token).ConfigureAwait(false);
            return new HttpDuplexStream(http, session, bearer, download, await download.Content.ReadAsStreamAsync(closing.Token).ConfigureAwait(false), closing);
        }
        catch
        {
            closing.Cancel();
            _ = CloseAsync(http, session, bearer);
            throw;
        }
    }

    /// <summary>The gateway's capabilities; null when it does not answer version 1.</summary>
    internal static async Task<HttpTransportCapabilities?> ProbeAsync(HttpClient http, Uri gateway, CancellationToken token)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(gateway, "capabilities"));
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        using var response = await http.SendAsync(request, token).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode) return null;
        var capabilities = await response.Content.ReadFromJsonAsync<HttpTransportCapabilities>(HttpTransportProtocol.JsonOptions, token).ConfigureAwait(false);
        return capabilities?.Version == 1 ? capabilities : null;
    }

    private static async Task<HttpResponseMessage> SendAsync(HttpClient http, HttpRequestMessage request, string operation, HttpCompletionOption completion, CancellationToken token)
    {
        request.Headers.CacheControl = new CacheControlHeaderValue { NoStore = true };
        var response = await http.SendAsync(request, completion, token).ConfigureAwait(false);
        if (response.IsSuccessStatusCode) return response;
        response.Dispose();
        throw Failure(operation, response.StatusCode);
    }

    private static IOException Failure(string operation, HttpStatusCode status) =>
        new($"HTTPS transport {operation} failed: HTTP {(int)status}.") { Data = { [OperationKey] = operation, [StatusKey] = (int)status } };

    private static async Task CloseAsync(HttpClient http, Uri session, AuthenticationHeaderValue bearer)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Delete, session) { Headers = { Authorization = bearer } };
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            (await http.SendAsync(request, timeout.Token).ConfigureAwait(false)).Dispose();
        }
        catch (Exception)
        {
            // The gateway drops an abandoned session by itself.
        }
    }

    /// <summary>Ends the upload direction: the gateway half-closes the backend connection.</summary>
    public async Task CompleteWritesAsync(CancellationToken token)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, session + "/eof") { Headers = { Authorization = bearer } };
        using var both = CancellationTokenSource.CreateLinkedTokenSource(token, closing.Token);
        (await SendAsync(http, request, "half-close", HttpCompletionOption.ResponseContentRead, both.Token).ConfigureAwait(false)).Dispose();
    }

    public override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default) =>
        body.ReadAsync(buffer, cancellationToken);

    /// <summary>One upload, answered once the bytes reached the backend.</summary>
    public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
    {
        if (buffer.IsEmpty) return;
        using var request = new HttpRequestMessage(HttpMethod.Post, session + "/up") { Headers = { Authorization = bearer }, Content = new ReadOnlyMemoryContent(buffer) };
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        using var both = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, closing.Token);
        (await SendAsync(http, request, "upload", HttpCompletionOption.ResponseContentRead, both.Token).ConfigureAwait(false)).Dispose();
    }

    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
        ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

    public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
        WriteAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

    public override void Flush() { }
    public override int Read(byte[] buffer, int offset, int count) => ReadAsync(buffer, offset, count).GetAwaiter().GetResult();
    public override void Write(byte[] buffer, int offset, int count) => WriteAsync(buffer, offset, count).GetAwaiter().GetResult();

    /// <summary>Aborts pending reads and writes and deletes the session; safe to call again.</summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && Interlocked.Exchange(ref disposed, 1) == 0)
        {
            closing.Cancel();
            body.Dispose();
            download.Dispose();
            _ = CloseAsync(http, session, bearer);
        }
        base.Dispose(disposing);
    }
}
