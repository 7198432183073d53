using System.Linq;
using Brabevex.Engine.Substrate;

namespace Brabevex.Engine.Reason;

/// <summary>The self-improvement WORK QUEUE: the engine's most-attempted-but-unmet capability kinds,
/// ranked highest-evidence-cluster first. This is the "which build is worth doing" decision, and it
/// is PURE data over the <see cref="CapabilityGapStore"/> contract.
///
/// <para>SHAPE: a projection over an existing ledger, not a new store. The grouping is by kind
/// (the build target), and the ordering is by SUMMED hits, so a single noisy question can't outrank
/// genuine repeated demand; ties break on the kind's ordinal string so the queue is deterministic.
/// The <see cref="Next"/> helper returns the head of the queue.</para></summary>
public static class CapabilityWorkQueue
{
    /// <summary>One ranked build candidate: the kind, the total evidence weight (sum of hits), the
    /// human-readable description, and the 1-based rank (1 = highest-evidence cluster).</summary>
    public readonly record struct WorkItem(string Kind, int Evidence, string Description, int Rank);

    /// <summary>Build a ranked queue from a flat (kind → hits) aggregation. Re-ranks identically on
    /// the same input (ties → ordinal kind); empty kinds and kinds with non-positive hits are dropped
    /// (a kind that never fires is not a build target).</summary>
    public static IReadOnlyList<WorkItem> Build(IReadOnlyList<(string Kind, int Hits)> aggregate)
    {
        ArgumentNullException.ThrowIfNull(aggregate);
        var ordered = aggregate
            .Where(x => !string.IsNullOrEmpty(x.Kind) && x.Hits > 0)
            .OrderByDescending(x => x.Hits)
            .ThenBy(x => x.Kind, StringComparer.Ordinal)
            .ToList();
        var queue = new List<WorkItem>(ordered.Count);
        for (int i = 0; i < ordered.Count; i++)
            queue.Add(new WorkItem(ordered[i].Kind, ordered[i].Hits, Describe(ordered[i].Kind), i + 1));
        return queue;
    }

    /// <summary>Build a ranked queue straight from the demand ledger — summed hits per kind (the
    /// cluster's total evidence weight).</summary>
    public static IReadOnlyList<WorkItem> FromLedger(CapabilityGapStore store)
    {
        ArgumentNullException.ThrowIfNull(store);
        return Build(store.All
            .GroupBy(g => g.Kind, StringComparer.Ordinal)
            .Select(grp => (Kind: grp.Key, Hits: grp.Sum(g => g.Hits)))
            .ToList());
    }

    /// <summary>Build a ranked queue straight from a drained pool delta.</summary>
    public static IReadOnlyList<WorkItem> FromPool(IReadOnlyList<CapabilityGapDelta> pool)
    {
        ArgumentNullException.ThrowIfNull(pool);
        return Build(pool.Select(d => (d.Kind, d.Hits)).ToList());
    }

    /// <summary>The head of the queue — the single highest-evidence cluster to build next.
    /// <see langword="null"/> when the queue is empty (nothing is being asked for).</summary>
    public static WorkItem? Next(IReadOnlyList<WorkItem> queue)
    {
        ArgumentNullException.ThrowIfNull(queue);
        return queue.Count > 0 ? queue[0] : null;
    }

    /// <summary>Human-readable description of the capability a kind WILL enable. Known kinds have
    /// their own; unknown kinds get a generic phrase.</summary>
    public static string Describe(string kind) => kind switch
    {
        "counterfactual" => "multi-hop counterfactual reasoning with quantified strength",
        "abduction"      => "ranking competing hypotheses (abductive best-explanation)",
        "analogy"        => "multi-relation structure-mapping for analogies",
        "planning"       => "full means-ends planning",
        "tool"           => "building a tool for the requested operation",
        "code_query"     => "answering code-structure queries",
        "ingest"         => "ingesting the requested source shape",
        _                => "improving: " + kind,
    };
}
