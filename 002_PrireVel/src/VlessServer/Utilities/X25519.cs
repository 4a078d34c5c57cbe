namespace VlessServer.Utilities;

/// <summary>
/// X25519 key agreement (RFC 7748).
/// </summary>
public static class X25519
{
    public static byte[] ComputeSecret(byte[] privateKey, byte[] peerPublicKey) => throw new NotImplementedException("issue G");
}
