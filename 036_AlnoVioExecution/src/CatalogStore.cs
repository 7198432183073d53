using AlnoVio.Buffers;
using AlnoVio.Heap;
using AlnoVio.Indexing;
using AlnoVio.Json;
using AlnoVio.Paging;
using AlnoVio.Primitives;
using AlnoVio.Records;
using AlnoVio.Recovery;
using AlnoVio.Sql.Binding;
using AlnoVio.Sql.Catalog;
using AlnoVio.Security;
using AlnoVio.Transactions;
using AlnoVio.Values;

namespace AlnoVio.Execution;

/// <summary>
/// The engine's durable catalogue - the on-disk home of every user object
/// definition <seealso cref="CatalogEntry" />.
///
/// <para>
/// It owns one heap <c>(System, 0)</c> holding one documentary record
/// per user object
/// <seealso cref="CatalogCodec" />. The entries are ordinary heap tuples
/// written under whatever transaction stores them, so a DDL change stands or
/// falls as one unit with that transaction. This store is the sole surface
/// through which the engine touches that heap, and it reads under the
/// transaction's <see cref="Snapshot" />, so a transaction sees only the
/// catalogue it is entitled to.
/// </para>
/// </summary>
public sealed class CatalogStore
{
    /// <summary>
    /// The catalogue heap's object id: the reserved system object, zero.
    /// </summary>
    public static readonly ObjectId SystemObjectId = new(0);
    private readonly HeapFile _heap;
    private readonly CommitLog _commitLog;
    /// <summary>
    /// Instances come only from Create, which builds a new heap, or Open, which attaches to an
    /// existing first page.
    /// </summary>
    private CatalogStore(HeapFile heap, CommitLog commitLog)
    {
        _heap = heap;
        _commitLog = commitLog;
    }
    /// <summary>The catalogue heap's first page.</summary>
    public PageId FirstPage => _heap.FirstPage;
    /// <summary>
    /// Creates a fresh catalogue heap inside the given transaction.
    /// </summary>
    public static CatalogStore Create(BufferPool pool, PageMutator mutator, PageAllocator allocator,
        ElvitiaTransaction transaction, CommitLog commitLog) =>
        new(HeapFile.Create(pool, mutator, allocator, SystemObjectId, transaction), commitLog);
    /// <summary>Re-opens the catalogue heap at its recorded first page, for reload.</summary>
    public static CatalogStore Open(BufferPool pool, PageMutator mutator, PageAllocator allocator,
        PageId firstPage, CommitLog commitLog) =>
        new(new HeapFile(pool, mutator, allocator, SystemObjectId, firstPage), commitLog);
    /// <summary>Records <paramref name="entry" />, replacing its standing entry within the transaction - an upsert by object id.</summary>
    public void Save(ElvitiaTransaction transaction, CatalogEntry entry)
    {
        ArgumentNullException.ThrowIfNull(transaction);
        ArgumentNullException.ThrowIfNull(entry);
        // Find runs under this transaction's snapshot. It therefore sees the transaction's own
        // earlier save, and repeated saves update one record rather than inserting duplicates.
        Put(transaction, CatalogCodec.Encode(entry), Find(transaction, entry.Object.Id.Value));
    }
    /// <summary>
    /// Deletes the record stored for <paramref name="objectId" />.
    /// Returns <c>false</c> when no such record is stored.
    /// </summary>
    public bool Forget(ElvitiaTransaction transaction, ObjectId objectId)
    {
        ArgumentNullException.ThrowIfNull(transaction);
        var rid = Find(transaction, objectId.Value);
        if (rid.IsNone)
            return false;
        // The delete is made under the transaction, so a rollback brings the record back.
        _heap.Delete(AccessToken.System, transaction, rid);
        return true;
    }
    /// <summary>
    /// Re-stores a standing entry marked dropped by <paramref name="droppedBy" />,
    /// within the transaction. Returns <c>false</c> when no entry is stored
    /// under the id.
    /// </summary>
    public bool MarkDropped(ElvitiaTransaction transaction, CatalogEntry entry, Xid droppedBy)
    {
        ArgumentNullException.ThrowIfNull(transaction);
        ArgumentNullException.ThrowIfNull(entry);
        var rid = Find(transaction, entry.Object.Id.Value);
        if (rid.IsNone)
            return false;
        // The caller's entry is stored with DroppedBy set, so all its other fields replace the
        // stored ones. The record stays in the heap until it is forgotten.
        Put(transaction, CatalogCodec.Encode(entry with { DroppedBy = droppedBy }), rid);
        return true;
    }
    /// <summary>
    /// Re-snapshots the catalogue's path table - one record per file,
    /// upserted under the given transaction.
    /// </summary>
    public void SavePaths(ElvitiaTransaction transaction, IReadOnlyList<string> snapshot)
    {
        ArgumentNullException.ThrowIfNull(transaction);
        ArgumentNullException.ThrowIfNull(snapshot);
        // A null id selects the single path-snapshot record, so every save rewrites that one
        // record.
        Put(transaction, CatalogCodec.EncodePaths(snapshot), Find(transaction, null));
    }

    /// <summary>
    /// Re-snapshots the catalogue's row-access permission rules - one
    /// record per database, upserted under the given transaction. The whole
    /// list is rewritten on every change.
    /// </summary>
    public void SavePermissions(ElvitiaTransaction transaction,
        IReadOnlyList<AccessRule> rules)
    {
        ArgumentNullException.ThrowIfNull(transaction);
        ArgumentNullException.ThrowIfNull(rules);
        Put(transaction, CatalogCodec.EncodePermissions(rules), FindPermissions(transaction));
    }

    /// <summary>
    /// Re-snapshots the catalogue's schema names - one record per database,
    /// upserted under the given transaction.
    /// </summary>
    public void SaveSchemas(ElvitiaTransaction transaction,
        IReadOnlyCollection<string> schemas)
    {
        ArgumentNullException.ThrowIfNull(transaction);
        ArgumentNullException.ThrowIfNull(schemas);
        Put(transaction, CatalogCodec.EncodeSchemas(schemas), FindMarked(transaction, CatalogCodec.SchemasPath));
    }
    /// <summary>The live heap's location of the permission record, or the none-sentinel when not stored.</summary>
    private Rid FindPermissions(ElvitiaTransaction transaction) =>
        FindMarked(transaction, CatalogCodec.PermissionsPath);

    /// <summary>The live heap's location of the record carrying <paramref name="marker" />, or the none-sentinel when not stored.</summary>
    private Rid FindMarked(ElvitiaTransaction transaction, PathId marker)
    {
        var found = Rid.None;
        // Only records visible to the transaction's snapshot are scanned, so an uncommitted upsert
        // by another transaction is never found and updated here.
        _heap.Scan(AccessToken.System, transaction.Snapshot, _commitLog, (rid, record) =>
        {
            if (RecordAccessor.IsPayloadOverflowed(record))
            {
                var payload = Payload(record);
                // An overflowed record has to be decoded whole. Only the permission and schema
                // markers are told apart, so any other marker is matched against the schema test.
                if (!(marker == CatalogCodec.PermissionsPath
                        ? CatalogCodec.IsPermissions(payload)
                        : CatalogCodec.IsSchemas(payload)))
                    return true;
            }
            else if (!RecordAccessor.TryGetValue(record, RecordSchema.Documentary,
                        marker, out var value)
                    || value.IsUndefined)
                return true;
            // Returning false stops the scan at the first visible match. Returning true moves on
            // to the next record.
            found = rid;
            return false;
        });
        return found;
    }

    /// <summary>
    /// Reads the catalogue a transaction is entitled to see: its object
    /// entries, its path table, its permission rules and its schema names.
    /// </summary>
    public CatalogContents Load(ElvitiaTransaction transaction)
    {
        ArgumentNullException.ThrowIfNull(transaction);
        var entries = new List<CatalogEntry>();
        // These stay empty when no such record is visible, as on a freshly created heap.
        IReadOnlyList<string> paths = Array.Empty<string>();
        IReadOnlyList<AccessRule> permissions = Array.Empty<AccessRule>();
        IReadOnlyList<string> schemas = Array.Empty<string>();
        _heap.Scan(AccessToken.System, transaction.Snapshot, _commitLog, (_, record) =>
        {
            // Each record is tested as path table, then permissions, then schemas. Anything else
            // is decoded as an object entry, so a new record kind needs its own test placed before
            // the fallback.
            var value = Payload(record);
            if (CatalogCodec.IsPathSnapshot(value))
                paths = CatalogCodec.DecodePaths(value);
            else if (CatalogCodec.IsPermissions(value))
                permissions = CatalogCodec.DecodePermissions(value);
            else if (CatalogCodec.IsSchemas(value))
                schemas = CatalogCodec.DecodeSchemas(value);
            else
                entries.Add(CatalogCodec.Decode(value));
            // The scan always runs to the end. If several records of one kind are visible, the
            // last one read replaces the earlier ones.
            return true;
        });
        return new CatalogContents(paths, entries, permissions, schemas);
    }
    /// <summary>Locates the record for <paramref name="objectId" />; null selects the path-snapshot record. Inline records are matched without decoding the whole document.</summary>
    private Rid Find(ElvitiaTransaction transaction, uint? objectId)
    {
        var found = Rid.None;
        _heap.Scan(AccessToken.System, transaction.Snapshot, _commitLog, (rid, record) =>
        {
            // An overflowed record's payload lives in the overflow chain, so
            // it is decoded and matched on the entry's own object id or the
            // snapshot sentinel.
            if (RecordAccessor.IsPayloadOverflowed(record))
            {
                var payload = Payload(record);
                // For an object id, the path snapshot, permission and schema records are excluded
                // before the payload is decoded as an entry. For null, only the snapshot record matches.
                if (objectId is { } id
                    ? CatalogCodec.IsPathSnapshot(payload)
                        || CatalogCodec.IsPermissions(payload)
                        || CatalogCodec.IsSchemas(payload)
                        || CatalogCodec.Decode(payload).Object.Id.Value != id
                    : !CatalogCodec.IsPathSnapshot(payload))
                    return true;
            }
            else if (objectId is { } id && (!RecordAccessor.TryGetValue(record,
                        RecordSchema.Documentary, CatalogCodec.ObjectIdPath, out var stored)
                    || stored.IsUndefined || stored.AsInt64 != id))
                return true;
            else if (objectId is null && (!RecordAccessor.TryGetValue(record,
                        RecordSchema.Documentary, CatalogCodec.SnapshotPath, out var marker)
                    || marker.IsUndefined))
                return true;
            found = rid;
            // Committed entries are unique per object id in the transaction's
            // snapshot, so the first match is the answer.
            return false;
        });
        return found;
    }
    private Rid Put(ElvitiaTransaction transaction, ElvitiaValue document, Rid existing)
    {
        // The record is stamped with the writing transaction's xid, so its visibility follows that
        // transaction's commit or rollback.
        var heapRecord = new RecordBuilder(RecordSchema.Documentary)
            .SetPayload(document).Build(transaction.Xid,
                _heap.PayloadOverflowFor(transaction.Xid));
        // The none-sentinel means nothing is stored yet, so a new record is inserted.
        return !existing.IsNone
            ? _heap.Update(AccessToken.System, transaction, existing, heapRecord)
            : _heap.Insert(AccessToken.System, transaction, heapRecord);
    }
    /// <summary>The record's documentary payload document - the inline payload for an inline record, the chain's resolved bytes for an overflowed one; undefined when empty.</summary>
    private ElvitiaValue Payload(ReadOnlySpan<byte> record)
    {
        if (RecordAccessor.IsPayloadOverflowed(record))
        {
            var resolved = _heap.ResolvePayload(record, RecordSchema.Documentary);
            // An empty payload yields Undefined rather than being decoded.
            return resolved.Length == 0 ? ElvitiaValue.Undefined : DjsonReader.Decode(resolved);
        }
        var inline = RecordAccessor.GetPayload(record, RecordSchema.Documentary);
        return inline.IsEmpty ? ElvitiaValue.Undefined : DjsonReader.Decode(inline);
    }
}
