using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;

namespace Elvitia.Srv.Abstractions.Admin;

/// <summary>
/// The token wire format: the <c>srv_</c> prefix, the URL-safe base64 body
/// of 256 random bits, the SHA-256-at-rest hash, and the display prefix.
/// </summary>
public static class TokenSecrets
{
    /// <summary>
    /// Wire prefix on every token — makes them greppable in config files
    /// and distinguishable from arbitrary bearer strings on sight.
    /// </summary>
    public const string Prefix = "srv_";

    /// <summary>
    /// Length of the token's leading characters kept as its display prefix —
    /// the only part ever shown again after issuance.
    /// </summary>
    public const int DisplayPrefixLength = 12;

    /// <summary>Mints a fresh secret: raw wire value, its at-rest hash, and the display prefix.</summary>
    public static Issued Mint()
    {
        // 32 random bytes (256 bits) encode to 43 unpadded URL-safe base64 characters, so a token
        // is 47 characters with the prefix.
        var body = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));
        var value = Prefix + body;
        // The hash covers the whole value, prefix included. The display prefix is "srv_" plus the
        // first 8 body characters; Math.Min only guards a value shorter than 12.
        return new Issued(value, HashOf(value), value[..Math.Min(DisplayPrefixLength, value.Length)]);
    }

    /// <summary>The SHA-256 at-rest hash of a token's full wire value.</summary>
    public static string HashOf(string value) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(value)));

    /// <summary>A freshly minted secret.</summary>
    /// <param name="Value">The raw wire token, shown exactly once, at issuance.</param>
    /// <param name="Hash">Its at-rest hash.</param>
    /// <param name="DisplayPrefix">Its leading characters, the only part ever shown again.</param>
    public readonly record struct Issued(string Value, string Hash, string DisplayPrefix);
}
