/*
 * Keeps one running client acceptor per tunnel id in a shared concurrent map and picks its
 * transport from the port's TcpModel string. StartAcceptor first stops and disposes any entry for
 * that id, then attaches the caller's handler to the new acceptor's event and sets an OnDispose
 * callback that detaches it. It then starts the acceptor and records it. StopAcceptor removes an
 * entry before disposing it, and StopAll runs every key through StopAcceptor.
 */
using System.Collections.Concurrent;
using PrireVel.Connections;
using PrireVel.Diagnostics;
using PrireVel.Event;
using PrireVel.Interfaces;
using PrireVel.Models;

namespace PrireVel.Tunnels.Helpers;

/// <summary>
/// Central factory for starting/stopping transport-level client acceptors.
/// </summary>
public static class AcceptorHelper
{
    /// <summary>
    /// Keyed by UserDomainGuidId and public, so code outside this class can read or change the
    /// entries.
    /// </summary>
    public static readonly ConcurrentDictionary<Guid, IClientAcceptor> _activeAcceptors = new();

    /// <summary>
    /// Start the appropriate <see cref="IClientAcceptor"/> for the given tunnel.
    /// </summary>
    public static void StartAcceptor(
        ClientRelayPort clientRelayPort,
        CancellationToken cancellationToken,
        EventHandler<MultiPlexingChannelEventArgs>? multiPlexingHandler,
        EventHandler<NonMultiStreamEventArgs>? nonMultiHandler)
    {
        // Stop previous acceptor for this tunnel if any
        StopAcceptor(clientRelayPort.UserDomainGuidId);

        // "V6" selects QUIC, "V4" KCP and "V3" multiplexed TCP; any other value, null included,
        // falls through to non-multiplexed TCP, which uses nonMultiHandler.
        if (clientRelayPort.TcpModel == "V6")
        {
            var quic = new QuicClientConnection();
            quic._quicChannelEventArgs += multiPlexingHandler;
            // When OnDispose runs, it unsubscribes the same handler instance, so the disposed
            // acceptor stops referring to the caller's handler.
            quic.OnDispose = () => quic._quicChannelEventArgs -= multiPlexingHandler;
            quic.Start(clientRelayPort, cancellationToken);
            // Recorded only after Start returns, so if Start throws, the map never tracks the
            // acceptor and StopAcceptor cannot dispose it.
            _activeAcceptors[clientRelayPort.UserDomainGuidId] = quic;
        }
        else if (clientRelayPort.TcpModel == "V4")
        {
            var kcp = new KcpClientAcceptor();
            kcp._multiPlexingChannelEventArgs += multiPlexingHandler;
            kcp.OnDispose = () => kcp._multiPlexingChannelEventArgs -= multiPlexingHandler;
            kcp.Start(clientRelayPort, cancellationToken);
            _activeAcceptors[clientRelayPort.UserDomainGuidId] = kcp;
        }
        else if (clientRelayPort.TcpModel == "V3")
        {
            var mux = new TcpMultiplexing();
            mux._multiPlexingChannelEventArgs += multiPlexingHandler;
            mux.OnDispose = () => mux._multiPlexingChannelEventArgs -= multiPlexingHandler;
            mux.Start(clientRelayPort, cancellationToken);
            _activeAcceptors[clientRelayPort.UserDomainGuidId] = mux;
        }
        else
        {
            var tcp = new TcpNonMulti();
            tcp._nonMultiStreamEventArgs += nonMultiHandler;
            tcp.OnDispose = () => tcp._nonMultiStreamEventArgs -= nonMultiHandler;
            tcp.Start(clientRelayPort, cancellationToken);
            _activeAcceptors[clientRelayPort.UserDomainGuidId] = tcp;
        }

        AppLog.Information("AcceptorHelper", $"Acceptor started: transport={clientRelayPort.TcpModel ?? "default"}, tunnel={clientRelayPort.UserDomainGuidId}");
    }

    /// <summary>
    /// Stop and dispose the acceptor for the given tunnel.
    /// </summary>
    public static void StopAcceptor(Guid userDomainGuidId)
    {
        // Removing before disposing means that when two calls race for the same id, only one gets
        // the acceptor and disposes it.
        if (_activeAcceptors.TryRemove(userDomainGuidId, out var acceptor))
        {
            acceptor.Dispose();
            AppLog.Information("AcceptorHelper", $"Acceptor stopped: tunnel={userDomainGuidId}");
        }
    }

    /// <summary>
    /// Stop all active acceptors.
    /// </summary>
    public static void StopAll()
    {
        // Keys returns a snapshot, so removals during the loop are safe, but acceptors added after
        // the snapshot are not stopped.
        foreach (var key in _activeAcceptors.Keys)
            StopAcceptor(key);
    }
}
