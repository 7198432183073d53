using System.Diagnostics;
using AlnoVio.Primitives;
using AlnoVio.Wal;

namespace AlnoVio.Buffers;

/// <summary>
/// Writes back dirty pages between checkpoints, so the checkpoint has less to do and
/// eviction is more likely to find a clean frame.
/// </summary>
/// <remarks>
/// Dirty pages have to be written back somewhere anyway; doing it here keeps foreground
/// transactions from stalling on a write-back when they need a frame. It is not required
/// for correctness — a checkpoint writes back whatever is still dirty — so a workload that
/// never runs this still works.
///
/// Each page waits on the log having reached it first, the eviction path's test
/// (<see cref="BufferPool.TryWriteBackOldest(Lsn)"/>). A reported tick means a page was
/// written back.
/// </remarks>
public sealed class BackgroundWriter : IMaintenanceTask
{
    private readonly BufferPool _pool;
    private readonly IWalAppender _log;

    public BackgroundWriter(BufferPool pool, IWalAppender log)
    {
        _pool = pool ?? throw new ArgumentNullException(nameof(pool));
        _log = log ?? throw new ArgumentNullException(nameof(log));
    }

    public string Name => "background-writer";

    public long PagesWritten { get; private set; }

    public long IdleTicks { get; private set; }

    public bool TryDoWork(long budgetMicroseconds)
    {
        long deadline = Stopwatch.GetTimestamp()
            + (long)(budgetMicroseconds * (Stopwatch.Frequency / 1_000_000.0));
        // The durable point is read once, and nothing here flushes the log. Pages above it wait
        // for a log barrier or a checkpoint.
        Lsn durableLsn = _log.FlushedThrough;
        bool wrote = false;

        while (_pool.TryWriteBackOldest(durableLsn))
        {
            PagesWritten++;
            wrote = true;

            if (Stopwatch.GetTimestamp() >= deadline)
            {
                return true;
            }
        }

        if (!wrote)
        {
            // Reporting false on an idle tick is what lets the loop back off.
            IdleTicks++;
        }

        return wrote;
    }
}
