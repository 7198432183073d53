using Elvitia.Srv.Abstractions;
using Elvitia.Srv.Abstractions.Control;
using Elvitia.Srv.Abstractions.Nodes;

namespace Elvitia.Srv.Host.Lead;

/// <summary>
/// The pure decision logic of an atomic lead rollout, kept free of I/O so it is
/// unit-testable.
/// </summary>
public static class RolloutPlanner
{
    /// <summary>
    /// The order replicas are told to swap to a new release: unpinned replicas
    /// first, the pinned ones last, each group in ordinal order of node id.
    /// </summary>
    public static List<NodeDescriptor> Order(
        IEnumerable<NodeDescriptor> stale,
        IReadOnlyDictionary<string, string> pins)
    {
        ArgumentNullException.ThrowIfNull(stale);
        ArgumentNullException.ThrowIfNull(pins);

        // pins maps site id to node id (see PinnedTo). A node counts as pinned when any site names
        // it, and several sites on one node collapse to one entry.
        var pinnedNodeIds = new HashSet<string>(pins.Values, StringComparer.Ordinal);

        var returned = stale.ToList();
        returned.Sort((left, right) =>
        {
            // false sorts before true, so unpinned replicas come first and the ordinal id breaks
            // ties inside each group.
            var byPinning = pinnedNodeIds.Contains(left.Id).CompareTo(pinnedNodeIds.Contains(right.Id));
            return byPinning != 0 ? byPinning : string.CompareOrdinal(left.Id, right.Id);
        });
        return returned;
    }

    /// <summary>
    /// True when some other Ready node already runs a stamped build of
    /// <paramref name="version"/> or later.
    /// </summary>
    public static bool ProvenElsewhere(IEnumerable<NodeDescriptor> nodes, string version, string leadId)
    {
        ArgumentNullException.ThrowIfNull(nodes);

        // The lead itself never counts, and neither does an unstamped version, whatever its text.
        // An equal version is enough.
        return nodes.Any(n =>
            !string.Equals(n.Id, leadId, StringComparison.Ordinal)
         && n.Health == NodeHealth.Ready
         && SrvVersion.IsStamp(n.Version)
         && SrvVersion.Compare(n.Version!, version) >= 0);
    }

    /// <summary>
    /// The sites pinned to <paramref name="nodeId"/>, in ordinal order.
    /// </summary>
    public static List<string> PinnedTo(string nodeId, IReadOnlyDictionary<string, string> pins)
    {
        ArgumentNullException.ThrowIfNull(pins);
        return pins
            .Where(p => string.Equals(p.Value, nodeId, StringComparison.Ordinal))
            .Select(p => p.Key)
            .OrderBy(s => s, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Cadence of the coverage and rejoin polls.
    /// </summary>
    public static readonly TimeSpan PollStep = TimeSpan.FromSeconds(2);

    /// <summary>
    /// The sites in <paramref name="sites"/> that are healthy.
    /// </summary>
    public static HashSet<string> ReadySites(IReadOnlyList<SiteRuntimeStatus> sites)
    {
        ArgumentNullException.ThrowIfNull(sites);

        return sites
            .Where(s => s.Phase == WorkloadPhase.Ready)
            .Select(s => s.SiteId)
            .ToHashSet(StringComparer.Ordinal);
    }

    /// <summary>
    /// Whether a peer has come back from an atomic release: Ready, on a stamped
    /// build of <paramref name="version"/> or later, and serving every site in
    /// <paramref name="mustReturn"/>.
    /// </summary>
    public static bool HasRejoined(
        NodeDescriptor node,
        string version,
        IReadOnlyList<SiteRuntimeStatus> sites,
        IReadOnlySet<string> mustReturn)
    {
        ArgumentNullException.ThrowIfNull(node);
        ArgumentNullException.ThrowIfNull(mustReturn);

        if (node.Health != NodeHealth.Ready)
        {
            return false;
        }

        if (!SrvVersion.IsStamp(node.Version) || SrvVersion.Compare(node.Version!, version) < 0)
        {
            return false;
        }

        var ready = ReadySites(sites);
        // With an empty mustReturn this is true as soon as health and version pass. A site that is
        // listed only in a non-Healthy phase keeps it false.
        return mustReturn.All(ready.Contains);
    }

    /// <summary>
    /// Polls until <paramref name="uncovered"/> reports no sites, or
    /// <paramref name="timeout"/> elapses, and returns the sites still uncovered.
    /// </summary>
    public static async Task<List<string>> WaitForCoverageAsync(
        Func<List<string>> uncovered,
        TimeSpan timeout,
        TimeProvider clock,
        Func<TimeSpan, CancellationToken, Task> delay,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(uncovered);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(delay);

        // The deadline is fixed once, before the first check, so even a zero or negative timeout
        // runs uncovered once and returns that result.
        var deadline = clock.GetUtcNow() + timeout;
        while (true)
        {
            var left = uncovered();
            // The check comes before the deadline test, so sites that clear on the last look still
            // report empty. With a 10s timeout and 2s steps, and a delay that advances the clock,
            // the checks fall at 0, 2, 4, 6, 8 and 10s.
            if (left.Count == 0 || clock.GetUtcNow() >= deadline)
            {
                return left;
            }

            await delay(PollStep, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The sites in <paramref name="now"/> that are not in <paramref name="accepted"/>.
    /// </summary>
    public static List<string> NewlyUncovered(IEnumerable<string> now, IReadOnlySet<string> accepted)
    {
        ArgumentNullException.ThrowIfNull(now);
        ArgumentNullException.ThrowIfNull(accepted);

        return now.Where(s => !accepted.Contains(s)).ToList();
    }

    /// <summary>
    /// Polls a peer until it has rejoined on <paramref name="version"/> covering
    /// every site in <paramref name="mustReturn"/>, or <paramref name="timeout"/>
    /// elapses.
    /// </summary>
    /// <remarks>
    /// A peer that is still heartbeating, still on an older build, and reports itself
    /// Failed once <paramref name="abortedGrace"/> has passed never started the swap.
    /// </remarks>
    public static async Task<RejoinOutcome> WaitForRejoinAsync(
        Func<NodeDescriptor?> node,
        Func<IReadOnlyList<SiteRuntimeStatus>> sites,
        string version,
        IReadOnlySet<string> mustReturn,
        TimeSpan timeout,
        TimeSpan abortedGrace,
        TimeProvider clock,
        Func<TimeSpan, CancellationToken, Task> delay,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(node);
        ArgumentNullException.ThrowIfNull(sites);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(delay);

        var started = clock.GetUtcNow();
        var deadline = started + timeout;

        // A zero or negative timeout returns TimedOut without a single poll.
        while (clock.GetUtcNow() < deadline)
        {
            // Waiting first means the peer is never judged on a read taken right after the swap
            // was ordered. A poll that starts before the deadline still counts even if it finishes
            // after it.
            await delay(PollStep, cancellationToken).ConfigureAwait(false);

            var peer = node();
            if (peer == null)
            {
                // A peer missing from the view is not a verdict; polling goes on until the
                // deadline.
                continue;
            }

            if (HasRejoined(peer, version, sites(), mustReturn))
            {
                return RejoinOutcome.Rejoined;
            }

            var now = clock.GetUtcNow();
            // Alive means a heartbeat within the last 15 seconds, measured on the same clock as
            // the deadline.
            var alive = now - peer.LastSeenUtc < TimeSpan.FromSeconds(15);
            var stillOld = !SrvVersion.IsStamp(peer.Version) || SrvVersion.IsNewer(version, peer.Version!);

            // All four must hold. A Failed peer still inside abortedGrace, or one silent for 15
            // seconds, never yields SwapNeverStarted and can only time out. The grace counts from
            // the start of the wait, not from the first Failed report.
            if (alive && stillOld && peer.Health == NodeHealth.Unhealthy && now - started > abortedGrace)
            {
                return RejoinOutcome.SwapNeverStarted;
            }
        }

        return RejoinOutcome.TimedOut;
    }

    /// <summary>
    /// The healthy sites on <paramref name="nodeId"/> that are not pinned and that no
    /// other Ready node is serving healthily, in ordinal order.
    /// </summary>
    public static List<string> UncoveredSites(
        string nodeId,
        IReadOnlyList<NodeDescriptor> nodes,
        Func<string, IReadOnlyList<SiteRuntimeStatus>> sitesOn,
        IReadOnlyDictionary<string, string> pins)
    {
        ArgumentNullException.ThrowIfNull(nodes);
        ArgumentNullException.ThrowIfNull(sitesOn);
        ArgumentNullException.ThrowIfNull(pins);

        // Only Ready peers count as cover, and only for their Healthy sites. sitesOn is called
        // once per such peer and once more for nodeId.
        var servedElsewhere = new HashSet<string>(StringComparer.Ordinal);
        foreach (var other in nodes)
        {
            if (string.Equals(other.Id, nodeId, StringComparison.Ordinal) || other.Health != NodeHealth.Ready)
            {
                continue;
            }

            foreach (var site in sitesOn(other.Id))
            {
                if (site.Phase == WorkloadPhase.Ready)
                {
                    servedElsewhere.Add(site.SiteId);
                }
            }
        }

        // Pinned sites are left out whether they are covered or not, and sites on nodeId that are
        // not Healthy are never reported.
        return sitesOn(nodeId)
            .Where(s => s.Phase == WorkloadPhase.Ready
                     && !pins.ContainsKey(s.SiteId)
                     && !servedElsewhere.Contains(s.SiteId))
            .Select(s => s.SiteId)
            .OrderBy(s => s, StringComparer.Ordinal)
            .ToList();
    }
}
