/*
 * Decides whether a TLS ClientHello carries a valid REALITY credential. It checks the SNI against
 * configured names and requires a 32-byte random, session ID and X25519 key share. It then
 * combines the server's private key with the client's key share, expands the result with
 * HKDF-SHA256, and decrypts a 16-byte payload hidden in the session ID, using the ClientHello's
 * RawBytes as associated data. Success needs a timestamp within 120 seconds of now and a matching
 * short ID, and every failure returns false with a debug log.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using VlessServer.Configuration;
using VlessServer.Utilities;

namespace VlessServer.Reality;

public class RealityAuthenticator
{
    private static readonly byte[] HkdfInfo = "REALITY"u8.ToArray();

    /// <summary>
    /// TLS cipher suite code points used only to choose which AEAD decrypts the session ID payload.
    /// </summary>
    private static readonly HashSet<ushort> AesGcmSuites = new()
    {
        0x1301, 0x1302, 0x009C, 0x009D, 0xC02B, 0xC02C, 0xC02F, 0xC030
    };
    private static readonly HashSet<ushort> ChaCha20Suites = new()
    {
        0x1303, 0xCCA8, 0xCCA9
    };

    private readonly byte[] _privateKey;
    private readonly HashSet<string> _shortIds;
    private readonly HashSet<string> _serverNames;
    private readonly Logger? _logger;

    public RealityAuthenticator(RealityOptions options, Logger? logger = null)
    {
        _privateKey = RealityOptions.FromBase64Url(options.PrivateKey);
        // Short IDs and server names are compared case-insensitively.
        _shortIds = new HashSet<string>(options.ShortIds, StringComparer.OrdinalIgnoreCase);
        _serverNames = new HashSet<string>(options.ServerNames, StringComparer.OrdinalIgnoreCase);
        _logger = logger;
    }

    public bool Authenticate(TlsClientHelloInfo clientHello)
    {
        if (!clientHello.IsValid)
        {
            _logger?.Debug("  Auth rejected: invalid ClientHello");
            return false;
        }

        if (string.IsNullOrEmpty(clientHello.ServerName) || !_serverNames.Contains(clientHello.ServerName))
        {
            _logger?.Debug($"  Auth rejected: SNI \"{clientHello.ServerName}\" not in [{string.Join(", ", _serverNames.Select(s => $"\"{s}\""))}]");
            return false;
        }

        if (clientHello.Random.Length != 32)
        {
            _logger?.Debug($"  Auth rejected: Random length={clientHello.Random.Length}, expected 32");
            return false;
        }
        if (clientHello.SessionId.Length != 32)
        {
            _logger?.Debug($"  Auth rejected: SessionId length={clientHello.SessionId.Length}, expected 32");
            return false;
        }

        if (clientHello.KeyShareX25519 == null || clientHello.KeyShareX25519.Length != 32)
        {
            _logger?.Debug("  Auth rejected: no X25519 KeyShare found");
            return false;
        }

        try
        {
            var sharedSecret = X25519.ComputeSecret(_privateKey, clientHello.KeyShareX25519);
            _logger?.Debug("  Auth: shared secret derived");
            // The salt is the first 20 bytes of the client random, which leaves bytes 20 to 31,
            // exactly 12 bytes, for the AEAD nonce.
            var sessionKey = HKDF.DeriveKey(HashAlgorithmName.SHA256, sharedSecret, 32, clientHello.Random[..20], HkdfInfo);
            _logger?.Debug("  Auth: session key derived");

            var aad = clientHello.RawBytes;
            var nonce = clientHello.Random[20..32];
            // The 32-byte session ID splits into a 16-byte ciphertext and a 16-byte tag, so the
            // plaintext is 16 bytes.
            var ciphertext = clientHello.SessionId[..16];
            var tag = clientHello.SessionId[16..32];
            var plaintext = new byte[16];
            var useAesGcm = IsAesGcmPreferred(clientHello.CipherSuites);
            _logger?.Debug($"  Auth: cipher={(useAesGcm ? "AES-GCM" : "ChaCha20-Poly1305")}");

            if (useAesGcm)
            {
                // A 32-byte session key with a 16-byte tag means AES-256-GCM here.
                using var aes = new AesGcm(sessionKey, 16);
                aes.Decrypt(nonce, ciphertext, tag, plaintext, aad);
            }
            else
            {
                using var chacha = new ChaCha20Poly1305(sessionKey);
                chacha.Decrypt(nonce, ciphertext, tag, plaintext, aad);
            }
            _logger?.Debug("  Auth: authentication payload decrypted");

            // Bytes 4 to 7 hold big-endian Unix seconds, and bytes 0 to 3 are not checked. With
            // timestamp 1000 and now 1130, diff is 130 and the client is rejected.
            var timestamp = BinaryPrimitives.ReadUInt32BigEndian(plaintext.AsSpan(4, 4));
            var now = (uint)DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            _logger?.Debug($"  Auth: timestamp={timestamp}, now={now}, diff={Math.Abs((long)now - timestamp)}s");
            if (Math.Abs((long)now - timestamp) > 120)
            {
                _logger?.Debug("  Auth rejected: timestamp out of range");
                return false;
            }

            // Bytes 8 to 15 carry the short ID padded with trailing zeros, so a configured "0a0b"
            // matches bytes 0A 0B 00..., and "ab00" matches AB 00 00... as it must.
            var shortIdHex = Convert.ToHexString(plaintext, 8, 8);
            _logger?.Debug("  Auth: validating short id");
            // Each ID is padded to 16 hex characters, which is 8 bytes. A configured ID longer
            // than 16 characters is not truncated by PadRight and so never matches.
            return _shortIds.Any(s => s.PadRight(16, '0').Equals(shortIdHex, StringComparison.OrdinalIgnoreCase));
        }
        catch (CryptographicException ex)
        {
            _logger?.Debug($"  Auth failed (decrypt error): {ex.Message}");
            return false;
        }
        catch (Exception ex)
        {
            _logger?.Debug($"  Auth exception: {ex.GetType().Name}: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Follows the client's order: the first recognised suite decides. For [0x1303, 0x1301]
    /// ChaCha20-Poly1305 is chosen, and a list with no recognised suite falls back to AES-GCM.
    /// </summary>
    private static bool IsAesGcmPreferred(List<ushort> cipherSuites)
    {
        foreach (var cipher in cipherSuites)
        {
            if (AesGcmSuites.Contains(cipher)) return true;
            if (ChaCha20Suites.Contains(cipher)) return false;
        }
        return true;
    }
}
