using System.Security.Cryptography;

namespace Brabevex.Engine.External.Snapshot;

/// <summary>
/// Authenticated encryption for Tier-1 snapshot blobs. AES-GCM-256 with a
/// random 12-byte nonce per encrypt — never reused.
///
/// <para>Wire format (concatenated, no length prefix):</para>
/// <code>
///   [0..12)     nonce
///   [12..28)    tag (16 bytes — AES-GCM standard)
///   [28..N)     ciphertext
/// </code>
///
/// <para>Rotation: publish a new snapshot under a new
/// <see cref="Tier1SnapshotKey.KeyId"/> (e.g. <c>v1</c> → <c>v2</c>). Old blobs
/// remain readable only while their original key is still available.</para>
/// </summary>
public static class Tier1SnapshotCrypto
{
    /// <summary>
    /// Wire layout offsets follow from these: nonce at 0, tag at 12, ciphertext from 28. A 100-byte
    /// plaintext seals to 128 bytes.
    /// </summary>
    private const int NonceSize = 12, TagSize = 16, KeySize = 32;

    /// <summary>
    /// Encrypts <paramref name="plaintext"/> with a fresh random nonce. Returned
    /// buffer is <c>nonce || tag || ciphertext</c>.
    /// </summary>
    public static byte[] Encrypt(byte[] plaintext, byte[] key)
    {
        ArgumentNullException.ThrowIfNull(plaintext);
        ArgumentNullException.ThrowIfNull(key);
        if (key.Length != KeySize)
            throw new ArgumentException($"Key must be {KeySize} bytes.", nameof(key));

        // A fresh random nonce per call; reusing a nonce under one AES-GCM key breaks both
        // confidentiality and authentication.
        byte[] nonce = RandomNumberGenerator.GetBytes(NonceSize);
        // GCM is a stream mode, so ciphertext length equals plaintext length with no padding.
        byte[] cipher = new byte[plaintext.Length];
        byte[] tag = new byte[TagSize];

        using var aes = new AesGcm(key, TagSize);
        aes.Encrypt(nonce, plaintext, cipher, tag);

        byte[] sealed_ = new byte[NonceSize + TagSize + cipher.Length];
        Buffer.BlockCopy(nonce, 0, sealed_, 0, NonceSize);
        Buffer.BlockCopy(tag, 0, sealed_, NonceSize, TagSize);
        Buffer.BlockCopy(cipher, 0, sealed_, NonceSize + TagSize, cipher.Length);
        return sealed_;
    }

    /// <summary>Decrypt a buffer produced by <see cref="Encrypt"/>.</summary>
    public static byte[] Decrypt(byte[] sealedBlob, byte[] key)
    {
        ArgumentNullException.ThrowIfNull(sealedBlob);
        ArgumentNullException.ThrowIfNull(key);
        if (key.Length != KeySize)
            throw new ArgumentException($"Key must be {KeySize} bytes.", nameof(key));
        // Exactly 28 bytes is accepted and decrypts to an empty plaintext, provided the tag checks
        // out.
        if (sealedBlob.Length < NonceSize + TagSize)
            throw new ArgumentException("Sealed blob is too short to contain nonce + tag.",
                nameof(sealedBlob));

        ReadOnlySpan<byte> nonce = sealedBlob.AsSpan(0, NonceSize);
        ReadOnlySpan<byte> tag = sealedBlob.AsSpan(NonceSize, TagSize);
        ReadOnlySpan<byte> cipher = sealedBlob.AsSpan(NonceSize + TagSize);
        byte[] plain = new byte[cipher.Length];

        using var aes = new AesGcm(key, TagSize);
        // Throws if the tag does not match, so a wrong key or altered bytes never yield plaintext.
        aes.Decrypt(nonce, cipher, tag, plain);
        return plain;
    }
}
