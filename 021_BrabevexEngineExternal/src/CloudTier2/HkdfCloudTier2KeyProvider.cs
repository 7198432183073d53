using System.Security.Cryptography;
using System.Text;

namespace Brabevex.Engine.External.CloudTier2;

/// <summary>
/// Tier-2C AES-256 key derived from a 16+ byte master secret +
/// accountId via HKDF-SHA256. The salt is a fixed constant and the info
/// string is built from the accountId, so the same master secret + accountId
/// yields the same key in every process that computes it.
///
/// <para>This provider just wraps the master secret bytes it is given.</para>
/// </summary>
public sealed class HkdfCloudTier2KeyProvider : ICloudTier2KeyProvider
{
    // Fixed constant so every process derives the same key.
    private static readonly byte[] Salt = Encoding.UTF8.GetBytes("brabevex-tier2c-v1");

    private readonly byte[] _masterSecret;

    public HkdfCloudTier2KeyProvider(byte[] masterSecret)
    {
        ArgumentNullException.ThrowIfNull(masterSecret);
        // 16 bytes is the lower bound on input keying material; shorter secrets are rejected here
        // rather than at first derivation.
        if (masterSecret.Length < 16)
        {
            throw new ArgumentException(
                "Master secret must be at least 16 bytes.",
                nameof(masterSecret));
        }

        // The array is kept by reference, so mutating it afterward changes every key derived
        // later.
        _masterSecret = masterSecret;
    }

    public byte[] KeyFor(string accountId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
        // Putting accountId in info gives each account an independent key from one master secret,
        // e.g. "tier2c:alice" and "tier2c:bob" derive unrelated 32-byte keys.
        var info = Encoding.UTF8.GetBytes($"tier2c:{accountId}");
        // 32 bytes of output gives an AES-256 key.
        var okm = new byte[32];
        // .NET's HKDF.DeriveKey(algorithm, ikm, output, salt, info) is the
        // RFC-5869 extract-then-expand pipeline.
        HKDF.DeriveKey(
            HashAlgorithmName.SHA256,
            _masterSecret,
            okm,
            salt: Salt,
            info: info);
        return okm;
    }
}
