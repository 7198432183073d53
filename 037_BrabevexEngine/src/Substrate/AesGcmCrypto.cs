/*
 * Seals and opens byte arrays with AES-GCM. Encrypt draws a fresh random nonce on every call and
 * packs nonce, tag and ciphertext into one array, and Decrypt slices that same layout back apart,
 * so the two offsets must stay in step.
 */
namespace Brabevex.Engine.Substrate;

using System.Security.Cryptography;

/// <summary>
/// AES‑256‑GCM authenticated encryption. Blob layout:
/// [12 nonce][16 tag][ciphertext]. Decrypt verifies the tag and throws
/// <see cref="CryptographicException"/> on any tampering or wrong key.
/// </summary>
public static class AesGcmCrypto
{
    private const int NonceSize = 12; // AesGcm.NonceByteSizes.MaxSize
    private const int TagSize = 16;   // AesGcm.TagByteSizes.MaxSize

    public static byte[] Encrypt(byte[] plaintext, byte[] key)
    {
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        // GCM adds no padding, so the ciphertext is exactly as long as the plaintext.
        var ct = new byte[plaintext.Length];
        var tag = new byte[TagSize];

        using var aes = new AesGcm(key, TagSize);
        aes.Encrypt(nonce, plaintext, ct, tag);

        // Worked example: a 100-byte plaintext gives a 128-byte blob, with the nonce at 0, the tag
        // at 12 and the ciphertext from 28.
        var blob = new byte[NonceSize + TagSize + ct.Length];
        Buffer.BlockCopy(nonce, 0, blob, 0, NonceSize);
        Buffer.BlockCopy(tag, 0, blob, NonceSize, TagSize);
        Buffer.BlockCopy(ct, 0, blob, NonceSize + TagSize, ct.Length);
        return blob;
    }

    public static byte[] Decrypt(byte[] sealedBlob, byte[] key)
    {
        // A blob of exactly 28 bytes is valid and decrypts to an empty array.
        if (sealedBlob.Length < NonceSize + TagSize)
            throw new ArgumentException("Sealed blob too short.", nameof(sealedBlob));

        var nonce = sealedBlob.AsSpan(0, NonceSize);
        var tag = sealedBlob.AsSpan(NonceSize, TagSize);
        var ct = sealedBlob.AsSpan(NonceSize + TagSize);

        var plaintext = new byte[ct.Length];

        using var aes = new AesGcm(key, TagSize);
        aes.Decrypt(nonce, ct, tag, plaintext);
        return plaintext;
    }
}
