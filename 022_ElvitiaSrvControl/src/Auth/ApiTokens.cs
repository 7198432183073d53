using Elvitia.Srv.Abstractions.Admin;
using Microsoft.AspNetCore.Http;

namespace Elvitia.Srv.Control.Auth;

/// <summary>
/// API tokens on the wire: minted in the <see cref="TokenSecrets"/> format, presented as
/// <c>Authorization: Bearer srv_…</c> (or, for the browser, the <c>srv_token</c> cookie).
/// </summary>
public static class ApiTokens
{
    public const string CookieName = "srv_token";

    public static TokenSecrets.Issued Mint() => TokenSecrets.Mint();

    public static string HashOf(string value) => TokenSecrets.HashOf(value);

    /// <summary>The bearer token from the Authorization header, else the <c>srv_token</c> cookie.</summary>
    public static string? Extract(HttpRequest request) =>
        ExtractFromHeaders(request) ?? NonEmpty(request.Cookies[CookieName]);

    /// <summary>The bearer token from the Authorization header only.</summary>
    public static string? ExtractFromHeaders(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        const string scheme = "Bearer ";
        if (!header.StartsWith(scheme, StringComparison.OrdinalIgnoreCase)) return null;
        return NonEmpty(header[scheme.Length..]);
    }

    /// <summary>Compares in time independent of where the values differ; false when either is missing.</summary>
    public static bool FixedTimeEquals(string? presented, string? expected)
    {
        if (string.IsNullOrEmpty(presented) || string.IsNullOrEmpty(expected)) return false;
        return System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
            System.Text.Encoding.UTF8.GetBytes(HashOf(presented)), System.Text.Encoding.UTF8.GetBytes(HashOf(expected)));
    }

    private static string? NonEmpty(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
