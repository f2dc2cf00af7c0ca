using System.Security.Cryptography;
using System.Text;

namespace CyroTec.Helpers;

/// <summary>
/// AES encryption for stored secrets (passwords, tokens). The key is made once and kept in
/// AppPaths.EncryptionKeyPath, so it is not tied to the Windows user as DPAPI would be.
/// Ciphertext is Base64 of the IV followed by the encrypted bytes.
/// </summary>
public static class PortableEncryption
{
    private static readonly object _lock = new();

    public static string Encrypt(string plaintext)
    {
        if (string.IsNullOrEmpty(plaintext)) return string.Empty;
        using var aes = Aes.Create();
        aes.Key = GetKey();
        aes.GenerateIV();
        var cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(plaintext), aes.IV);
        return Convert.ToBase64String(aes.IV.Concat(cipher).ToArray());
    }

    /// <summary>Returns the plaintext, or an empty string when the value can't be decrypted.</summary>
    public static string Decrypt(string ciphertext)
    {
        if (string.IsNullOrEmpty(ciphertext)) return string.Empty;
        try
        {
            var data = Convert.FromBase64String(ciphertext);
            using var aes = Aes.Create();
            aes.Key = GetKey();
            return Encoding.UTF8.GetString(aes.DecryptCbc(data.AsSpan(16), data.AsSpan(0, 16)));
        }
        catch (Exception)
        {
            return string.Empty;
        }
    }

    private static byte[] GetKey()
    {
        lock (_lock)
        {
            var path = AppPaths.EncryptionKeyPath;
            if (File.Exists(path))
                return Convert.FromBase64String(File.ReadAllText(path).Trim());
            var key = RandomNumberGenerator.GetBytes(32);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, Convert.ToBase64String(key));
            return key;
        }
    }
}
