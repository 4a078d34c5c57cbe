/*
 * Creates a new secp256r1 key pair and a self-signed X.509 v3 certificate for it, with issuer and
 * subject both set to CN= the given server name and the signature made with SHA-256 ECDSA by the
 * same new private key. The private key is returned with the certificate so that the caller gets a
 * matching pair.
 */
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace VlessServer.Reality;

public static class CertificateGenerator
{
    public static (AsymmetricKeyParameter PrivateKey, X509Certificate Certificate) GenerateEcdsaCertificate(string serverName)
    {
        var random = new SecureRandom();
        var ecKeyGen = new ECKeyPairGenerator();
        ecKeyGen.Init(new ECKeyGenerationParameters(SecNamedCurves.GetOid("secp256r1"), random));
        var keyPair = ecKeyGen.GenerateKeyPair();
        
        var certGen = new X509V3CertificateGenerator();
        // A random 120-bit probable prime is always positive and stays well within the 20-octet
        // limit X.509 places on serial numbers.
        certGen.SetSerialNumber(BigInteger.ProbablePrime(120, random));
        certGen.SetIssuerDN(new X509Name("CN=" + serverName));
        certGen.SetSubjectDN(new X509Name("CN=" + serverName));
        // Backdating by one day keeps the certificate valid for a peer whose clock runs somewhat
        // behind this machine's.
        certGen.SetNotBefore(DateTime.UtcNow.AddDays(-1));
        certGen.SetNotAfter(DateTime.UtcNow.AddYears(1));
        certGen.SetPublicKey(keyPair.Public);
        
        var signatureFactory = new Asn1SignatureFactory("SHA256WithECDSA", keyPair.Private, random);
        return (keyPair.Private, certGen.Generate(signatureFactory));
    }
}
