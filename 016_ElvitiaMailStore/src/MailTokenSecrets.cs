/*
 * Creates random bearer secrets and computes the hash under which they are stored and looked up.
 */
using System.Security.Cryptography;
using System.Text;

namespace Elvitia.Mail.Store;

public static class MailTokenSecrets
{
    public const string Prefix = "dma_";
    public const int DisplayPrefixLength = 12;

    public static Issued Mint()
    {
        // The 32 random bytes become 64 lowercase hex chars, so a secret is 68 chars long and its
        // 12-char display prefix is the prefix plus 8 hex chars.
        var secret = Prefix + Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();

        return new Issued(
            Value: secret,
            Hash: HashOf(secret),
            DisplayPrefix: secret[..Math.Min(DisplayPrefixLength, secret.Length)]);
    }

    public static string HashOf(string value)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();

    public readonly record struct Issued(string Value, string Hash, string DisplayPrefix);
}
