using System.Security.Cryptography;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tls;
using Org.BouncyCastle.Tls.Crypto;
using Org.BouncyCastle.Tls.Crypto.Impl.BC;
using Org.BouncyCastle.X509;
using VlessServer.Utilities;

namespace VlessServer.Reality;

/// <summary>
/// The TLS 1.3 server side of an authenticated REALITY connection. It presents one throwaway
/// Ed25519 certificate whose signature bytes are HMAC-SHA512, keyed with the connection's REALITY
/// auth key, of its public key: what a REALITY client checks instead of a certificate chain.
/// </summary>
public class RealityTlsServer : AbstractTlsServer
{
    private readonly Ed25519PrivateKeyParameters signingKey;
    private readonly byte[] certificate;

    public RealityTlsServer(byte[] serverPrivateKey, TlsClientHelloInfo hello, Logger logger)
        : base(new BcTlsCrypto(new SecureRandom()))
    {
        var random = new SecureRandom();
        signingKey = new Ed25519PrivateKeyParameters(random);
        var publicKey = signingKey.GeneratePublicKey();
        var generator = new X509V3CertificateGenerator();
        generator.SetSerialNumber(new BigInteger(64, random));
        generator.SetIssuerDN(new X509Name("CN=" + hello.ServerName));
        generator.SetSubjectDN(new X509Name("CN=" + hello.ServerName));
        generator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
        generator.SetNotAfter(DateTime.UtcNow.AddYears(1));
        generator.SetPublicKey(publicKey);
        certificate = generator.Generate(new Asn1SignatureFactory("Ed25519", signingKey, random)).GetEncoded();

        // The same auth key the authenticator derived from the client's key share.
        var authKey = HKDF.DeriveKey(HashAlgorithmName.SHA256, X25519.ComputeSecret(serverPrivateKey, hello.KeyShareX25519!),
            32, hello.Random[..20], "REALITY"u8.ToArray());
        HMACSHA512.HashData(authKey, publicKey.GetEncoded()).CopyTo(certificate, certificate.Length - 64);
        logger.Debug("REALITY: certificate signed with the auth key");
    }

    protected override ProtocolVersion[] GetSupportedVersions() => ProtocolVersion.TLSv13.Only();

    protected override int[] GetSupportedCipherSuites() =>
    [
        CipherSuite.TLS_AES_128_GCM_SHA256, CipherSuite.TLS_AES_256_GCM_SHA384, CipherSuite.TLS_CHACHA20_POLY1305_SHA256
    ];

    public override TlsCredentials GetCredentials()
    {
        var chain = new Certificate(TlsUtilities.EmptyBytes,
            [new CertificateEntry(Crypto.CreateCertificate(certificate), null)]);
        return new BcDefaultTlsCredentialedSigner(new TlsCryptoParameters(m_context), (BcTlsCrypto)Crypto, signingKey, chain,
            SignatureAndHashAlgorithm.ed25519);
    }
}
