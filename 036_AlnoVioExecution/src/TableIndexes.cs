using System.Buffers.Binary;
using System.Collections;
using System.Runtime.InteropServices;
using System.Threading;
using AlnoVio.Heap;
using AlnoVio.Indexing;
using AlnoVio.Primitives;
using AlnoVio.Records;
using AlnoVio.Security;
using AlnoVio.Sql.Catalog;
using AlnoVio.Sql.Syntax;
using AlnoVio.Transactions;
using AlnoVio.Values;

namespace AlnoVio.Execution;

/// <summary>
/// The table's index structures, held together with the table definition they serve.
/// </summary>
public sealed partial class TableIndexes
{
    private CatalogTable _table;
    /// <summary>
    /// Replaced whole under _structure and read without it; volatile makes a new array visible to
    /// those readers.
    /// </summary>
    private volatile TableIndex[] _maintained;
    private volatile TableIndex[] _seekable;
    private volatile bool _buildingUnique;
    private HeapFile? _heap;
    /// <summary>
    /// Scratch kept across calls so repeated inserts do not reallocate.
    /// </summary>
    private ElvitiaValue[][]? _insertKeys;
    private ElvitiaValue[][][]? _batchKeys;
    private HashSet<int>? _withinBatchSeen;
    private PooledPrefixComparer? _withinBatchComparer;
    private bool[]? _prefixIndexUsedScratch;
    private PageId[][]? _batchLeafHints;
    private byte[][][]? _batchPrefixes;
    private int[][]? _batchPrefixLengths;
    private byte[][]? _batchRecords;
    private Rid[]? _batchRids;
    private ElvitiaValue[][]? _fileKeysForIndex;
    private byte[][]? _uniquePrefixes;
    private int[]? _uniquePrefixLengths;
    /// <summary>
    /// Null until OnLazyWrite is called; lazy writes then signal nothing.
    /// </summary>
    private Action? _onLazyWrite;

    /// <summary>
    /// Serialises a table's unique protocol. The protocol looks up a key's candidates and only
    /// then files the row, so two writers of the same key must not both pass the check. While
    /// the table holds a unique index, or is building one, its writers queue on this latch;
    /// tables with no unique index queue on it only for multi-row inserts, which share scratch.
    /// </summary>
    private readonly Lock _gate = new();

    /// <summary>
    /// Guards changes to the maintained and seekable sets; readers take the current arrays
    /// without it.
    /// </summary>
    private readonly Lock _structure = new();

    /// <summary>
    /// Creates the table's index tuple: its definition, the maintained structure set, and —
    /// when not <c>null</c> — the table's share of the database's automatic index, and the
    /// database's dictionary (the <paramref name="automatic"/> index needs the dictionary).
    /// </summary>
    public TableIndexes(CatalogTable table, IReadOnlyList<TableIndex> indexes,
        LsmPathIndex? automatic = null, PathDictionary? paths = null)
    {
        ArgumentNullException.ThrowIfNull(table);
        ArgumentNullException.ThrowIfNull(indexes);
        // The automatic index is fed through Paths, so it cannot come without a dictionary.
        if (automatic is not null) ArgumentNullException.ThrowIfNull(paths);
        _table = table;
        _maintained = indexes.ToArray();
        // Both sets may share one array because neither is ever changed in place.
        _seekable = _maintained;
        Automatic = automatic;
        Paths = paths;
    }

    /// <summary>Installs the insert engine's "a commit just streamed work" notification for lazy-policy writes.</summary>
    public void OnLazyWrite(Action requestCatchUp)
    {
        ArgumentNullException.ThrowIfNull(requestCatchUp);
        _onLazyWrite = requestCatchUp;
    }

    /// <summary>
    /// Indexes <paramref name="members"/> in the automatic index, unless the table's policy is
    /// lazy — then only the catch-up is signalled, and the index does not see this document
    /// until it catches up.
    /// </summary>
    private void IndexAutomaticOrCatchUp(Rid rid, IReadOnlyList<KeyValuePair<PathId, ElvitiaValue>> members,
        Xid writer)
    {
        if (Automatic is null) return;
        if (_table.Policy.Mode == IndexingMode.Lazy)
        {
            // The row is not handed to the automatic index here; catch-up must find it later.
            _onLazyWrite?.Invoke();
        }
        else
        {
            Automatic.IndexMembers(_table.Id, rid, members, Paths!, writer);
        }
    }

    /// <summary>
    /// The database's automatic index, or <c>null</c> where it does not apply.
    /// </summary>
    public LsmPathIndex? Automatic { get; }

    /// <summary>
    /// The automatic index where a plan may seek on it for this table, asked without a
    /// snapshot: <c>null</c> when the table's policy is off or lazy, or when the index does not
    /// cover the table.
    /// </summary>
    public LsmPathIndex? Answerable => AnswerableFor(snapshot: null);

    /// <summary>
    /// <see cref="Answerable"/>, asked against the caller's snapshot: a lazy table's index
    /// answers only once it can answer for that snapshot.
    /// </summary>
    public LsmPathIndex? AnswerableFor(Snapshot? snapshot)
    {
        LsmPathIndex? automatic = Automatic;
        if (automatic is null) return null;
        // The mode comes from the automatic index's policy for this table, while the write path
        // reads the table definition's policy.
        IndexingMode mode = automatic.PolicyFor(_table.Id).Mode;
        if (mode == IndexingMode.None) return null;
        if (mode == IndexingMode.Lazy)
        {
            // Lazy mode needs a snapshot the index can already answer for, so the snapshot-free
            // Answerable is always null for a lazy table.
            if (snapshot is not { } caught || !automatic.CanAnswer(_table.Id, caught))
                return null;
            return automatic;
        }

        return automatic.Covers(_table.Id) ? automatic : null;
    }

    /// <summary>The dictionary the automatic index keys by, or <c>null</c> without one.</summary>
    public PathDictionary? Paths { get; }

    /// <summary>
    /// Takes the table's unique-protocol latch. Free where the table neither holds nor builds a
    /// unique index.
    /// </summary>
    public Lock.Scope ForWriting() => HasUnique || _buildingUnique ? _gate.EnterScope() : default;

    /// <summary>Do the table's writes queue on its latch?</summary>
    public bool SerialisesWrites => HasUnique || _buildingUnique;

    /// <summary>Does the table's seekable set hold a unique index?</summary>
    public bool HasUnique
    {
        get
        {
            foreach (TableIndex entry in _seekable)
            {
                (_, PathIndex index) = entry;
                if (index.IsUnique) return true;
            }

            return false;
        }
    }

    /// <summary>The tuple for a table with no indexes at all.</summary>
    public static TableIndexes None(CatalogTable table) => new(table, []);

    /// <summary>How many index structures the seekable set holds.</summary>
    public int Count => _seekable.Length;

    /// <summary>The seekable index structures.</summary>
    public IReadOnlyList<TableIndex> Seekable => _seekable;

    /// <summary>
    /// The maintained structure set: the seekable indexes plus those still being built. Writes
    /// file into this set; seeks use <see cref="Seekable"/>.
    /// </summary>
    public IReadOnlyList<TableIndex> Maintained => _maintained;

    /// <summary>
    /// Adds an index being built to the maintained set without making it seekable;
    /// <see cref="Publish"/> makes it seekable.
    /// </summary>
    public void BeginBuild(TableIndex index)
    {
        using Lock.Scope latch = _structure.EnterScope();
        Demand(index);
        // The sets are replaced whole, never changed in place, so a reader holding the old array
        // keeps a consistent view.
        _maintained = [.._maintained, index];
        if (index.Index.IsUnique) _buildingUnique = true;
    }

    public void AbandonBuild(TableIndex index)
    {
        using Lock.Scope latch = _structure.EnterScope();
        // Removal matches the structure by reference, not by name.
        _maintained = _maintained.Where(entry => !ReferenceEquals(entry.Index, index.Index)).ToArray();
        // The flag holds only while some maintained index is unique and no seekable one is; once a
        // unique index is seekable, HasUnique carries the latch instead.
        _buildingUnique = _maintained.Any(entry => entry.Index.IsUnique) &&
            !_seekable.Any(entry => entry.Index.IsUnique);
    }

    /// <summary>
    /// Drops the named index from the table's seekable and maintained sets — a DROP INDEX's
    /// write-path step. The structure stops receiving <see cref="Add"/>/<see cref="Remove"/>.
    /// </summary>
    /// <returns><c>null</c> when no such index is held; otherwise the retired entry.</returns>
    public TableIndex? Retire(string name, CatalogTable table)
    {
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(table);
        using Lock.Scope latch = _structure.EnterScope();
        TableIndex retired = Array.Find(_seekable,
            entry => SqlKeywords.AsciiIgnoreCaseComparer.Instance.Equals(entry.Definition.Name, name));
        // Array.Find yields the default entry when no name matches, and its Index is null.
        if (retired.Index is null) return null;
        _seekable = _seekable.Where(entry => !ReferenceEquals(entry.Index, retired.Index)).ToArray();
        _maintained = _maintained.Where(entry => !ReferenceEquals(entry.Index, retired.Index)).ToArray();
        // The table definition is swapped under the same latch as the sets, so messages and policy
        // follow the altered table.
        _table = table;
        return retired;
    }

    /// <summary>
    /// Adds a maintained, seekable index. A staged build first publishes maintained; this
    /// publishes seekable under that same structure.
    /// </summary>
    public void Publish(TableIndex index, CatalogTable table)
    {
        ArgumentNullException.ThrowIfNull(table);
        using Lock.Scope latch = _structure.EnterScope();
        // An index staged by BeginBuild is already maintained and is not added twice; an index
        // published directly is checked for a clashing name and added to both sets.
        if (!Array.Exists(_maintained, entry => ReferenceEquals(entry.Index, index.Index)))
        {
            Demand(index);
            _maintained = [.._maintained, index];
        }

        _table = table;
        _seekable = [.._seekable, index];
    }

    /// <summary>A table's maintained set holds one index per name.</summary>
    private void Demand(TableIndex index)
    {
        // Names compare ASCII case-insensitively, so "Ix" and "IX" clash.
        if (Array.Exists(_maintained,
            entry => SqlKeywords.AsciiIgnoreCaseComparer.Instance.Equals(entry.Definition.Name,
                index.Definition.Name)))
            throw new InvalidOperationException(
                $"'{_table!.QualifiedName}' is already building or holding an index " +
                $"'{index.Definition.Name}'");
    }

    /// <summary>
    /// The unique protocol's demand side: for every unique index, looks up the row's key and
    /// refuses when another live version holds it — a visible duplicate is a violation, an
    /// uncommitted version or one committed after this snapshot is a conflict to retry. The
    /// <paramref name="replacing"/> version is skipped, so an UPDATE does not collide with its
    /// own row.
    /// </summary>
    public void EnsureUnique(in AccessToken token,
        HeapFile heap, ElvitiaTransaction transaction, CommitLog commitLog,
        IReadOnlyList<KeyValuePair<PathId, ElvitiaValue>> members, Rid replacing = default)
    {
        ArgumentNullException.ThrowIfNull(heap);
        ArgumentNullException.ThrowIfNull(transaction);
        ArgumentNullException.ThrowIfNull(commitLog);
        // Room for eight candidates; when CopyCandidates reports a negative count, DemandKey
        // enumerates Candidates instead.
        Span<Rid> found = stackalloc Rid[8];
        // A key longer than this buffer makes WriteComposite throw ArgumentException; the catch
        // below then falls back to the overload that encodes the key itself.
        Span<byte> keyBuffer = stackalloc byte[128];
        foreach (TableIndex entry in _seekable)
        {
            (CatalogIndex definition, PathIndex index) = entry;
            if (!index.IsUnique) continue;
            var key = index.KeyOf(members);
            // A key with any undefined part is not checked, so any number of rows may share such a
            // key.
            if (KeyHasUndefined(key)) continue;
            int length;
            PageId leafHint;
            try
            {
                length = KeyEncoder.WriteComposite(key, SeekDirections(index, key), keyBuffer);
                DemandKey(in token, heap, transaction, commitLog, definition, index, key, found, replacing,
                    keyBuffer.Slice(0, length), out leafHint);
            }
            catch (ArgumentException)
            {
                DemandKey(in token, heap, transaction, commitLog, definition, index, key, found, replacing,
                    out leafHint);
            }
        }
    }

    /// <summary>
    /// Checks every row's unique keys, including against rows earlier in the same batch, then
    /// writes the heap slots and files all maintained indexes for one table's insert batch.
    /// <paramref name="assumeUniqueKeys"/> skips the index lookups but not the within-batch check.
    /// </summary>
    public void EnsureUniqueAndInsertBatch(in AccessToken token,
        HeapFile heap, ElvitiaTransaction transaction, CommitLog commitLog,
        IReadOnlyList<(List<KeyValuePair<PathId, ElvitiaValue>> Members, byte[] Record)> rows,
        bool assumeUniqueKeys = false, bool pageImageBulk = false)
    {
        ArgumentNullException.ThrowIfNull(heap);
        ArgumentNullException.ThrowIfNull(transaction);
        ArgumentNullException.ThrowIfNull(commitLog);
        ArgumentNullException.ThrowIfNull(rows);
        // An empty batch writes nothing; a single row takes the single-row path.
        if (rows.Count == 0) return;
        if (rows.Count == 1)
        {
            EnsureUniqueAndInsert(in token, heap, transaction, commitLog,
                rows[0].Members, rows[0].Record, default);
            return;
        }

        // One snapshot of the maintained set serves the whole batch, so key, prefix and hint slots
        // stay aligned even if BeginBuild or Retire swaps the array meanwhile.
        // The batch scratch below is pooled per table, so batches queue on the latch here.
        using Lock.Scope scratch = _gate.EnterScope();
        TableIndex[] maintained = _maintained;
        int n = rows.Count;
        ElvitiaValue[][][] allKeys = RentBatchKeys(n, maintained);
        Span<Rid> found = stackalloc Rid[8];
        for (int j = 0; j < n; j++)
            for (int i = 0; i < maintained.Length; i++)
                maintained[i].Index.FillKey(rows[j].Members, allKeys[j][i]);

        PageId[][] leafHints = RentBatchLeafHints(n, maintained.Length);
        byte[][][] valuePrefixes = RentBatchPrefixes(n, maintained.Length);
        int[][] valuePrefixLengths = RentBatchPrefixLengths(n, maintained.Length);
        // Kept at least four entries long and cleared over the slots this batch uses.
        bool[] prefixUsed = _prefixIndexUsedScratch!;
        if (prefixUsed is null || prefixUsed.Length < maintained.Length)
        {
            prefixUsed = new bool[Math.Max(maintained.Length, 4)];
            _prefixIndexUsedScratch = prefixUsed;
        }
        else
        {
            Array.Clear(prefixUsed, 0, maintained.Length);
        }

        foreach (TableIndex entry in _seekable)
        {
            (CatalogIndex definition, PathIndex index) = entry;
            if (!index.IsUnique) continue;
            // The slot stays -1 when this seekable index is missing from that snapshot; its key is
            // then computed here and compared as freshly encoded byte arrays.
            int slot = -1;
            for (int i = 0; i < maintained.Length; i++)
                if (ReferenceEquals(maintained[i].Index, index))
                {
                    slot = i;
                    break;
                }

            byte[][] prefixRows = slot >= 0 ? valuePrefixes[slot] : null!;
            int[] prefixLengthRows = slot >= 0 ? valuePrefixLengths[slot] : null!;
            HashSet<int>? seenInBatch = null;
            HashSet<byte[]>? seenInBatchBytes = null;
            if (prefixRows is not null)
            {
                _withinBatchComparer ??= new PooledPrefixComparer();
                _withinBatchComparer.Retarget(prefixRows, prefixLengthRows);
                // The set holds row numbers and hashes them by their encoded prefixes, so it is
                // cleared after each retarget; entries left from another index would hash against
                // the wrong buffers.
                _withinBatchSeen ??= new HashSet<int>(_withinBatchComparer);
                _withinBatchSeen.Clear();
                seenInBatch = _withinBatchSeen;
            }
            else
            {
                seenInBatchBytes = new HashSet<byte[]>(ByteArrayEqualityComparer.Instance);
            }

            for (int j = 0; j < n; j++)
            {
                var key = slot >= 0 ? allKeys[j][slot] : index.KeyOf(rows[j].Members);
                if (KeyHasUndefined(key)) continue;
                PageId leafHint = default;
                if (slot >= 0)
                {
                    // The prefix is encoded even when lookups are skipped, because the
                    // within-batch set and the later filing both read it.
                    ReadOnlySpan<byte> prefix = EncodeBatchPrefix(
                        valuePrefixes, valuePrefixLengths, slot, j, key, index);
                    if (!assumeUniqueKeys)
                        DemandKey(in token, heap, transaction, commitLog, definition, index,
                            key, found, default, prefix, out leafHint);
                    // The store lookup runs before the within-batch check, and every row is
                    // checked before the heap sees any row, so a violation leaves nothing written.
                    if (!seenInBatch!.Add(j))
                        throw new ElvitiaQueryException(
                            $"duplicate key on unique index '{definition.Name}' within the same multi-row INSERT");
                    // Stays default under assumeUniqueKeys, so filing then starts without a leaf
                    // hint.
                    leafHints[slot][j] = leafHint;
                    // Marks this slot's prefixes as encoded for this batch; FileIndexes passes
                    // prefixes only for marked slots, since unmarked pooled buffers hold stale
                    // bytes.
                    prefixUsed[slot] = true;
                    continue;
                }

                byte[] prefixBytes;
                if (!assumeUniqueKeys)
                    DemandKey(in token, heap, transaction, commitLog, definition, index,
                        key, found, default, out leafHint, out prefixBytes);
                else
                    prefixBytes = KeyEncoder.EncodeComposite(key, index.Directions);
                if (!seenInBatchBytes!.Add(prefixBytes))
                    throw new ElvitiaQueryException(
                        $"duplicate key on unique index '{definition.Name}' within the same multi-row INSERT");
            }
        }

        // Only the first n entries belong to this batch; the view below hides leftovers from
        // larger batches.
        var recordsRaw = RentBatchRecords(n);
        for (int j = 0; j < n; j++)
            recordsRaw[j] = rows[j].Record;
        var arrRids = RentBatchRids(n);
        // The heap insert follows all checks and precedes index filing, which needs the rids it
        // returns.
        heap.InsertMany(in token, transaction,
            new ArrayPrefix<byte[]>(recordsRaw, n), arrRids, pageImageBulk);
        FileIndexes(maintained, allKeys, new ArrayPrefix<Rid>(arrRids, n), rows, transaction, leafHints,
            pageImageBulk, valuePrefixes, valuePrefixLengths, prefixUsed);
    }

    /// <summary>
    /// Writes already-encoded, already-validated rows into the heap and files them into every
    /// maintained index with one <see cref="PathIndex.InsertSorted"/> per index.
    /// <paramref name="keysByIndex"/> holds one key list per <see cref="Maintained"/> index, each
    /// with one key per record. Every pending version is owned by <paramref name="transaction"/>;
    /// the returned rids are in input order. With <paramref name="deferIndexes"/> only the heap
    /// is written.
    /// </summary>
    public Rid[] InsertEncodedBatch(in AccessToken token,
        HeapFile heap, ElvitiaTransaction transaction, byte[][] records,
        ElvitiaValue[][][] keysByIndex, ElvitiaValue[][][]? coveringsByIndex,
        bool pageImageBulk = false, bool deferIndexes = false)
    {
        ArgumentNullException.ThrowIfNull(heap);
        ArgumentNullException.ThrowIfNull(transaction);
        ArgumentNullException.ThrowIfNull(records);
        ArgumentNullException.ThrowIfNull(keysByIndex);
        if (records.Length == 0) return [];
        TableIndex[] maintained = _maintained;
        // Key lists must line up one-to-one with maintained indexes and records, since filing
        // pairs them by position.
        if (keysByIndex.Length != maintained.Length)
            throw new ArgumentException(
                $"{keysByIndex.Length} key list(s) for {maintained.Length} index(es)", nameof(keysByIndex));
        for (int i = 0; i < maintained.Length; i++)
            if (keysByIndex[i].Length != records.Length)
                throw new ArgumentException(
                    $"index {i} has {keysByIndex[i].Length} key(s) for {records.Length} record(s)",
                    nameof(keysByIndex));

        Rid[] rids = heap.InsertMany(in token, transaction, records, pageImageBulk);
        if (!deferIndexes)
            FileEncodedIndexes(maintained, rids, transaction, keysByIndex, coveringsByIndex, pageImageBulk);
        return rids;
    }

    /// <summary>
    /// Files already-encoded key rows and optional <see cref="PathIndex.CoveringPaths"/> values using
    /// <paramref name="rids"/> (one per key row). Used after a heap insert that deferred indexing, and
    /// by <see cref="InsertEncodedBatch"/> itself.
    /// </summary>
    public void FileEncodedIndexes(Rid[] rids, ElvitiaTransaction transaction,
        ElvitiaValue[][][] keysByIndex, ElvitiaValue[][][]? coveringsByIndex, bool pageImageBulk = false)
        => FileEncodedIndexes(_maintained, rids, transaction, keysByIndex, coveringsByIndex, pageImageBulk);

    private void FileEncodedIndexes(TableIndex[] maintained, Rid[] rids, ElvitiaTransaction transaction,
        ElvitiaValue[][][] keysByIndex, ElvitiaValue[][][]? coveringsByIndex, bool pageImageBulk)
    {
        // Encoded batches file without leaf hints or prefixes, so each index encodes and seeks its
        // own keys.
        for (int i = 0; i < maintained.Length; i++)
            maintained[i].Index.InsertSorted(keysByIndex[i], rids, transaction.WriteXid,
                coveringsByIndex?[i], null, pageImageBulk, null, null);
    }

    private void FileIndexes(TableIndex[] maintained, ElvitiaValue[][][] allKeys, IReadOnlyList<Rid> rids,
        IReadOnlyList<(List<KeyValuePair<PathId, ElvitiaValue>> Members, byte[] Record)> rows,
        ElvitiaTransaction transaction, PageId[][] leafHintsByIndex, bool pageImageBulk,
        byte[][][]? valuePrefixesByIndex = null, int[][]? valuePrefixLengthsByIndex = null,
        bool[]? prefixIndexUsed = null)
    {
        int n = rows.Count;
        // One pooled array reused per index, refilled with that index's key from every row.
        ElvitiaValue[][] fileKeysForIndex = RentFileKeysForIndex(n);
        for (int i = 0; i < maintained.Length; i++)
        {
            PathIndex index = maintained[i].Index;
            ElvitiaValue[][]? coverings = null;
            var cp = index.CoveringPaths;
            if (cp is not null && cp.Count > 0)
            {
                // Covering values are allocated per row and index, because filing receives them as
                // a list.
                coverings = new ElvitiaValue[n][];
                for (int j = 0; j < n; j++)
                {
                    coverings[j] = new ElvitiaValue[cp.Count];
                    index.FillCovering(rows[j].Members, coverings[j]);
                }
            }

            for (int j = 0; j < n; j++)
                fileKeysForIndex[j] = allKeys[j][i];

            IReadOnlyList<byte[]>? valuePrefixes = null;
            IReadOnlyList<int>? valuePrefixLengths = null;
            // Non-unique indexes, and unique ones outside the snapshot, file without prefixes and
            // encode their own keys.
            if (prefixIndexUsed is not null && prefixIndexUsed[i] &&
                valuePrefixesByIndex is not null && valuePrefixLengthsByIndex is not null)
            {
                valuePrefixes = new ArrayPrefix<byte[]>(valuePrefixesByIndex[i], n);
                valuePrefixLengths = new ArrayPrefix<int>(valuePrefixLengthsByIndex[i], n);
            }

            index.InsertSorted(new ArrayPrefix<ElvitiaValue[]>(fileKeysForIndex, n),
                rids, transaction.WriteXid, coverings, new ArrayPrefix<PageId>(leafHintsByIndex[i], n), pageImageBulk,
                valuePrefixes, valuePrefixLengths);
        }

        // A lazy table signals catch-up once per batch rather than once per row.
        if (Automatic is not null && _table!.Policy.Mode == IndexingMode.Lazy)
        {
            _onLazyWrite?.Invoke();
        }
        else if (Automatic is not null)
        {
            // The automatic index takes the batch row by row.
            for (int j = 0; j < n; j++)
                Automatic.IndexMembers(_table.Id, rids[j], rows[j].Members, Paths!, transaction.WriteXid);
        }
    }

    private Rid[] RentBatchRids(int rows)
    {
        Rid[]? arr = _batchRids;
        if (arr is null || arr.Length < rows)
        {
            arr = new Rid[rows];
            _batchRids = arr;
        }

        return arr;
    }

    private byte[][] RentBatchRecords(int rows)
    {
        byte[][]? arr = _batchRecords;
        if (arr is null || arr.Length < rows)
        {
            arr = new byte[rows][];
            _batchRecords = arr;
        }

        return arr;
    }

    private ElvitiaValue[][] RentFileKeysForIndex(int rows)
    {
        ElvitiaValue[][]? arr = _fileKeysForIndex;
        if (arr is null || arr.Length < rows)
        {
            arr = new ElvitiaValue[rows][];
            _fileKeysForIndex = arr;
        }

        return arr;
    }

    /// <summary>
    /// Growing the outer array keeps the inner buffers already grown, and every row slot ends up
    /// with at least a 64-byte buffer.
    /// </summary>
    private byte[][][] RentBatchPrefixes(int rows, int indexCount)
    {
        byte[][][]? arr = _batchPrefixes;
        if (arr is null || arr.Length < indexCount)
        {
            var next = new byte[indexCount][][];
            if (arr is not null)
                Array.Copy(arr, next, arr.Length);
            arr = next;
            _batchPrefixes = arr;
        }

        for (int j = 0; j < indexCount; j++)
        {
            var inner = arr[j];
            if (inner is null || inner.Length < rows)
            {
                var next = new byte[rows][];
                if (inner is not null)
                    Array.Copy(inner, next, inner.Length);
                for (int i = 0; i < rows; i++)
                    next[i] ??= new byte[64];
                arr[j] = next;
            }
            else
            {
                for (int i = 0; i < rows; i++)
                    inner[i] ??= new byte[64];
            }
        }

        return arr;
    }

    private int[][] RentBatchPrefixLengths(int rows, int indexCount)
    {
        int[][]? arr = _batchPrefixLengths;
        if (arr is null || arr.Length < indexCount)
        {
            var next = new int[indexCount][];
            if (arr is not null)
                Array.Copy(arr, next, arr.Length);
            arr = next;
            _batchPrefixLengths = arr;
        }

        for (int j = 0; j < indexCount; j++)
        {
            // Only the first rows entries are cleared; entries beyond them are not read this
            // batch.
            if (arr[j] is null || arr[j].Length < rows)
                arr[j] = new int[rows];
            else
                Array.Clear(arr[j], 0, rows);
        }

        return arr;
    }

    private static ReadOnlySpan<byte> EncodeBatchPrefix(
        byte[][][] prefixes, int[][] lengths, int indexSlot, int row,
        IReadOnlyList<ElvitiaValue> key, PathIndex index)
    {
        var seekDirs = SeekDirections(index, key);
        byte[] buffer = prefixes[indexSlot][row];
        // Retries until the key fits: a 64-byte buffer grows to 128, then 256, and the larger
        // buffer is stored back into the pool so later batches start there.
        while (true)
        {
            try
            {
                int length = KeyEncoder.WriteComposite(key, seekDirs, buffer);
                lengths[indexSlot][row] = length;
                return buffer.AsSpan(0, length);
            }
            catch (ArgumentException)
            {
                // Math.Max keeps growth going from a zero-length buffer.
                buffer = new byte[Math.Max(buffer.Length * 2, 64)];
                prefixes[indexSlot][row] = buffer;
            }
        }
    }

    private ElvitiaValue[][] RentInsertKeys(TableIndex[] maintained)
    {
        // Without the latch, concurrent writers could share one scratch array, so each call gets a
        // fresh one; the shared array is reused only while writes queue on the latch.
        if (!SerialisesWrites)
            return new ElvitiaValue[maintained.Length][];
        if (_insertKeys is null || _insertKeys.Length < maintained.Length)
            _insertKeys = new ElvitiaValue[maintained.Length][];
        return _insertKeys;
    }

    private ElvitiaValue[][][] RentBatchKeys(int rows, TableIndex[] maintained)
    {
        ElvitiaValue[][][]? arr = _batchKeys;
        if (arr is null || arr.Length < rows)
        {
            var next = new ElvitiaValue[rows][][];
            if (arr is not null)
                Array.Copy(arr, next, arr.Length);
            arr = next;
            _batchKeys = arr;
        }

        for (int j = 0; j < rows; j++)
        {
            ElvitiaValue[][]? inner = arr[j];
            if (inner is null || inner.Length < maintained.Length)
            {
                var innerNext = new ElvitiaValue[maintained.Length][];
                if (inner is not null)
                    Array.Copy(inner, innerNext, inner.Length);
                inner = innerNext;
                arr[j] = inner;
            }

            // Each row gets one key array per maintained index, exactly as long as that index's
            // path count; FillKey writes into it.
            for (int i = 0; i < maintained.Length; i++)
            {
                int cols = maintained[i].Index.Paths.Count;
                if (inner[i] is null || inner[i].Length != cols)
                    inner[i] = new ElvitiaValue[cols];
            }
        }

        return arr;
    }

    private PageId[][] RentBatchLeafHints(int rows, int indexCount)
    {
        PageId[][]? arr = _batchLeafHints;
        if (arr is null || arr.Length < indexCount)
        {
            var next = new PageId[indexCount][];
            if (arr is not null)
                Array.Copy(arr, next, arr.Length);
            arr = next;
            _batchLeafHints = arr;
        }

        for (int i = 0; i < indexCount; i++)
        {
            if (arr[i] is null || arr[i].Length < rows)
                arr[i] = new PageId[rows];
            else
                Array.Clear(arr[i], 0, rows);
        }

        return arr;
    }

    /// <summary>
    /// Checks that no candidate for <paramref name="key"/> other than <paramref name="replacing"/>
    /// is a live holder of the key.
    /// </summary>
    /// <param name="leafHint">The covering leaf found by <see cref="PathIndex.CopyCandidates"/>.</param>
    private void DemandKey(in AccessToken token, HeapFile heap, ElvitiaTransaction transaction, CommitLog commitLog,
        CatalogIndex definition, PathIndex index, IReadOnlyList<ElvitiaValue> key, Span<Rid> found,
        Rid replacing, out PageId leafHint)
        => DemandKey(in token, heap, transaction, commitLog, definition, index, key, found, replacing, out leafHint, out _);

    private void DemandKey(in AccessToken token, HeapFile heap, ElvitiaTransaction transaction, CommitLog commitLog,
        CatalogIndex definition, PathIndex index, IReadOnlyList<ElvitiaValue> key, Span<Rid> found,
        Rid replacing, out PageId leafHint, out byte[] valuePrefix)
    {
        // This overload encodes the key itself and hands back the encoded prefix, which the batch
        // path uses for its within-batch set.
        int count = index.CopyCandidates(key, found, out leafHint, out valuePrefix);
        if (count < 0)
        {
            foreach (Rid rid in index.Candidates(key))
                Demand(in token, heap, transaction, commitLog, definition, index, key, rid, replacing);
            return;
        }

        for (int i = 0; i < count; i++)
            Demand(in token, heap, transaction, commitLog, definition, index, key, found[i], replacing);
    }

    private void DemandKey(in AccessToken token, HeapFile heap, ElvitiaTransaction transaction, CommitLog commitLog,
        CatalogIndex definition, PathIndex index, IReadOnlyList<ElvitiaValue> key, Span<Rid> found,
        Rid replacing, ReadOnlySpan<byte> valuePrefix, out PageId leafHint)
    {
        // This overload seeks with a prefix the caller already encoded.
        int count = index.CopyCandidates(valuePrefix, found, out leafHint);
        if (count < 0)
        {
            foreach (Rid rid in index.Candidates(key))
                Demand(in token, heap, transaction, commitLog, definition, index, key, rid, replacing);
            return;
        }

        for (int i = 0; i < count; i++)
            Demand(in token, heap, transaction, commitLog, definition, index, key, found[i], replacing);
    }

    private byte[][] RentUniquePrefixes(int slots)
    {
        // Fresh buffers per call unless writes are serialised, for the same reason as
        // RentInsertKeys.
        if (!SerialisesWrites)
        {
            var fresh = new byte[slots][];
            for (int i = 0; i < slots; i++) fresh[i] = new byte[64];
            return fresh;
        }

        if (_uniquePrefixes is null || _uniquePrefixes.Length < slots)
        {
            var next = new byte[slots][];
            if (_uniquePrefixes is not null)
                Array.Copy(_uniquePrefixes, next, _uniquePrefixes.Length);
            for (int i = 0; i < slots; i++)
                next[i] ??= new byte[64];
            _uniquePrefixes = next;
        }

        return _uniquePrefixes;
    }

    private int[] RentUniquePrefixLengths(int slots)
    {
        if (!SerialisesWrites)
            return new int[slots];
        if (_uniquePrefixLengths is null || _uniquePrefixLengths.Length < slots)
            _uniquePrefixLengths = new int[slots];
        else
            Array.Clear(_uniquePrefixLengths, 0, slots);
        return _uniquePrefixLengths;
    }

    private static ReadOnlySpan<byte> EncodeUniquePrefix(
        byte[][] prefixes, int[] lengths, int slot, IReadOnlyList<ElvitiaValue> key, PathIndex index)
    {
        var seekDirs = SeekDirections(index, key);
        byte[] buffer = prefixes[slot];
        while (true)
        {
            try
            {
                int length = KeyEncoder.WriteComposite(key, seekDirs, buffer);
                lengths[slot] = length;
                return buffer.AsSpan(0, length);
            }
            catch (ArgumentException)
            {
                // Same doubling as the batch path, keeping the grown buffer in its slot.
                buffer = new byte[Math.Max(buffer.Length * 2, 64)];
                prefixes[slot] = buffer;
            }
        }
    }

    /// <summary>
    /// The directions to encode a seek <paramref name="key"/> with: the index's per-path shape
    /// while the key names every index path, otherwise the directions of the paths it names.
    /// </summary>
    private static IReadOnlyList<SortDirection>? SeekDirections(PathIndex index,
        IReadOnlyList<ElvitiaValue> key)
    {
        var directions = index.Directions;
        // An index without per-path directions encodes with null directions.
        if (directions is null) return null;
        // A key naming only the first paths gets only their directions: three index directions and
        // a two-value key encode with the first two.
        if (key.Count >= directions.Count) return directions;

        var prefixDirections = new SortDirection[key.Count];
        for (int i = 0; i < key.Count; i++)
            prefixDirections[i] = directions[i];
        return prefixDirections;
    }

    private static bool KeyHasUndefined(IReadOnlyList<ElvitiaValue> key)
    {
        for (int j = 0; j < key.Count; j++)
            if (key[j].IsUndefined)
                return true;
        return false;
    }

    private void Demand(in AccessToken token, HeapFile heap, ElvitiaTransaction transaction, CommitLog commitLog,
        CatalogIndex definition, PathIndex index, IReadOnlyList<ElvitiaValue> key, Rid rid, Rid replacing)
    {
        // The version being replaced is skipped, so an UPDATE that keeps its key does not collide
        // with its own old row.
        if (rid == replacing) return;
        VersionPresence presence = heap.Probe(in token, rid, transaction.Snapshot, commitLog);
        // Missing and dead versions hold nothing, so they never block the key.
        if (presence is VersionPresence.Missing or VersionPresence.Dead) return;
        if (presence == VersionPresence.Visible)
        {
            // A visible holder of the value is a duplicate; a visible version that cannot be
            // read, or whose key no longer matches, is not.
            ElvitiaValue[]? held = null;
            // A visible holder only counts when its record can be read and its re-read key matches
            // this key or holds an undefined part; a stale index entry whose row now carries
            // another value is passed over.
            if (!heap.TryVisitVisible(in token, rid, transaction.Snapshot, commitLog,
                    record => held = KeyOfRecord(index, heap, record))
                || (held is not null && !KeyHasUndefined(held) && !KeysMatch(key, held))) return;
        }

        // A duplicate visible to this snapshot is a violation; an uncommitted holder, or one
        // committed after this snapshot began, is a conflict the caller may retry.
        string message = presence switch
        {
            VersionPresence.InFlight =>
                $"'{definition.Name}' on '{_table!.QualifiedName}' is unique, and another " +
                $"transaction is writing this value ({Describe(key)}); retry",
            VersionPresence.Invisible =>
                $"'{definition.Name}' on '{_table!.QualifiedName}' is unique, and another " +
                $"transaction took this value ({Describe(key)}) after this one began; retry",
            _ =>
                $"'{definition.Name}' on '{_table!.QualifiedName}' is unique, and this row " +
                $"duplicates a value it already holds ({Describe(key)})",
        };
        throw new ElvitiaQueryException(message);
    }

    private static bool KeysMatch(IReadOnlyList<ElvitiaValue> expected, IReadOnlyList<ElvitiaValue> actual)
    {
        // Keys of different length never match.
        if (expected.Count != actual.Count) return false;
        for (int j = 0; j < expected.Count; j++)
            if (!expected[j].Equals(actual[j])) return false;
        return true;
    }

    /// <summary>Files one row into every maintained index and the automatic index.</summary>
    public void Add(IReadOnlyList<KeyValuePair<PathId, ElvitiaValue>> members, Rid rid, Xid writer)
    {
        // Rows go into maintained indexes, so an index still being built receives them before it
        // is seekable.
        foreach (TableIndex entry in _maintained)
        {
            (_, PathIndex index) = entry;
            ElvitiaValue[] key = index.KeyOf(members);
            IReadOnlyList<PathId>? coveringPaths = index.CoveringPaths;
            if (coveringPaths is not null && coveringPaths.Count > 0)
            {
                var covering = new ElvitiaValue[coveringPaths.Count];
                index.FillCovering(members, covering);
                index.Insert(key, rid, writer, covering, default, default);
            }
            else
            {
                index.Insert(key, rid, writer, default, default, default);
            }
        }

        IndexAutomaticOrCatchUp(rid, members, writer);
    }

    /// <summary>Removes a pruned version from every maintained index.</summary>
    public void Remove(Rid rid, ReadOnlySpan<byte> record)
    {
        // Before AttachTo there is no heap: the documentary schema is used and the payload is
        // empty.
        RecordSchema schema = _heap?.Schema ?? RecordSchema.Documentary;
        byte[] payload = ResolvePayload(record, schema);
        foreach (TableIndex entry in _maintained)
        {
            (_, PathIndex index) = entry;
            // The key is rebuilt from the pruned record's bytes, so it names the entry that
            // version was filed under.
            index.Delete(index.KeyOfRecord(record, schema, payload), rid, default);
        }
    }

    private static ElvitiaValue[] KeyOfRecord(PathIndex index, HeapFile heap, ReadOnlySpan<byte> record)
    {
        RecordSchema schema = heap.Schema;
        return index.KeyOfRecord(record, schema, ResolvePayload(heap, record, schema));
    }

    private byte[] ResolvePayload(ReadOnlySpan<byte> record, RecordSchema schema)
    {
        HeapFile? heap = _heap;
        if (heap is null) return [];
        return ResolvePayload(heap, record, schema);
    }

    private static byte[] ResolvePayload(HeapFile heap, ReadOnlySpan<byte> record, RecordSchema schema)
        => heap.TryResolvePayload(record, schema) ?? [];

    /// <summary>Attaches the tuple to its heap, so pruned versions leave the indexes too.</summary>
    public void AttachTo(HeapFile heap)
    {
        ArgumentNullException.ThrowIfNull(heap);
        _heap = heap;
        // Only one prune callback is held, so attaching replaces any callback set before.
        heap.OnVersionPruned = Remove;
    }

    private static string Describe(IReadOnlyList<ElvitiaValue> key)
        => string.Join(", ", key.Select(value => value.ToString()));

    private sealed class ByteArrayEqualityComparer : IEqualityComparer<byte[]>
    {
        public static readonly ByteArrayEqualityComparer Instance = new();

        public bool Equals(byte[]? x, byte[]? y)
        {
            // Equality is by content, so two separately encoded copies of a key collide in the
            // within-batch set.
            if (ReferenceEquals(x, y)) return true;
            if (x is null || y is null) return false;
            return x.AsSpan().SequenceEqual(y);
        }

        public int GetHashCode(byte[] obj)
        {
            var hash = new HashCode();
            hash.AddBytes(obj);
            return hash.ToHashCode();
        }
    }

    /// <summary>
    /// Compares the rows of a batch by their encoded key prefixes.
    /// </summary>
    private sealed class PooledPrefixComparer : IEqualityComparer<int>
    {
        private byte[][] _prefixes = [];
        private int[] _lengths = [];

        public void Retarget(byte[][] prefixes, int[] lengths)
        {
            _prefixes = prefixes;
            _lengths = lengths;
        }

        public bool Equals(int x, int y)
            => _prefixes[x].AsSpan(0, _lengths[x]).SequenceEqual(_prefixes[y].AsSpan(0, _lengths[y]));

        public int GetHashCode(int row)
        {
            var hash = new HashCode();
            hash.AddBytes(_prefixes[row].AsSpan(0, _lengths[row]));
            return hash.ToHashCode();
        }
    }

    /// <summary>
    /// A read-only view of the first <c>count</c> items of a pooled array.
    /// </summary>
    private sealed class ArrayPrefix<T> : IReadOnlyList<T>
    {
        private readonly T[] _items;
        private readonly int _count;

        public ArrayPrefix(T[] items, int count)
        {
            _items = items;
            _count = count;
        }

        /// <summary>
        /// Count bounds Count and enumeration; entries past it are leftovers from earlier batches.
        /// </summary>
        public T this[int index] => _items[index];
        public int Count => _count;
        public IEnumerator<T> GetEnumerator()
        {
            for (int i = 0; i < _count; i++)
                yield return _items[i];
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
