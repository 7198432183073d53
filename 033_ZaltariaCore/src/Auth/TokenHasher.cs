/*
 * Creates random prefixed tokens and ids, and stores tokens as a random salt plus a SHA-256
 * digest. HashToken returns the base64 salt and a "sha256:"-prefixed lowercase hex digest. Verify
 * parses exactly that pair, rehashes the presented token through the same ComputeHash and compares
 * the results in fixed time. Empty or malformed stored values make Verify return false instead of
 * throwing.
 */
using System.Security.Cryptography;
using System.Text;

namespace Zaltaria.Core.Auth;

/// <summary>
/// Token generation and salt+SHA-256 hashing.
/// </summary>
public static class TokenHasher
{
    private const int TokenBytes = 32;
    private const int SaltBytes = 16;

    /// <summary>Random agent bearer token: <c>zaltaria_&lt;base64url(32)&gt;</c>.</summary>
    public static string GenerateAgentToken() => "zaltaria_" + Base64Url(RandomNumberGenerator.GetBytes(TokenBytes));

    /// <summary>Random admin token: <c>adm_&lt;base64url(32)&gt;</c>.</summary>
    public static string GenerateAdminToken() => "adm_" + Base64Url(RandomNumberGenerator.GetBytes(TokenBytes));

    /// <summary>Short opaque prefixed id (e.g. "agt_..."). 96 bits of entropy, base64url-encoded.</summary>
    public static string GenerateId(string prefix) => prefix + Base64Url(RandomNumberGenerator.GetBytes(12));

    /// <summary>
    /// A fresh salt is drawn on each call, so hashing the same token twice gives different pairs,
    /// and both parts must be stored together.
    /// </summary>
    public static (string Salt, string Hash) HashToken(string plaintextToken)
    {
        ArgumentException.ThrowIfNullOrEmpty(plaintextToken);
        var salt = RandomNumberGenerator.GetBytes(SaltBytes);
        var hashBytes = ComputeHash(salt, plaintextToken);
        return (Convert.ToBase64String(salt), "sha256:" + Convert.ToHexString(hashBytes).ToLowerInvariant());
    }

    /// <summary>Constant-time comparison of a presented token against a stored salt+hash.</summary>
    public static bool Verify(string plaintextToken, string saltBase64, string hashPrefixed)
    {
        if (string.IsNullOrEmpty(plaintextToken) || string.IsNullOrEmpty(saltBase64) || string.IsNullOrEmpty(hashPrefixed))
            return false;
        byte[] salt;
        try { salt = Convert.FromBase64String(saltBase64); }
        catch (FormatException) { return false; }
        if (!hashPrefixed.StartsWith("sha256:", StringComparison.Ordinal)) return false;
        var storedHex = hashPrefixed["sha256:".Length..];
        byte[] stored;
        try { stored = Convert.FromHexString(storedHex); }
        catch (FormatException) { return false; }
        var computed = ComputeHash(salt, plaintextToken);
        // FixedTimeEquals also returns false when the lengths differ, so a truncated stored hex
        // digest simply fails to match.
        return CryptographicOperations.FixedTimeEquals(computed, stored);
    }

    /// <summary>
    /// The hashed input is the salt bytes followed by the UTF-8 token bytes, and changing this
    /// order would stop every stored hash from verifying.
    /// </summary>
    private static byte[] ComputeHash(byte[] salt, string plaintextToken)
    {
        var tokenBytes = Encoding.UTF8.GetBytes(plaintextToken);
        var combined = new byte[salt.Length + tokenBytes.Length];
        Buffer.BlockCopy(salt, 0, combined, 0, salt.Length);
        Buffer.BlockCopy(tokenBytes, 0, combined, salt.Length, tokenBytes.Length);
        return SHA256.HashData(combined);
    }

    /// <summary>
    /// This is unpadded URL-safe base64: 32 bytes give 44 characters with one '=', trimmed to 43,
    /// while 12 bytes give 16 characters with no padding.
    /// </summary>
    private static string Base64Url(byte[] data) =>
        Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
