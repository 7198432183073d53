using Elvitia.Srv.Abstractions.Sites;

namespace Elvitia.Srv.Abstractions.Admin;

/// <summary>
/// Pure site-level authorization: given who is asking and the site, may they
/// act? Server-side checks use <see cref="Evaluate"/>.
/// </summary>
/// <remarks>
/// An admin who manages the entire cluster spans accounts only when the caller
/// opts in via <c>clusterManagerSpansAccounts</c>.
/// </remarks>
public static class SiteAccess
{
    /// <summary>
    /// Whether <paramref name="principal"/> may act with
    /// <paramref name="required"/> on <paramref name="site"/>: its permission
    /// holds for the site, and either its account may reach the site or —
    /// only when <paramref name="clusterManagerSpansAccounts"/> is set and it
    /// holds <see cref="Permission.ManageCluster"/> — it spans accounts.
    /// </summary>
    public static SiteAccessDecision Evaluate(
        Principal principal,
        Site site,
        Permission required,
        bool clusterManagerSpansAccounts = false)
    {
        ArgumentNullException.ThrowIfNull(principal);
        ArgumentNullException.ThrowIfNull(site);
        // Permission is checked before account reach, so a principal lacking the permission gets
        // MissingPermission even for a site in another account.
        if (!principal.CanForSite(site.Id, required)) return SiteAccessDecision.MissingPermission;
        if (principal.CanAccessAccount(site)) return SiteAccessDecision.Allowed;
        // ManageCluster alone never crosses accounts here; the caller must also opt in.
        if (clusterManagerSpansAccounts && principal.Can(Permission.ManageCluster))
            return SiteAccessDecision.Allowed;
        return SiteAccessDecision.OtherAccount;
    }

    /// <summary>
    /// Whether a principal enumerates sites across every account: one that
    /// can browse accounts or holds <see cref="Permission.ManageCluster"/>.
    /// </summary>
    public static bool SpansAccounts(Principal principal)
    {
        ArgumentNullException.ThrowIfNull(principal);
        return principal.CanBrowseAccounts || principal.Can(Permission.ManageCluster);
    }

    /// <summary>
    /// The sites whose account is <paramref name="scope"/>, with defaults
    /// applied and environment values removed.
    /// </summary>
    /// <remarks>
    /// Without a scope, a principal that does not span accounts sees nothing.
    /// </remarks>
    public static IReadOnlyList<Site> ListScoped(
        Principal principal,
        IEnumerable<Site> sites,
        string? scope)
    {
        ArgumentNullException.ThrowIfNull(principal);
        ArgumentNullException.ThrowIfNull(sites);

        var spans = SpansAccounts(principal);
        // A principal that does not span accounts must name a scope; otherwise the result is
        // empty.
        if (string.IsNullOrEmpty(scope) && !spans)
            return [];

        // With a scope, only sites whose account id equals the scope exactly, by case-sensitive
        // ordinal comparison, are kept.
        var filtered = sites.Where(s =>
            (string.IsNullOrEmpty(scope) || string.Equals(s.AccountId, scope, StringComparison.Ordinal))
            && (spans || principal.CanAccessAccount(s)));

        // Values are stripped after defaults are applied, so nothing the defaults step returns
        // keeps an environment value. The result is materialized, so the source is enumerated
        // once.
        return [.. filtered.Select(s => WithoutEnvironmentValues(Config.SnapshotDefaults.WithDefaults(s)))];
    }

    /// <summary>
    /// Returns <paramref name="site"/> with any workload environment-variable
    /// values removed (keys kept). Environment variables may carry secrets;
    /// admin listings must not leak them. No-op for non-managed-app
    /// workloads.
    /// </summary>
    public static Site WithoutEnvironmentValues(Site site)
    {
        ArgumentNullException.ThrowIfNull(site);
        // The same instance is returned when there is nothing to strip.
        if (site.Workload is not ManagedAppWorkload app || app.Environment.Count == 0)
            return site;

        var keys = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var key in app.Environment.Keys)
            keys[key] = string.Empty;
        // A new record is built; the passed-in site keeps its values.
        return site with { Workload = app with { Environment = keys } };
    }
}

/// <summary>
/// The outcome of <see cref="SiteAccess.Evaluate"/>.
/// </summary>
public enum SiteAccessDecision
{
    /// <summary>The site may be acted on.</summary>
    Allowed,
    /// <summary>The permission (or its site scope) does not hold.</summary>
    MissingPermission,
    /// <summary>The principal's account may not reach the site.</summary>
    OtherAccount,
}
