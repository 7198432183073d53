using Microsoft.IdentityModel.Tokens;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;

namespace AlnoVio.Server;

/// <summary>
/// Validates a presented SSO JWT in-process and names the database principal it maps to, or
/// nothing for a token that fails validation or names no principal.
/// </summary>
/// <remarks>
/// The principal is the configured claim's value, falling back to the name, subject and name
/// identifier claims, and is translated through <see cref="SsoOptions.PrincipalMap"/> when it has
/// an entry there. No database I/O happens here.
/// </remarks>
public sealed class SsoTokenValidator
{
    private readonly SsoOptions _options;
    private readonly TokenValidationParameters _parameters;

    public SsoTokenValidator(SsoOptions options)
    {
        _options = options;
        // Validate runs inside Build, so a bad configuration throws from this constructor rather
        // than on a request.
        _parameters = Build(options);
    }

    /// <summary>
    /// The database principal this JWT names, or <see langword="null"/> if SSO is disabled, the
    /// token fails validation, or it carries no usable claim.
    /// </summary>
    public string? TryMapPrincipal(string bearerToken)
    {
        if (!_options.Enabled)
        {
            return null;
        }
        try
        {
            var identity = new JwtSecurityTokenHandler().ValidateToken(
                bearerToken, _parameters, out _);
            // Both the short and the mapped long claim types are tried, since the handler may
            // rename inbound claims.
            var claim = identity.FindFirst(_options.PrincipalClaim)?.Value
                ?? identity.FindFirst(ClaimTypes.Name)?.Value
                ?? identity.FindFirst("sub")?.Value
                ?? identity.FindFirst(ClaimTypes.NameIdentifier)?.Value;
            if (string.IsNullOrWhiteSpace(claim))
            {
                return null;
            }
            // The map is case-insensitive, so "alice" and "Alice" share an entry; a value with no
            // entry is returned unchanged.
            return _options.PrincipalMap.TryGetValue(claim, out var principal) ? principal : claim;
        }
        catch (Exception e) when (e is SecurityTokenException or ArgumentException)
        {
            // Only validation and argument failures become null; any other exception propagates.
            return null;
        }
    }

    /// <summary>
    /// Accepts RS256, RS384 and RS512 only. The issuer and audience checks are on exactly when
    /// their options are non-null. With two minutes of clock skew, a token 90 seconds past its
    /// expiry is still accepted and one 150 seconds past is not.
    /// </summary>
    private static TokenValidationParameters Build(SsoOptions options)
    {
        // Startup-time: a missing or all-zero key already fails here rather than at the first request.
        options.Validate();

        // SSO disabled: a parameters object that is never consulted, because TryMapPrincipal
        // returns early on Enabled=false.
        if (!options.Enabled)
        {
            return new TokenValidationParameters();
        }
        // The RSA imported from the PEM is held for the validator's lifetime.
        SecurityKey key = options.SigningKey
            ?? new RsaSecurityKey(SsoOptions.ImportPem(options.PublicKeyPem!));

        // Only RSA signatures are accepted.
        return new TokenValidationParameters
        {
            ValidateIssuerSigningKey = true,
            ValidAlgorithms = ["RS256", "RS384", "RS512"],
            IssuerSigningKey = key,

            ValidateIssuer = options.Authority is not null,
            ValidIssuer = options.Authority,
            ValidateAudience = options.Audience is not null,
            ValidAudience = options.Audience,
            RequireAudience = options.Audience is not null,
            ValidateLifetime = true,
            ClockSkew = TimeSpan.FromMinutes(2),
        };
    }
}
