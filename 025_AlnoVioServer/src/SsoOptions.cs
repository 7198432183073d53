using System.Security.Cryptography;
using Microsoft.IdentityModel.Tokens;

namespace AlnoVio.Server;

/// <summary>
/// SSO configuration: how a presented JWT is validated, and how a verified one becomes the
/// account queries actually run as.
/// </summary>
/// <remarks>
/// <see cref="PrincipalClaim"/> defaults to <c>preferred_username</c>, a human-readable claim that
/// identifies the person.
/// </remarks>
public sealed class SsoOptions
{
    /// <summary>
    /// When false (the default), the server rejects a presented SSO JWT outright and never
    /// consults any of the fields below.
    /// </summary>
    public bool Enabled { get; set; }

    /// <summary>Expected issuer (<c>iss</c>); null skips the issuer check.</summary>
    public string? Authority { get; set; }

    /// <summary>Expected audience (<c>aud</c>); null skips the audience check.</summary>
    public string? Audience { get; set; }

    /// <summary>PEM-encoded RSA public key the identity provider signs with, verified in-process.</summary>
    public string? PublicKeyPem { get; set; }

    /// <summary>
    /// Already-imported signing key; takes precedence over <see cref="PublicKeyPem"/> when set.
    /// </summary>
    public RsaSecurityKey? SigningKey { get; set; }

    /// <summary>Which JWT claim names the principal.</summary>
    public string PrincipalClaim { get; set; } = "preferred_username";

    /// <summary>
    /// Optional map from the claim's value to the database principal it runs as; a value with no
    /// entry runs as itself.
    /// </summary>
    public Dictionary<string, string> PrincipalMap { get; }
        = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Fails startup rather than silently accepting tokens against an unset/empty key, which
    /// would otherwise look like "SSO is enabled" while actually verifying against nothing.
    /// </summary>
    public void Validate()
    {
        // When disabled nothing is checked, not even whether a key exists.
        if (!Enabled)
        {
            return;
        }
        // Null skips the issuer check; a blank value is rejected so that whitespace cannot pass
        // for a configured issuer.
        if (Authority is not null && string.IsNullOrWhiteSpace(Authority))
        {
            throw new InvalidOperationException(
                "SsoOptions.Authority is set but blank: give the expected issuer, or leave it unset");
        }
        if (Audience is not null && string.IsNullOrWhiteSpace(Audience))
        {
            throw new InvalidOperationException(
                "SsoOptions.Audience is set but blank: give the expected audience, or leave it unset");
        }
        // SigningKey takes precedence, so the PEM is only required when no key object is set.
        if (SigningKey is null && string.IsNullOrWhiteSpace(PublicKeyPem))
        {
            throw new InvalidOperationException(
                $"SSO is enabled but has no verification key: set SsoOptions.{nameof(PublicKeyPem)} (or "
                + $"{nameof(SigningKey)} in process), or disable SSO. The server will not start "
                + "without one, because there is no safe default key.");
        }

        // Import now rather than at first request: a malformed or key-less PEM otherwise surfaces
        // only on the first presented token, far from its cause.
        using var imported = SigningKey is null ? ImportPem(PublicKeyPem!) : null;
        // An RsaSecurityKey may hold either an RSA instance or raw parameters, so both are tried;
        // only the public part is exported. The temporary import is disposed when Validate
        // returns.
        var parameters = SigningKey?.Rsa?.ExportParameters(includePrivateParameters: false)
            ?? SigningKey?.Parameters
            ?? imported!.ExportParameters(includePrivateParameters: false);
        var modulus = parameters.Modulus;

        if (modulus is null || modulus.Length == 0 || IsAllZero(modulus)
            || parameters.Exponent is null || parameters.Exponent.Length == 0 || IsAllZero(parameters.Exponent))
        {
            throw new InvalidOperationException(
                $"the SSO verification key is empty or all zeros, which would let anyone forge a "
                + $"token: configure the identity provider's real RSA public key");
        }
        // 2048 bits, RS256's own floor.
        if (modulus.Length < 256)
        {
            // The modulus is counted in bytes: 256 bytes is 2048 bits, so a 1024-bit key (128
            // bytes) is rejected here.
            throw new InvalidOperationException(
                $"the SSO verification key is {modulus.Length * 8} bits; at least 2048 are required");
        }
    }

    // Accepts both `BEGIN PUBLIC KEY` (SPKI) and `BEGIN RSA PUBLIC KEY` (PKCS#1) PEM forms.
    internal static RSA ImportPem(string pem)
    {
        var rsa = RSA.Create();
        try
        {
            rsa.ImportFromPem(pem);
            return rsa;
        }
        catch (Exception e) when (e is ArgumentException or CryptographicException)
        {
            // The RSA instance is disposed on failure; on success the caller owns it.
            rsa.Dispose();
            throw new InvalidOperationException(
                $"SsoOptions.{nameof(PublicKeyPem)} is not a valid RSA public key PEM", e);
        }
    }

    private static bool IsAllZero(byte[] bytes) => Array.TrueForAll(bytes, b => b == 0);
}
