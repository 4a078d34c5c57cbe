using System.Security.Cryptography;

namespace VlessServer.Utilities;

/// <summary>
/// X25519 key agreement (RFC 7748), over the BouncyCastle package.
/// </summary>
public static class X25519
{
    /// <summary>The 32-byte shared secret; throws when it is all zero (a low-order peer key).</summary>
    public static byte[] ComputeSecret(byte[] privateKey, byte[] peerPublicKey)
    {
        var secret = new byte[32];
        if (!Org.BouncyCastle.Math.EC.Rfc7748.X25519.CalculateAgreement(privateKey, 0, peerPublicKey, 0, secret, 0))
            throw new CryptographicException("X25519 gave an all-zero shared secret.");
        return secret;
    }
}
