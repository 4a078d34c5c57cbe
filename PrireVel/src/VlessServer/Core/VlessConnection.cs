using System.Net.Sockets;
using VlessServer.Configuration;
using VlessServer.Protocol;
using VlessServer.Reality;
using VlessServer.Relay;
using VlessServer.Utilities;

namespace VlessServer.Core;

/// <summary>
/// Reads a VLESS request from an authenticated connection, checks its user id and starts the
/// relay for its command: TCP (with the xtls-rprx-vision flow, the Vision relay), UDP or Mux.
/// </summary>
public static class VlessConnection
{
    private const string VisionFlow = "xtls-rprx-vision";

    public static async Task ProcessVlessStreamAsync(BufferedNetworkStream stream, NetworkStream raw, string clientIp,
        VlessServerOptions options, Logger logger, CancellationToken ct)
    {
        var request = await VlessRequestHeader.ParseAsync(stream, ct).ConfigureAwait(false);
        if (request.UserId != options.UserId)
        {
            logger.Debug($"VLESS: unknown user id from {clientIp}");
            return;
        }
        logger.Debug($"VLESS from {clientIp}: {request}");
        var response = VlessResponseHeader.CreateSuccess().ToBytes();
        if (request.Command == VlessCommand.Tcp && request.Flow == VisionFlow)
        {
            // The Vision relay answers itself, and its first frame carries the user id.
            await new XtlsVisionRelay(stream, raw, [], request.Address, request.Port, logger, response,
                options.UserId.ToByteArray(bigEndian: true), options).RelayAsync(ct).ConfigureAwait(false);
            return;
        }
        await stream.WriteAsync(response, ct).ConfigureAwait(false);
        await stream.FlushAsync(ct).ConfigureAwait(false);
        switch (request.Command)
        {
            case VlessCommand.Tcp:
                await new TcpRelay(stream, request.Address, request.Port, options).RelayAsync(ct).ConfigureAwait(false);
                break;
            case VlessCommand.Udp:
                await new UdpRelay(stream, request.Address, request.Port, options, logger).RelayAsync(ct).ConfigureAwait(false);
                break;
            case VlessCommand.Mux:
                await new MuxRelay(stream, logger, options).RelayAsync(ct).ConfigureAwait(false);
                break;
        }
    }
}
