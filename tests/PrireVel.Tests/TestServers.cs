using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace PrireVel.Tests;

/// <summary>
/// Real servers on loopback for the tests: Debian programs started as child processes and a TCP
/// echo server.
/// </summary>
internal static class TestServers
{
    internal static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>Starts a program and returns once it accepts TCP connections on the port.</summary>
    internal static async Task<Process> StartAsync(string fileName, int port, params string[] arguments)
    {
        var process = Process.Start(new ProcessStartInfo(fileName, arguments)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true
        }) ?? throw new InvalidOperationException(fileName + " did not start");
        for (int i = 0; i < 100; i++)
        {
            try
            {
                using var probe = new TcpClient();
                await probe.ConnectAsync(IPAddress.Loopback, port);
                return process;
            }
            catch (SocketException) { await Task.Delay(50); }
        }
        process.Kill();
        throw new InvalidOperationException($"{fileName} did not listen on {port}: {await process.StandardError.ReadToEndAsync()}");
    }

    internal static void Stop(this Process process)
    {
        try { process.Kill(true); process.WaitForExit(2000); } catch { }
        process.Dispose();
    }

    /// <summary>A TCP server that writes back what it reads; stops with the token.</summary>
    internal static int StartEcho(CancellationToken token)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        token.Register(listener.Stop);
        _ = Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                var client = await listener.AcceptTcpClientAsync(token);
                _ = Task.Run(async () =>
                {
                    using (client) await client.GetStream().CopyToAsync(client.GetStream(), token);
                }, token);
            }
        }, token);
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }
}
