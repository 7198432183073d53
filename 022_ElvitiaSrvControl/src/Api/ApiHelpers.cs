using System.Text.Json;
using Elvitia.Srv.Abstractions.Admin;
using Elvitia.Srv.Abstractions.Json;
using Elvitia.Srv.Abstractions.Sites;
using Elvitia.Srv.Control.Auth;
using Elvitia.Srv.Data;
using Microsoft.AspNetCore.Http;
namespace Elvitia.Srv.Control.Api;
/// <summary>
/// The same resolve-and-check shape every endpoint uses, written once. An action handler calls
/// this and, when it gets a non-null result back, returns that instead of computing its own.
/// </summary>
internal static class ApiHelpers {
    /// <summary>
    /// Resolves the caller and checks it holds <paramref name="required" />. Returns the
    /// principal with a null error, or a null principal with an <c>401</c>/<c>403</c> error the
    /// caller returns directly.
    /// </summary>
    public static async Task<(Principal Principal, IResult Error)> AuthorizeAsync(HttpContext context, Permission required, CancellationToken cancellationToken) {
        var resolver = context.RequestServices.GetRequiredService<PrincipalResolver>();
        var principal = await resolver.ResolveAsync(context, cancellationToken).ConfigureAwait(false);
        // Without a principal the caller gets 401 before any permission is checked; the other half
        // of the tuple is null! because callers read only the error.
        if (principal is null) return (null!, Unauthorized());
        // The principal comes back even on a 403, so the handler can still write an audit entry
        // for the denied attempt.
        return principal.Can(required) ? (principal, null!) : (principal, Forbidden(required));
    }
    /// <summary>
    /// <see cref="AuthorizeAsync" /> plus a check that the caller is allowed onto this particular
    /// site, which is the gate that keeps a team-scoped owner or operator inside their own team.
    /// </summary>
    public static async Task<(Principal? Principal, IResult? Error)> AuthorizeSiteAsync(HttpContext context, string siteId, Permission required, CancellationToken cancellationToken) {
        var resolver = context.RequestServices.GetRequiredService<PrincipalResolver>();
        var principal = await resolver.ResolveAsync(context, cancellationToken).ConfigureAwait(false);
        if (principal is null) return (null, Unauthorized());
        // The permission is checked against the raw id before any store lookup, so a caller
        // without it gets 403 whether or not the site exists.
        if (!principal.CanForSite(siteId, required)) return (principal, Forbidden(required));
        var store = context.RequestServices.GetRequiredService<ISrvStore>();
        // The route segment may hold an id or a slug. Id lookup runs first, so it wins when a
        // string matches both.
        var site = await store.Sites.GetAsync(siteId, cancellationToken).ConfigureAwait(false)
            ?? await store.Sites.GetBySlugAsync(siteId, cancellationToken).ConfigureAwait(false);
        if (site is null) return (principal, NotFound("site", siteId));
        // A site the caller may not reach reads as not found rather than forbidden, so a
        // hand-written URL gets the same answer as one that never existed.
        return SiteAccess.Evaluate(principal, site, required, false) switch {
            SiteAccessDecision.Allowed => (principal, null),
            SiteAccessDecision.MissingPermission => (principal, Forbidden(required)),
            _ => (principal, NotFound("site", siteId)),
        };
    }
    /// <summary>
    /// Whether the caller may reach <paramref name="domain" />: one that browses accounts reaches
    /// every domain, anyone else only its own account's, the account a domain is attached to.
    /// </summary>
    public static bool CanAccessDomain(Principal principal, ManagedDomain domain) =>
        principal.CanBrowseAccounts || string.Equals(domain.AccountId, principal.AccountId, StringComparison.Ordinal);
    /// <summary>
    /// Authenticates the caller, then refuses it unless it is a service account, the only kind
    /// of caller that may talk to the data plane endpoints.
    /// </summary>
    public static async Task<IResult?> RequireDataPlaneAsync(HttpContext context, CancellationToken cancellationToken) {
        var resolver = context.RequestServices.GetRequiredService<PrincipalResolver>();
        var principal = await resolver.ResolveAsync(context, cancellationToken).ConfigureAwait(false);
        if (principal is null) return Unauthorized();
        // An authenticated caller that is not a service account gets its own data_plane_only code,
        // not the generic forbidden one.
        return principal.Kind == PrincipalKind.System ? null : Problem(403, "data_plane_only", "This endpoint is only callable by the data plane.");
    }
    public static IResult Unauthorized() => Problem(401, "unauthenticated", "Sign in or present a valid token.");
    public static IResult Forbidden(Permission required) => Problem(403, "forbidden", $"This action requires the {required} permission.");
    public static IResult NotFound(string what, string id) => Problem(404, what + "_not_found", $"No {what} with id '{id}'.");
    public static IResult Invalid(string message) => Problem(400, "invalid_request", message);
    public static IResult Conflict(string message) => Problem(409, "conflict", message);
    /// <summary>
    /// Every error reply passes through here, which is what keeps all of them in the ProblemPayload
    /// shape.
    /// </summary>
    public static IResult Problem(int status, string code, string message)
        => Results.Json(new ProblemPayload { Code = code, Message = message }, statusCode: status);
    /// <summary>
    /// Records an admin action. Call this on success and failure alike, because a denied attempt
    /// is exactly the one worth finding afterwards.
    /// </summary>
    public static Task AuditAsync(ISrvStore store, Principal actor, string action, string? targetKind = null, string? targetId = null, bool succeeded = true, object? detail = null, CancellationToken cancellationToken = default) => store.Audit.WriteAsync(new AuditEntry {
        Id = Guid.NewGuid().ToString("n"),
        TimestampUtc = DateTimeOffset.UtcNow,
        ActorKind = actor.Kind,
        ActorId = actor.Id,
        ActorName = actor.DisplayName,
        Action = action,
        TargetKind = targetKind,
        TargetId = targetId,
        Succeeded = succeeded,
        Detail = detail is null ? null : JsonSerializer.Serialize(detail),
    }, cancellationToken);
}
