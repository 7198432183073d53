using Elvitia.Srv.Abstractions.Sites;

namespace Elvitia.Srv.Data;

/// <summary>
/// Shape rules for the bundle ids a site's workload names. A bundle id is also the archive's
/// file name, so only the 32-hex-digit form the deployer mints is accepted.
/// </summary>
public static class BundleIds
{
    /// <summary>The problem with the site's bundle ids, or null when they are well formed and no bundle fills two slots.</summary>
    public static string? Validate(Site site)
    {
        ArgumentNullException.ThrowIfNull(site);
        var seen = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (slot, id) in Slots(site.Workload))
        {
            if (id.Length != 32 || !id.All(char.IsAsciiHexDigitLower))
                return $"{slot} '{id}' is not a bundle id (32 lowercase hex digits).";
            if (!seen.TryAdd(id, slot))
                return $"Bundle '{id}' is named as both {seen[id]} and {slot}; each payload needs its own bundle.";
        }

        return null;
    }

    /// <summary>The non-empty bundle ids the workload names, with the slot each fills.</summary>
    internal static IEnumerable<(string Slot, string Id)> Slots(SiteWorkload? workload)
    {
        IEnumerable<(string Slot, string? Id)> all = workload switch
        {
            StaticWorkload w => [("bundleId", w.BundleId)],
            ManagedAppWorkload w => [("bundleId", w.BundleId)],
            AlnoVioWorkload w => [("databasePackageId", w.DatabasePackageId), ("tokensPackageId", w.TokensPackageId)],
            ElvitiaMailWorkload w => [("mailboxPackageId", w.MailboxPackageId), ("tokensPackageId", w.TokensPackageId), ("secretsPackageId", w.SecretsPackageId)],
            _ => [],
        };
        return all.Where(s => !string.IsNullOrEmpty(s.Id)).Select(s => (s.Slot, s.Id!));
    }
}

/// <summary>A site may only name bundles that were deployed to it.</summary>
public static class BundleOwnership
{
    /// <summary>
    /// The problem, or null when every bundle the site names exists and belongs to it. A bundle
    /// the replaced site (<paramref name="association"/>) already names is its own claim and passes.
    /// </summary>
    public static async Task<string?> CheckAsync(IBundleStore bundles, Site site, Site? association, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(bundles);
        ArgumentNullException.ThrowIfNull(site);
        var kept = association is null
            ? new HashSet<string>(StringComparer.Ordinal)
            : BundleIds.Slots(association.Workload).Select(s => s.Id).ToHashSet(StringComparer.Ordinal);

        foreach (var (slot, id) in BundleIds.Slots(site.Workload))
        {
            if (kept.Contains(id)) continue;
            var bundle = await bundles.GetAsync(id, cancellationToken).ConfigureAwait(false);
            if (bundle is null) return $"No bundle '{id}' ({slot}).";
            if (!string.Equals(bundle.SiteId, site.Id, StringComparison.Ordinal))
                return $"Bundle '{id}' ({slot}) was deployed to another site.";
        }

        return null;
    }
}
