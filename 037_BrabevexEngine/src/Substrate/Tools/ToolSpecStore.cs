namespace Brabevex.Engine.Substrate.Tools;

/// <summary>
/// Durable record of ToolSpec drafts (Tools.md §2.3, §5.4 step 5, §5.5.3) — the substrate for a tool the
/// agent proposes to author to close a capability gap. Keyed by <c>(GapKind, Subject)</c> with the subject
/// case-folded: a re-gap on the same subject merges its pattern refs (deduplicated) and counts a hit, so the
/// same spot's gap never spams — and repeated drafts with the same (kind, subject) compound weight for the
/// operator's inspection (<c>brabevex tools proposals</c>). No decay, cap, or time machinery, exactly like
/// <see cref="Brabevex.Engine.Substrate.Belief.ReinforcementDistanceStore"/> and
/// <see cref="Brabevex.Engine.Substrate.Belief.BeliefStore"/>.
/// </summary>
public sealed class ToolSpecStore
{
    /// <summary>
    /// Only the subject is case-folded in the key; the gap kind is compared exactly, so "Missing"
    /// and "missing" are separate drafts.
    /// </summary>
    private readonly Dictionary<(string Kind, string SubjectKey), ToolSpec> _byKey = new();

    /// <summary>Snapshot of all drafted tool specs (unordered). For width-display and tests.</summary>
    public IReadOnlyCollection<ToolSpec> All => _byKey.Values.ToList();

    /// <summary>Count of distinct (kind, subject) drafted spots.</summary>
    public int Count => _byKey.Count;

    /// <summary>True when no drafts are recorded.</summary>
    public bool IsEmpty => _byKey.Count == 0;

    /// <summary>Draft a tool spec for a (gapKind, subject): on an existing draft the desired effect is
    /// replaced, the pattern refs are merged and the hit count rises; a new (kind, subject) drafts fresh
    /// with one hit.</summary>
    public void Draft(string gapKind, string subject, string desiredEffect, IReadOnlyList<string> patternRefs)
    {
        ArgumentNullException.ThrowIfNull(gapKind);
        ArgumentNullException.ThrowIfNull(subject);
        ArgumentNullException.ThrowIfNull(desiredEffect);
        ArgumentNullException.ThrowIfNull(patternRefs);
        (string Kind, string SubjectKey) key = (gapKind, subject.ToLowerInvariant());
        if (_byKey.TryGetValue(key, out ToolSpec? existing))
        {
            List<string> merged = MergeRefs(existing.PatternRefs, patternRefs);
            // On a repeat the effect is overwritten by the latest draft, refs are unioned, and
            // hits rise by one: a third draft of the same spot gives Hits = 3.
            _byKey[key] = existing with { DesiredEffect = desiredEffect, PatternRefs = merged, Hits = existing.Hits + 1 };
            return;
        }

        // The refs are copied, so a caller's list changed later does not alter the stored draft.
        // Refs on a first draft are not deduplicated or filtered; that only happens on a merge.
        _byKey[key] = new ToolSpec(gapKind, subject, desiredEffect, patternRefs.ToList(), 1);
    }

    /// <summary>Tool proposals for the operator/reflect read-out, ordered most-hit-first (ties: by kind,
    /// then subject) — the audit surface for drafted-tool conversion (<c>brabevex tools proposals</c>).</summary>
    public IReadOnlyList<ToolSpec> Proposals() =>
        _byKey.Values
            .OrderByDescending(s => s.Hits)
            .ThenBy(s => s.GapKind, StringComparer.Ordinal)
            .ThenBy(s => s.Subject, StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>The spec drafted most often (ties: first in key order) for a subject (case-insensitive)
    /// across gap kinds — "what tool have you proposed to make about X?" Null when nothing is drafted for
    /// the subject. Linear over the store, called on a user question (AI.md §1.1).</summary>
    public ToolSpec? BestForSubject(string subject)
    {
        ArgumentNullException.ThrowIfNull(subject);
        string key = subject.ToLowerInvariant();
        ToolSpec? best = null;
        foreach (var spec in _byKey.Values)
        {
            // The stored subject keeps its original casing, so this comparison ignores case
            // against the folded key.
            if (!string.Equals(spec.Subject, key, StringComparison.OrdinalIgnoreCase)) continue;
            // The strict greater-than keeps the first spec seen on a tie in hits, which depends on
            // dictionary order.
            if (best is null || spec.Hits > best.Hits)
                best = spec;
        }
        return best;
    }

    /// <summary>Replaces all specs with those from a source iterable; null specs are skipped.</summary>
    public void Load(IEnumerable<ToolSpec> specs)
    {
        ArgumentNullException.ThrowIfNull(specs);
        _byKey.Clear();
        foreach (var s in specs)
        {
            if (s is null) continue;
            // Load uses the same key shape as Draft, so later drafts merge into the loaded rows. A
            // later spec with the same key replaces an earlier one rather than adding its hits.
            _byKey[(s.GapKind, s.Subject.ToLowerInvariant())] = s;
        }
    }

    /// <summary>Clear all (test hygiene / re-init).</summary>
    public void Clear() => _byKey.Clear();

    private static List<string> MergeRefs(IReadOnlyList<string> existing, IReadOnlyList<string> incoming)
    {
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
        List<string> merged = new(existing.Count + incoming.Count);
        foreach (string r in existing)
        {
            // Blank refs are dropped. Comparing without regard to case keeps the first spelling
            // met, with existing refs taking priority over new ones.
            if (!string.IsNullOrWhiteSpace(r) && seen.Add(r)) merged.Add(r);
        }
        foreach (string r in incoming)
        {
            if (!string.IsNullOrWhiteSpace(r) && seen.Add(r)) merged.Add(r);
        }
        return merged;
    }
}
