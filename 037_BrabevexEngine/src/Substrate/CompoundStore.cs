namespace Brabevex.Engine.Substrate;

/// <summary>
/// Index of compounds (multi-word names such as "New York"), keyed both by vocab surface id and
/// by the lowercased, single-spaced display. <see cref="FindIn"/> locates them inside a word
/// sequence. Entries keep insertion order.
/// </summary>
public sealed class CompoundStore
{
    private readonly List<CompoundEntry> _entries = new();
    private readonly Dictionary<uint, int> _bySurfaceId = new();
    private readonly Dictionary<string, uint> _byKey = new(StringComparer.Ordinal);
    private int _maxWords;

    public int Count => _entries.Count;

    public IEnumerable<CompoundEntry> All => _entries;

    /// <summary>
    /// Add a compound. An entry for a surface id already held replaces it in place; the first
    /// entry stored for a lowercased key keeps that key.
    /// </summary>
    public void Add(CompoundEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        if (_bySurfaceId.TryGetValue(entry.SurfaceId, out var index))
            _entries[index] = entry;
        else
        {
            _bySurfaceId[entry.SurfaceId] = _entries.Count;
            _entries.Add(entry);
        }
        var words = Words(entry.Display);
        if (words.Length == 0) return;
        _byKey.TryAdd(string.Join(' ', words), entry.SurfaceId);
        _maxWords = Math.Max(_maxWords, words.Length);
    }

    /// <summary>Surface id of the compound whose lowercased display is <paramref name="lower"/>.</summary>
    public uint? TryLookup(string lower)
    {
        ArgumentNullException.ThrowIfNull(lower);
        return _byKey.TryGetValue(string.Join(' ', Words(lower)), out var id) ? id : null;
    }

    /// <summary>The compound interned under <paramref name="surfaceId"/>, or null.</summary>
    public CompoundEntry? Get(uint surfaceId) =>
        _bySurfaceId.TryGetValue(surfaceId, out var index) ? _entries[index] : null;

    /// <summary>
    /// Compounds inside <paramref name="words"/> (case-insensitive): at each position the longest
    /// compound starting there wins, and scanning resumes after it, so the spans come sorted by
    /// start and never overlap.
    /// </summary>
    public IReadOnlyList<(int Start, int Length, uint SurfaceId)> FindIn(IReadOnlyList<string> words)
    {
        ArgumentNullException.ThrowIfNull(words);
        var found = new List<(int Start, int Length, uint SurfaceId)>();
        if (_byKey.Count == 0) return found;
        int i = 0;
        while (i < words.Count)
        {
            int matched = 0;
            uint id = 0;
            for (int len = Math.Min(_maxWords, words.Count - i); len >= 1; len--)
            {
                var key = string.Join(' ', Enumerable.Range(i, len).Select(k => words[k].ToLowerInvariant()));
                if (_byKey.TryGetValue(key, out id)) { matched = len; break; }
            }
            if (matched > 0)
            {
                found.Add((i, matched, id));
                i += matched;
            }
            else i++;
        }
        return found;
    }

    private static string[] Words(string text) =>
        text.ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);
}
