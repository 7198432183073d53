using System.Security.Cryptography;

namespace Elvitia.Srv.Data.Sqlite;

/// <summary>
/// AES-256-GCM under a machine-local key file. A sealed value is nonce (12 bytes), tag (16 bytes),
/// then the ciphertext.
/// </summary>
public sealed class AesGcmSecretProtector : ISecretProtector
{
    private const int KeySize = 32;
    private const int NonceSize = 12;
    private const int TagSize = 16;

    private readonly byte[] _key;

    private AesGcmSecretProtector(byte[] key) => _key = key;

    /// <summary>Reads the key file, creating it with a fresh random key the first time.</summary>
    public static AesGcmSecretProtector FromFile(string path)
    {
        if (!File.Exists(path))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            File.WriteAllBytes(path, RandomNumberGenerator.GetBytes(KeySize));
        }

        return new AesGcmSecretProtector(File.ReadAllBytes(path));
    }

    public byte[] Protect(byte[] plaintext)
    {
        var sealedData = new byte[NonceSize + TagSize + plaintext.Length];
        var nonce = sealedData.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(_key, TagSize);
        aes.Encrypt(nonce, plaintext, sealedData.AsSpan(NonceSize + TagSize), sealedData.AsSpan(NonceSize, TagSize));
        return sealedData;
    }

    public byte[] Unprotect(byte[] protectedData)
    {
        var plaintext = new byte[protectedData.Length - NonceSize - TagSize];
        using var aes = new AesGcm(_key, TagSize);
        aes.Decrypt(protectedData.AsSpan(0, NonceSize), protectedData.AsSpan(NonceSize + TagSize),
            protectedData.AsSpan(NonceSize, TagSize), plaintext);
        return plaintext;
    }
}
