using Org.BouncyCastle.Tls;
using Org.BouncyCastle.Tls.Crypto.Impl.BC;
using Org.BouncyCastle.Security;
using VlessServer.Utilities;

namespace VlessServer.Reality;

/// <summary>
/// The TLS 1.3 server side of an authenticated REALITY connection.
/// </summary>
public class RealityTlsServer : AbstractTlsServer
{
    public RealityTlsServer(byte[] serverPrivateKey, TlsClientHelloInfo hello, Logger logger)
        : base(new BcTlsCrypto(new SecureRandom()))
        => throw new NotImplementedException("issue G");

    protected override int[] GetSupportedCipherSuites() => throw new NotImplementedException("issue G");

    public override TlsCredentials GetCredentials() => throw new NotImplementedException("issue G");
}
