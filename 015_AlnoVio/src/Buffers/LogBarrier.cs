using AlnoVio.Wal;

namespace AlnoVio.Buffers;

/// <summary>
/// Drains the log behind the writers, on their schedule rather than a timer.
/// </summary>
/// <remarks>
/// Under the stricter durability levels a tick flushes whatever the log holds beyond its
/// durable point, and finds nothing to do when nobody is writing.
///
/// Under the relaxed levels a tick barriers the log at most once per interval, and only
/// when the log holds something the last barrier did not cover.
/// </remarks>
public sealed class LogBarrier : IMaintenanceTask
{
    private WalManager _log;
    private DurabilityLevel _durability;
    private TimeSpan _interval;
    /// <summary>
    /// The time of the last relaxed barrier, in Environment.TickCount64 milliseconds.
    /// </summary>
    private long _lastTicks;

    public LogBarrier(WalManager log, DurabilityLevel durability, TimeSpan interval)
    {
        _log = log;
        _durability = durability;
        _interval = interval;
        // Because the clock starts at construction, the first relaxed barrier waits a full
        // interval.
        _lastTicks = Environment.TickCount64;
    }

    public string Name => "log barrier";

    public bool TryDoWork(long budgetMicroseconds)
    {
        if (_durability == DurabilityLevel.None)
        {
            // None makes no promise about what survives a crash, so there is nothing to
            // barrier on.
            return false;
        }

        if (_durability is DurabilityLevel.Fast or DurabilityLevel.Full)
        {
            // Under Fast and Full, every tick with unflushed log flushes it; no interval applies.
            if (_log.FlushedThrough >= _log.FilledThrough)
            {
                return false;
            }

            // Pushed rather than left to commits: a transaction with nothing to log never
            // flushes, so a page it dirtied could otherwise wait as long as the next one did.
            _log.FlushThrough(_log.FilledThrough);
            return true;
        }

        long now = Environment.TickCount64;
        // Example: with a 100 ms interval, a last barrier at 1,000 and now at 1,080, the tick
        // waits.
        if (now - Interlocked.Read(ref _lastTicks) < _interval.TotalMilliseconds)
        {
            return false;
        }

        // The clock restarts before the pending-log check, so an interval with nothing to barrier
        // still counts as a turn.
        Interlocked.Exchange(ref _lastTicks, now);

        if (_log.BarrieredThrough >= _log.FilledThrough)
        {
            return false;
        }

        _log.BarrierAsync().AsTask().GetAwaiter().GetResult();
        return true;
    }
}
