namespace Elvitia.Srv.Abstractions.Control;

/// <summary>
/// Store → node response to <see cref="ControlRequestPath.NodeRoster"/>. A node asking who the
/// fleet sees — how it answers a human <c>elvitia nodes status</c> in the local terminal. Carries
/// the store's heartbeat-derived fleet count and its authoritative alias map; the node never reads
/// the store database, so this control round-trip is the only way a human gets the answer.
/// </summary>
public sealed record NodeRosterResponse
{
    /// <summary>How many nodes the store's heartbeat table currently shows as enrolled and live.</summary>
    public int Count { get; init; }

    /// <summary>The store's alias → node-number map; the authoritative roster the node self-renders from.</summary>
    public IReadOnlyDictionary<string, int> Aliases { get; init; }
        = new Dictionary<string, int>(StringComparer.Ordinal);
}
