using Elvitia.Srv.Abstractions.Config;
using Elvitia.Srv.Abstractions.Sites;

namespace Elvitia.Srv.Host.Node;

/// <summary>
/// Computes the engine-agnostic <b>db-link</b> connection env for an
/// app workload.
/// </summary>
/// <remarks>
/// <para>
/// For every AlnoVio <see cref="ManagedAppWorkload.LinkedAlnoVioSiteIds">
/// linked site the app declares</see>, this injects that database's URL
/// so the app reaches its own data over the standard connection seam:
/// </para>
/// <list type="bullet">
/// <item><description>
/// One <b>named</b> variable per linked db,
/// <c>SRV_ALNOVIO_&lt;SLUG&gt;_URL</c> (slug upper-cased, <c>-</c>/<c>.</c> → <c>_</c>)
/// names every db unambiguously.
/// </description></item>
/// <item><description>
/// The app's <b>first</b> linked db additionally drives
/// <c>SRV_ALNOVIO_URL</c> — the generic "db-link injects the DB URL"
/// env — and <c>AlnoVio__BaseUrl</c>, the AlnoVio app's standard
/// base-URL key (<see cref="AppBaseUrlKey"/>).
/// </description></item>
/// </list>
/// <para>
/// A AlnoVio running on <b>this</b> node resolves through the per-process
/// loopback registry (<see cref="IAlnoVioLocalOrigins"/>). A <b>remote</b>
/// db resolves to its pinned LAN node's host-relative route.
/// </para>
/// <para>
/// Pure function — the caller applies it to the env and can fold
/// <see cref="Fingerprint"/> into the spec hash, so changing the linked set
/// changes the hash, while unchanged link sets keep the hash stable.
/// </para>
/// </remarks>
public static class AlnoVioLinkEnv
{
    /// <summary>The primary link driving <c>SRV_ALNOVIO_URL</c>.</summary>
    public const string PrimaryUrlKey = "SRV_ALNOVIO_URL";

    /// <summary>
    /// The AlnoVio app's standard base-URL env key. Set alongside the
    /// primary so static AlnoVio apps pick up the linked db with no
    /// engine-specific code path.
    /// </summary>
    public const string AppBaseUrlKey = "AlnoVio__BaseUrl";

    /// <summary>The named-variable env key for a db with this slug.</summary>
    public static string UrlKey(string slug) => "SRV_ALNOVIO_" + EnvToken(slug) + "_URL";

    /// <summary><paramref name="slug"/> → its env-token form (upper-cased, <c>-</c>/<c>.</c> → <c>_</c>).</summary>
    public static string EnvToken(string slug)
    {
        ArgumentNullException.ThrowIfNull(slug);
        // Invariant upper-casing keeps keys the same under any culture, e.g. " my-db.v2 " becomes
        // "MY_DB_V2".
        var chars = slug.Trim().ToUpperInvariant().ToCharArray();
        for (int i = 0; i < chars.Length; i++)
            if (chars[i] is '-' or '.') chars[i] = '_';
        return new string(chars);
    }

    /// <summary>
    /// Merges the <c>SRV_ALNOVIO_*</c> connection env onto
    /// <paramref name="environment"/> for the app's linked AlnoVio sites.
    /// Links whose site is missing from <paramref name="sites"/> or is not
    /// the AlnoVio kind contribute nothing; if NO linked site resolves,
    /// nothing is written at all (no primary, no base-URL override).
    /// </summary>
    public static void Apply(IDictionary<string, string> environment,
        ManagedAppWorkload workload,
        IReadOnlyList<Site> sites,
        IAlnoVioLocalOrigins origins,
        IReadOnlyList<NodeLan>? nodes = null,
        string? thisNodeId = null)
    {
        ArgumentNullException.ThrowIfNull(environment);
        ArgumentNullException.ThrowIfNull(workload);
        ArgumentNullException.ThrowIfNull(sites);
        ArgumentNullException.ThrowIfNull(origins);

        string? primaryUrl = null;
        foreach (var id in workload.LinkedAlnoVioSiteIds)
        {
            var site = Find(sites, id);
            if (site is null || site.Workload.Kind != WorkloadKind.AlnoVio) continue;
            var url = Resolve(site, origins, nodes, thisNodeId);
            if (url is null) continue;
            // Slugs that differ only by case, '-' or '.' map to the same key, so a later link
            // overwrites an earlier one here.
            environment[UrlKey(site.Slug)] = url;
            // The primary is the first link that resolves, not the first declared; links skipped
            // above never claim it.
            primaryUrl ??= url;
        }

        // When nothing resolves, any primary or base-URL value already in the environment is left
        // as it was.
        if (primaryUrl is null) return;
        environment[PrimaryUrlKey] = primaryUrl;
        environment[AppBaseUrlKey] = primaryUrl;
    }

    /// <summary>
    /// The fold target for the workload spec hash — a canonical,
    /// ordinal-sorted rendering of the <c>SRV_ALNOVIO_*</c> env entries already present
    /// in <paramref name="environment"/> (apply first, then fingerprint).
    /// Empty when no such entry is present.
    /// </summary>
    public static string Fingerprint(IEnumerable<KeyValuePair<string, string>> environment)
    {
        ArgumentNullException.ThrowIfNull(environment);
        // Every key with the prefix counts, including ones not written by Apply; the ordinal sort
        // keeps the result independent of dictionary order, e.g.
        // "SRV_ALNOVIO_A_URL=x|SRV_ALNOVIO_URL=x". The base-URL key lacks the prefix and is never
        // included.
        return string.Join("|", environment
            .Where(kv => kv.Key.StartsWith(
                "SRV_ALNOVIO_",
                StringComparison.Ordinal))
            .OrderBy(kv => kv.Key, StringComparer.Ordinal)
            .Select(kv => kv.Key + "=" + kv.Value));
    }

    /// <summary>
    /// Resolves one linked AlnoVio site to its connection URL, or
    /// <c>null</c> when unreachable from here. Loopback first, when the DB
    /// runs on this node; otherwise the routing node's LAN origin.
    /// </summary>
    public static string? Resolve(Site db,
        IAlnoVioLocalOrigins origins,
        IReadOnlyList<NodeLan>? nodes = null,
        string? thisNodeId = null)
    {
        ArgumentNullException.ThrowIfNull(db);
        ArgumentNullException.ThrowIfNull(origins);
        // A local loopback takes precedence over any pin, even a pin naming another node.
        if (origins.TryGetLoopback(db.Id, out var loopback))
            return loopback.GetLeftPart(UriPartial.Authority);
        return LanOrigin(db, nodes, thisNodeId);
    }

    /// <summary>
    /// The remote LAN origin workloads reach a database through. <c>null</c>
    /// when the routing node isn't known here.
    /// </summary>
    public static string? LanOrigin(Site db, IReadOnlyList<NodeLan>? nodes, string? thisNodeId = null)
    {
        ArgumentNullException.ThrowIfNull(db);
        if (nodes is null || nodes.Count == 0) return null;
        var pinned = db.Policy.PinnedNodeId;
        NodeLan? node = null;
        // A pin naming a node absent from the list yields null with no fallback to another node.
        if (!string.IsNullOrWhiteSpace(pinned))
        {
            foreach (var n in nodes)
                if (string.Equals(n.Id, pinned, StringComparison.Ordinal)) { node = n; break; }
        }
        else
        {
            // No pin: prefer this node, else the first known node.
            foreach (var n in nodes)
            {
                // The scan runs to the end looking for this node; until it is found, the first
                // node is held as the fallback.
                if (thisNodeId is not null && string.Equals(n.Id, thisNodeId, StringComparison.Ordinal)) { node = n; break; }
                node ??= n;
            }
        }
        // A relative or malformed endpoint makes the database unreachable rather than throwing.
        if (node is null || !Uri.TryCreate(node.Endpoint, UriKind.Absolute, out var baseUri)) return null;
        return AlnoVioLanRoute.Origin(baseUri, db.Slug);
    }

    /// <summary>Find a site by id (ordinal) or slug (ignore-case).</summary>
    public static Site? Find(IReadOnlyList<Site> sites, string? idOrSlug)
    {
        ArgumentNullException.ThrowIfNull(sites);
        if (string.IsNullOrWhiteSpace(idOrSlug)) return null;
        // The first site in list order matching either id or slug wins, so a slug match can shadow
        // a later site's id.
        foreach (var s in sites)
            if (string.Equals(s.Id, idOrSlug, StringComparison.Ordinal) ||
                string.Equals(s.Slug, idOrSlug, StringComparison.OrdinalIgnoreCase))
                return s;
        return null;
    }
}
