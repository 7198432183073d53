using Elvitia.Srv.Abstractions.Sites;

namespace Elvitia.Srv.Abstractions.Admin;

/// <summary>
/// Who a request is acting as, with its resolved permission set. <see cref="ClusterPermissions"/>
/// applies server-wide (e.g. <see cref="Permission.ManageSites"/>; <see cref="Permission.Admin"/>
/// implies everything). <see cref="SitePermissions"/> maps a specific Site ID to permissions held
/// for that one site; keyed by Site ID so renames don't drift.
/// </summary>
public sealed record Principal
{
    public required string Id { get; init; }
    public required PrincipalKind Kind { get; init; }
    public required string DisplayName { get; init; }

    /// <summary>
    /// Fenvinor account scope for this principal. All sites a principal owns resolve to this
    /// account. Local bootstrap users may have this null until their access is reauthorized
    /// through a Fenvinor JWT login.
    /// </summary>
    public string? AccountId { get; init; }
    public string? AccountName { get; init; }
    public bool CanBrowseAccounts { get; init; }

    /// <summary>
    /// Flags value; Can with an empty mask always returns true because no bits are missing.
    /// </summary>
    public Permission ClusterPermissions { get; init; }

    /// <summary>
    /// The default map compares Site IDs ordinally; a dictionary supplied at init keeps its own
    /// comparer.
    /// </summary>
    public IReadOnlyDictionary<string, Permission> SitePermissions { get; init; } =
        new Dictionary<string, Permission>(StringComparer.Ordinal);

    /// <summary>True if the principal holds all bits of <paramref name="required"/> cluster-wide.</summary>
    public bool Can(Permission required) => (ClusterPermissions & required) == required;

    /// <summary>
    /// True if the principal holds all bits of <paramref name="required"/> either cluster-wide or
    /// on the specified site.
    /// </summary>
    public bool CanForSite(string siteId, Permission required)
    {
        // All required bits must come from one source: cluster bits and one site's bits are never
        // combined.
        if (Can(required))
        {
            return true;
        }

        return SitePermissions.TryGetValue(siteId, out var siteBits) && (siteBits & required) == required;
    }

    /// <summary>
    /// True if this principal belongs to the same Fenvinor account as <paramref name="site"/>.
    /// </summary>
    public bool CanAccessAccount(Site site)
    {
        ArgumentNullException.ThrowIfNull(site);

        // Browsing all accounts skips the account match entirely.
        if (CanBrowseAccounts)
        {
            return true;
        }

        // A null or empty AccountId never matches, even when the site's AccountId is also null or
        // empty.
        return !string.IsNullOrEmpty(AccountId)
            && string.Equals(AccountId, site.AccountId, StringComparison.Ordinal);
    }
}
