namespace Brabevex.Engine.Grammar;

/// <summary>
/// Bounded diagnostic accumulator for every place where input is silently
/// discarded, grouped by site.
///
/// <para>Sample strings are capped per site to keep the buffer bounded against
/// pathological inputs; the per-site <see cref="DropSiteStats.Count"/> remains an
/// honest count past the cap.</para>
/// </summary>
public sealed class DropLog
{
    public const int DefaultSampleCap = 30;

    private readonly int _sampleCap;
    private readonly Dictionary<string, Bucket> _bySite = new(StringComparer.Ordinal);

    public DropLog(int sampleCap = DefaultSampleCap)
    {
        // The cap is not validated: zero keeps no samples but still counts, and a negative cap
        // behaves the same way.
        _sampleCap = sampleCap;
    }

    /// <summary>Record one drop. <paramref name="sample"/> is a short human-readable
    /// snippet (typically the surface text of the dropped chunk). Counts every call;
    /// only the first samples per site, up to the sample cap, are retained.</summary>
    public void Record(string site, string sample)
    {
        ArgumentNullException.ThrowIfNull(site);
        ArgumentNullException.ThrowIfNull(sample);

        if (!_bySite.TryGetValue(site, out Bucket? b))
        {
            b = new Bucket();
            _bySite[site] = b;
        }

        // The count rises on every call, even once the sample list is full, so Count can exceed
        // Samples.Count.
        b.Count += 1;
        if (b.Samples.Count < _sampleCap)
            b.Samples.Add(sample);
    }

    /// <summary>Total drops across all sites.</summary>
    public int Total
    {
        get
        {
            int t = 0;
            // Unchecked int arithmetic, so an extreme number of drops wraps around instead of
            // throwing.
            foreach (Bucket b in _bySite.Values) t += b.Count;
            return t;
        }
    }

    /// <summary>Drop count at one site. Zero if the site has never been hit.</summary>
    public int CountFor(string site)
    {
        return _bySite.TryGetValue(site, out Bucket? b) ? b.Count : 0;
    }

    /// <summary>All sites in descending count order.</summary>
    public IReadOnlyList<DropSiteStats> Sites
    {
        get
        {
            // Builds a new list on every read, and each entry shares the live sample list; samples
            // recorded later show up in earlier snapshots until the cap is reached.
            return _bySite
                .Select(kv => new DropSiteStats(kv.Key, kv.Value.Count, kv.Value.Samples))
                .OrderByDescending(s => s.Count)
                .ToList();
        }
    }

    /// <summary>Merge another log into this one. Sample caps are re-applied.</summary>
    public void Merge(DropLog other)
    {
        ArgumentNullException.ThrowIfNull(other);
        // Merging a log into itself throws, because Record writes to the dictionary while it is
        // being enumerated. Otherwise, replaying the samples through Record re-applies this log's
        // cap.
        foreach (DropSiteStats s in other.Sites)
        {
            foreach (string sample in s.Samples)
                Record(s.Site, sample);

            // Add the count beyond retained samples (cap may have truncated).
            int over = s.Count - s.Samples.Count;
            if (over > 0)
                _bySite[s.Site].Count += over;
        }
    }

    private sealed class Bucket
    {
        public int Count;
        public List<string> Samples { get; } = [];
    }
}

/// <summary>One site's contribution to a parse's drop breakdown.</summary>
public sealed record DropSiteStats(
    string Site,
    int Count,
    IReadOnlyList<string> Samples);
