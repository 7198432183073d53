using System.Threading;
using AlnoVio.Primitives;
using AlnoVio.Records;
using AlnoVio.Values;
using AlnoVio.Wal;

namespace AlnoVio.Indexing;

/// <summary>
/// The <c>$_path_idx</c> LSM path index. One index per document-store
/// database serves every collection (§12.2.1); <see cref="ObjectId"/>
/// is the leading key component, stripped from the run encoding
/// (§12.5.2).
/// </summary>
/// <remarks>
/// <para>
/// <b>Concurrency.</b>Every public method is safe under contention
/// (§29.2 <c>WR-IDX-FOREIGN-001</c>). An LSM is an ordinary
/// transactional relation visible to the optimizer and replication
/// (§12.2.1); per Decision 26 dictionary compaction and memtable
/// flushes are visible structural operations whose consistency must
/// not depend on the caller's own discipline. The object lock is a
/// leaf: no database lock is ever taken under it.
/// </para>
/// <para>
/// <b>Persistence.</b> Constructed with no <see cref="LsmStorage"/>
/// (migration path, unmounted database) the index is the §12.5.1.1
/// in-memory structure and <see cref="Open"/> is never involved.
/// Constructed with storage (a live database, Decision 7) the
/// structure is the durable §12.5.1.2 one — see <see cref="Open"/>.
/// </para>
/// </remarks>
public sealed class LsmPathIndex
{
    /// <summary>The §12.5.1.1 default memtable trigger.</summary>
    public const int DefaultMemtableCapacity = 4096;

    /// <summary>
    /// The size-tiered merge trigger: when this many runs at a level
    /// exist, they merge into one run a level up (§12.5.1.1, tunable).
    /// </summary>
    public const int Level0RunLimit = 4;

    /// <summary>
    /// This gives lexicographic order over unsigned bytes, with a proper prefix sorting first and
    /// null before any array. Memtable, key set, scans and merges all share it, and every range
    /// bound depends on it.
    /// </summary>
    private sealed class ByteArrayComparer : IComparer<byte[]>
    {
        public static ByteArrayComparer Instance { get; } = new();

        public int Compare(byte[]? x, byte[]? y)
        {
            if (x is null)
            {
                return y is null ? 0 : -1;
            }

            // For example, [1,2] sorts before [1,2,0], and [0x80] sorts after [0x7F].
            return y is null ? 1 : x.AsSpan().SequenceCompareTo(y);
        }
    }

    private readonly Lock _gate = new();
    private readonly List<ILsmRun> _runs = [];
    /// <summary>
    /// This map and _memtableKeys must hold exactly the same keys. MemtableRange reads keys from
    /// the set and ScanRange then indexes this dictionary with them.
    /// </summary>
    private readonly SortedDictionary<byte[], PathIndexEntry> _memtable;

    /// <summary>
    /// The memtable's seekable key index (WR-WAL-METRICS-001). The
    /// sorted dictionary cannot seek: every probe of it walked from
    /// its minimum. This is what makes a large working set behave —
    /// the intended tens-of-thousands-of-records case spent most of
    /// its time here.
    /// </summary>
    private readonly SortedSet<byte[]> _memtableKeys;

    private readonly int _memtableCapacity;
    private readonly LsmStorage? _storage;
    /// <summary>
    /// Sequences start at 1. Open raises this above every manifest sequence, including unreadable
    /// runs, so a new run never reuses one.
    /// </summary>
    private long _nextSequence = 1;
    private long _entriesWritten;
    private long _documentsIndexed;
    private long _bytesFlushed;
    private long _bytesCompacted;
    private long _flushes;
    private long _compactions;
    private long _memtableKeysExamined;

    /// <summary>
    /// The reused record buffer for logged writes. It is only touched
    /// under the object lock, so one buffer serves every call — and
    /// <see cref="BatchPayloadBytes"/> lets a whole batch travel in far
    /// fewer WAL appends than a record per key, each carrying a larger
    /// body.
    /// </summary>
    private byte[] _insertPayload;

    /// <summary>The byte bound of one bulk payload.</summary>
    private const int BatchPayloadBytes = 8192;

    /// <summary>
    /// Bulk batches stage into a thread-local list that is cleared and
    /// refilled rather than allocated: three per document at the
    /// intended corpus sizes was hundreds of thousands of allocations
    /// for nothing (WR-WAL-METRICS-001 outside-view findings).
    /// </summary>
    [ThreadStatic]
    private static List<KeyValuePair<byte[], PathIndexEntry>>? _batch;

    private static List<KeyValuePair<byte[], PathIndexEntry>> Batch()
    {
        // The list is shared per thread. A caller must finish with it, including reading its
        // Count, before anything on the same thread calls Batch again.
        var list = _batch ??= new List<KeyValuePair<byte[], PathIndexEntry>>();
        list.Clear();
        return list;
    }

    /// <summary>The $covered path's id (Decision 11).</summary>
    private static readonly PathId CoveredPath = PathDictionary.SystemPath("$covered");

    /// <summary>
    /// The horizon value meaning complete coverage (v0.5.14-alpha.0).
    /// An object with no $covered entry at all is uncovered (a
    /// pre-horizon database or an overflowed build); one carrying only
    /// this value is fully covered at every snapshot.
    /// </summary>
    public static readonly Xid CompleteHorizon = new(ulong.MaxValue);

    /// <summary>
    /// Runs whose bytes were not restorable at open, in manifest order
    /// (WR-IDX-RECOVERY-001). Non-empty means the index is degraded:
    /// the LSM holds what survived. Objects whose coverage depended on
    /// an unreadable run are in <see cref="Uncovered"/>.
    /// </summary>
    private readonly List<UnreadableRun> _unreadable = [];

    /// <summary>
    /// Objects whose path-graph coverage this session cannot guarantee
    /// (WR-INDEX-MAINT-001): their key range was spanned by an
    /// unreadable run. A path-graph lookup declines on them until
    /// MarkCovered is called — exactly the sound escape-table decline
    /// (§14.6).
    /// </summary>
    private readonly HashSet<uint> _suppressed = [];

    /// <summary>
    /// Each object's declared policy, registered by its owner as the
    /// manifest mounts (§12.5.4). Absent objects index under the
    /// constructing policy.
    /// </summary>
    private readonly Dictionary<uint, IndexingPolicy> _policies = new();

    /// <summary>
    /// Mounts an object's declared indexing policy (§12.5.4): called by
    /// the owner before any indexing of that object.
    /// </summary>
    public void Register(ObjectId objectId, IndexingPolicy policy)
    {
        // A second registration for the same object replaces the first.
        ArgumentNullException.ThrowIfNull(policy);
        lock (_gate)
        {
            _policies[objectId.Value] = policy;
            // A persistent index's record buffer must fit the largest key of every mounted policy.
            if (_storage is not null)
            {
                var needed = LsmMemtableLog.SizeFor(MaxKeyLength(policy));
                if (needed > _insertPayload.Length)
                {
                    _insertPayload = new byte[needed];
                }
            }
        }
    }

    /// <summary>The policy governing an object's index content (§12.5.4).</summary>
    public IndexingPolicy PolicyFor(ObjectId objectId)
    {
        lock (_gate)
        {
            // Unregistered objects fall back to the constructing policy.
            return _policies.TryGetValue(objectId.Value, out var policy)
                ? policy
                : Policy;
        }
    }

    /// <param name="policy">
    /// Which records and documents to index (§13.5). Null indexes
    /// everything — the migration path and diagnostic standard, and
    /// result-wise correct by construction.
    /// </param>
    /// <param name="memtableCapacity">
    /// The entry count that triggers a memtable flush (§12.5.1.1's
    /// default 4096).
    /// </param>
    /// <param name="storage">
    /// The durable home (Decision 7). Null is the in-memory structure;
    /// storage-mounted, mutations are WAL-logged and flushes and
    /// compactions reach pages.
    /// </param>
    public LsmPathIndex(IndexingPolicy? policy = null, int memtableCapacity = DefaultMemtableCapacity, LsmStorage? storage = null)
    {
        // Zero or negative is rejected; a capacity of 1 flushes after every add.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(memtableCapacity);
        Policy = policy ?? IndexingPolicy.IndexEverything;
        _memtableCapacity = memtableCapacity;
        _memtable = new SortedDictionary<byte[], PathIndexEntry>(ByteArrayComparer.Instance);
        _memtableKeys = new SortedSet<byte[]>(ByteArrayComparer.Instance);
        _storage = storage;
        // An in-memory index never logs, so it gets an empty buffer. A persistent one must fit one
        // record for the largest possible key, and at least one bulk payload.
        _insertPayload = storage is null
            ? []
            : new byte[Math.Max(LsmMemtableLog.SizeFor(MaxKeyLength(Policy)), BatchPayloadBytes)];
    }

    /// <summary>
    /// The largest key the configured policy can produce: two
    /// truncated values plus fixed framing and the RID suffix
    /// (WR-IDX-FOREIGN-001).
    /// </summary>
    private static int MaxKeyLength(IndexingPolicy policy)
        => policy.MaxIndexableValueBytes * 2 + 8 + 8 + 16;

    /// <summary>
    /// Opens the <c>$_path_idx</c> LSM over durable storage (Decision
    /// 7): the run manifest's chain is loaded before any write, so no
    /// previously durable run can be overwritten.
    /// </summary>
    /// <remarks>
    /// <para>
    /// A run whose pages are absent or corrupt is <b>operational loss
    /// of index content, never data loss</b> (WR-IDX-RECOVERY-001):
    /// records are truth, so the recovery contract is <i>restore the
    /// index runs, or declare those keys uncovered and repair by
    /// scan.</i> An unreadable run is skipped, its extent recorded in
    /// <see cref="Unreadable"/>, and its object's coverage suppressed
    /// in this session — lookups decline and callers scan, while
    /// reconciliation repairs (<c>MarkCovered</c> lifts the
    /// suppression once the object's table is known complete). The
    /// open itself is never failed: a damaged database must still be
    /// openable for repair.
    /// </para>
    /// <para>
    /// Suppression over-approximates a missing run's contents by
    /// construction — the unreadable run's entries cannot be known, so
    /// the whole object's coverage is withheld. That is the sound
    /// direction.
    /// </para>
    /// </remarks>
    public static LsmPathIndex Open(LsmStorage storage, IndexingPolicy? policy = null, int memtableCapacity = DefaultMemtableCapacity)
    {
        ArgumentNullException.ThrowIfNull(storage);
        var index = new LsmPathIndex(policy, memtableCapacity, storage);
        foreach (var descriptor in storage.Manifest.Read())
        {
            // For example, manifest sequences 3, 7 and 5 leave the next sequence at 8.
            index._nextSequence = Math.Max(index._nextSequence, descriptor.Sequence + 1);
            if (storage.Runs.TryOpen(descriptor, out var run, out var failure))
            {
                index._runs.Add(run!);
            }
            else
            {
                // A failure without a message is still recorded, with generic text.
                index._unreadable.Add(new UnreadableRun(descriptor, failure ?? "unreadable"));
                index.SuppressCoverage(descriptor);
            }
        }

        return index;
    }

    /// <summary>
    /// Runs this open could not restore (WR-IDX-RECOVERY-001): absent
    /// or corrupt pages. Their entries are not available — the owner
    /// repairs by scan and declares the keys covered.
    /// </summary>
    public IReadOnlyList<UnreadableRun> Unreadable
    {
        get
        {
            lock (_gate)
            {
                // Copied under the lock so callers get a snapshot they can enumerate freely.
                return [.. _unreadable];
            }
        }
    }

    /// <summary>
    /// Objects whose coverage this session withheld: any of their keys
    /// could have been in an unreadable run, or their coverage entries
    /// themselves were in one (WR-IDX-RECOVERY-001). Scan-only until
    /// <see cref="MarkCovered"/> restores it.
    /// </summary>
    public IReadOnlyList<ObjectId> Uncovered
    {
        get
        {
            lock (_gate)
            {
                var objects = new List<ObjectId>();
                // Copied under the lock so callers get a snapshot they can enumerate freely.
                objects.AddRange(_suppressed.Select(value => new ObjectId(value)));
                return [.. objects];
            }
        }
    }

    /// <summary>
    /// Suppresses coverage for every object whose keys span an
    /// unreadable run's key range. The leading bytes of an encoded key
    /// are its <see cref="ObjectId"/> (§12.5.2), and runs are sorted —
    /// so the range's first and last keys bound the objects involved.
    /// </summary>
    private void SuppressCoverage(LsmRunDescriptor descriptor)
    {
        // A key shorter than an ObjectId cannot name an object. Returning keeps Open from failing.
        if (descriptor.FirstKey.Length < sizeof(uint) || descriptor.LastKey.Length < sizeof(uint))
        {
            return; // defensive: not a mounted run's shape; nothing to name
        }

        var first = PathIndexKey.ExtractObjectId(descriptor.FirstKey).Value;
        var last = PathIndexKey.ExtractObjectId(descriptor.LastKey).Value;
        lock (_gate)
        {
            // Every id from first to last inclusive is suppressed, including ids with no keys. For
            // example, first 4 and last 6 suppress 4, 5 and 6.
            for (var objectValue = first; objectValue <= last; objectValue++)
            {
                _suppressed.Add(objectValue);
                // Dropping the cached horizon stops CoverageHorizon from answering a suppressed
                // object from the cache.
                _knownHorizon.Remove(objectValue);
            }
        }
    }

    /// <summary>
    /// The index's default policy (§12.5.4): the objects mounted for
    /// themselves; an unregistered object inherits it. Mixed-policy
    /// operation is <see cref="Register"/>, decided per object by its
    /// owner.
    /// </summary>
    public IndexingPolicy Policy { get; }

    /// <summary>
    /// Whether mutations reach pages (Decision 7). An index cannot flip
    /// this after construction — its durability is its class.
    /// </summary>
    public bool IsPersistent => _storage is not null;

    /// <summary>
    /// The runs' durable manifest, oldest first (§12.5.3) — what the
    /// checkpoint writes and recovery reopens. Only persisted runs
    /// appear; in-memory runs have no bytes to name.
    /// </summary>
    public IReadOnlyList<LsmRunDescriptor> Descriptors
    {
        get
        {
            lock (_gate)
            {
                return [.. DescriptorsUnlocked()];
            }
        }
    }

    /// <summary>Durable runs in the set, not counting the memtable.</summary>
    public int RunCount
    {
        get
        {
            lock (_gate)
            {
                return _runs.Count;
            }
        }
    }

    /// <summary>Live entries currently in the memtable.</summary>
    public int MemtableCount
    {
        get
        {
            lock (_gate)
            {
                return _memtable.Count;
            }
        }
    }

    /// <summary>
    /// Measurements (WR-CORE-BUILD-ATTR-001): visibility into writes,
    /// flushes and merges. Never-reset counters constitute an interval
    /// snapshot when two readings are compared.
    /// </summary>
    public LsmStatistics Statistics
    {
        get
        {
            lock (_gate)
            {
                return new LsmStatistics(
                    _entriesWritten, _documentsIndexed,
                    _bytesFlushed, _bytesCompacted,
                    _flushes, _compactions, _memtableKeysExamined);
            }
        }
    }

    /// <summary>
    /// Indexes one record: for each policy-selected path (Decision 11),
    /// an entry
    /// under the record's immutable RID, carrying the inserting xid (§12.6).
    /// </summary>
    /// <remarks>
    /// The record carries its own path bindings (Decision 16), so no
    /// schema snapshot is needed — and none could agree across a field's
    /// own ADD and REMOVE, which is why bindings live in the record.
    /// </remarks>
    /// <returns>The number of index entries written.</returns>
    public int IndexRecord(ObjectId objectId, Rid rid, ReadOnlySpan<byte> record, RecordSchema schema, PathDictionary paths, Xid xmin)
    {
        ArgumentNullException.ThrowIfNull(schema);
        ArgumentNullException.ThrowIfNull(paths);

        // PolicyFor takes the lock itself, so it runs before this method holds it.
        var policy = PolicyFor(objectId);
        if (policy.Mode == IndexingMode.None)
        {
            return 0; // declared no-value-indexing objects write nothing
        }

        var members = RecordAccessor.GetBoundPaths(record, schema);
        var entries = Batch();
        foreach (var pathId in members)
        {
            if (RecordAccessor.TryGetValue(record, schema, pathId, out var value) &&
                paths.TryGetPath(pathId, out var name) &&
                policy.ShouldIndex(name, value))
            {
                entries.Add(new KeyValuePair<byte[], PathIndexEntry>(
                    PathIndexKey.Encode(objectId, pathId, value, rid),
                    new PathIndexEntry(xmin, false)));
            }
        }

        // Members that encode to the same key collapse to one memtable entry. The returned count
        // and _entriesWritten still count each one.
        AddBatch(entries);
        lock (_gate)
        {
            // A document counts even when it produced no entries. Only mode None skips the count.
            _documentsIndexed++;
        }

        return entries.Count;
    }

    /// <summary>
    /// Indexes one document's members (WR-IDX-MULTIKEY-001): one entry
    /// per policy-selected path and value, in model order. Two members
    /// carrying the same path and scalar value index one key.
    /// </summary>
    public int IndexMembers(
        ObjectId objectId,
        Rid rid,
        IReadOnlyList<KeyValuePair<PathId, ElvitiaValue>> members,
        PathDictionary paths,
        Xid xmin)
    {
        ArgumentNullException.ThrowIfNull(members);
        ArgumentNullException.ThrowIfNull(paths);

        var policy = PolicyFor(objectId);
        if (policy.Mode == IndexingMode.None)
        {
            return 0;
        }

        var entries = Batch();
        for (var ordinal = 0; ordinal < members.Count; ordinal++)
        {
            var pathId = members[ordinal].Key;
            var value = members[ordinal].Value;
            if (paths.TryGetPath(pathId, out var name) && policy.ShouldIndex(name, value))
            {
                entries.Add(new KeyValuePair<byte[], PathIndexEntry>(
                    PathIndexKey.Encode(objectId, pathId, value, rid),
                    new PathIndexEntry(xmin, false)));
            }
        }

        AddBatch(entries);
        lock (_gate)
        {
            _documentsIndexed++;
        }

        return entries.Count;
    }

    /// <summary>
    /// Writes tombstones for a record's entries (§12.6: REMOVE, or the
    /// old body half of an update). Physical removal is VACUUM's call.
    /// </summary>
    public void RemoveRecord(ObjectId objectId, Rid rid, ReadOnlySpan<byte> record, RecordSchema schema, PathDictionary paths, Xid xmax)
    {
        ArgumentNullException.ThrowIfNull(schema);
        ArgumentNullException.ThrowIfNull(paths);

        var policy = PolicyFor(objectId);
        if (policy.Mode == IndexingMode.None)
        {
            return;
        }

        var entries = Batch();
        foreach (var pathId in RecordAccessor.GetBoundPaths(record, schema))
        {
            if (RecordAccessor.TryGetValue(record, schema, pathId, out var value) &&
                paths.TryGetPath(pathId, out var name) &&
                policy.ShouldIndex(name, value))
            {
                // The tombstone uses the insert's key encoding, so it replaces the insert in the
                // memtable or shadows it in a run.
                entries.Add(new KeyValuePair<byte[], PathIndexEntry>(
                    PathIndexKey.Encode(objectId, pathId, value, rid),
                    new PathIndexEntry(xmax, true)));
            }
        }

        // Removals do not advance _documentsIndexed.
        AddBatch(entries);
    }

    /// <summary>Adds one entry directly (used by tests and the executor's DML seam).</summary>
    public void Add(byte[] key, PathIndexEntry entry)
    {
        ArgumentNullException.ThrowIfNull(key);

        lock (_gate)
        {
            // If the WAL append throws, the memtable is never touched.
            if (_storage is not null)
            {
                // WAL-first (§7.3): the logical mutation is logged
                // before it reaches pages (Decision 7, LSM WP-0). The
                // payload travels as the index's own record — no
                // page-body framing.
                var length = LsmMemtableLog.Write(_insertPayload, key, entry);
                _storage.Log.Append(
                    WalRecordType.LsmMemtableInsert,
                    _storage.Writer,
                    PageId.None,
                    Lsn.Invalid,
                    WalRecordFlags.None,
                    _insertPayload.AsSpan(0, length));
            }

            Hold(key, entry);
            // Using "at or above" flushes when the count reaches capacity exactly.
            if (_memtable.Count >= _memtableCapacity)
            {
                FlushUnlocked();
            }
        }
    }

    /// <summary>
    /// Adds a batch of entries under one lock acquisition with their
    /// logical mutations coalesced into as few WAL appends as the
    /// payload bound allows (Decision 7, WR-WAL-METRICS-001). A batch
    /// unit's per-call transaction acquisition, record allocation and
    /// WAL lock turn — not the memtable — were the 1.2-million-run
    /// measurement's cost; one append per key was the same cost at a
    /// higher grain.
    /// </summary>
    public void AddBatch(IReadOnlyList<KeyValuePair<byte[], PathIndexEntry>> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);
        if (entries.Count == 0)
        {
            return;
        }

        if (entries.Count == 1)
        {
            // A single entry goes through Add and is logged as one record.
            Add(entries[0].Key, entries[0].Value);
            return;
        }

        lock (_gate)
        {
            // WAL-first (§7.3): the batch is logged, coalesced into as
            // few appends as the payload bound allows, before any entry
            // reaches the memtable.
            if (_storage is not null)
            {
                LogBatchUnlocked(entries);
            }

            // The whole batch is held before the capacity check, so one flush can exceed capacity.
            // For example, with capacity 4096, 4000 held and a 500-entry batch, the flush writes
            // 4500 entries.
            for (var index = 0; index < entries.Count; index++)
            {
                Hold(entries[index].Key, entries[index].Value);
            }

            if (_memtable.Count >= _memtableCapacity)
            {
                FlushUnlocked();
            }
        }
    }

    /// <summary>
    /// Holds an entry under the object lock: the one memtable write
    /// path every mutation shares, logged or not (§12.9.4).
    /// </summary>
    private void Hold(byte[] key, PathIndexEntry entry)
    {
        _memtable[key] = entry;
        _memtableKeys.Add(key);
        _entriesWritten++;
    }

    /// <summary>
    /// Logs a batch's mutations as one coalesced record stream, each
    /// append bounded by the reused payload buffer (Decision 7).
    /// </summary>
    private void LogBatchUnlocked(IReadOnlyList<KeyValuePair<byte[], PathIndexEntry>> entries)
    {
        var length = 0;
        for (var index = 0; index < entries.Count; index++)
        {
            var needed = LsmMemtableLog.SizeFor(entries[index].Key.Length);
            // A payload is sent only when it holds something and the next record would overflow.
            // This relies on every single record fitting the buffer, which the constructor sizes
            // from the policy's largest key.
            if (length > 0 && length + needed > _insertPayload.Length)
            {
                AppendPayloadUnlocked(length);
                length = 0;
            }

            length += LsmMemtableLog.Write(
                _insertPayload.AsSpan(length),
                entries[index].Key,
                entries[index].Value);
        }

        // The final partial payload is always sent.
        if (length > 0)
        {
            AppendPayloadUnlocked(length);
        }
    }

    /// <summary>Logs one payload (lock held).</summary>
    private void AppendPayloadUnlocked(int length)
    {
        _storage!.Log.Append(
            WalRecordType.LsmMemtableInsert,
            _storage.Writer,
            PageId.None,
            Lsn.Invalid,
            WalRecordFlags.None,
            _insertPayload.AsSpan(0, length));
    }

    /// <summary>
    /// Declares an object's coverage complete through a snapshot's
    /// horizon (v0.5.14-alpha.0): entries committed at or before
    /// <paramref name="horizon"/> are reflected in this structure,
    /// including prior deletions. Requires the DDL build lock (the
    /// caller's job, as for <see cref="MarkCovered"/>); a concurrently
    /// committing writer may not yet have indexed the change, and the
    /// caller must tolerate that — it was not part of that snapshot.
    /// A lower horizon than a prior one is ignored (monotonic).
    /// </summary>
    public void MarkCoveredThrough(ObjectId objectId, Xid horizon)
    {
        // The invalid xid cannot be a horizon and is rejected before anything is logged.
        if (horizon.IsInvalid)
        {
            throw new ArgumentException("coverage horizon cannot be the invalid xid", nameof(horizon));
        }

        lock (_gate)
        {
            // Only a finite horizon below a cached finite one is dropped, and nothing is written
            // for it.
            if (_knownHorizon.TryGetValue(objectId.Value, out var existing) &&
                existing != CompleteHorizon.Value &&
                horizon.Value != CompleteHorizon.Value &&
                horizon.Value < existing)
            {
                return; // never weaken an established horizon without rebuilding
            }
        }

        // The marker's Rid is default, so marking the same horizon again produces the same key.
        // Bootstrap makes the marker visible to every snapshot.
        Add(
            PathIndexKey.Encode(
                objectId,
                CoveredPath,
                ElvitiaValue.FromInt64((long)horizon.Value),
                default),
            new PathIndexEntry(Xid.Bootstrap, false));

        lock (_gate)
        {
            // Suppression is lifted only after the marker has been logged and held.
            _suppressed.Remove(objectId.Value);
            _knownHorizon[objectId.Value] = horizon.Value;
        }
    }

    /// <summary>
    /// Declares an object's index coverage complete: every current row
    /// reaches the structure, keyed under <see cref="Xid.Bootstrap"/>
    /// (visible to all, §12.1.2). A session that builds an object's
    /// indexes calls this after its catalog write commits; an object
    /// with no $covered entry is uncovered,
    /// and the path graph returns null for it.
    /// </summary>
    public void MarkCovered(ObjectId objectId)
    {
        MarkCoveredThrough(objectId, CompleteHorizon);
    }

    /// <summary>Whether the object is covered: it has a coverage horizon.</summary>
    public bool Covers(ObjectId objectId) => CoverageHorizon(objectId) is not null;

    /// <summary>
    /// The coverage horizon, or null when the object is uncovered
    /// (absent or suppressed by an unreadable run). A horizon is cached
    /// once known.
    /// </summary>
    public Xid? CoverageHorizon(ObjectId objectId)
    {
        lock (_gate)
        {
            // Suppression is checked before the cache; a suppressed object is uncovered even with
            // a cached horizon.
            if (_suppressed.Contains(objectId.Value))
            {
                return null;
            }

            if (_knownHorizon.TryGetValue(objectId.Value, out var horizon))
            {
                return new Xid(horizon);
            }
        }

        // Not known: either uncovered (the common refusal, answered
        // with one small bounded point lookup — §15.2) or covered in a
        // durable run only after a reopen. Only the marker's presence
        // matters here — one bounded scan of the $covered path, never a
        // collection count (Decision 7), and no whole-table pass.
        if (FindPathExists(objectId, CoveredPath).Count == 0)
        {
            return null;
        }

        // A covered-marker key whose value decodes as an int64 is a
        // horizon; the largest horizon wins. Any other shape is not
        // evidence.
        var reconciliationCoverageChecksum = ReadCoverageHorizonValue(objectId);
        if (!reconciliationCoverageChecksum.HasValue)
        {
            return null;
        }

        lock (_gate)
        {
            // Suppression is checked again because the lock was released during the scans.
            if (_suppressed.Contains(objectId.Value))
            {
                return null;
            }

            _knownHorizon[objectId.Value] = reconciliationCoverageChecksum.Value.Value;
        }

        return reconciliationCoverageChecksum;
    }

    /// <summary>
    /// Whether the object's path-graph coverage can serve a snapshot
    /// (v0.5.14-alpha.0): true when the horizon is complete or covers
    /// the snapshot's <see cref="Snapshot.Xmax"/>. The optimizer's
    /// single check — the executor's decline-on-null (§14.6) stays the
    /// fallback for queries that reach an uncovered object anyway.
    /// </summary>
    public bool CanAnswer(ObjectId objectId, in Transactions.Snapshot snapshot)
    {
        var horizon = CoverageHorizon(objectId);
        if (horizon is null)
        {
            return false;
        }

        if (horizon.Value == CompleteHorizon)
        {
            return true;
        }

        // A transaction's own writes are indexed under its own xid,
        // which can sit past its snapshot's xmax, so this comparison
        // must be error-biasing: only a horizon that *proves* coverage
        // — complete, or at or past xmax — admits the path graph.
        // Lineage (lower values) cannot easily prove that it reflects
        // this transaction's own writes (WR-INDEX4-006).
        return horizon.Value.Value >= snapshot.Xmax.Value;
    }

    /// <summary>
    /// Keyed by ObjectId value. SuppressCoverage clears an object's entry.
    /// </summary>
    private readonly Dictionary<uint, ulong> _knownHorizon = new();

    private Xid? ReadCoverageHorizonValue(ObjectId objectId)
    {
        // Horizons are stored as int64. The raw values -1 and 1 mean
        // complete coverage; any other value is the horizon itself.
        Xid DecodeHorizon(long raw)
        {
            if (raw is not -1 and not 1)
            {
                return new Xid((ulong)raw);
            }

            return CompleteHorizon;
        }

        ulong? best = null;

        void Consider(long raw)
        {
            var horizon = DecodeHorizon(raw);
            // The largest decoded horizon wins.
            if (best is null || horizon.Value > best.Value)
            {
                best = horizon.Value;
            }
        }

        // Memtable candidates for this object's covered marker. Keys
        // whose values do not decode as int64 are skipped.
        lock (_gate)
        {
            var prefix = PathIndexKey.PathPrefix(objectId, CoveredPath);
            var to = PathIndexKey.UpperBound(prefix);
            if (to.Length > 0)
            {
                foreach (var run in _runs)
                {
                    foreach (var (key, _) in run.Scan(prefix, to))
                    {
                        if (key.Length > sizeof(uint) * 2 + 8 &&
                            KeyEncoder.TryDecodeLeadingInt64(
                                key.AsSpan(8, key.Length - 8 - 8), out var runRaw, out _))
                        {
                            Consider(runRaw);
                        }
                    }
                }

                foreach (var key in MemtableRange(prefix, to))
                {
                    if (key.Length > sizeof(uint) * 2 + 8)
                    {
                        // A shorter key cannot carry an int64 value.
                        if (KeyEncoder.TryDecodeLeadingInt64(
                                key.AsSpan(8, key.Length - 8 - 8), out var raw, out _))
                        {
                            Consider(raw);
                        }
                    }
                }
            }
        }

        if (best is not null)
        {
            return new Xid(best.Value);
        }

        if (FindPathExists(objectId, CoveredPath).Count > 0)
        {
            // Markers exist only in durable runs: a marker carrying the
            // complete value answers complete, and markers of any
            // other shape are not evidence.
            var complete = Find(
                objectId,
                CoveredPath,
                ElvitiaValue.FromInt64(1));
            if (complete.Count > 0)
            {
                return CompleteHorizon;
            }

            _ = Find(
                objectId,
                CoveredPath,
                ElvitiaValue.FromInt64((long)CompleteHorizon.Value)).Count;
            return null;
        }

        return null;
    }

    /// <summary>
    /// A point scan (§14.6): entries with this path and value. Entries
    /// whose newer counterpart is a tombstone are excluded, and RIDs are
    /// merged across runs.
    /// </summary>
    /// <returns>The matching RIDs in ascending index-key order.</returns>
    public IReadOnlyList<Rid> Find(ObjectId objectId, PathId pathId, ElvitiaValue value)
    {
        // Selects every key that starts with this path and value, from the value prefix to its
        // upper bound.
        var min = PathIndexKey.ValuePrefix(objectId, pathId, value);
        var max = PathIndexKey.UpperBound(min);
        return ScanRange(min, max);
    }

    /// <summary>
    /// The EXISTS range scan: every indexed entry for a path where that
    /// path is present. Null semantics mean this is <i>not</i> the complement
    /// of <see cref="Find"/> for NULL-valued occurrences.
    /// </summary>
    public IReadOnlyList<Rid> FindPathExists(ObjectId objectId, PathId pathId)
    {
        var min = PathIndexKey.PathPrefix(objectId, pathId);
        return ScanRange(min, PathIndexKey.UpperBound(min));
    }

    /// <summary>
    /// A range scan (§14.6): entries with this path and a value within
    /// [fromInclusive, toExclusive).
    /// </summary>
    /// <param name="toExclusive">A prefix-length value; used as a BETWEEN upper bound.</param>
    public IReadOnlyList<Rid> FindRange(ObjectId objectId, PathId pathId, ElvitiaValue fromInclusive, ElvitiaValue toExclusive)
    {
        var min = PathIndexKey.ValuePrefix(objectId, pathId, fromInclusive);
        var max = PathIndexKey.ValuePrefix(objectId, pathId, toExclusive);
        return ScanRange(min, max);
    }

    private IReadOnlyList<Rid> ScanRange(byte[] from, byte[] to)
    {
        // Results come out in ascending key order because this map uses the index comparer.
        var merged = new SortedDictionary<byte[], (long Sequence, PathIndexEntry Entry)>(ByteArrayComparer.Instance);

        lock (_gate)
        {
            // Oldest runs first, so a newer run's entry for the same
            // key replaces the older one.
            foreach (var run in _runs.OrderBy(r => r.Sequence))
            {
                foreach (var (key, entry) in run.Scan(from, to))
                {
                    merged[key] = (run.Sequence, entry);
                }
            }

            foreach (var key in MemtableRange(from, to))
            {
                // Memtable entries replay last with the highest sequence, so they override every
                // run.
                merged[key] = (long.MaxValue, _memtable[key]);
            }
        }

        var rids = new List<Rid>();
        foreach (var (key, value) in merged)
        {
            // A tombstone hides its key, so a memtable tombstone suppresses a run's live entry for
            // the same key.
            if (!value.Entry.IsTombstone)
            {
                rids.Add(PathIndexKey.ExtractRid(key));
            }
        }

        return rids;
    }

    /// <summary>
    /// Seeks the memtable's sorted range (WR-WAL-METRICS-001): with the
    /// dictionary alone, every probe walked its tree from the minimum
    /// — O(n) per probe, the measured collapse at a million documents.
    /// </summary>
    private List<byte[]> MemtableRange(byte[] from, byte[] to)
    {
        var hits = new List<byte[]>();
        if (_memtableKeys.Count == 0)
        {
            return hits;
        }

        // An empty upper bound is open-ended; GetViewBetween rejects an
        // inverted range.
        var maximum = to.Length != 0 ? to : _memtableKeys.Max!;
        // A start past the maximum would make GetViewBetween throw, so it returns no hits instead.
        if (ByteArrayComparer.Instance.Compare(from, maximum) > 0)
        {
            return hits;
        }

        // GetViewBetween includes its upper bound, so the comparison against "to" makes the range
        // exclusive. For example, with keys 01, 02 and 03, from 01 and to 03, the view yields all
        // three and the loop stops at 03, returning 01 and 02.
        foreach (var key in _memtableKeys.GetViewBetween(from, maximum))
        {
            // The key that stops the loop is counted too.
            _memtableKeysExamined++;
            if (to.Length != 0 && key.AsSpan().SequenceCompareTo(to) >= 0)
            {
                break;
            }

            hits.Add(key);
        }

        return hits;
    }

    /// <summary>Writes the memtable out as a new sorted run.</summary>
    public void Flush()
    {
        lock (_gate)
        {
            FlushUnlocked();
        }
    }

    private void FlushUnlocked()
    {
        if (_memtable.Count == 0)
        {
            return;
        }

        // Enumerating the sorted dictionary yields keys in ascending comparer order, the order
        // LsmRun.Create receives.
        var ordered = _memtable.ToArray();
        var run = LsmRun.Create(ordered, level: 0, _nextSequence++);
        // The run is stored, and the manifest updated when persistent, before the memtable is
        // cleared. If Store throws, the memtable keeps its entries.
        _runs.Add(Store(run));
        // The dictionary and the key set are cleared together; they must always hold the same
        // keys.
        _memtable.Clear();
        _memtableKeys.Clear();
        _bytesFlushed += run.SizeInBytes;
        _flushes++;
        // Every flush checks for compaction, which may cascade through several levels.
        CompactUnlocked();
    }

    private void CompactUnlocked()
    {
        for (var level = 0; ; level++)
        {
            var atLevel = _runs.Where(r => r.Level == level).OrderBy(r => r.Sequence).ToList();
            // The same run limit applies at every level, not only level 0. The cascade stops at
            // the first level holding fewer runs than the limit. For example, four level-0 runs
            // merge into one level-1 run; if level 1 then holds four runs, they merge into level
            // 2.
            if (atLevel.Count < Level0RunLimit)
            {
                return;
            }

            // Oldest first: a newer run's entry replaces the older copy
            // of its key, and the merged map sorts by the index's own
            // memcmp order before the new run is cut.
            var merged = new SortedDictionary<byte[], PathIndexEntry>(ByteArrayComparer.Instance);
            foreach (var source in atLevel)
            {
                foreach (var (key, entry) in source.ScanAll())
                {
                    merged[key] = entry;
                }
            }

            // Tombstones shadow every older copy of their key. Once no
            // run exists at a higher level, they have shadowed
            // everything they ever will and can be dropped (§12.5.1.1).
            var olderRunExists = _runs.Any(r => r.Level > level && !atLevel.Contains(r));
            var output = olderRunExists
                ? merged.ToArray()
                : merged.Where(e => !e.Value.IsTombstone).ToArray();

            // A compaction's output run lives above its inputs; recency
            // is decided by key order inside the run, so this is about
            // tiering, not visibility.
            var run = LsmRun.Create(output, level: level + 1, _nextSequence++);
            // Output size is taken before Store, and only output bytes count as compacted.
            var outputSize = run.SizeInBytes;
            _runs.Add(Store(run));

            // Reclaim the inputs only after the merged run is stored.
            foreach (var input in atLevel)
            {
                _runs.Remove(input);
                Discard(input);
            }

            _bytesCompacted += outputSize;
            _compactions++;
        }
    }

    private ILsmRun Store(LsmRun run)
    {
        if (_storage is null)
        {
            return run;
        }

        var persisted = _storage.Runs.Persist(_storage.Writer, run);
        // The manifest commits before the run is published: a crash in
        // between leaves an unreferenced chain, orphaned and reclaimed,
        // never a run the manifest does not name (Decision 7).
        _storage.Manifest.Add(_storage.Writer, persisted.Descriptor);
        return persisted;
    }

    /// <summary>
    /// Frees a persisted run's pages after the manifest has stopped
    /// naming it (§27.5 reachability, Decision 7). Ephemeral runs have
    /// nothing to free.
    /// </summary>
    private void Discard(ILsmRun run)
    {
        // Nothing is freed for an in-memory index or a run that was never persisted.
        if (_storage is null || run is not PersistedLsmRun persisted)
        {
            return;
        }

        // The manifest stops naming the run before its pages are freed, so the manifest never
        // names freed pages.
        _storage.Manifest.Remove(_storage.Writer, persisted.Sequence);
        _storage.Runs.Free(_storage.Writer, persisted.Descriptor);
    }

    private IEnumerable<LsmRunDescriptor> DescriptorsUnlocked()
    {
        return _runs.OfType<PersistedLsmRun>().Select(run => run.Descriptor);
    }

    /// <summary>
    /// Reaps allocated LSM run pages that neither the manifest nor a live
    /// run names: chains orphaned by a crash between persisting a run and
    /// its manifest change. Only pages whose header type is
    /// <c>LsmRun</c> are considered.
    /// </summary>
    /// <returns>The number of pages freed.</returns>
    public int ReapOrphanedRunPages(Paging.PageAllocator allocator, Buffers.BufferPool pool)
    {
        ArgumentNullException.ThrowIfNull(allocator);
        ArgumentNullException.ThrowIfNull(pool);
        if (_storage is null)
        {
            // In-memory only: an unmounted LsmPathIndex never allocates pages.
            return 0;
        }

        lock (_gate)
        {
            // A page counts as referenced if either the durable manifest or a run in the live set
            // names it.
            var referenced = new HashSet<uint>();
            foreach (var d in _storage.Manifest.Read())
            {
                foreach (var page in d.Pages)
                {
                    referenced.Add(page.Value);
                }
            }

            foreach (var d in DescriptorsUnlocked())
            {
                foreach (var page in d.Pages)
                {
                    referenced.Add(page.Value);
                }
            }

            var orphans = new List<PageId>();
            // Orphans are collected first and freed after the scan, so the allocator is not
            // changed while its allocated pages are being enumerated.
            foreach (var pageId in allocator.AllocatedPages())
            {
                if (referenced.Contains(pageId.Value))
                {
                    continue;
                }

                using var pageRef = pool.Fix(pageId, Buffers.PageLatchMode.Read,
                    Buffers.BufferAccessStrategy.Normal);
                var header = new Paging.PageHeader(pageRef.Bytes);
                // Only pages whose header says LsmRun are freed. An unreferenced page of any other
                // type is never touched.
                if (header.PageType == Paging.PageType.LsmRun)
                {
                    orphans.Add(pageId);
                }
            }

            foreach (var page in orphans)
            {
                allocator.Free(page);
            }

            return orphans.Count;
        }
    }

    /// <summary>Durable bytes currently occupied by runs (the disk-size signal, Decision 10).</summary>
    public long LiveBytes
    {
        get
        {
            lock (_gate)
            {
                // This sums every run in the set. Without storage, those are in-memory runs.
                return _runs.Sum(r => r.SizeInBytes);
            }
        }
    }
}
