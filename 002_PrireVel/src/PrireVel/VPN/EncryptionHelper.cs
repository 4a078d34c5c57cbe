namespace Jalvolor;

/// <summary>
/// Decrypts the secrets that the server sends encrypted.
/// </summary>
public static class EncryptionHelper
{
    public static string Decrypt(string cipherText, string key) => throw new NotImplementedException("issue J");
}
