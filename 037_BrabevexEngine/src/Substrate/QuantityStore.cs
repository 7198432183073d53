using System.Collections.Generic;

namespace Brabevex.Engine.Substrate;

/// <summary>
/// Per-store quantitative index: subject (lowercased noun head) → list of dimensioned quantity entries.
/// Rebuilt from live <see cref="Source.Quantities"/> via repair — not a separate grammar source of truth.
/// </summary>
public sealed class QuantityStore
{
    private readonly Dictionary<string, List<Entry>> _bySubject =
        new Dictionary<string, List<Entry>>(StringComparer.Ordinal);

    /// <summary>Total entry count across all subjects.</summary>
    public int Count { get; private set; }

    /// <summary>True when no quantities are indexed.</summary>
    public bool IsEmpty => Count == 0;

    /// <summary>Appends a typed quantity under <paramref name="subject"/> (case-insensitive bucket).</summary>
    public void Add(string subject, Entry entry)
    {
        ArgumentNullException.ThrowIfNull(subject);
        // Keys are lowercased with invariant culture, so "Water" and "water" share one bucket no
        // matter the current culture.
        string key = subject.ToLowerInvariant();
        if (!_bySubject.TryGetValue(key, out List<Entry>? bucket))
        {
            bucket = [];
            _bySubject[key] = bucket;
        }

        bucket.Add(entry);
        Count++;
    }

    /// <summary>Removes all entries under a subject key; returns how many were dropped.</summary>
    public int RemoveSubject(string subject)
    {
        ArgumentNullException.ThrowIfNull(subject);
        string key = subject.ToLowerInvariant();
        if (!_bySubject.Remove(key, out List<Entry>? removed))
        {
            return 0;
        }

        // Count is kept as the running sum of all bucket sizes; this update keeps it in step after
        // a bucket is removed.
        Count -= removed.Count;
        return removed.Count;
    }

    /// <summary>Entries whose subject key is an exact token-sequence match to the topic noun span.</summary>
    public IEnumerable<(string Subject, Entry Entry)> ForTopics(IReadOnlyList<string> topicTokens)
    {
        ArgumentNullException.ThrowIfNull(topicTokens);
        // Empty tokens are dropped before matching, so ["", "Sea"] behaves like ["sea"].
        string[] norm = topicTokens.Where(t => t.Length > 0).Select(t => t.ToLowerInvariant()).ToArray();
        if (norm.Length == 0)
        {
            yield break;
        }

        string concat = string.Concat(norm);
        List<string> candidates = [];
        if (norm.Length >= 2)
        {
            // Multi-token topics match either the spaced or the joined key; for example, ["Sea",
            // "Water"] matches "sea water" or "seawater".
            candidates.Add(string.Join(" ", norm));
        }

        if (norm.Length >= 2)
        {
            candidates.Add(concat);
        }

        if (norm.Length == 1)
        {
            candidates.Add(concat);
        }

        // Only whole keys are matched, so "sea" never matches the key "sea water". Because this is
        // an iterator, adding to the store while enumerating throws.
        foreach ((string key, List<Entry> entries) in _bySubject)
        {
            if (!candidates.Contains(key))
            {
                continue;
            }

            foreach (Entry entry in entries)
            {
                yield return (key, entry);
            }
        }
    }

    /// <summary>Read-only view for repair flatten — do not mutate the yielded lists.</summary>
    public IEnumerable<KeyValuePair<string, List<Entry>>> All => _bySubject;

    /// <summary>Restores one subject bucket verbatim (save load path).</summary>
    public void Load(string subject, IReadOnlyList<Entry> entries)
    {
        ArgumentNullException.ThrowIfNull(subject);
        ArgumentNullException.ThrowIfNull(entries);
        // The entries are copied into a new list, so later changes to the caller's list do not
        // reach the index.
        List<Entry> bucket = new List<Entry>(entries);
        // This replaces any existing bucket, but Count only goes up; loading the same subject
        // twice leaves Count too high unless Clear runs first.
        _bySubject[subject.ToLowerInvariant()] = bucket;
        Count += bucket.Count;
    }

    /// <summary>Drops every entry (e.g. corpus promote merge).</summary>
    public void Clear()
    {
        _bySubject.Clear();
        Count = 0;
    }

    /// <summary>One indexed measurement row.</summary>
    public readonly record struct Entry(
        int Length,
        int Time,
        int Mass,
        double Value,
        string Unit,
        double SiValue,
        string Source,
        byte Reliability,
        int SentenceCount);
}
