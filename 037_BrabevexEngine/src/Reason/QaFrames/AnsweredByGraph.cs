namespace Brabevex.Engine.Reason.QaFrames;

/// <summary>
/// The AnsweredBy graph: a tally of <c>qType → aFrameId</c> links, one
/// <see cref="AnsweredByEdge"/> per pair. Induction observes each assigned specimen once;
/// live feedback adds wins and demotions on top. <see cref="SelectBest"/> picks the frame
/// with the highest <see cref="AnsweredByEdge.Score"/> for a question type.
/// </summary>
public sealed class AnsweredByGraph
{
    private readonly Dictionary<string, AnsweredByEdge> _edges = new(StringComparer.Ordinal);

    /// <summary>Number of distinct (qType, aFrame) edges.</summary>
    public int EdgeCount => _edges.Count;

    /// <summary>Counts one observed specimen of <paramref name="qType"/> answered by <paramref name="aFrameId"/>.</summary>
    public void Observe(string qType, string aFrameId, QaSpecimenSourceClass sourceClass)
    {
        var edge = GetOrEmpty(qType, aFrameId);
        // Model-distilled specimens are tallied apart from every other source, human or not.
        var distill = sourceClass == QaSpecimenSourceClass.ModelDistill;
        Put(edge with
        {
            Count = edge.Count + 1,
            FromModelDistill = edge.FromModelDistill + (distill ? 1 : 0),
            FromHumanOrOther = edge.FromHumanOrOther + (distill ? 0 : 1),
        });
    }

    /// <summary>Credits a win of <paramref name="amount"/> to the edge, creating it when absent.</summary>
    public void Win(string qType, string aFrameId, int amount, QaSpecimenSourceClass sourceClass)
    {
        _ = sourceClass;
        var edge = GetOrEmpty(qType, aFrameId);
        Put(edge with { Wins = edge.Wins + amount });
    }

    /// <summary>Positive reinforcement of the edge (a live win).</summary>
    public void Reinforce(string qType, string aFrameId, int amount, QaSpecimenSourceClass sourceClass)
        => Win(qType, aFrameId, amount, sourceClass);

    /// <summary>Adds <paramref name="amount"/> demotions to the edge, creating it when absent.</summary>
    public void Demote(string qType, string aFrameId, int amount)
    {
        var edge = GetOrEmpty(qType, aFrameId);
        Put(edge with { Demotions = edge.Demotions + amount });
    }

    /// <summary>
    /// The frame id with the best score for <paramref name="qType"/>, or <c>null</c> when no edge
    /// of that type has a positive score. Ties go to the higher count, then the ordinal-first id.
    /// </summary>
    public string? SelectBest(string qType)
    {
        ArgumentNullException.ThrowIfNull(qType);
        AnsweredByEdge? best = null;
        foreach (var e in _edges.Values)
        {
            if (!string.Equals(e.QType, qType, StringComparison.Ordinal) || e.Score <= 0)
                continue;
            if (best is null
                || e.Score > best.Score
                || (e.Score == best.Score && e.Count > best.Count)
                || (e.Score == best.Score && e.Count == best.Count
                    && string.CompareOrdinal(e.AFrameSignature, best.AFrameSignature) < 0))
                best = e;
        }
        return best?.AFrameSignature;
    }

    /// <summary>Snapshot of every edge, ordered by qType then frame id.</summary>
    public IReadOnlyList<AnsweredByEdge> ExportStats()
        => _edges.Values
            .OrderBy(e => e.QType, StringComparer.Ordinal)
            .ThenBy(e => e.AFrameSignature, StringComparer.Ordinal)
            .ToList();

    /// <summary>
    /// Loads <paramref name="edges"/>. With <paramref name="replace"/> an imported edge overwrites
    /// the graph's edge of the same key; without it only keys the graph lacks are added.
    /// </summary>
    public void ImportStats(IEnumerable<AnsweredByEdge> edges, bool replace)
    {
        ArgumentNullException.ThrowIfNull(edges);
        foreach (var e in edges)
        {
            if (!IsUsable(e))
                continue;
            if (replace || !_edges.ContainsKey(e.Key))
                _edges[e.Key] = e;
        }
    }

    /// <summary>
    /// Layers saved statistics over the current counts: wins and demotions come from
    /// <paramref name="edges"/>, counts keep the larger of the two tallies, and edges the graph
    /// lacks are added as they are.
    /// </summary>
    public void MergeStats(IEnumerable<AnsweredByEdge> edges)
    {
        ArgumentNullException.ThrowIfNull(edges);
        foreach (var e in edges)
        {
            if (!IsUsable(e))
                continue;
            if (!_edges.TryGetValue(e.Key, out var cur))
            {
                _edges[e.Key] = e;
                continue;
            }
            _edges[e.Key] = cur with
            {
                Count = Math.Max(cur.Count, e.Count),
                FromModelDistill = Math.Max(cur.FromModelDistill, e.FromModelDistill),
                FromHumanOrOther = Math.Max(cur.FromHumanOrOther, e.FromHumanOrOther),
                Wins = e.Wins,
                Demotions = e.Demotions,
            };
        }
    }

    public void Clear() => _edges.Clear();

    private static bool IsUsable(AnsweredByEdge? e)
        => e is not null && !string.IsNullOrEmpty(e.QType) && !string.IsNullOrEmpty(e.AFrameSignature);

    private AnsweredByEdge GetOrEmpty(string qType, string aFrameId)
    {
        ArgumentException.ThrowIfNullOrEmpty(qType);
        ArgumentException.ThrowIfNullOrEmpty(aFrameId);
        var probe = new AnsweredByEdge(qType, aFrameId, 0, 0, 0);
        return _edges.TryGetValue(probe.Key, out var edge) ? edge : probe;
    }

    private void Put(AnsweredByEdge edge) => _edges[edge.Key] = edge;
}
