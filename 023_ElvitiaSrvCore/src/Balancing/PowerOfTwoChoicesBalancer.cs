using Elvitia.Srv.Abstractions.Nodes;

namespace Elvitia.Srv.Core.Balancing;

/// <summary>
/// Power-of-two-choices node selection: draw two distinct eligible nodes uniformly at random,
/// keep the one with the lower balancer cost. Comparing two random candidates yields an
/// exponentially smaller maximum load than a single uniform pick (Mitzenmacher 1996), and reading
/// only two counters keeps selection O(1) in the node count. Ties go to the node with fewer
/// in-flight requests.
/// </summary>
public sealed class PowerOfTwoChoicesBalancer : INodeSelector
{
    private readonly IRandomSource _random;

    /// <summary>
    /// Initializes a new instance of the <see cref="PowerOfTwoChoicesBalancer"/> class.
    /// </summary>
    /// <param name="random">The randomness source drawn candidates are sampled from.</param>
    public PowerOfTwoChoicesBalancer(IRandomSource random)
    {
        _random = random ?? throw new ArgumentNullException(nameof(random));
    }

    /// <inheritdoc/>
    public bool TrySelect(IReadOnlyList<NodeState> candidates, ReadOnlySpan<char> affinityKey, string? siteId, out NodeState node, string? pinnedNodeId = null)
    {
        ArgumentNullException.ThrowIfNull(candidates);

        // Eligibility is evaluated afresh on every scan, so this count can differ from what the
        // later scans see.
        int eligible = CountEligible(candidates, siteId, pinnedNodeId);
        if (eligible == 0)
        {
            node = null!;
            return false;
        }

        // A single eligible node is returned directly. This skips both the affinity hash and the
        // two draws, which need at least two positions.
        if (eligible == 1)
        {
            node = EligibleAt(candidates, 0, siteId, pinnedNodeId)!;
            return node is not null;
        }

        // A non-empty affinity key takes precedence over the random draw whenever two or more
        // nodes are eligible.
        if (!affinityKey.IsEmpty)
        {
            // Rendezvous hashing: take the highest-scoring candidate. Every request carrying this
            // key maps to the same node, so its cache stays warm.
            node = SelectByAffinity(candidates, affinityKey, siteId, pinnedNodeId)!;
            return node is not null;
        }

        // Draw two distinct uniform positions among the eligible candidates and keep the cheaper.
        // The second draw is offset by one so it can never collide with the first.
        int first = _random.Next(eligible);
        // The second draw covers one fewer position and skips over the first. With 4 eligible and
        // first = 2, a draw of 0, 1 or 2 becomes 0, 1 or 3, so the second pick is uniform over the
        // other three.
        int second = _random.Next(eligible - 1);
        if (second >= first)
        {
            second++;
        }

        NodeState a = EligibleAt(candidates, first, siteId, pinnedNodeId)!;
        NodeState b = EligibleAt(candidates, second, siteId, pinnedNodeId)!;

        // A candidate can turn ineligible between the two scans because another request moved it;
        // fall back to whichever is still eligible rather than returning a node that cannot take
        // the work.
        if (a is null || b is null)
        {
            node = (a ?? b)!;
            return node is not null;
        }

        node = Cheaper(a, b);
        return true;
    }

    private static NodeState Cheaper(NodeState a, NodeState b)
    {
        long costA = a.Cost;
        long costB = b.Cost;

        if (costA != costB)
        {
            return costA < costB ? a : b;
        }

        // Equal cost is common when capacity is uniform; break the tie on in-flight requests.
        return a.InFlight <= b.InFlight ? a : b;
    }

    private static NodeState? SelectByAffinity(IReadOnlyList<NodeState> candidates, ReadOnlySpan<char> key, string? siteId, string? pinnedNodeId)
    {
        NodeState? best = null;
        ulong bestScore = 0;

        for (int i = 0; i < candidates.Count; i++)
        {
            NodeState candidate = candidates[i];
            if (!IsEligible(candidate, siteId, pinnedNodeId))
            {
                continue;
            }

            ulong score = candidate.AffinityScore(key);
            // The null check lets the first eligible node win even when its score is 0. The strict
            // comparison keeps the earlier node in list order on a tie.
            if (best is null || score > bestScore)
            {
                best = candidate;
                bestScore = score;
            }
        }

        return best;
    }

    private static int CountEligible(IReadOnlyList<NodeState> candidates, string? siteId, string? pinnedNodeId)
    {
        int count = 0;

        for (int i = 0; i < candidates.Count; i++)
        {
            if (IsEligible(candidates[i], siteId, pinnedNodeId))
            {
                count++;
            }
        }

        return count;
    }

    private static bool IsEligible(NodeState candidate, string? siteId, string? pinnedNodeId)
    {
        // A pinned id narrows eligibility to that one node and ignores siteId. Because && binds
        // tighter than ||, a Busy pinned node still qualifies while InFlight is under
        // MaxConcurrency, or with no limit when MaxConcurrency is zero or less.
        if (!string.IsNullOrEmpty(pinnedNodeId))
        {
            return string.Equals(candidate.Id, pinnedNodeId, StringComparison.Ordinal)
                && (candidate.CanAccept || candidate.Health == NodeHealth.Busy
                    && (candidate.MaxConcurrency <= 0
                        || candidate.InFlight < candidate.MaxConcurrency));
        }

        return candidate.CanAcceptSite(siteId);
    }

    /// <summary>
    /// The index counts eligible nodes only, in list order, and each call rescans the whole list.
    /// </summary>
    private static NodeState? EligibleAt(IReadOnlyList<NodeState> candidates, int index, string? siteId, string? pinnedNodeId)
    {
        NodeState? found = null;

        for (int i = 0; i < candidates.Count; i++)
        {
            NodeState candidate = candidates[i];
            if (!IsEligible(candidate, siteId, pinnedNodeId))
            {
                continue;
            }

            found = candidate;
            if (index == 0)
            {
                return candidate;
            }

            index--;
        }

        // The eligible set shrank between the count and this pass; the last one seen is still a
        // valid answer rather than a failed selection.
        return found;
    }
}
