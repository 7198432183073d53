/*
 * Turns a store's public-provenance gap counts into per-kind deltas and publishes them under an
 * instance id to a federation channel. The in-memory channel keeps only the latest list per
 * instance. Pool merges all kept lists by summing hits per kind, so republishing replaces an
 * instance's share rather than adding to it.
 */
namespace Brabevex.Engine.Substrate;
public sealed record CapabilityGapDelta(string Kind, int Hits);
public static class CapabilityGapFederator
{
    public static IReadOnlyList<CapabilityGapDelta> PublicDeltas(CapabilityGapStore store)
    {
        ArgumentNullException.ThrowIfNull(store);
        return store.PublicAggregate()
            .Select(x => new CapabilityGapDelta(x.Kind, x.Hits))
            .ToList();
    }
    public static void Publish(string instanceId, CapabilityGapStore store, ICapabilityGapFederation channel)
    {
        ArgumentNullException.ThrowIfNull(instanceId);
        ArgumentNullException.ThrowIfNull(channel);
        // A null store is rejected inside PublicDeltas.
        channel.Publish(instanceId, PublicDeltas(store));
    }
    public static IReadOnlyList<CapabilityGapDelta> Merge(IEnumerable<CapabilityGapDelta> deltas)
    {
        ArgumentNullException.ThrowIfNull(deltas);
        // Example: ("tool",3), ("tool",2), ("ingest",5) become ("ingest",5), ("tool",5); the tie
        // on 5 hits is broken by ordinal kind.
        return deltas
            .GroupBy(d => d.Kind, StringComparer.Ordinal)
            .Select(g => new CapabilityGapDelta(g.Key, g.Sum(d => d.Hits)))
            .OrderByDescending(d => d.Hits)
            .ThenBy(d => d.Kind, StringComparer.Ordinal)
            .ToList();
    }
}
public sealed class InMemoryCapabilityGapFederation : ICapabilityGapFederation
{
    private readonly Dictionary<string, IReadOnlyList<CapabilityGapDelta>> _byInstance
        = new(StringComparer.Ordinal);
    public void Publish(string instanceId, IReadOnlyList<CapabilityGapDelta> deltas)
    {
        ArgumentNullException.ThrowIfNull(instanceId);
        ArgumentNullException.ThrowIfNull(deltas);
        // A copy is stored so later changes to the caller's list do not alter the pool.
        _byInstance[instanceId] = deltas.ToList();
    }
    public IReadOnlyList<CapabilityGapDelta> Pool() =>
        CapabilityGapFederator.Merge(_byInstance.Values.SelectMany(v => v));
}
