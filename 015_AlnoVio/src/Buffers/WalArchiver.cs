using AlnoVio.Primitives;
using AlnoVio.Storage;
using AlnoVio.Wal;

namespace AlnoVio.Buffers;

/// <summary>
/// Copies committed WAL below the checkpoint threshold into an archive before recycling
/// retires its generations.
/// </summary>
/// <remarks>
/// Scoped to the recorded checkpoint rather than to the whole committed prefix: that is
/// the point recycling retires through, so it is what has to be archived first.
/// </remarks>
public sealed class WalArchiver : IMaintenanceTask
{
    private IStorageEnvironment _environment;
    private long _segmentSize;
    private Checkpointer _checkpointer;
    private WalArchive _archive;

    public WalArchiver(IStorageEnvironment environment, long segmentSize,
        Checkpointer checkpointer, WalArchive archive)
    {
        _environment = environment;
        _segmentSize = segmentSize;
        _checkpointer = checkpointer;
        _archive = archive;
    }

    public long Archived { get; private set; }

    public string Name => "wal archiving";

    /// <summary>
    /// One pass. True when a generation moved, so the loop asks again rather than stopping
    /// after the first.
    /// </summary>
    public bool TryDoWork(long budgetMicroseconds)
    {
        // This is the same point the recycler uses, so archiving never runs ahead of a recorded
        // checkpoint. Without a Recorder on the checkpointer it stays invalid, and this task never
        // archives.
        Lsn target = _checkpointer.LastRecordedLsn;
        if (target.IsInvalid)
        {
            // Before the first recorded checkpoint nothing is recycled, so nothing is
            // waiting on an archive.
            return false;
        }

        // This blocks synchronously, and the budget is not passed in, so a single call can run
        // past the tick.
        int archived = _archive.ArchiveAsync(_environment, _segmentSize, target)
            .AsTask().GetAwaiter().GetResult();
        Archived += archived;
        return archived > 0;
    }
}
