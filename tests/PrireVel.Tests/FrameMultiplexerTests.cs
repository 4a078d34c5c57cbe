using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using PrireVel.Connections;
using PrireVel.Helpers;

namespace PrireVel.Tests;

/// <summary>
/// The multiplexed relay link (V3, and V4 over KCP) as the server side of it sees the client.
/// </summary>
public class FrameMultiplexerTests
{
    private readonly CancellationTokenSource cts = new(TimeSpan.FromSeconds(30));

    private async Task SendAsync(Stream server, FrameType type, uint id, byte[] payload)
    {
        var frame = new byte[7 + payload.Length];
        frame[0] = (byte)type;
        BinaryPrimitives.WriteUInt32BigEndian(frame.AsSpan(1), id);
        BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(5), (ushort)payload.Length);
        payload.CopyTo(frame, 7);
        await server.WriteAsync(frame, cts.Token);
    }

    private async Task<(FrameType Type, uint Id, int Length)> ReceiveAsync(Stream server)
    {
        var header = new byte[7];
        await server.ReadExactlyAsync(header, cts.Token);
        var payload = new byte[BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(5))];
        await server.ReadExactlyAsync(payload, cts.Token);
        return ((FrameType)header[0], BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(1)), payload.Length);
    }

    [Fact]
    public async Task A_stream_opens_with_the_client_ip_and_keeps_to_pause_resume_and_fin()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        using var clientSide = new TcpClient();
        await clientSide.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port, cts.Token);
        using var serverSide = await listener.AcceptTcpClientAsync(cts.Token);
        listener.Stop();
        var server = serverSide.GetStream();
        var opened = new TaskCompletionSource<(string Ip, Stream Channel)>();
        _ = new FrameMultiplexer(clientSide.GetStream(), (ip, channel) => opened.SetResult((ip, channel))).RunAsync(cts.Token);

        await SendAsync(server, FrameType.Open, 7, Encoding.UTF8.GetBytes("203.0.113.9"));
        var (clientIp, channel) = await opened.Task.WaitAsync(cts.Token);
        Assert.Equal("203.0.113.9", clientIp);

        // More than 1 MiB unread: the client asks the server to pause this stream.
        for (int i = 0; i < 17; i++)
            await SendAsync(server, FrameType.Data, 7, new byte[ushort.MaxValue]);
        Assert.Equal((FrameType.Pause, 7u, 0), await ReceiveAsync(server));

        // Below 256 KiB after reading: resume.
        var buffer = new byte[900_000];
        var read = 0;
        while (read < buffer.Length)
            read += await channel.ReadAsync(buffer.AsMemory(read), cts.Token);
        Assert.Equal((FrameType.Resume, 7u, 0), await ReceiveAsync(server));

        // The server's Pause holds the client's writes until its Resume.
        await SendAsync(server, FrameType.Pause, 7, []);
        await Task.Delay(200);
        var write = channel.WriteAsync(new byte[10], cts.Token);
        await Task.Delay(300);
        Assert.False(write.IsCompleted);
        await SendAsync(server, FrameType.Resume, 7, []);
        await write;
        Assert.Equal((FrameType.Data, 7u, 10), await ReceiveAsync(server));

        // The server's Fin ends the stream after its data; disposing it sends the client's Fin.
        await SendAsync(server, FrameType.Fin, 7, []);
        var rest = 17 * ushort.MaxValue - read;
        while (rest > 0)
        {
            var n = await channel.ReadAsync(buffer, cts.Token);
            Assert.NotEqual(0, n);
            rest -= n;
        }
        Assert.Equal(0, await channel.ReadAsync(buffer, cts.Token));
        channel.Dispose();
        Assert.Equal((FrameType.Fin, 7u, 0), await ReceiveAsync(server));
    }
}
