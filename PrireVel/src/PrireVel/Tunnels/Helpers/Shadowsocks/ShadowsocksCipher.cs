using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace PrireVel.Tunnels.Helpers.Shadowsocks;

/// <summary>
/// Shadowsocks AEAD cipher of one tunnel, made from its credentials: the username names the method
/// (aes-128-gcm, aes-192-gcm, aes-256-gcm or chacha20-ietf-poly1305) and the password is the
/// secret. The master key is EVP_BytesToKey (MD5) of the password; every stream and every UDP
/// packet has its own salt, from which HKDF-SHA1 ("ss-subkey") derives the session key.
/// </summary>
public sealed class ShadowsocksCipher : IDisposable
{
    internal const int TagSize = 16, NonceSize = 12, MaxChunk = 0x3FFF;
    private static readonly byte[] SubkeyInfo = Encoding.ASCII.GetBytes("ss-subkey");
    private readonly bool chacha;
    private readonly byte[] masterKey;

    public ShadowsocksCipher(string? username, string? password)
    {
        var keySize = username?.ToLowerInvariant() switch
        {
            "aes-128-gcm" => 16,
            "aes-192-gcm" => 24,
            "aes-256-gcm" or "chacha20-ietf-poly1305" => 32,
            _ => throw new ArgumentException($"Unsupported Shadowsocks method '{username}': the tunnel's username must be aes-128-gcm, aes-192-gcm, aes-256-gcm or chacha20-ietf-poly1305.")
        };
        chacha = keySize == 32 && username!.StartsWith("chacha", StringComparison.OrdinalIgnoreCase);
        masterKey = BytesToKey(Encoding.UTF8.GetBytes(password ?? ""), keySize);
    }

    /// <summary>Bytes of salt before the first chunk.</summary>
    public int SaltSize => masterKey.Length;

    /// <summary>OpenSSL's EVP_BytesToKey with MD5 and one round, as Shadowsocks makes its key.</summary>
    private static byte[] BytesToKey(byte[] password, int size)
    {
        var key = new List<byte>();
        var previous = Array.Empty<byte>();
        while (key.Count < size)
        {
            previous = MD5.HashData([.. previous, .. password]);
            key.AddRange(previous);
        }
        return key.Take(size).ToArray();
    }

    internal Aead CreateAead(byte[] salt) =>
        new(HKDF.DeriveKey(HashAlgorithmName.SHA1, masterKey, masterKey.Length, salt, SubkeyInfo), chacha);

    public ShadowsocksStreamDecryptor CreateStreamDecryptor(byte[] salt) => new(CreateAead(salt));

    /// <summary>An encryptor with a fresh random salt.</summary>
    public ShadowsocksStreamEncryptor CreateStreamEncryptor()
    {
        var salt = RandomNumberGenerator.GetBytes(SaltSize);
        return new ShadowsocksStreamEncryptor(salt, CreateAead(salt));
    }

    /// <summary>ok is false when the packet does not authenticate.</summary>
    public (byte[]? plain, bool ok) DecryptUdp(byte[] packet)
    {
        if (packet.Length < SaltSize + TagSize) return (null, false);
        using var aead = CreateAead(packet[..SaltSize]);
        var plain = new byte[packet.Length - SaltSize - TagSize];
        return aead.TryDecrypt(packet.AsSpan(SaltSize, plain.Length), packet.AsSpan(packet.Length - TagSize), plain) ? (plain, true) : (null, false);
    }

    /// <summary>[salt][payload sealed with the zero nonce].</summary>
    public byte[] EncryptUdp(byte[] plain)
    {
        var packet = new byte[SaltSize + plain.Length + TagSize];
        RandomNumberGenerator.Fill(packet.AsSpan(0, SaltSize));
        using var aead = CreateAead(packet[..SaltSize]);
        aead.Encrypt(plain, packet.AsSpan(SaltSize, plain.Length), packet.AsSpan(SaltSize + plain.Length));
        return packet;
    }

    public void Dispose() => CryptographicOperations.ZeroMemory(masterKey);
}

/// <summary>
/// One session key with its nonce, a little-endian counter from zero that every seal or open
/// advances.
/// </summary>
internal sealed class Aead(byte[] key, bool chacha) : IDisposable
{
    private readonly AesGcm? aes = chacha ? null : new AesGcm(key, ShadowsocksCipher.TagSize);
    private readonly ChaCha20Poly1305? chaCha = chacha ? new ChaCha20Poly1305(key) : null;
    private readonly byte[] nonce = new byte[ShadowsocksCipher.NonceSize];

    private void Advance()
    {
        for (int i = 0; i < nonce.Length && ++nonce[i] == 0; i++) { }
    }

    internal void Encrypt(ReadOnlySpan<byte> plain, Span<byte> cipher, Span<byte> tag)
    {
        if (aes != null) aes.Encrypt(nonce, plain, cipher, tag);
        else chaCha!.Encrypt(nonce, plain, cipher, tag);
        Advance();
    }

    internal bool TryDecrypt(ReadOnlySpan<byte> cipher, ReadOnlySpan<byte> tag, Span<byte> plain)
    {
        try
        {
            if (aes != null) aes.Decrypt(nonce, cipher, tag, plain);
            else chaCha!.Decrypt(nonce, cipher, tag, plain);
        }
        catch (AuthenticationTagMismatchException)
        {
            return false;
        }
        Advance();
        return true;
    }

    public void Dispose()
    {
        aes?.Dispose();
        chaCha?.Dispose();
        CryptographicOperations.ZeroMemory(key);
    }
}

/// <summary>
/// Decrypts the chunks of one Shadowsocks TCP stream: [sealed 2-byte length][sealed payload].
/// </summary>
public sealed class ShadowsocksStreamDecryptor : IDisposable
{
    private readonly Aead aead;
    private readonly byte[] header = new byte[2 + ShadowsocksCipher.TagSize];

    internal ShadowsocksStreamDecryptor(Aead aead) => this.aead = aead;

    /// <summary>The next chunk's plaintext; null at a clean end of stream.</summary>
    public async Task<byte[]?> DecryptNextChunkAsync(Stream source, CancellationToken cancellationToken)
    {
        var read = await source.ReadAtLeastAsync(header, header.Length, throwOnEndOfStream: false, cancellationToken).ConfigureAwait(false);
        if (read == 0) return null;
        if (read < header.Length) throw new EndOfStreamException("The Shadowsocks stream ended inside a chunk.");
        var length = new byte[2];
        if (!aead.TryDecrypt(header.AsSpan(0, 2), header.AsSpan(2), length))
            throw new CryptographicException("A Shadowsocks chunk did not authenticate: wrong password or method.");
        var size = BinaryPrimitives.ReadUInt16BigEndian(length) & ShadowsocksCipher.MaxChunk;
        var sealedPayload = new byte[size + ShadowsocksCipher.TagSize];
        await source.ReadExactlyAsync(sealedPayload, cancellationToken).ConfigureAwait(false);
        var plain = new byte[size];
        if (!aead.TryDecrypt(sealedPayload.AsSpan(0, size), sealedPayload.AsSpan(size), plain))
            throw new CryptographicException("A Shadowsocks chunk did not authenticate.");
        return plain;
    }

    public void Dispose() => aead.Dispose();
}

/// <summary>
/// Encrypts one Shadowsocks TCP stream: its salt, then chunks of at most 0x3FFF bytes.
/// </summary>
public sealed class ShadowsocksStreamEncryptor : IDisposable
{
    private readonly byte[] salt;
    private readonly Aead aead;

    internal ShadowsocksStreamEncryptor(byte[] salt, Aead aead)
    {
        this.salt = salt;
        this.aead = aead;
    }

    public Task SendSaltAsync(Stream destination, CancellationToken cancellationToken) =>
        destination.WriteAsync(salt, 0, salt.Length, cancellationToken);

    public Task EncryptAndSendAsync(byte[] buffer, int offset, int count, Stream destination, CancellationToken cancellationToken)
    {
        const int overhead = 2 + 2 * ShadowsocksCipher.TagSize;
        var chunks = (count + ShadowsocksCipher.MaxChunk - 1) / ShadowsocksCipher.MaxChunk;
        var output = new byte[count + chunks * overhead];
        var position = 0;
        Span<byte> length = stackalloc byte[2];
        for (var done = 0; done < count;)
        {
            var size = Math.Min(ShadowsocksCipher.MaxChunk, count - done);
            BinaryPrimitives.WriteUInt16BigEndian(length, (ushort)size);
            aead.Encrypt(length, output.AsSpan(position, 2), output.AsSpan(position + 2, ShadowsocksCipher.TagSize));
            position += 2 + ShadowsocksCipher.TagSize;
            aead.Encrypt(buffer.AsSpan(offset + done, size), output.AsSpan(position, size), output.AsSpan(position + size, ShadowsocksCipher.TagSize));
            position += size + ShadowsocksCipher.TagSize;
            done += size;
        }
        return destination.WriteAsync(output, 0, output.Length, cancellationToken);
    }

    public void Dispose() => aead.Dispose();
}
