using System.Security.Cryptography;
using System.Text;

namespace Jalvolor;

/// <summary>
/// Decrypts the secrets that the server sends encrypted: base64 of a 12-byte nonce, the
/// AES-256-GCM ciphertext and its 16-byte tag, under the SHA-256 of the key text.
/// </summary>
public static class EncryptionHelper
{
    private const int NonceSize = 12, TagSize = 16;

    public static string Decrypt(string cipherText, string key)
    {
        var sealedBytes = Convert.FromBase64String(cipherText);
        if (sealedBytes.Length < NonceSize + TagSize) throw new CryptographicException("The encrypted value is too short.");
        var plain = new byte[sealedBytes.Length - NonceSize - TagSize];
        using var aes = new AesGcm(SHA256.HashData(Encoding.UTF8.GetBytes(key)), TagSize);
        aes.Decrypt(sealedBytes.AsSpan(0, NonceSize), sealedBytes.AsSpan(NonceSize, plain.Length), sealedBytes.AsSpan(^TagSize), plain);
        return Encoding.UTF8.GetString(plain);
    }

    /// <summary>Whether the text has the form of an encrypted value.</summary>
    internal static bool IsCipherText(string? text)
    {
        var buffer = new byte[((text?.Length ?? 0) * 3 + 3) / 4];
        return Convert.TryFromBase64String(text ?? "", buffer, out var length) && length >= NonceSize + TagSize;
    }
}
