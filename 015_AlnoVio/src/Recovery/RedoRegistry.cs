/*
 * Resolves a write-ahead log record type to the object that reapplies it during recovery, and
 * marks which types are redone without comparing the page's LSN. Each handler is created once in a
 * static field, and the same instance is returned on every lookup, so one object serves every
 * record of its type. Several record types share a handler, and a type absent from the switch
 * yields null, which the caller has to handle.
 */
using AlnoVio.Heap;
using AlnoVio.Indexing;
using AlnoVio.Paging;
using AlnoVio.Transactions;
using AlnoVio.Wal;

namespace AlnoVio.Recovery;

/// <summary>
/// Maps a record type to the handler that redoes it. A record type with no handler yields null.
/// </summary>
public static class RedoRegistry
{
    /// <summary>
    /// Each of these is initialised once with the class, so later lookups allocate nothing.
    /// </summary>
    private static readonly PageInitRedoHandler PageInit = new();
    private static readonly HeapInsertRedoHandler HeapInsert = new();
    private static readonly HeapInsertBatchRedoHandler HeapInsertBatch = new();
    private static readonly HeapDeleteRedoHandler HeapDelete = new();
    private static readonly HeapLinkRedoHandler HeapLink = new();
    private static readonly BTreeDeleteRedoHandler BTreeDelete = new();
    private static readonly HeapPruneRedoHandler HeapPrune = new();
    private static readonly OverflowWriteRedoHandler OverflowWrite = new();
    private static readonly ExtentAllocRedoHandler ExtentAlloc = new();
    private static readonly ExtentFreeRedoHandler ExtentFree = new();
    private static readonly CommitLogSetRedoHandler CommitLogSet = new();
    private static readonly CommitTimestampSetRedoHandler CommitTimestampSet = new();
    private static readonly SubTransactionSetRedoHandler SubTransactionSet = new();
    private static readonly MapDirectorySetRedoHandler MapDirectorySet = new();
    private static readonly FullPageImageRedoHandler FullPageImage = new();
    private static readonly BTreeInsertRedoHandler BTreeInsert = new();
    private static readonly BTreeInsertBatchRedoHandler BTreeInsertBatch = new();
    private static readonly LsmManifestAddRedoHandler LsmManifestAdd = new();
    private static readonly LsmManifestRemoveRedoHandler LsmManifestRemove = new();

    /// <summary>
    /// MapDirectoryLink records are redone by the same HeapLink instance as HeapLink records.
    /// LsmFlushCommit goes to the manifest-add handler and LsmCompact to the manifest-remove
    /// handler. Every value not listed, such as a type with no page effect to redo, falls through
    /// to null.
    /// </summary>
    public static IRedoHandler? For(WalRecordType type) => type switch
    {
        WalRecordType.PageInit => PageInit,
        WalRecordType.HeapInsert => HeapInsert,
        WalRecordType.HeapInsertBatch => HeapInsertBatch,
        WalRecordType.HeapDelete => HeapDelete,
        WalRecordType.HeapLink => HeapLink,
        WalRecordType.BTreeDelete => BTreeDelete,
        WalRecordType.HeapPrune => HeapPrune,
        WalRecordType.OverflowWrite => OverflowWrite,
        WalRecordType.ExtentAlloc => ExtentAlloc,
        WalRecordType.ExtentFree => ExtentFree,
        WalRecordType.CommitLogSet => CommitLogSet,
        WalRecordType.CommitTimestampSet => CommitTimestampSet,
        WalRecordType.SubTransactionSet => SubTransactionSet,
        WalRecordType.MapDirectorySet => MapDirectorySet,
        WalRecordType.MapDirectoryLink => HeapLink,
        WalRecordType.FullPageImage => FullPageImage,
        WalRecordType.BTreeInsert => BTreeInsert,
        WalRecordType.BTreeInsertBatch => BTreeInsertBatch,
        WalRecordType.LsmFlushCommit => LsmManifestAdd,
        WalRecordType.LsmCompact => LsmManifestRemove,
        _ => null,
    };

    /// <summary>
    /// Whether a record is redone regardless of the page's LSN. Allocation facts are such records:
    /// replaying them in order rebuilds the running counts of a relation's extents.
    /// </summary>
    public static bool IsUnconditional(WalRecordType type)
        => type is WalRecordType.ExtentAlloc or WalRecordType.ExtentFree;
}
