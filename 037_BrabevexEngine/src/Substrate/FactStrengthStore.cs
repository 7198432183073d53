namespace Brabevex.Engine.Substrate;

/// <summary>
/// Edge-keyed store of fact strengths. Each entry holds the strength at its last access, when it was
/// last seen, and its continuation <see cref="FactClass"/> (which fixes how it decays).
/// </summary>
public sealed class FactStrengthStore
{
    /// <summary>
    /// Keyed ordinally, so edge keys that differ only in case are separate facts.
    /// </summary>
    private readonly Dictionary<string, Entry> _edges = new(StringComparer.Ordinal);
    /// <summary>
    /// Last source id seen per edge, used only to decide whether a reinforcement counts as a new
    /// source; it is kept in step with _edges on remove, sweep and clear.
    /// </summary>
    private readonly Dictionary<string, string> _lastSource = new(StringComparer.Ordinal);

    public int Count => _edges.Count;

    public bool IsEmpty => _edges.Count == 0;

    /// <summary>
    /// Decay the current strength to <paramref name="nowUnix"/>, add <paramref name="weight"/>, store
    /// the new reference point with class preserved (or <paramref name="cls"/> on first reinforce).
    /// Idempotent at the substrate level: calling with the same state is a no-op (weight 0.0).
    /// </summary>
    /// <remarks>
    /// v2.6 / ADR 11.b C / §5.11.6 extension: <paramref name="sourceId"/> is the fact's stable identity
    /// (e.g. the atom id the membership edge states, <c>u.member.<atomId></c>); when supplied and different from
    /// the fact's last-recorded reinforcing source, <see cref="Sources"/> increments by 1 (first touch counts as
    /// one). Re-crystallization against the same member/claim (a replay, intent restoration, or repeat LLM ask)
    /// passes the same atom id and therefore neither deepens nor reopens the fact — only a genuinely distinct
    /// independent source (a different atom, or an audit) counts. <c>null</c> (the default — self-audits, tests,
    /// call sites that don't have a stable source in view) keeps the source count unchanged.
    /// </remarks>
    public void Reinforce(string edgeKey, FactClass cls, ulong nowUnix, double weight = 1.0,
        string? sourceId = null, GeneralizationLevel level = GeneralizationLevel.Unknown,
        string? retractCondition = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(edgeKey);
        if (_edges.TryGetValue(edgeKey, out var existing))
        {
            // The stored strength is decayed from its last-seen time to now before the weight is
            // added, so a fact untouched for a long time gains from a low base.
            var decayedNow = FactDecay.Reinforce(existing.Strength, existing.LastSeenUnix, nowUnix, cls, weight);
            // The class passed in replaces the stored one, and the level only ever rises: Math.Max
            // over the byte values keeps the higher of old and new.
            _edges[edgeKey] = new Entry(decayedNow, nowUnix, cls, existing.Sources + NewSourceDelta(edgeKey, sourceId),
                (GeneralizationLevel)Math.Max((byte)existing.Level, (byte)level),
                string.IsNullOrEmpty(existing.RetractCondition) ? retractCondition ?? string.Empty : existing.RetractCondition);
        }
        else
        {
            // First touch: strength starts at the raw weight with no decay, and the source count
            // is 1 only when a sourceId is given.
            _edges[edgeKey] = new Entry(weight, nowUnix, cls, NewSourceDelta(edgeKey, sourceId), level, retractCondition ?? string.Empty);
        }
    }

    /// <summary>The distinctness gate: 1 when <paramref name="sourceId"/> marks a new source for <paramref name="edgeKey"/>, else 0.</summary>
    private int NewSourceDelta(string edgeKey, string? sourceId)
    {
        // A null source leaves both the count and the recorded last source unchanged, so it does
        // not break a run of identical ids.
        if (sourceId is null) return 0;
        // Only the single most recent source is compared: sources A, B, A count 3, because A is no
        // longer the last one by the third call.
        if (_lastSource.TryGetValue(edgeKey, out var prior) && string.Equals(prior, sourceId, StringComparison.Ordinal)) return 0;
        // The new id is recorded before returning 1, so an immediate repeat of it returns 0.
        _lastSource[edgeKey] = sourceId;
        return 1;
    }

    /// <summary>The edge's reinforcing-source count (v2.6; ADR 11.b C; 0 when the edge isn't in the store).</summary>
    public int Sources(string edgeKey) => _edges.TryGetValue(edgeKey, out var e) ? e.Sources : 0;

    /// <summary>
    /// Effective decayed strength of the edge at <paramref name="nowUnix"/> (0 when the edge isn't in the store).
    /// </summary>
    public double Strength(string edgeKey, ulong nowUnix)
    {
        if (!_edges.TryGetValue(edgeKey, out var entry)) return 0.0;
        // Strength is decayed from the stored reference point on every read and never written
        // back, so reads do not move the last-seen time.
        return FactDecay.Decayed(entry.Strength, entry.LastSeenUnix, nowUnix, entry.Class);
    }

    public bool TryGet(string edgeKey, out Entry entry) => _edges.TryGetValue(edgeKey, out entry);

    /// <summary>
    /// All edges whose key begins with <paramref name="prefix"/>, with their decayed strength at
    /// <paramref name="nowUnix"/>. Seam for the recognition path's value-prefix scan (the candidate-
    /// retrieval edge family <c>u.value.</c>, ADR 11.b §5.12) — exposed deliberately rather than let
    /// callers iterate <see cref="All"/> with a filter, so the candidate-retrieval surface stays a
    /// single greppable seam (and a future container-side optimisation has one place to land).
    /// </summary>
    public IReadOnlyList<(string EdgeKey, double Strength)> EdgesWithPrefix(string prefix, ulong nowUnix)
    {
        ArgumentNullException.ThrowIfNull(prefix);
        var result = new List<(string, double)>();
        foreach (var (k, e) in _edges)
        {
            // Prefix matching is ordinal and case-sensitive, matching the dictionary's comparer.
            if (!k.StartsWith(prefix, StringComparison.Ordinal)) continue;
            // Each result is decayed to the same nowUnix, so callers can compare strengths within
            // one scan.
            var decayed = FactDecay.Decayed(e.Strength, e.LastSeenUnix, nowUnix, e.Class);
            result.Add((k, decayed));
        }
        return result;
    }

    /// <summary>Drop the edge outright. No-op if absent.</summary>
    public bool Remove(string edgeKey)
    {
        _lastSource.Remove(edgeKey);   // v2.6: bounds the distinctness map to the live edges.
        return _edges.Remove(edgeKey);
    }

    /// <summary>
    /// Background-maintenance hook: drop every edge whose decayed strength at <paramref name="nowUnix"/>
    /// has gone below <paramref name="minStrength"/>. Returns the dropped edge keys. The
    /// principled-forgetting loop (BRABEVEX_V2_DESIGN.md §13.c) calls this from a periodic worker so
    /// long-running containers don't accumulate dead state across many quiet hours.
    /// </summary>
    public IReadOnlyList<string> Sweep(ulong nowUnix, double minStrength)
    {
        var dropped = new List<string>();
        // Keys are collected first and removed in a second pass, since removing from a Dictionary
        // while enumerating it throws.
        foreach (var (key, entry) in _edges)
        {
            var decayed = FactDecay.Decayed(entry.Strength, entry.LastSeenUnix, nowUnix, entry.Class);
            // Strict less-than: an edge whose decayed strength equals minStrength survives the
            // sweep.
            if (decayed < minStrength) dropped.Add(key);
        }
        foreach (var key in dropped)
        {
            _edges.Remove(key);
            _lastSource.Remove(key);   // v2.6: the same live-edges bound Remove() keeps.
        }
        return dropped;
    }

    /// <summary>
    /// v2.7 (ADR 11.c §11.c.2): the <see cref="FactClass.Core"/> edges at or above
    /// <paramref name="minStrength"/> at <paramref name="nowUnix"/> — read-only, grounding-pass
    /// independent: a fact must survive its own forgetting rules to federate, and lower-class edges
    /// (<see cref="FactClass.Reference"/> / <see cref="FactClass.Episodic"/>) are never candidates no
    /// matter how strong.
    /// </summary>
    public IReadOnlyList<string> FederationEligible(ulong nowUnix, double minStrength)
    {
        var eligible = new List<string>();
        foreach (var (key, entry) in _edges)
        {
            // The class check comes before decay, so a non-core edge is skipped however strong it
            // is.
            if (!FactClassifier.IsCore(entry.Class)) continue;
            // At or above: an edge exactly at minStrength is eligible, the mirror of Sweep's
            // strict drop.
            if (FactDecay.Decayed(entry.Strength, entry.LastSeenUnix, nowUnix, entry.Class) >= minStrength)
                eligible.Add(key);
        }
        return eligible;
    }

    /// <summary>Restore seam for the snapshot loader: insert an entry verbatim with a known class. <paramref name="sources"/> / <paramref name="level"/> are the edition's content (v2.4.4 / v2.6; ADR 9 §5.12.9 / §5.13.7); pre-v2.6 snapshot records carry neither and default to 0 / unknown.</summary>
    public void Load(string edgeKey, double strength, ulong lastSeenUnix, FactClass cls, int sources = 0, GeneralizationLevel level = GeneralizationLevel.Unknown, string retractCondition = "")
    {
        ArgumentException.ThrowIfNullOrEmpty(edgeKey);
        // The last source is not restored, so the first Reinforce after a load with any sourceId
        // counts as new even if it repeats the pre-snapshot source.
        _edges[edgeKey] = new Entry(strength, lastSeenUnix, cls, sources, level, retractCondition);
    }

    /// <summary>Iterate every edge's internal entry view (strength + bookkeeping) without mutating. Snapshot serializer's source (B2.3 / B2.5 / v2.4.4); callers that need decayed-now strength or write-back should still use <see cref="TryGet"/> / <see cref="Reinforce"/>.</summary>
    public IEnumerable<KeyValuePair<string, Entry>> All => _edges;

    public void Clear()
    {
        _edges.Clear();
        // Clearing only _edges would leave old source marks that make a re-added edge's first
        // repeat source count 0.
        _lastSource.Clear();   // v2.6: in lock-step — stale per-edge source marks must not survive a reset.
    }

    /// <summary>One live edge's own (own-half only): strength at last access, the last-access unix time, its continuation class, and how many distinct independent reinforcing sources it carries (v2.6; ADR 11.b C).</summary>
    /// <param name="Level">The edge's generalization/containment level (ADR 12.f §12.f.4 item 7).</param>
    /// <param name="RetractCondition">The condition under which the edge is retracted; empty when none was given.</param>
    public readonly record struct Entry(double Strength, ulong LastSeenUnix, FactClass Class, int Sources = 0, GeneralizationLevel Level = GeneralizationLevel.Unknown, string RetractCondition = "");
}
