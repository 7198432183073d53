using System.Globalization;

namespace Brabevex.Engine.Substrate;

/// <summary>
/// v2.13 / ADR 12.e §12.e.4–§12.e.5: the consolidation tier for user-requested forgetting. A subject
/// moves through working memory, episodes, then salient knowledge as replayed experience settles;
/// forgetting supersedes all three for that exact attested subject. The store records only the fact that
/// a subject was forgotten — not the removed beliefs — so the absence is truthful rather than another
/// memory of what was known.
/// </summary>
public sealed class ForgetTombstoneStore
{
    /// <summary>
    /// Subjects match case-insensitively, so "Paris" and "paris" share one tombstone; callers trim
    /// before every lookup.
    /// </summary>
    private readonly Dictionary<string, ForgetTombstone> _bySubject = new(StringComparer.OrdinalIgnoreCase);

    public int Count => _bySubject.Count;

    public bool IsEmpty => _bySubject.Count == 0;

    /// <summary>
    /// Returns a copy, so later records do not change a list already handed out.
    /// </summary>
    public IReadOnlyCollection<ForgetTombstone> All => _bySubject.Values.ToList();

    /// <summary>
    /// Records an attested forget. Re-forgetting the same normalized subject adds to its removed-fact count and increments
    /// <see cref="ForgetTombstone.Times"/>, allowing correction without creating a second tombstone for one identity.
    /// </summary>
    public void Record(string subject, int factsRemoved, long unixUtc = 0)
    {
        ArgumentException.ThrowIfNullOrEmpty(subject);
        if (factsRemoved < 0) throw new ArgumentOutOfRangeException(nameof(factsRemoved));
        var normalized = subject.Trim();
        // A subject of only whitespace passes the null-or-empty check but is silently ignored
        // here.
        if (normalized.Length == 0) return;
        // A non-positive time means "now"; an explicit time is kept as given.
        var when = unixUtc > 0 ? unixUtc : DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        if (_bySubject.TryGetValue(normalized, out var existing))
        {
            // Repeated forgets keep the first-recorded subject spelling but move the time to the
            // latest forget.
            _bySubject[normalized] = existing with
            {
                FactsRemoved = existing.FactsRemoved + factsRemoved,
                ForgottenUnixUtc = when,
                Times = existing.Times + 1,
            };
        }
        else
        {
            _bySubject[normalized] = new ForgetTombstone(normalized, factsRemoved, when, 1);
        }
    }

    public bool TryGet(string subject, out ForgetTombstone? tombstone)
    {
        // Unlike Has, this throws on a null or empty subject; a whitespace-only one just returns
        // false.
        ArgumentException.ThrowIfNullOrEmpty(subject);
        if (_bySubject.TryGetValue(subject.Trim(), out tombstone)) return true;
        tombstone = null;
        return false;
    }

    public bool Has(string subject) => !string.IsNullOrWhiteSpace(subject) && _bySubject.ContainsKey(subject.Trim());

    public string? HonestSignal(string subject)
    {
        if (!TryGet(subject, out var t) || t is null) return null;
        // The invariant culture keeps the count's digits independent of the host locale; the
        // subject shown is the stored spelling.
        return string.Format(CultureInfo.InvariantCulture, "I no longer retain what I knew about {0} (forgotten; {1} fact(s) removed).", t.Subject, t.FactsRemoved);
    }
}
