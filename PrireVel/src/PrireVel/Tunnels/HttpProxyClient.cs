using PrireVel.Models;
using PrireVel.Tunnels.Helpers;

namespace PrireVel.Tunnels
{
    public class HttpProxyClient
    {
        /// <summary>  
        /// This class is responsible for establishing a connection to a TCP server 
        /// and facilitating data transfer between the client and the server.  
        /// Bu sınıf, bir TCP sunucusuna bağlantı kurmak 
        /// ve istemci ile sunucu arasında veri aktarımı sağlamakla sorumludur.
        /// </summary>
        private PrireVel.Tunnels.Helpers.HttpProxyHelper? _httpProxyHelper;

        /// <summary>
        /// Main method to start both the TCP and WebSocket  connections.
        /// TCP ve WebSocket bağlantılarını başlatmak için ana yöntem.
        /// </summary>
        /// <param name="clientRelayPortMain"> The model containing client main port information.
        /// İstemci ana port bilgisi içeren model.</param>
        /// <param name="cancellationToken"> The cancellation token to stop the connection. 
        /// Bağlantıyı sonlandırmak için iptal belirteci.</param>
        public async Task StartTcpHttpProxyClient(ClientRelayPort clientRelayPortMain,
            CancellationToken cancellationToken)
        {
            // The helper is created before the acceptor starts, because both event handlers call
            // into it as soon as a connection comes in.
            _httpProxyHelper = new(clientRelayPortMain, cancellationToken);

            // Start both connections asynchronously. 
            //Hem HTTP hem de WebSocket bağlantılarını ayrı görevlerde başlat.
            AcceptorHelper.StartAcceptor(
                clientRelayPortMain,
                cancellationToken,
                OnMultiPlexingChannel,
                OnNonMultiStream
            );

            // Register cancellation stop.
            //Bağlantıları iptal etmek için eylem kaydı.
            cancellationToken.Register(async () =>
            {
                try
                {
                    // Stops the acceptor registered under this user domain GUID when the token is
                    // cancelled; any error during stop is ignored.
                    AcceptorHelper.StopAcceptor(clientRelayPortMain.UserDomainGuidId);
                }
                catch (Exception)
                {
                    //ignored
                }
                
            });
        }

        private void OnMultiPlexingChannel(object? sender, Event.MultiPlexingChannelEventArgs? e)
        {
            // A null event is ignored; the handler call is not awaited, so this event callback
            // returns without waiting for the request.
            if (e is not null)
                _httpProxyHelper.HandleTCPRequestAsync(e.Ip, e.channel);
        }
        
        /// <summary>
        /// Handles plain stream connections the same way as multiplexed channel connections above,
        /// passing the remote IP and the stream to the helper.
        /// </summary>
        private void OnNonMultiStream(object? sender, Event.NonMultiStreamEventArgs? e)
        {
            if (e is not null)
                _httpProxyHelper.HandleTCPRequestAsync(e.Ip, e.stream);
        }
    }
}
