using System.Text;
using PrireVel.Diagnostics;
using PrireVel.Interfaces;
using PrireVel.Networking;
using RabbitMQ.Client;

namespace PrireVel.Services;

/// <summary>
/// Publishes the request logs that <see cref="CommonService.CreateRequestLogAndAddQueue"/> queues
/// to the server's RabbitMQ broker, one JSON message per record on the durable queue
/// "requestlog". The broker connection goes through the outbound proxy; a record that cannot be
/// published is tried again until it is.
/// </summary>
internal sealed class RequestLogService : IRequestLogService
{
    internal const string QueueName = "requestlog";
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(5);
    private readonly SemaphoreSlim publishing = new(1, 1);
    private Uri? broker;
    private IConnection? connection;
    private IChannel? channel;
    private int draining;

    internal static RequestLogService Instance { get; } = new();

    /// <summary>Uses the broker at the amqp URI <paramref name="token"/> and starts publishing.</summary>
    public void StartBackPlane(string token)
    {
        broker = new Uri(token);
        if (Interlocked.Exchange(ref draining, 1) == 0) QueueLogAsync();
    }

    /// <summary>Publishes the queued records in the background, in order.</summary>
    public void QueueLogAsync() => _ = Task.Run(async () =>
    {
        await foreach (var record in CommonService.RequestLogs.Reader.ReadAllAsync().ConfigureAwait(false))
        {
            while (true)
            {
                try
                {
                    await SendMessageToQueueForWebAsync(record).ConfigureAwait(false);
                    break;
                }
                catch (Exception ex)
                {
                    AppLog.ErrorThrottled("RequestLogService", "publish", TimeSpan.FromMinutes(1), ex, "Request logs cannot reach the broker.");
                    await Task.Delay(RetryDelay).ConfigureAwait(false);
                }
            }
        }
    });

    public async Task SendMessageToQueueForWebAsync(string metaData)
    {
        await publishing.WaitAsync().ConfigureAwait(false);
        try
        {
            if (channel is not { IsOpen: true } || connection?.Endpoint.HostName != broker?.Host)
            {
                if (connection != null) await connection.DisposeAsync().ConfigureAwait(false);
                var uri = broker ?? throw new InvalidOperationException("The server named no request-log broker.");
                var factory = new ConnectionFactory { Uri = uri, SocketFactory = _ => new ProxyTcpClient(uri.Host) };
                connection = await factory.CreateConnectionAsync().ConfigureAwait(false);
                channel = await connection.CreateChannelAsync().ConfigureAwait(false);
                await channel.QueueDeclareAsync(QueueName, durable: true, exclusive: false, autoDelete: false).ConfigureAwait(false);
            }
            await channel.BasicPublishAsync("", QueueName, Encoding.UTF8.GetBytes(metaData)).ConfigureAwait(false);
        }
        finally
        {
            publishing.Release();
        }
    }
}
