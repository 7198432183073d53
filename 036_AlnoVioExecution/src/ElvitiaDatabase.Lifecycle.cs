using System;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AlnoVio.Buffers;
using AlnoVio.Heap;
using AlnoVio.Paging;
using AlnoVio.Primitives;
using AlnoVio.Recovery;
using AlnoVio.Sql.Catalog;
using AlnoVio.Storage;
using AlnoVio.Transactions;
using AlnoVio.Values;
using AlnoVio.Wal;

namespace AlnoVio.Execution;

/// <summary>A complete AlnoVio database: the root component the SQL and SDK layers work through.</summary>
public sealed partial class ElvitiaDatabase : IAsyncDisposable
{
    private void RetireIndexDebt(DroppedIndexPages settled)
    {
        ObjectId table = settled.Table;
        // Drops only the debt for the settled root and leaves the table's other pending debts in
        // place; a table with no entry gets an empty list.
        _indexDebts.AddOrUpdate(table.Value,
            static _ => ImmutableList.Create<DroppedIndex>(),
            (_, debts) => debts.RemoveAll(debt => debt.Root == settled.Root));

        // If the table's heap, indexes or catalog definition is gone, only the in-memory debt is
        // cleared and no catalog entry is rewritten.
        if (!_indexes.TryGetValue(table.Value, out TableIndexes? indexes) ||
            !_heaps.TryGetValue(table.Value, out HeapFile? heap) ||
            Catalog.Objects.OfType<CatalogTable>().FirstOrDefault(t => t.Id == table) is not { } definition)
            return;

        using (ElvitiaTransaction transaction = Transactions.BeginTransaction(ElvitiaIsolationLevel.ReadCommitted, false))
        {
            // Rewrites the table's entry from its live heap and index roots, with no dropped-index
            // list.
            Persist(transaction, new CatalogEntry(
                Object: definition,
                FirstPage: heap.FirstPage,
                IndexRoots: RootsOf(indexes),
                DroppedBy: default,
                DroppedIndexes: null));
            transaction.Commit();
            // Runs only after the commit, so the recorded root reflects the rewritten entry.
            RecordCatalogRoot();
        }
    }

// Repeats of members built elsewhere: HeapFor/IndexesFor in ElvitiaDatabase.ExecuteAndBackup.cs, Parts in
// ElvitiaDatabase.cs. Kept out of the build.
#if ALNOVIO_REPEATED_MEMBERS
    /// <summary>The live <see cref="HeapFile"/> for a table.</summary>
    private HeapFile HeapFor(CatalogTable table) => _heaps[table.Id.Value];

    /// <summary>The live <see cref="TableIndexes"/> for a table.</summary>
    private TableIndexes IndexesFor(CatalogTable table) => _indexes[table.Id.Value];

    private readonly record struct Parts(
        BufferPool Pool, PageMutator Mutator, PageAllocator Allocator,
        TransactionMaps Maps, TransactionManager Transactions);
#endif

    private async ValueTask FinalCheckpointAsync(CancellationToken cancellationToken)
    {
        // Drain any map-page commits first so their pages are enlisted in the final checkpoint
        // rather than being left as uncheckpointed WAL.
        Transactions.DrainPendingMaps();

        Checkpointer? checkpointer = _checkpointer;
        if (checkpointer is null) return;

        checkpointer.RequestNow();
        // The loop is bounded at 10,000 rounds of up to 100,000 work units each, and the log is
        // flushed every round. If the checkpoint is still in progress after that, shutdown goes on
        // anyway.
        for (int attempt = 0; attempt < 10_000 && checkpointer.InProgress; attempt++)
        {
            checkpointer.TryDoWork(100_000);
            await _log.FlushThroughAsync(_log.FilledThrough, true, cancellationToken).ConfigureAwait(false);
        }

        // An invalid LSN means no checkpoint was recorded, so no log is recycled.
        Lsn last = checkpointer.LastRecordedLsn;
        if (!last.IsInvalid)
            await _log.RecycleAsync(last, Options.WalRetention ?? WalRetention.Default,
                Archive is null ? null : new Func<long, bool>(Archive.Contains), cancellationToken).ConfigureAwait(false);
    }

    private static async ValueTask<ElvitiaDatabase> CreateCoreAsync(
        IStorageEnvironment environment,
        IStorageDevice dataDevice,
        ElvitiaDatabaseOptions options,
        CancellationToken cancellationToken,
        bool ownsEnvironment,
        DatabaseLock? databaseLock)
    {
        ArgumentNullException.ThrowIfNull(environment);
        ArgumentNullException.ThrowIfNull(dataDevice);

        // The data file and the WAL are created with the same fresh id.
        Guid databaseId = Guid.NewGuid();
        TransactionMaps.Layout mapLayout = TransactionMaps.Layout.AtHead(new PageId(1u));

        OpenedDatabase opened = await DatabaseFile.CreateAsync(dataDevice, new DatabaseOptions
        {
            DatabaseId = databaseId,
            PageSize = options.PageSize,
            MapLayout = mapLayout,
        }, cancellationToken).ConfigureAwait(false);

        WalManager log = await WalManager.CreateAsync(environment, options.WalSegmentSize, databaseId,
            options.Durability, 2, cancellationToken).ConfigureAwait(false);

        var database = new ElvitiaDatabase(environment, dataDevice, log,
            Assemble(dataDevice, log, opened.Geometry, options),
            new SqlCatalog(new PathDictionary(), options.DefaultSchema, 0L),
            opened.Geometry, opened.Recorder, options, ownsEnvironment, databaseLock);
        database.InstallBinaryUdfs();
        return database;
    }
}
