using System.Security.Cryptography;
using System.Text;

namespace LAIR.Helpers;

public static class EncryptionHelper
{
    public static bool CheckMD5FromFilePath(string filePath, string checksum)
    {
        using var stream = File.OpenRead(filePath);
        return Convert.ToHexString(MD5.HashData(stream)).Equals(checksum, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// AES under a key made from the given text; the result is base64 of the IV and the cipher text.
    /// </summary>
    public static string Encrypt(string text, string key)
    {
        using Aes aes = CreateAes(key);
        byte[] cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(text), aes.IV);
        return Convert.ToBase64String([.. aes.IV, .. cipher]);
    }

    public static string Decrypt(string text, string key)
    {
        using Aes aes = CreateAes(key);
        byte[] data = Convert.FromBase64String(text);
        return Encoding.UTF8.GetString(aes.DecryptCbc(data.AsSpan(16), data.AsSpan(0, 16)));
    }

    private static Aes CreateAes(string key)
    {
        Aes aes = Aes.Create();
        aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(key));
        return aes;
    }
}
