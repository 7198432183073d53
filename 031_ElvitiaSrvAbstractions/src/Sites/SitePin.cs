using Elvitia.Srv.Abstractions.Nodes;

namespace Elvitia.Srv.Abstractions.Sites;

/// <summary>
/// Placement pinning — the site's optional node identity (README §Elvitia.Srv site record:
/// placement pinning, one-pin-first). "Attach this site at node H" fundamentally means "this
/// site lives on node H": the pin is that identity, and every node except the pinned one
/// declines to declare it. Mail pins hard (a hand-curated node); an ordinary site's pin is
/// optional and everything behaves exactly as it does without one until a pin is set.
///
/// Resolution is by id first (exact), then by name among live nodes — survivable renames,
/// human-enterable, and an empty pin means unpinned ("the console empty state explains its
/// disappearance" is the node agent's side of the story).
/// </summary>
public static class SitePin
{
    /// <summary>True when <paramref name="nodeId"/> may declare the site's headers — the pin
    /// is empty, or names this node.</summary>
    public static bool AppliesTo(Site site, string nodeId)
    {
        ArgumentNullException.ThrowIfNull(site);
        var pin = site.Policy.PinnedNodeId;
        // The comparison is ordinal and case-sensitive on ids only. A pin must therefore hold a
        // node id; a node name stored here would match no node.
        return string.IsNullOrEmpty(pin) || string.Equals(pin, nodeId, StringComparison.Ordinal);
    }

    /// <summary>The site with its pin set; empty/whitespace clears it. Returns the same
    /// reference when nothing changes.</summary>
    public static Site With(Site site, string? nodeId)
    {
        ArgumentNullException.ThrowIfNull(site);
        // Trimming makes " n1 " and "n1" the same pin, and blank input is stored as null rather
        // than "".
        var pin = string.IsNullOrWhiteSpace(nodeId) ? null : nodeId.Trim();
        // Returning the same reference when nothing changes lets callers skip a write.
        return string.Equals(pin, site.Policy.PinnedNodeId, StringComparison.Ordinal)
            ? site
            : site with { Policy = site.Policy with { PinnedNodeId = pin } };
    }

    /// <summary>Resolves a pin typed at the operator surface — id or name — against the
    /// account's node catalog (Departed nodes are invisible to every caller and never match;
    /// README Node lifecycle states). An ambiguous name resolves to nothing.</summary>
    public static NodeDescriptor? ResolveNode(IEnumerable<NodeDescriptor> nodes, string idOrName, out string? error)
    {
        ArgumentNullException.ThrowIfNull(nodes);
        error = null;
        // Blank input is an error here, whereas SitePin.With treats blank as a clear. Clearing
        // does not go through resolution.
        if (string.IsNullOrWhiteSpace(idOrName))
        {
            error = "A node id or name is required.";
            return null;
        }
        var key = idOrName.Trim();
        NodeDescriptor? byName = null;
        var nameMatches = 0;
        foreach (var node in nodes)
        {
            // Departed nodes are skipped before the id check, so even the exact id of a departed
            // node resolves to nothing.
            if (node.Health == NodeHealth.Departed) continue;
            // Exact id wins outright — ids are the stable identity, names are the survivable alias.
            if (string.Equals(node.Id, key, StringComparison.Ordinal)) return node;
            // Names compare case-insensitively. The loop counts every match instead of stopping at
            // the first, so duplicates are detected, and an exact id appearing later in the
            // sequence still wins.
            if (string.Equals(node.Name, key, StringComparison.OrdinalIgnoreCase))
            {
                byName = node;
                nameMatches++;
            }
        }
        if (nameMatches == 1) return byName;
        error = nameMatches > 1
            ? $"More than one node is named '{key}'. Pin by node id instead."
            : $"No live node has the id or name '{key}'.";
        return null;
    }

    /// <summary>Why clearing a site's pin is refused, or null when it is allowed. Mail pins hard
    /// — the pin is the node record's identity, not a preference (README §Elvitia.Mail site: "One
    /// pinned node" — the node record owns MX, records, and storage). Everything else stays
    /// free: the field only exists when a pin could matter.</summary>
    public static string? RefuseUnpin(Site site)
    {
        ArgumentNullException.ThrowIfNull(site);
        // Only mail workloads refuse; every other kind may always clear its pin.
        if (site.Workload.Kind != WorkloadKind.ElvitiaMail) return null;
        return "A mail site needs a pinned node. Pin it to another node instead of clearing the pin.";
    }
}
