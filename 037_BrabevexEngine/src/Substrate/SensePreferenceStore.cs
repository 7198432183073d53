using System;
using System.Collections.Generic;
using System.Linq;

namespace Brabevex.Engine.Substrate;

/// <summary>
/// The persistable ledger of reinforced sense preferences: per subject, a clamped score for
/// each sense, decayed toward zero every few writes.
/// </summary>
public sealed class SensePreferenceStore
{
    /// <summary>Per-subject saturation clamp (one direction of pull).</summary>
    public const int ScoreCap = 9;

    /// <summary>Every this many writes to a subject, its scores decay one step toward zero.</summary>
    public const int DecayInterval = 4;

    readonly Dictionary<string, Subject> _subjects = new(StringComparer.Ordinal);

    /// <summary>Ledger version — bumps on every state change so dependents can cache.</summary>
    public ulong Version { get; private set; }

    /// <summary>Subjects with a ledger entry.</summary>
    public int SubjectCount => _subjects.Count;

    sealed class Subject
    {
        public Dictionary<string, int> Scores { get; } = new(StringComparer.OrdinalIgnoreCase);
        public int Writes { get; set; }
    }

    /// <summary>One pull on <paramref name="subject"/>'s score for <paramref name="sense"/>, clamped ±<see cref="ScoreCap"/>.</summary>
    public void Reinforce(string subject, string sense, int delta)
    {
        ArgumentNullException.ThrowIfNull(subject);
        ArgumentNullException.ThrowIfNull(sense);
        // A zero pull is ignored entirely: it neither counts as a write nor bumps Version.
        if (delta == 0) return;
        var key = subject.ToLowerInvariant();
        if (!_subjects.TryGetValue(key, out var entry)) _subjects[key] = entry = new Subject();
        entry.Writes++;
        // Decay runs before the new pull is applied, on the fourth, eighth, ... write to this
        // subject, so the sense being reinforced is decayed too. Example: score 3 on write 4 with
        // delta +2 becomes 2 then 4.
        if (entry.Writes % DecayInterval == 0)
            foreach (var name in entry.Scores.Keys.ToList())
            {
                int v = entry.Scores[name];
                entry.Scores[name] = v > 0 ? v - 1 : v < 0 ? v + 1 : 0;
            }
        entry.Scores.TryGetValue(sense, out int cur);
        // Clamping after adding keeps every score within −9..9 whatever the delta.
        entry.Scores[sense] = Math.Clamp(cur + delta, -ScoreCap, ScoreCap);
        Version++;
    }

    /// <summary>Of <paramref name="candidates"/>, the strongest reinforced sense (score &gt; 1), or null to take the read's own result.</summary>
    public string? PreferredSense(string subject, IReadOnlyList<string> candidates)
    {
        ArgumentNullException.ThrowIfNull(subject);
        ArgumentNullException.ThrowIfNull(candidates);
        // Subjects are looked up lowercased, matching how Reinforce and Load store them; sense
        // names compare case-insensitively.
        if (!_subjects.TryGetValue(subject.ToLowerInvariant(), out var entry)) return null;
        string? best = null;
        // Starting at 1 means a sense needs a score of at least 2 to win; ties keep the earlier
        // candidate.
        int bestScore = 1;
        foreach (var candidate in candidates)
            if (entry.Scores.TryGetValue(candidate, out int score) && score > bestScore)
            {
                best = candidate;
                bestScore = score;
            }
        return best;
    }

    /// <summary>Flat snapshot for persistence: (subject, sense, score, writes) per entry.</summary>
    public IEnumerable<(string Subject, string Sense, int Score, int Writes)> All()
    {
        foreach (var (subject, entry) in _subjects)
            foreach (var (sense, score) in entry.Scores)
                yield return (subject, sense, score, entry.Writes);
    }

    /// <summary>Restore path: install one persisted score (writes max-merged; silent on version).</summary>
    public void Load(string subject, string sense, int score, int writes)
    {
        ArgumentNullException.ThrowIfNull(subject);
        ArgumentNullException.ThrowIfNull(sense);
        var key = subject.ToLowerInvariant();
        if (!_subjects.TryGetValue(key, out var entry)) _subjects[key] = entry = new Subject();
        entry.Scores[sense] = Math.Clamp(score, -ScoreCap, ScoreCap);
        // Max-merging writes keeps the decay schedule from rewinding when several rows for one
        // subject load in any order.
        entry.Writes = Math.Max(entry.Writes, writes);
    }

    /// <summary>Forget everything.</summary>
    public void Clear()
    {
        _subjects.Clear();
        Version++;
    }
}
