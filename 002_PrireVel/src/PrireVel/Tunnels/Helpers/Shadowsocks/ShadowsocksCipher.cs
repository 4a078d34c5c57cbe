namespace PrireVel.Tunnels.Helpers.Shadowsocks;

/// <summary>
/// Shadowsocks AEAD cipher of one tunnel, made from its credentials.
/// </summary>
public sealed class ShadowsocksCipher : IDisposable
{
    public ShadowsocksCipher(string? username, string? password) => throw new NotImplementedException("issue E");

    /// <summary>Bytes of salt before the first chunk.</summary>
    public int SaltSize => throw new NotImplementedException("issue E");

    public ShadowsocksStreamDecryptor CreateStreamDecryptor(byte[] salt) => throw new NotImplementedException("issue E");

    /// <summary>An encryptor with a fresh random salt.</summary>
    public ShadowsocksStreamEncryptor CreateStreamEncryptor() => throw new NotImplementedException("issue E");

    /// <summary>ok is false when the packet does not authenticate.</summary>
    public (byte[]? plain, bool ok) DecryptUdp(byte[] packet) => throw new NotImplementedException("issue E");

    public byte[] EncryptUdp(byte[] plain) => throw new NotImplementedException("issue E");

    public void Dispose() => throw new NotImplementedException("issue E");
}

/// <summary>
/// Decrypts the chunks of one Shadowsocks TCP stream.
/// </summary>
public sealed class ShadowsocksStreamDecryptor : IDisposable
{
    /// <summary>The next chunk's plaintext; null at a clean end of stream.</summary>
    public Task<byte[]?> DecryptNextChunkAsync(Stream source, CancellationToken cancellationToken) => throw new NotImplementedException("issue E");

    public void Dispose() => throw new NotImplementedException("issue E");
}

/// <summary>
/// Encrypts one Shadowsocks TCP stream: its salt, then chunks.
/// </summary>
public sealed class ShadowsocksStreamEncryptor : IDisposable
{
    public Task SendSaltAsync(Stream destination, CancellationToken cancellationToken) => throw new NotImplementedException("issue E");

    public Task EncryptAndSendAsync(byte[] buffer, int offset, int count, Stream destination, CancellationToken cancellationToken) => throw new NotImplementedException("issue E");

    public void Dispose() => throw new NotImplementedException("issue E");
}
