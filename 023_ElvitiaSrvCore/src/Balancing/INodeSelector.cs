namespace Elvitia.Srv.Core.Balancing;

/// <summary>Picks a node for a forwarded request.</summary>
public interface INodeSelector
{
    /// <returns>
    /// <c>false</c> when no candidate is healthy; the caller fails the request fast
    /// (503) instead of proxying into a node it already knows is down.
    /// </returns>
    /// <remarks>
    /// <paramref name="candidates"/> is a snapshot owned by the balancer's publication and must
    /// not be modified. <paramref name="affinityKey"/> is a borrowed view — implementations must
    /// not retain it beyond the call.
    /// </remarks>
    bool TrySelect(
        IReadOnlyList<NodeState> candidates,
        ReadOnlySpan<char> affinityKey,
        string siteId,
        out NodeState node,
        string? pinnedNodeId = null);
}

/// <summary>Random-number source abstraction so selection is testable.</summary>
public interface IRandomSource
{
    /// <summary>A uniformly distributed integer in [0, <paramref name="maxExclusive"/>).</summary>
    int Next(int maxExclusive);
}
