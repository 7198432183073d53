using System.Buffers;
using System.Buffers.Binary;

using AlnoVio.Buffers;
using AlnoVio.Primitives;
using AlnoVio.Recovery;
using AlnoVio.Records;
using AlnoVio.Values;

namespace AlnoVio.Indexing;

/// <summary>
/// An index over one or more member paths, backed by a B-tree.
/// Entries are the order-preserving encoding of the keys followed by the row's rid, so the tree
/// orders by key and distinguishes equal keys by row.
/// </summary>
public sealed class PathIndex
{
    /// <summary>The rid suffix every entry of this index ends with.</summary>
    private const int RidBytes = 8;

    private const int InlineEntryBytes = 128;

    private readonly BTree _tree;
    /// <summary>
    /// These scratch arrays are kept between InsertSorted calls and only ever grow, so two
    /// InsertSorted calls running at once on one instance would write the same arrays.
    /// </summary>
    private byte[][] _sortEntries = null!;
    private int[] _sortEntryLengths = null!;
    private int[] _sortOrder = null!;
    private PageId[] _sortHints = null!;
    private byte[] _sortRentedBits = null!;
    private ReorderedArray<byte[]> _sortedKeysView = null!;
    private ReorderedArray<int> _sortedLengthsView = null!;

    public PathIndex(
        BTree tree,
        IReadOnlyList<PathId> paths,
        IReadOnlyList<SortDirection>? directions = null,
        bool isUnique = false,
        IReadOnlyList<PathId>? coveringPaths = null)
    {
        ArgumentNullException.ThrowIfNull(tree);
        ArgumentNullException.ThrowIfNull(paths);
        if (paths.Count == 0)
        {
            throw new ArgumentException("an index keys on at least one path", nameof(paths));
        }
        // Each path needs exactly one direction when directions are given.
        if (directions is not null && directions.Count != paths.Count)
        {
            throw new ArgumentException($"{paths.Count} path(s) but {directions.Count} direction(s)", nameof(directions));
        }

        _tree = tree;
        Paths = paths;
        Directions = directions;
        IsUnique = isUnique;
        // An empty covering list is stored as null, so null is the only way this index says it has
        // no covering paths.
        CoveringPaths = coveringPaths is { Count: > 0 } ? coveringPaths : null;
    }

    /// <summary>The paths the index keys on, most significant first.</summary>
    public IReadOnlyList<PathId> Paths { get; }

    /// <summary>The direction of each of those paths, in the same order; null keeps the index ascending throughout.</summary>
    public IReadOnlyList<SortDirection>? Directions { get; }

    /// <summary>Whether the index rejects a second row for an equal key.</summary>
    public bool IsUnique { get; }

    /// <summary>The paths whose values are stored with each key, in order, or null when the index is just
    /// a path index.</summary>
    public IReadOnlyList<PathId>? CoveringPaths { get; }

    /// <summary>The page the index's tree is rooted at.</summary>
    public PageId RootPageId => _tree.RootPageId;

    /// <summary>The tree the index's entries are stored in.</summary>
    public BTree Tree => _tree;

    /// <summary>Generates a new empty index for entries ordered by <paramref name="paths"/>, in <paramref name="directions"/>.</summary>
    public static PathIndex Create(
        BufferPool pool,
        PageMutator mutator,
        IPageAllocator allocator,
        ObjectId objectId,
        IReadOnlyList<PathId> paths,
        IReadOnlyList<SortDirection>? directions = null,
        bool isUnique = false,
        Xid writer = default,
        IReadOnlyList<PathId>? coveringPaths = null)
        => new(BTree.Create(pool, mutator, allocator, objectId, writer), paths, directions, isUnique, coveringPaths);

    /// <summary>The key a set of (path, value) members of one row produces - the values in the index's path order, Undefined where the row has no such value.</summary>
    public ElvitiaValue[] KeyOf(IReadOnlyList<KeyValuePair<PathId, ElvitiaValue>> members)
    {
        ElvitiaValue[] key = new ElvitiaValue[Paths.Count];
        FillKey(members, key);
        return key;
    }

    /// <summary>Writes a (path, value) member list as the index's key, reusing the caller's buffer.</summary>
    public void FillKey(IReadOnlyList<KeyValuePair<PathId, ElvitiaValue>> members, Span<ElvitiaValue> destination)
    {
        ArgumentNullException.ThrowIfNull(members);
        // A longer destination is allowed, and slots past Paths.Count are left untouched.
        if (destination.Length < Paths.Count)
        {
            throw new ArgumentException(
                $"destination holds {destination.Length} value(s) but the index keys on {Paths.Count}", nameof(destination));
        }

        for (int p = 0; p < Paths.Count; p++)
        {
            // A path missing from members stays Undefined. If a path appears more than once, the
            // first member wins.
            destination[p] = ElvitiaValue.Undefined;
            for (int m = 0; m < members.Count; m++)
            {
                var member = members[m];
                if (member.Key != Paths[p])
                {
                    continue;
                }

                destination[p] = member.Value;
                break;
            }
        }
    }

    /// <summary>
    /// Writes the covering paths' values from a (path, value) member list, Undefined where the list has
    /// no such path; does nothing when the index has no covering paths.
    /// </summary>
    public void FillCovering(
        IReadOnlyList<KeyValuePair<PathId, ElvitiaValue>> members,
        Span<ElvitiaValue> destination)
    {
        IReadOnlyList<PathId>? paths = CoveringPaths;
        if (paths is null)
        {
            return;
        }

        ArgumentNullException.ThrowIfNull(members);
        if (destination.Length < paths.Count)
        {
            throw new ArgumentException(
                $"destination holds {destination.Length} value(s) but covering needs {paths.Count}", nameof(destination));
        }

        for (int p = 0; p < paths.Count; p++)
        {
            destination[p] = ElvitiaValue.Undefined;
            for (int m = 0; m < members.Count; m++)
            {
                if (members[m].Key != paths[p])
                {
                    continue;
                }

                destination[p] = members[m].Value;
                break;
            }
        }
    }

    /// <summary>
    /// The covering paths' values as a row stores them.
    /// </summary>
    public ElvitiaValue[] CoveringOfRecord(ReadOnlySpan<byte> record, RecordSchema schema)
        => CoveringOfRecord(record, schema, default);

    /// <summary>The covering paths' values from <paramref name="record"/>, resolving overflow or blocked
    /// row ids through the caller's explicit cold-region view.</summary>
    public ElvitiaValue[] CoveringOfRecord(
        ReadOnlySpan<byte> record,
        RecordSchema schema,
        ReadOnlySpan<byte> resolvedPayload)
    {
        IReadOnlyList<PathId>? paths = CoveringPaths;
        // An index without covering paths yields an empty array, not null.
        return paths is null ? [] : ValuesOf(paths, record, schema, resolvedPayload);
    }

    /// <summary>The key a row holds at the index's paths, as its rows store them.</summary>
    public ElvitiaValue[] KeyOfRecord(ReadOnlySpan<byte> record, RecordSchema schema)
        => KeyOfRecord(record, schema, default);

    /// <summary>The key a row holds at the index's paths, resolving overflow or blocked row ids through
    /// the caller's explicit cold-region view.</summary>
    public ElvitiaValue[] KeyOfRecord(
        ReadOnlySpan<byte> record,
        RecordSchema schema,
        ReadOnlySpan<byte> resolvedPayload) => ValuesOf(Paths, record, schema, resolvedPayload);

    private static ElvitiaValue[] ValuesOf(
        IReadOnlyList<PathId> paths, ReadOnlySpan<byte> record, RecordSchema schema,
        ReadOnlySpan<byte> resolvedPayload)
    {
        ArgumentNullException.ThrowIfNull(schema);
        var values = new ElvitiaValue[paths.Count];
        for (int p = 0; p < paths.Count; p++)
        {
            // An empty resolvedPayload means the plain accessor is used. Any non-empty view goes
            // through the resolved lookup.
            values[p] = resolvedPayload.IsEmpty
                ? RecordAccessor.TryGetValue(record, schema, paths[p], out ElvitiaValue value)
                    ? value : ElvitiaValue.Undefined
                : RecordAccessor.TryGetResolvedValue(record, schema, paths[p], resolvedPayload, out ElvitiaValue cold)
                    ? cold : ElvitiaValue.Undefined;
        }

        return values;
    }

    /// <summary>Enters <paramref name="key"/> for the row with <paramref name="rid"/>; false when the
    /// index is unique and a different row already holds an equal key.</summary>
    public bool Insert(
        IReadOnlyList<ElvitiaValue> key,
        Rid rid,
        Xid writer = default,
        ReadOnlySpan<ElvitiaValue> covering = default,
        PageId leafHint = default,
        ReadOnlySpan<byte> valuePrefix = default)
    {
        // The payload is empty when the index has no covering paths, so covering values passed to
        // such an index are dropped.
        byte[] coveringPayload = CoveringPayload(covering);

        // When a value prefix is given, it is used instead of key, which is then ignored.
        if (!valuePrefix.IsEmpty)
        {
            // A prefix plus the 8-byte rid of up to 128 bytes is built on the stack. For example,
            // a 120-byte prefix fits, but a 121-byte one goes to the heap.
            if (valuePrefix.Length + RidBytes <= InlineEntryBytes)
            {
                Span<byte> inlineEntry = stackalloc byte[InlineEntryBytes];
                int written = KeyEncoder.WriteEntryFromPrefix(valuePrefix, rid, inlineEntry);
                return _tree.Insert(inlineEntry[..written], coveringPayload, writer, leafHint);
            }

            return _tree.Insert(
                KeyEncoder.EncodeEntryFromPrefix(valuePrefix, rid), coveringPayload, writer, leafHint);
        }

        using KeyEncoder.RentedEntry entry = KeyEncoder.RentEntry(key, rid, Directions);
        return _tree.Insert(entry.Span, coveringPayload, writer, leafHint);
    }

    /// <summary>Sorts a batch of index entries and their row ids and stores them in one tree traversal.</summary>
    public void InsertSorted(
        IReadOnlyList<ElvitiaValue[]> keys,
        IReadOnlyList<Rid> rids,
        Xid writer = default,
        IReadOnlyList<ElvitiaValue[]>? coverings = null,
        IReadOnlyList<PageId>? leafHints = null,
        bool pageImageBulk = false,
        IReadOnlyList<byte[]>? valuePrefixes = null,
        IReadOnlyList<int>? valuePrefixLengths = null)
    {
        ArgumentNullException.ThrowIfNull(keys);
        ArgumentNullException.ThrowIfNull(rids);
        if (keys.Count != rids.Count)
        {
            throw new ArgumentException($"{keys.Count} key(s) and {rids.Count} rid(s)", nameof(rids));
        }
        if (coverings is not null && coverings.Count != keys.Count)
        {
            throw new ArgumentException($"{keys.Count} key(s) and {coverings.Count} covering row(s)", nameof(coverings));
        }
        if (leafHints is not null && leafHints.Count != keys.Count)
        {
            throw new ArgumentException($"{keys.Count} key(s) and {leafHints.Count} leaf hint(s)", nameof(leafHints));
        }
        if (valuePrefixes is not null && valuePrefixes.Count != keys.Count)
        {
            throw new ArgumentException($"{keys.Count} key(s) and {valuePrefixes.Count} value prefix(es)", nameof(valuePrefixes));
        }
        if (valuePrefixLengths is not null)
        {
            if (valuePrefixes is null)
            {
                throw new ArgumentException("valuePrefixLengths requires valuePrefixes", nameof(valuePrefixLengths));
            }
            if (valuePrefixLengths.Count != keys.Count)
            {
                throw new ArgumentException(
                    $"{keys.Count} key(s) and {valuePrefixLengths.Count} prefix length(s)", nameof(valuePrefixLengths));
            }
        }

        // An empty batch writes nothing.
        if (keys.Count == 0)
        {
            return;
        }

        if (keys.Count == 1)
        {
            // A single entry has nothing to sort against, so it takes the single insert.
            ReadOnlySpan<byte> prefix = default;
            if (valuePrefixes is not null)
            {
                byte[] prefixBytes = valuePrefixes[0];
                // A separate length lets callers pass pooled arrays longer than their prefix. A
                // length of 0 means the entry is encoded from the key.
                int prefixLength = valuePrefixLengths is null ? prefixBytes.Length : valuePrefixLengths[0];
                if (prefixLength > 0)
                {
                    prefix = prefixBytes.AsSpan(0, prefixLength);
                }
            }

            Insert(keys[0], rids[0], writer, coverings is null ? default : coverings[0],
                leafHints is null ? default : leafHints[0], prefix);
            return;
        }

        int n = keys.Count;
        byte[][] entries = RentSortEntries(n);
        int[] entryLengths = RentSortEntryLengths(n);
        int[] order = RentSortOrder(n);
        byte[] bulkBits = RentSortRentedBits(n);
        // The reused bit array can be longer than this batch needs, so only the first (n + 7) / 8
        // bytes are cleared. Without this, stale bits from an earlier batch would mark slots as
        // pooled.
        Array.Clear(bulkBits, 0, (n + 7) / 8);
        try
        {
            // Sort the rid-suffixed entry keys: that orders the batch by key and then by rid.
            for (int i = 0; i < n; i++)
            {
                order[i] = i;
                ReadOnlySpan<byte> prefix = default;
                if (valuePrefixes is not null)
                {
                    byte[] prefixBytes = valuePrefixes[i];
                    int prefixLength = valuePrefixLengths is null ? prefixBytes.Length : valuePrefixLengths[i];
                    if (prefixLength > 0)
                    {
                        prefix = prefixBytes.AsSpan(0, prefixLength);
                    }
                }

                if (!prefix.IsEmpty)
                {
                    // Big-endian PageId and slot make equal encoded prefixes order as their source
                    // rids do; the entry is written into a rented buffer.
                    int entryLength = prefix.Length + RidBytes;
                    byte[] rented = ArrayPool<byte>.Shared.Rent(entryLength);
                    // The bit marks this slot's buffer as taken from ArrayPool, so the finally
                    // block returns it. Entries from EntryKey are plain allocations and must not
                    // be returned to the pool.
                    bulkBits[i / 8] |= unchecked((byte)(1 << (i % 8)));
                    // The pooled buffer can be longer than the entry, so the real length is kept.
                    // The comparer and the tree read only that many bytes.
                    entryLengths[i] = KeyEncoder.WriteEntryFromPrefix(prefix, rids[i], rented);
                    entries[i] = rented;
                }
                else
                {
                    byte[] entry = EntryKey(keys[i], rids[i]);
                    entries[i] = entry;
                    entryLengths[i] = entry.Length;
                }
            }

            Span<int> sortedOrder = order.AsSpan(0, n);
            var orderByEntry = new EntryOrderComparer(entries, entryLengths);
            // This sorts order in place. Afterwards order[i] is the batch index of the i-th
            // smallest entry, which the hint, covering and view steps below all rely on.
            sortedOrder.Sort(orderByEntry);

            IReadOnlyList<PageId>? sortedHints = null;
            if (leafHints is not null)
            {
                PageId[] permutedHints = RentSortHints(n);
                for (int i = 0; i < n; i++)
                {
                    permutedHints[i] = leafHints[order[i]];
                }

                // The reused hint array can be longer than n, so it is wrapped to report Count n.
                // For example, n = 5 over an 8-slot array gives a list of 5.
                sortedHints = permutedHints.Length == n
                    ? permutedHints
                    : new ArrayPrefixPageIds(permutedHints, n);
            }

            byte[][]? sortedCoverings = null;
            if (coverings is not null)
            {
                sortedCoverings = new byte[n][];
                for (int i = 0; i < n; i++)
                {
                    // The coverings are encoded in sorted order into a new array on each call;
                    // this array is not reused.
                    sortedCoverings[i] = CoveringPayload(coverings[order[i]]);
                }
            }

            // Hand the sorted entries to the tree as two array-plus-permutation views - no per-batch copy
            // of the entry bytes; the drain runs here before the rents are returned.
            ReorderedArray<byte[]> sortedKeys = _sortedKeysView ??= new ReorderedArray<byte[]>();
            sortedKeys.Reset(entries, order, n);
            ReorderedArray<int> sortedLengths = _sortedLengthsView ??= new ReorderedArray<int>();
            sortedLengths.Reset(entryLengths, order, n);
            _tree.InsertMany(
                sortedKeys,
                sortedCoverings,
                writer,
                sortedHints,
                pageImageBulk,
                sortedLengths);
        }
        finally
        {
            // Every used slot is nulled, so the reused array holds no references to returned
            // buffers and each call starts from nulls. The null check covers a slot whose bit is
            // set but whose buffer was never stored.
            for (int i = 0; i < n; i++)
            {
                bool rented = (bulkBits[i / 8] & (1 << (i % 8))) != 0;
                byte[]? entry = entries[i];
                if (rented && entry is not null)
                {
                    ArrayPool<byte>.Shared.Return(entry);
                }

                entries[i] = null!;
            }
        }
    }

    private byte[][] RentSortEntries(int n)
    {
        if (_sortEntries is not null && _sortEntries.Length >= n)
        {
            return _sortEntries;
        }

        return _sortEntries = new byte[n][];
    }

    private int[] RentSortEntryLengths(int n)
    {
        if (_sortEntryLengths is not null && _sortEntryLengths.Length >= n)
        {
            return _sortEntryLengths;
        }

        return _sortEntryLengths = new int[n];
    }

    private int[] RentSortOrder(int n)
    {
        if (_sortOrder is not null && _sortOrder.Length >= n)
        {
            return _sortOrder;
        }

        return _sortOrder = new int[n];
    }

    private PageId[] RentSortHints(int n)
    {
        if (_sortHints is not null && _sortHints.Length >= n)
        {
            return _sortHints;
        }

        return _sortHints = new PageId[n];
    }

    private byte[] RentSortRentedBits(int n)
    {
        int byteCount = (n + 7) / 8;
        if (_sortRentedBits is not null && _sortRentedBits.Length >= byteCount)
        {
            return _sortRentedBits;
        }

        return _sortRentedBits = new byte[byteCount];
    }

    private byte[] CoveringPayload(ReadOnlySpan<ElvitiaValue> covering)
        => CoveringPaths is null || covering.IsEmpty
            ? Empty
            : CoveringCodec.Encode(covering);

    private readonly struct EntryOrderComparer(byte[][] entries, int[] lengths) : IComparer<int>
    {
        /// <summary>
        /// Comparison is ordinal over the recorded lengths only, so trailing bytes in pooled
        /// buffers never affect order.
        /// </summary>
        public int Compare(int x, int y)
            => entries[x].AsSpan(0, lengths[x]).SequenceCompareTo(entries[y].AsSpan(0, lengths[y]));
    }

    private sealed class ArrayPrefixPageIds(PageId[] items, int count) : IReadOnlyList<PageId>
    {
        public PageId this[int index] => items[index];

        public int Count => count;

        public IEnumerator<PageId> GetEnumerator()
        {
            for (int i = 0; i < count; i++)
            {
                yield return items[i];
            }
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>
    /// A view where index i reads items[order[i]], so the tree sees sorted data without copying it.
    /// Reset repoints it for each batch.
    /// </summary>
    private sealed class ReorderedArray<T> : IReadOnlyList<T>
    {
        private T[] _items = Array.Empty<T>();
        private int[] _order = Array.Empty<int>();
        private int _count;

        public void Reset(T[] items, int[] order, int count)
        {
            _items = items;
            _order = order;
            _count = count;
        }

        public T this[int index] => _items[_order[index]];

        public int Count => _count;

        public IEnumerator<T> GetEnumerator()
        {
            for (int i = 0; i < _count; i++)
            {
                yield return _items[_order[i]];
            }
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>
    /// Run-length collector for Visit: compares each entry's key, less its rid suffix, with the previous
    /// entry's and counts runs of equal leading Int64 values. Fails when a key does not start with an Int64.
    /// </summary>
    private struct Int64GroupRunCollector : IEntryVisitor
    {
        public long[] RunKeys;
        public int[] RunLengths;
        public int RunCount;
        public byte[] PrevKey;
        public int PrevKeyLen;
        public bool HasPrev;
        public long Total;
        public bool Failed;

        public bool Visit(ReadOnlySpan<byte> key, ReadOnlySpan<byte> value)
        {
            // Keys no longer than the rid suffix are skipped and not counted. After a failure,
            // returning false stops the visit.
            if (Failed || key.Length <= RidBytes)
            {
                return !Failed;
            }

            ReadOnlySpan<byte> leading = key[..^RidBytes];
            Total++;
            // A run is extended whenever the whole key, less its rid, matches the previous one.
            // Any difference in later paths starts a new run, so a multi-path index can produce
            // consecutive runs with the same run key.
            if (HasPrev && leading.SequenceEqual(PrevKey.AsSpan(0, PrevKeyLen)))
            {
                RunLengths[RunCount - 1]++;
                return true;
            }

            // Decoding happens only at the start of a run. A later key that does not start with an
            // Int64 therefore fails only if it differs from the key before it.
            if (!KeyEncoder.TryDecodeLeadingInt64(leading, out long leadingKey, out _))
            {
                Failed = true;
                return false;
            }

            if (RunCount == RunKeys.Length)
            {
                int grown = RunKeys.Length * 2;
                Array.Resize(ref RunKeys, grown);
                Array.Resize(ref RunLengths, grown);
            }

            if (PrevKey.Length < leading.Length)
            {
                PrevKey = new byte[Math.Max(leading.Length, 32)];
            }

            leading.CopyTo(PrevKey);
            PrevKeyLen = leading.Length;
            HasPrev = true;
            RunKeys[RunCount] = leadingKey;
            RunLengths[RunCount] = 1;
            RunCount++;
            return true;
        }
    }

    /// <summary>
    /// Collects every entry's row id, growing its own array.
    /// </summary>
    private struct GrowingRidCollector : IEntryVisitor
    {
        public Rid[] Rids;
        public int Count;

        public bool Visit(ReadOnlySpan<byte> key, ReadOnlySpan<byte> value)
        {
            if (key.Length <= RidBytes)
            {
                return true;
            }

            if (Count == Rids.Length)
            {
                Array.Resize(ref Rids, Rids.Length * 2);
            }

            Rids[Count++] = RidOf(key, key.Length - RidBytes);
            return true;
        }
    }

    private struct BoundedRidCollector : IEntryVisitor
    {
        public byte[] Prefix;
        public Rid[] Rids;
        public int Room, Count;
        public bool Overflowed;

        public bool Visit(ReadOnlySpan<byte> key, ReadOnlySpan<byte> value)
        {
            // An empty Prefix disables filtering because the visit is already bounded. A non-empty
            // Prefix is set only for open-ended visits.
            if (Prefix.Length != 0
                && (key.Length < Prefix.Length + RidBytes
                    || !key[..Prefix.Length].SequenceEqual(Prefix)))
            {
                return true;
            }

            // Room is the caller's span length. Reaching it sets Overflowed and stops the visit,
            // which the caller reports as -1.
            if (Count == Room)
            {
                Overflowed = true;
                return false;
            }

            Rids[Count++] = RidOf(key, key.Length - RidBytes);
            return true;
        }
    }

    private struct CoveringArrayCollector : IEntryVisitor
    {
        public byte[] Prefix;
        public Rid[] Rids;
        public byte[][] Coverings;
        public int Count;

        public CoveringArrayCollector()
        {
            Prefix = Array.Empty<byte>();
            Rids = new Rid[16];
            Coverings = new byte[16][];
            Count = 0;
        }

        public bool Visit(ReadOnlySpan<byte> key, ReadOnlySpan<byte> value)
        {
            if (key.Length < Prefix.Length + RidBytes
                || !key[..Prefix.Length].SequenceEqual(Prefix))
            {
                return true;
            }

            if (Count == Rids.Length)
            {
                int capacity = Rids.Length * 2;
                Array.Resize(ref Rids, capacity);
                Array.Resize(ref Coverings, capacity);
            }

            Rids[Count] = RidOf(key, key.Length - RidBytes);
            // The value span is copied because the collector keeps the payload after Visit
            // returns. Empty values share one array.
            Coverings[Count] = value.IsEmpty ? Empty : value.ToArray();
            Count++;
            return true;
        }
    }

    private struct RidCollector : IEntryVisitor
    {
        public const int Capacity = 8;
        public byte[] Prefix;
        public int Room, Count;
        public bool Overflowed;
        public RidBuffer Rids;

        public bool Visit(ReadOnlySpan<byte> key, ReadOnlySpan<byte> value)
        {
            if (Prefix.Length != 0
                && (key.Length < Prefix.Length + RidBytes
                    || !key[..Prefix.Length].SequenceEqual(Prefix)))
            {
                return true;
            }

            // Capacity must equal the InlineArray length of RidBuffer. Room is at most 8 here
            // anyway, since this collector is used only for destinations of eight or fewer.
            if (Count == Room || Count == Capacity)
            {
                Overflowed = true;
                return false;
            }

            Rids[Count++] = RidOf(key, key.Length - RidBytes);
            return true;
        }
    }

    /// <summary>
    /// The length 8 must match RidCollector.Capacity.
    /// </summary>
    [System.Runtime.CompilerServices.InlineArray(8)]
    private struct RidBuffer
    {
        private Rid _first;
    }

    /// <summary>Removes the row's entry; false if it was absent.</summary>
    public bool Delete(IReadOnlyList<ElvitiaValue> key, Rid rid, Xid writer = default)
        => _tree.Delete(EntryKey(key, rid), writer);

    /// <summary>
    /// The rows whose keys could equal <paramref name="key"/> (a prefix of the index's paths). Keys that
    /// merely sort between two candidates are not yielded - it is a prefix scan, not a range match.
    /// </summary>
    public IEnumerable<Rid> Candidates(IReadOnlyList<ElvitiaValue> key)
    {
        ArgumentNullException.ThrowIfNull(key);

        // A key can be no longer than the index's paths, whose directions apply in order
        if (Directions is { Count: var directionCount } && key.Count > directionCount)
        {
            throw new ArgumentException($"{key.Count} value(s) for an index over {directionCount} path(s)", nameof(key));
        }

        // Only the directions of the paths the key supplies are passed, one per value.
        byte[] prefix = KeyEncoder.EncodeComposite(key, Directions is null
            ? null
            : [.. Directions.Take(key.Count)]);
        foreach ((byte[] entryKey, _) in _tree.Scan(prefix, UpperBound(prefix)))
        {
            // The prefix is checked again because an open-ended scan, used when the prefix has no
            // upper bound, also reaches keys that sort after the prefix.
            if (entryKey.Length >= prefix.Length + RidBytes
                && entryKey.AsSpan(0, prefix.Length).SequenceEqual(prefix))
            {
                yield return RidOf(entryKey, entryKey.Length - RidBytes);
            }
        }
    }

    /// <summary>The rows whose keys fall within the bounds - the leading path's value must lie in range;
    /// further paths and the rid are unconstrained. Null bounds are open. <paramref name="reversed"/>
    /// walks the rows from the high end down, for a descending paging cursor.</summary>
    public IEnumerable<Rid> CandidatesInRange(
        ElvitiaValue? low, bool lowInclusive, ElvitiaValue? high, bool highInclusive, bool reversed = false)
    {
        // Bounds are in the path's declared direction, which a descending index stores reversed,
        // so they swap before encoding
        if (Directions is { Count: >= 1 } directions && directions[0] == SortDirection.Descending)
        {
            (low, high, lowInclusive, highInclusive) = (high, low, highInclusive, lowInclusive);
        }

        byte[]? from = null, to = null;
        if (low.HasValue)
        {
            byte[] start = KeyEncoder.EncodeComposite([low.Value], Directions);
            // An exclusive low bound starts past every entry whose leading value encodes equal to
            // low, whatever its later paths and rid.
            from = lowInclusive ? start : UpperBound(start);
        }

        if (high.HasValue)
        {
            byte[] end = KeyEncoder.EncodeComposite([high.Value], Directions);
            // An inclusive high bound ends past every entry that starts with high's encoding. An
            // exclusive one stops before the first such entry.
            to = highInclusive ? UpperBound(end) : end;
        }

        IEnumerable<(byte[] Key, byte[] Value)> entries = reversed
            ? _tree.ScanBackward(from, to)
            : _tree.Scan(from, to);
        foreach ((byte[] entryKey, _) in entries)
        {
            if (entryKey.Length <= RidBytes)
            {
                continue;
            }

            yield return RidOf(entryKey, entryKey.Length - RidBytes);
        }
    }

    /// <summary>Every entry's key and row id, in index order.</summary>
    public IEnumerable<(byte[] Key, Rid Rid)> Entries()
    {
        foreach ((byte[] entryKey, _) in _tree.Scan())
        {
            // An entry of exactly 8 bytes yields an empty key here, while the other readers skip
            // such entries.
            if (entryKey.Length >= RidBytes)
            {
                yield return (entryKey[..^RidBytes], RidOf(entryKey, entryKey.Length - RidBytes));
            }
        }
    }

    /// <summary>
    /// The entries whose leading path value falls within the bounds, with their covering values -
    /// <see cref="CandidatesInRange"/> for an index that also stores covering values.
    /// </summary>
    public IEnumerable<(byte[] Key, Rid Rid, byte[] Covering)> EntriesInRange(
        ElvitiaValue? low, bool lowInclusive, ElvitiaValue? high, bool highInclusive, bool reversed = false)
    {
        EncodeRangeBounds(low, lowInclusive, high, highInclusive, out byte[]? from, out byte[]? to);
        IEnumerable<(byte[] Key, byte[] Value)> entries = reversed
            ? _tree.ScanBackward(from, to)
            : _tree.Scan(from, to);
        foreach ((byte[] entryKey, byte[] value) in entries)
        {
            if (entryKey.Length > RidBytes)
            {
                yield return (entryKey[..^RidBytes], RidOf(entryKey, entryKey.Length - RidBytes),
                    value.Length == 0 ? Empty : value);
            }
        }
    }

    /// <summary>
    /// Collects the runs of equal leading Int64 values over the whole index - the run keys, their lengths,
    /// the run count and the entry total - from the leaf entries' own keys, decoding each run key once.
    /// False when an entry's key does not start with an Int64.
    /// </summary>
    public bool TryCollectInt64GroupRuns(
        out long[] runKeys, out int[] runLengths, out int runCount, out long total)
    {
        // Leaf-span collection through Visit; the run arrays start at 256 and double as needed.
        var collector = new Int64GroupRunCollector
        {
            RunKeys = new long[256],
            RunLengths = new int[256],
            RunCount = 0,
            PrevKey = new byte[32],
            PrevKeyLen = 0,
            HasPrev = false,
            Total = 0,
            Failed = false
        };
        // Null bounds visit the whole index.
        _tree.Visit(null, null, ref collector);
        runKeys = collector.RunKeys;
        runLengths = collector.RunLengths;
        runCount = collector.RunCount;
        total = collector.Total;
        // When this returns false, the outputs still hold the runs gathered before the failing
        // key.
        return !collector.Failed;
    }

    /// <summary>
    /// The row ids of the entries whose leading path value falls within the bounds, in index order
    /// (from the high end when reversed); returns how many of <paramref name="rids"/> are filled.
    /// </summary>
    public int CollectRangeRids(
        ElvitiaValue? low, bool lowInclusive, ElvitiaValue? high, bool highInclusive, bool reversed,
        out Rid[] rids)
    {
        byte[]? from = null, to = null;
        EncodeRangeBounds(low, lowInclusive, high, highInclusive, out from, out to);
        // The descending case collects through EntriesInRange and returns an array sized exactly
        // to the count.
        if (reversed)
        {
            // Descending ranges keep to the cursor enumerator.
            var list = new List<Rid>(8192);
            foreach ((_, Rid rid, _) in EntriesInRange(low, lowInclusive, high, highInclusive, reversed: true))
            {
                list.Add(rid);
            }

            rids = list.ToArray();
            return rids.Length;
        }

        // Callback collection: Visit walks the leaves once; the rids grow geometrically from 8192.
        var growing = new GrowingRidCollector { Rids = new Rid[8192], Count = 0 };
        _tree.Visit(from, to, ref growing);
        // The returned array is at least 8192 long and usually longer than the filled count. Only
        // the return value says how many rids are valid.
        rids = growing.Rids;
        return growing.Count;
    }

    /// <summary>The scan bounds for a range over the leading path, swapped for a descending index.</summary>
    private void EncodeRangeBounds(
        ElvitiaValue? low, bool lowInclusive, ElvitiaValue? high, bool highInclusive,
        out byte[]? from, out byte[]? to)
    {
        // This must stay in step with the bound handling in CandidatesInRange, so the cursor and
        // the collected ranges cover the same entries.
        if (Directions is { Count: >= 1 } directions && directions[0] == SortDirection.Descending)
        {
            (low, high, lowInclusive, highInclusive) = (high, low, highInclusive, lowInclusive);
        }

        from = null;
        to = null;
        if (low.HasValue)
        {
            byte[] start = KeyEncoder.EncodeComposite([low.Value], Directions);
            from = lowInclusive ? start : UpperBound(start);
        }

        if (high.HasValue)
        {
            byte[] end = KeyEncoder.EncodeComposite([high.Value], Directions);
            to = highInclusive ? UpperBound(end) : end;
        }
    }

    public List<(Rid Rid, byte[] Covering)> CollectCandidates(IReadOnlyList<ElvitiaValue> key)
    {
        int count = CollectCandidates(key, out Rid[] rids, out byte[][] coverings);
        var values = new List<(Rid Rid, byte[] Covering)>(count);
        for (int i = 0; i < count; i++)
        {
            values.Add((rids[i], coverings[i]));
        }

        return values;
    }

    /// <summary>
    /// The candidates for <paramref name="key"/> collected into arrays of row ids and covering payloads,
    /// returning how many entries of them are filled.
    /// </summary>
    public int CollectCandidates(IReadOnlyList<ElvitiaValue> key, out Rid[] rids, out byte[][] coverings)
    {
        ArgumentNullException.ThrowIfNull(key);

        if (Directions is { Count: var directionCount } && key.Count > directionCount)
        {
            throw new ArgumentException($"{key.Count} value(s) for an index over {directionCount} path(s)", nameof(key));
        }

        byte[] prefix = KeyEncoder.EncodeComposite(key, Directions is null
            ? null
            : [.. Directions.Take(key.Count)]);
        // A key-limited walk over the leaves.
        var collector = new CoveringArrayCollector { Prefix = prefix };
        _tree.Visit(prefix, UpperBound(prefix), ref collector);
        rids = collector.Rids;
        coverings = collector.Coverings;
        return collector.Count;
    }

    /// <summary>
    /// Copies every candidate row id the key's prefix matches into <paramref name="destination"/>, in
    /// the index's own key order, without copying any covering payload. Like Candidates, this is a prefix
    /// match. Returns -1 if more candidates match than the buffer holds: grow it and request the range again.
    /// </summary>
    public int CopyCandidates(
        IReadOnlyList<ElvitiaValue> key,
        Span<Rid> destination)
        => CopyCandidates(key, destination, out _);

    /// <summary>
    /// CopyCandidates that also reports the leaf its walk reached.
    /// </summary>
    public int CopyCandidates(
        IReadOnlyList<ElvitiaValue> key,
        Span<Rid> destination,
        out PageId leafHint)
        => CopyCandidates(key, destination, out leafHint, out _);

    /// <summary>
    /// CopyCandidates that hands back the exact encoded prefix key its range walked, so a caller retrying
    /// on -1 (buffer too small) reruns on those bytes rather than encoding the key again.
    /// </summary>
    public int CopyCandidates(
        IReadOnlyList<ElvitiaValue> key,
        Span<Rid> destination,
        out PageId leafHint,
        out byte[] valuePrefix)
    {
        ArgumentNullException.ThrowIfNull(key);

        if (Directions is { Count: var directionCount } && key.Count > directionCount)
        {
            throw new ArgumentException($"{key.Count} value(s) for an index over {directionCount} path(s)", nameof(key));
        }

        // Same derivation CollectCandidates uses: the directions' leading key.Count entries
        IReadOnlyList<SortDirection>? prefixDirections = null;
        if (Directions is { } directions)
        {
            // When the key covers every path, the Directions list is reused instead of copied.
            prefixDirections = key.Count == directions.Count
                ? directions
                : [.. directions.Take(key.Count)];
        }

        byte[] prefix = KeyEncoder.EncodeComposite(key, prefixDirections);
        // The encoded prefix is handed back even when the result is -1. A retry can then call the
        // span overload without encoding the key again.
        valuePrefix = prefix;
        return CopyCandidates(prefix, destination, out leafHint);
    }

    /// <summary>
    /// CopyCandidates over an already encoded prefix key. A prefix with no upper bound falls back to an
    /// open-ended visit filtered by the prefix.
    /// </summary>
    public int CopyCandidates(
        ReadOnlySpan<byte> valuePrefix,
        Span<Rid> destination,
        out PageId leafHint)
    {
        // An upper bound is never longer than its prefix, so any prefix up to 128 bytes gets its
        // bound in the stack buffer.
        if (valuePrefix.Length <= InlineEntryBytes)
        {
            Span<byte> inlineUpperBound = stackalloc byte[InlineEntryBytes];
            bool hasInlineUpperBound = TryWriteUpperBound(
                valuePrefix,
                inlineUpperBound,
                out int upperBoundLength);
            return CollectCandidates(
                valuePrefix,
                hasInlineUpperBound ? inlineUpperBound[..upperBoundLength] : default,
                hasInlineUpperBound,
                destination,
                out leafHint);
        }

        // Longer prefixes are copied to the heap to compute the bound.
        byte[] prefix = valuePrefix.ToArray();
        byte[]? upperBound = UpperBound(prefix);
        return CollectCandidates(
            prefix,
            upperBound is null ? default : upperBound,
            upperBound is not null,
            destination,
            out leafHint);
    }

    private int CollectCandidates(
        ReadOnlySpan<byte> prefix,
        ReadOnlySpan<byte> toExclusive,
        bool stopAtUpperBound,
        Span<Rid> destination,
        out PageId leafHint)
    {
        // When an upper bound exists, the visit stops there and no per-entry filter is needed.
        // Without one, the visit is open-ended and the prefix filter skips keys that do not start
        // with the prefix. An empty prefix has no bound and an empty filter, so it collects every
        // entry.
        byte[] prefixFilter = stopAtUpperBound ? [] : prefix.ToArray();
        // A zero-length destination gets Room 0. It returns 0 when nothing matches and -1 as soon
        // as anything matches.
        if (destination.Length <= 8)
        {
            // Up to eight rids fit in the collector's inline buffer, so the small case rents nothing.
            var fixedCollector = new RidCollector { Prefix = prefixFilter, Room = destination.Length };
            _tree.Visit(prefix, toExclusive, stopAtUpperBound, ref fixedCollector, out leafHint);
            if (fixedCollector.Overflowed)
            {
                return -1;
            }

            var collectedRids = fixedCollector.Rids;
            for (int i = 0; i < fixedCollector.Count; i++)
            {
                destination[i] = collectedRids[i];
            }

            return fixedCollector.Count;
        }

        // The rented array may be longer than destination. Room keeps collection to
        // destination.Length, so -1 is reported exactly when the caller's span would overflow.
        Rid[]? rentedRids = ArrayPool<Rid>.Shared.Rent(destination.Length);
        try
        {
            var collector = new BoundedRidCollector
            {
                Prefix = prefixFilter, Rids = rentedRids, Room = destination.Length
            };
            _tree.Visit(prefix, toExclusive, stopAtUpperBound, ref collector, out leafHint);
            if (collector.Overflowed)
            {
                return -1;
            }

            rentedRids.AsSpan(0, collector.Count).CopyTo(destination);
            return collector.Count;
        }
        finally
        {
            ArrayPool<Rid>.Shared.Return(rentedRids);
        }
    }

    /// <summary>Structural check of the index's tree.</summary>
    public bool Validate(out string failureReason) => _tree.Validate(out failureReason);

    /// <summary>
    /// Delete builds its entry here from key and rid. An entry is found only if the key encodes to
    /// the same bytes it was inserted with.
    /// </summary>
    private byte[] EntryKey(
        IReadOnlyList<ElvitiaValue> key,
        Rid rid,
        ReadOnlySpan<byte> valuePrefix = default)
        => valuePrefix.IsEmpty
            ? KeyEncoder.EncodeEntry(key, rid, Directions)
            : KeyEncoder.EncodeEntryFromPrefix(valuePrefix, rid);

    private static readonly byte[] Empty = [];

    /// <summary>
    /// The rid is the last 8 bytes of an entry, big-endian: a 32-bit page id followed by two 16-bit
    /// fields. Big-endian order makes byte order match numeric order. For example, a 20-byte entry
    /// has its rid at bytes 12 to 19.
    /// </summary>
    private static Rid RidOf(ReadOnlySpan<byte> entry, int offset)
        => new(
            new PageId(BinaryPrimitives.ReadUInt32BigEndian(entry[offset..])),
            BinaryPrimitives.ReadUInt16BigEndian(entry[(offset + sizeof(uint))..]),
            BinaryPrimitives.ReadUInt16BigEndian(entry[(offset + sizeof(uint) + sizeof(ushort))..]));

    /// <summary>The smallest byte string greater than every string with the given prefix, or null if there is none.</summary>
    private static byte[]? UpperBound(byte[] prefix)
    {
        // The buffer is at least one byte so an empty prefix still gets a buffer. The bound never
        // needs more than the prefix length.
        Span<byte> bounded = stackalloc byte[Math.Max(prefix.Length, 1)];
        if (!TryWriteUpperBound(prefix, bounded, out int length))
            return null;
        var result = new byte[length];
        bounded[..length].CopyTo(result);
        return result;
    }

    private static bool TryWriteUpperBound(
        ReadOnlySpan<byte> prefix, Span<byte> destination, out int written)
    {
        // Strip trailing 0xFF bytes, then increment the last byte left; a prefix of all 0xFF has no
        // upper bound
        written = 0;
        if (prefix.IsEmpty)
        {
            return false;
        }

        // For example, 12 FF FF becomes 13 (length 1), and 12 34 becomes 12 35.
        int end = prefix.Length - 1;
        while (end >= 0 && prefix[end] == 0xFF)
        {
            end--;
        }

        // A prefix of only 0xFF bytes has no upper bound, so callers scan open-ended.
        if (end < 0)
        {
            return false;
        }

        written = end + 1;
        if (destination.Length < written)
        {
            throw new ArgumentException(
                $"destination is {destination.Length} bytes; upper bound needs {written}",
                nameof(destination));
        }

        prefix[..written].CopyTo(destination);
        destination[end]++;
        return true;
    }
}
