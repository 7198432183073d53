using System.Security.Claims;

using Elvitia.Srv.Abstractions.Admin;
using Elvitia.Srv.Data;

using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace Elvitia.Srv.Control.Auth;

/// <summary>
/// Works out who is calling the API, whichever way they authenticated, and folds in their
/// roles. The API serves callers that present a token and callers that are signed in.
/// </summary>
public sealed class PrincipalResolver
{
    /// <summary>The authentication type stamped on the synthetic development identity.</summary>
    public const string DevelopmentAuthenticationType = "Development";

    /// <summary>The cookie the browser app stores the FenviNor session key in.</summary>
    public const string ClientKeyCookie = "clientKey";

    /// <summary>Where an already-resolved <see cref="Principal"/> is parked on the request item bag.</summary>
    public const string ItemKey = "srv.principal";

    /// <summary>The principal id reported for the internal data plane.</summary>
    public const string DataPlanePrincipalId = "system:data-plane";

    /// <summary>
    /// What the data plane is granted: manage instances of this cluster and read which sites
    /// it serves. It is not administrative.
    /// </summary>
    public const Permission DataPlanePermissions = Permission.ManageNodes | Permission.ViewSites;

    private readonly ISrvStore _store;
    private readonly ILogger<PrincipalResolver> _logger;
    private readonly IOrcIdentityValidator? _orcIdentity;

    /// <summary>Creates the resolver.</summary>
    public PrincipalResolver(ISrvStore store, ILogger<PrincipalResolver> logger, IOrcIdentityValidator? orcIdentity = null)
    {
        _store = store;
        _logger = logger;
        _orcIdentity = orcIdentity;
    }

    /// <summary>
    /// Resolves a bearer token presented some other way - the control endpoint's WebSocket
    /// authenticates on its first message, not in a request header.
    /// </summary>
    public Task<Principal?> ResolvePresentedTokenAsync(string? presented, CancellationToken cancellationToken)
        => ResolveApiTokenAsync(presented, cancellationToken);

    /// <summary>Resolves the caller of <paramref name="context"/>, or <see langword="null"/> for anonymous.</summary>
    public async Task<Principal?> ResolveAsync(HttpContext context, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);

        // A stored null counts as a hit, so an anonymous result is also resolved only once per
        // request and is never retried on a later call.
        if (context.Items.TryGetValue(ItemKey, out var cached))
        {
            return cached as Principal;
        }

        var principal = await ResolveCoreAsync(context, cancellationToken).ConfigureAwait(false);
        context.Items[ItemKey] = principal;
        return principal;
    }

    private async Task<Principal?> ResolveCoreAsync(HttpContext context, CancellationToken cancellationToken)
    {
        // A presented token wins over everything else - a node that also has a signed-in
        // human in front of it still identifies itself by what it presents.
        var presented = ApiTokens.Extract(context.Request);
        if (presented is not null)
        {
            var dataPlane = await _store.Cluster.GetValueAsync("dataplane.token", cancellationToken).ConfigureAwait(false);
            // The data-plane token is compared in fixed time, so the time taken does not depend on
            // how many leading characters match.
            if (ApiTokens.FixedTimeEquals(presented, dataPlane))
            {
                return new Principal
                {
                    Id = DataPlanePrincipalId,
                    Kind = PrincipalKind.System,
                    DisplayName = "data plane",
                    ClusterPermissions = DataPlanePermissions,
                };
            }

            // A token that matches nothing yields null here and never falls back to the cookie or
            // signed-in identity, so a bad token cannot be rescued by a session.
            return await ResolveApiTokenAsync(presented, cancellationToken).ConfigureAwait(false);
        }

        return await ResolveSignedInUserAsync(context, cancellationToken).ConfigureAwait(false);
    }

    private async Task<Principal?> ResolveApiTokenAsync(string? presented, CancellationToken cancellationToken)
    {
        var token = await _store.Access.FindTokenByHashAsync(ApiTokens.HashOf(presented!), cancellationToken).ConfigureAwait(false);
        if (token is null)
        {
            return null;
        }

        if (!token.IsUsable(DateTimeOffset.UtcNow))
        {
            // Only the prefix is logged, never the presented value.
            _logger.LogInformation("Rejected a revoked or expired token ({Prefix}).", token.Prefix);
            return null;
        }

        var principal = await _store.Access.ResolvePrincipalAsync(token.Id,
            token.Kind == TokenKind.Agent ? PrincipalKind.Agent : PrincipalKind.Token, cancellationToken).ConfigureAwait(false);
        if (principal is null)
        {
            return null;
        }

        // Record the use. A failed write must not deny an otherwise valid call.
        try
        {
            await _store.Access.TouchTokenAsync(token.Id, DateTimeOffset.UtcNow, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogDebug(ex, "Could not record last use for token {TokenId}.", token.Id);
        }

        var enriched = principal with { DisplayName = token.Name };
        // A principal that already has an account keeps it, and a token with no owner has nothing
        // to borrow from.
        if (!string.IsNullOrWhiteSpace(enriched.AccountId) || string.IsNullOrWhiteSpace(token.OwnerUserId))
        {
            return enriched;
        }

        // A token without an account of its own acts for the account of the user that
        // minted it.
        var owner = await _store.Access.GetUserAsync(token.OwnerUserId, cancellationToken).ConfigureAwait(false);
        // If the owning user no longer exists, the token still resolves, just without an account.
        return owner is null ? enriched : enriched with { AccountId = owner.FenvinorAccountId, AccountName = owner.DisplayName };
    }

    private async Task<Principal?> ResolveSignedInUserAsync(HttpContext context, CancellationToken cancellationToken)
    {
        var validated = false;
        var user = context.User;
        // Only the development identity is taken from context.User as it stands; any other
        // authenticated identity is ignored and the caller must pass cookie validation.
        if (user?.Identity?.IsAuthenticated != true || user.Identity.AuthenticationType != DevelopmentAuthenticationType)
        {
            // With no validator configured, only the development identity can sign in.
            if (_orcIdentity is null)
            {
                return null;
            }

            var cookie = context.Request.Cookies[ClientKeyCookie];
            var orcIdentity = await _orcIdentity.ValidateAsync(cookie, cancellationToken).ConfigureAwait(false);
            if (orcIdentity is null)
            {
                return null;
            }

            user = ToClaims(orcIdentity);
            validated = true;
        }

        // Sid wins over NameIdentifier, and email falls back to the name claim. Both must be
        // non-blank before anything is written.
        var fenvinorId = user.FindFirstValue(ClaimTypes.Sid) ?? user.FindFirstValue(ClaimTypes.NameIdentifier);
        var email = user.FindFirstValue(ClaimTypes.Email) ?? user.FindFirstValue(ClaimTypes.Name);
        if (string.IsNullOrWhiteSpace(fenvinorId) || string.IsNullOrWhiteSpace(email))
        {
            _logger.LogWarning("Signed-in identity is missing a user id or email; refusing to provision it.");
            return null;
        }

        var accountClaim = user.FindFirstValue("accountId");

        var existing = await _store.Access.FindUserByFenvinorIdAsync(fenvinorId!, cancellationToken).ConfigureAwait(false);
        // Both checks are read before the upsert, so they describe the store as it was before this
        // sign-in.
        var unclaimed = await _store.Access.IsUnclaimedAsync(cancellationToken).ConfigureAwait(false);
        var provision = existing is null;

        var resolved = await _store.Access.UpsertUserAsync(new AdminUser
        {
            Id = existing?.Id ?? Guid.NewGuid().ToString("n"),
            FenvinorUserId = fenvinorId,
            FenvinorAccountId = validated
                ? (string.IsNullOrWhiteSpace(accountClaim) ? null : accountClaim)
                : accountClaim ?? existing?.FenvinorAccountId,
            Email = email,
            DisplayName = user.FindFirstValue(ClaimTypes.Name) ?? email,
            IsActive = true,
            CreatedUtc = existing?.CreatedUtc ?? default,
            LastSeenUtc = DateTimeOffset.UtcNow,
        }, cancellationToken).ConfigureAwait(false);

        // Roles are granted only when the user is first created, and Owner only if the
        // installation was unclaimed at the read above. Returning users keep whatever roles they
        // have.
        if (provision)
        {
            await _store.Access.GrantAsync(new RoleAssignment
            {
                Id = Guid.NewGuid().ToString("n"),
                PrincipalId = resolved!.Id,
                PrincipalKind = PrincipalKind.User,
                RoleId = unclaimed ? "role-owner" : "role-account",
                CreatedBy = "bootstrap",
            }, cancellationToken).ConfigureAwait(false);

            _logger.LogInformation(
                unclaimed
                    ? "{Email} signed in to an unclaimed installation and has been made Owner."
                    : "{Email} signed in and can manage sites for account {Account}.",
                email,
                resolved!.FenvinorAccountId ?? "(none)");
        }

        var now = await _store.Access.ResolvePrincipalAsync(resolved!.Id, PrincipalKind.User, cancellationToken).ConfigureAwait(false);
        if (now is null)
        {
            // A user without any role resolves to nothing; grant the account role and
            // resolve again.
            await _store.Access.GrantAsync(new RoleAssignment
            {
                Id = Guid.NewGuid().ToString("n"),
                PrincipalId = resolved!.Id,
                PrincipalKind = PrincipalKind.User,
                RoleId = "role-account",
                CreatedBy = "bootstrap",
            }, cancellationToken).ConfigureAwait(false);
            now = await _store.Access.ResolvePrincipalAsync(resolved.Id, PrincipalKind.User, cancellationToken).ConfigureAwait(false);
        }

        // Browsing accounts is allowed by the signed-in identity's role claim, not by any
        // per-install admin grant.
        var role = user.FindFirstValue(ClaimTypes.Role);

        // The account comes from the stored user row just written, replacing any account on the
        // resolved principal. The account name comes only from the claim.
        return now! with
        {
            AccountId = resolved!.FenvinorAccountId,
            AccountName = user.FindFirstValue("accountName"),
            CanBrowseAccounts = IsFenvinorAdmin(role),
        };
    }

    private static ClaimsPrincipal ToClaims(OrcIdentity validated)
    {
        var claims = new List<Claim>
        {
            new(ClaimTypes.Sid, validated.UserId),
            new(ClaimTypes.Name, validated.DisplayName),
            new(ClaimTypes.Email, validated.Email),
        };

        // Blank optional values are left out rather than added as empty claims, so later lookups
        // see them as absent.
        if (!string.IsNullOrWhiteSpace(validated.Role))
        {
            claims.Add(new(ClaimTypes.Role, validated.Role));
        }

        if (!string.IsNullOrWhiteSpace(validated.AccountId))
        {
            claims.Add(new("accountId", validated.AccountId));
        }

        if (!string.IsNullOrWhiteSpace(validated.AccountName))
        {
            claims.Add(new("accountName", validated.AccountName));
        }

        return new ClaimsPrincipal(new ClaimsIdentity(claims, "fenvinor-orc"));
    }

    /// <summary>
    /// Matching is exact and case-sensitive, and a null role matches nothing.
    /// </summary>
    internal static bool IsFenvinorAdmin(string? role)
        => role is "Admin" or "UserRolesAdmin" or "3";
}
