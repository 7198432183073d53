namespace AlnoVio.Indexing;

/// <summary>
/// One sorted, immutable layer of the index: a sorted key array, the entries that go with it,
/// and a Bloom filter over the keys. Runs are written once and never modified.
/// </summary>
public sealed class LsmRun : ILsmRun
{
    private readonly byte[][] _keys;
    private readonly PathIndexEntry[] _entries;

    private LsmRun(byte[][] keys, PathIndexEntry[] entries, BloomFilter filter, int level, long sequence)
    {
        _keys = keys;
        _entries = entries;
        Filter = filter;
        Level = level;
        Sequence = sequence;
    }

    /// <summary>The level the flush placed it in.</summary>
    public int Level { get; }

    /// <summary>The order in which this run was flushed; increases with every memtable.</summary>
    public long Sequence { get; }

    /// <summary>The membership filter, checked before touching the entries.</summary>
    public BloomFilter Filter { get; }

    /// <summary>The number of entries, tombstones included.</summary>
    public int Count => _keys.Length;

    /// <summary>The smallest key in the run.</summary>
    public ReadOnlySpan<byte> FirstKey => _keys.Length == 0 ? ReadOnlySpan<byte>.Empty : _keys[0];

    /// <summary>The largest key in the run.</summary>
    public ReadOnlySpan<byte> LastKey => _keys.Length == 0 ? ReadOnlySpan<byte>.Empty : _keys[^1];

    /// <summary>The on-pages footprint, used to size levels.</summary>
    public long SizeInBytes { get; private init; }

    /// <summary>
    /// Builds a run from entries already sorted by key. The order is trusted rather than checked.
    /// Each entry occupies the encoded key, a one-byte deletion flag, and eight bytes of
    /// <see cref="PathIndexEntry"/>, so the footprint is computed once here.
    /// </summary>
    public static LsmRun Create(IReadOnlyList<KeyValuePair<byte[], PathIndexEntry>> sortedEntries, int level, long sequence)
    {
        ArgumentNullException.ThrowIfNull(sortedEntries);

        var keys = new byte[sortedEntries.Count][];
        var entries = new PathIndexEntry[sortedEntries.Count];
        long size = 0;

        // BinarySearch relies on this order being ascending. With duplicate keys, a lookup may
        // land on any one of them.
        for (var i = 0; i < sortedEntries.Count; i++)
        {
            keys[i] = sortedEntries[i].Key;
            entries[i] = sortedEntries[i].Value;
            // The 9 is one deletion-flag byte plus the eight-byte entry, so a 20-byte key adds 29
            // bytes.
            size += keys[i].Length + 9;   // key + deletion flag + packed entry
        }

        return new LsmRun(keys, entries, BloomFilter.Build(keys), level, sequence) { SizeInBytes = size };
    }

    /// <summary>
    /// Point lookup. The filter rejects most absent keys; the binary search over the key array is
    /// the only work that touches the entries themselves.
    /// </summary>
    public bool TryGet(ReadOnlySpan<byte> key, out PathIndexEntry entry)
    {
        entry = default;

        if (!Filter.MightContain(key)) return false;

        var i = BinarySearch(key);
        // A filter false positive ends here as a miss, with entry left at default.
        if (i < 0) return false;

        entry = _entries[i];
        return true;
    }

    /// <summary>Entries in ⟨[from, to)⟩, located on the lower side with a single binary search.</summary>
    public IEnumerable<(byte[] Key, PathIndexEntry Entry)> Scan(byte[] from, byte[] to)
    {
        var i = BinarySearch(from);
        // A miss is complemented into the insertion point, the first key not below from, so from
        // is inclusive whether or not it is present.
        if (i < 0) i = ~i;

        for (; i < _keys.Length; i++)
        {
            // An empty or null to leaves the scan unbounded above. Otherwise the first key at or
            // past to ends it, which makes to exclusive.
            if (to is { Length: > 0 } && _keys[i].AsSpan().SequenceCompareTo(to) >= 0) yield break;
            yield return (_keys[i], _entries[i]);
        }
    }

    /// <summary>Every entry in key order.</summary>
    public IEnumerable<(byte[] Key, PathIndexEntry Entry)> ScanAll()
    {
        for (var i = 0; i < _keys.Length; i++) yield return (_keys[i], _entries[i]);
    }

    /// <summary>Whether this run and <paramref name="other"/> cover an overlapping key range.</summary>
    public bool Overlaps(ILsmRun other)
    {
        ArgumentNullException.ThrowIfNull(other);
        // An empty run reports empty first and last keys, which compare as the smallest possible
        // key, so empty runs are excluded explicitly and never overlap.
        if (Count == 0 || other.Count == 0) return false;
        // Both ranges are inclusive, so runs that share only a boundary key still overlap.
        return FirstKey.SequenceCompareTo(other.LastKey) <= 0
            && other.FirstKey.SequenceCompareTo(LastKey) <= 0;
    }

    /// <summary>⟨>= 0⟩ is an exact match; ⟨~insertion point⟩ (negative) is not present.</summary>
    private int BinarySearch(ReadOnlySpan<byte> key)
    {
        var lo = 0;
        var hi = _keys.Length - 1;
        while (lo <= hi)
        {
            var mid = (lo + hi) >> 1;
            var cmp = _keys[mid].AsSpan().SequenceCompareTo(key);
            if (cmp == 0) return mid;
            if (cmp < 0) lo = mid + 1;
            else hi = mid - 1;
        }
        // This is negative for every lo of 0 or more: an insertion point before the first key
        // yields ~0, which is -1.
        return ~lo;
    }
}
