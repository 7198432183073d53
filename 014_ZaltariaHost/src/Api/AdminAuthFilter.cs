/*
 * Endpoint filter that gates every admin route. It refuses callers while the admin-plane failure
 * limiter is tripped, then takes the bearer token and builds the list of acceptable keys from the
 * SSO session, the host orc credentials and the local token file. Only a token that matches none
 * of them is recorded as a failure; a match clears the admin-plane counter before the endpoint
 * runs.
 */
using System.Security.Cryptography;
using System.Text;
using Zaltaria.Abstractions.Policy;
using Zaltaria.Core.Auth;
using Zaltaria.Core.Config;
using Zaltaria.Core.Policy;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Zaltaria.Host.Api;

/// <summary>
/// Authorizes admin API calls. The bearer token is accepted when it matches the
/// current Elvitia SSO session key, the host's orc client key, or, as a final
/// fallback, the local admin token file.
///
/// Lockout is tracked on the admin plane so failures elsewhere cannot lock the
/// admin API.
/// </summary>
public sealed class AdminAuthFilter : IEndpointFilter
{
    /// <summary>
    /// One shared instance is enough because the filter holds no per-request fields and resolves
    /// its dependencies from each request's service provider.
    /// </summary>
    public static readonly AdminAuthFilter Instance = new();

    public async ValueTask<object?> InvokeAsync(
        EndpointFilterInvocationContext context,
        EndpointFilterDelegate next)
    {
        var http = context.HttpContext;
        var paths = http.RequestServices.GetRequiredService<ZaltariaPaths>();
        var limiter = http.RequestServices.GetRequiredService<AuthFailureLimiter>();
        // The limits come from the current policy on every request, so a policy reload affects the
        // next call.
        var policy = http.RequestServices.GetRequiredService<IPolicyStore>().Current;
        var windowSeconds = policy.Settings.AuthFailureWindowSeconds;
        var maxAttempts = policy.Settings.AuthFailureMaxAttempts;

        // This runs before the header is read, so a locked-out caller gets 429 even with a correct
        // key.
        if (limiter.IsLimited(AuthFailureLimiter.Plane.Admin, windowSeconds, maxAttempts))
        {
            return Results.Json(new { error = new ErrorDto("rate_limited", "Too many failed admin authentications.") }, statusCode: 429);
        }

        // A missing or non-Bearer header returns 401 without recording a failure.
        if (!http.Request.Headers.TryGetValue("Authorization", out var auth) ||
            auth.Count == 0 ||
            !auth.ToString().StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
        {
            return Results.Json(new { error = new ErrorDto("unauthorized", "Bearer required.") }, statusCode: 401);
        }

        // The token is normalized the same way ReadAdminToken normalizes the token file, so a
        // token copied from that file compares equal.
        var presented = auth.ToString()["Bearer ".Length..].Trim().TrimStart('\uFEFF');

        // Expected keys, accepted in priority order.
        var expected = new List<string>();
        var session = http.RequestServices.GetRequiredService<Zaltaria.Sso.ElvitiaSsoService>().Current;
        if (session is not null && session.IsValid && !string.IsNullOrWhiteSpace(session.ClientKey))
            expected.Add(session.ClientKey!);

        // GetService is used here, so when no orc credentials are registered this source is
        // skipped.
        var orcCreds = http.RequestServices.GetService<Zaltaria.Host.Orc.HostOrcCredentials>();
        if (!string.IsNullOrWhiteSpace(orcCreds?.ClientKey))
            expected.Add(orcCreds!.ClientKey!);

        // Local admin token file as a final fallback.
        if (File.Exists(paths.AdminTokenPath))
        {
            var localToken = ManagementApi.ReadAdminToken(paths.AdminTokenPath);
            if (localToken.Length > 0)
                expected.Add(localToken);
        }

        // With no source configured nothing could match, and this 401 is not counted as a failed
        // attempt.
        if (expected.Count == 0)
        {
            return Results.Json(new { error = new ErrorDto("unauthorized", "Pair this host or use the local admin token.") }, statusCode: 401);
        }

        // Candidates are compared as UTF-8 bytes. Unequal lengths fail at once, and equal lengths
        // use the fixed-time compare.
        var tokenBytes = Encoding.UTF8.GetBytes(presented);
        var match = expected.Any(exp =>
        {
            var expBytes = Encoding.UTF8.GetBytes(exp);
            return tokenBytes.Length == expBytes.Length &&
                   CryptographicOperations.FixedTimeEquals(tokenBytes, expBytes);
        });

        if (!match)
        {
            limiter.RecordFailure(AuthFailureLimiter.Plane.Admin, windowSeconds);
            return Results.Json(
                new { error = new ErrorDto("unauthorized", "Client key does not match the signed-in Elvitia session.") },
                statusCode: 401);
        }

        limiter.Reset(AuthFailureLimiter.Plane.Admin);
        return await next(context);
    }
}
