using AlnoVio.Primitives;
using AlnoVio.Storage;
using AlnoVio.Wal;

namespace AlnoVio.Buffers;

/// <summary>
/// Discards WAL generations a checkpoint has made unreachable by recovery, keeping just
/// enough working log for continued operation.
/// </summary>
/// <remarks>
/// The barrier is the recorded redo point — every page at or below it is durable in the
/// data file, so recovery never asks for earlier records. With an archive attached, only
/// generations the archive already holds are retired.
/// <para>
/// Production of spare segments runs on its own maintenance task, off the commit path; see
/// <see cref="WalSpareBuilder"/>.
/// </para>
/// </remarks>
public sealed class WalRecycler : IMaintenanceTask
{
    private WalManager _log;
    private Checkpointer _checkpointer;
    private WalRetention _retention;
    private WalArchive? _archive;

    public WalRecycler(WalManager log, Checkpointer checkpointer, WalRetention retention,
        WalArchive? archive = null)
    {
        _log = log;
        _checkpointer = checkpointer;
        _retention = retention;
        _archive = archive;
    }

    public long Recycled { get; private set; }

    public string Name => "wal recycling";

    public bool TryDoWork(long budgetMicroseconds)
    {
        // This is set only after the end record is durable and the superblock has been recorded.
        // Without a Recorder it stays invalid, and nothing is ever recycled.
        Lsn last = _checkpointer.LastRecordedLsn;
        if (last.IsInvalid)
        {
            // Before the first recorded checkpoint recovery still needs the whole log.
            return false;
        }

        // With an archive, the predicate lets a generation go only if the archive holds it.
        // Without one, retention alone bounds what is kept.
        int recycled = _log.RecycleAsync(last, _retention,
                _archive is null ? null : new Func<long, bool>(_archive.Contains))
            .AsTask().GetAwaiter().GetResult();

        Recycled += recycled;
        return recycled > 0;
    }
}
