using AlnoVio.Wal;

namespace AlnoVio.Buffers;

/// <summary>
/// Builds the appender's spare segments off the commit path, so a roll is a swap.
/// </summary>
/// <remarks>
/// Building one is the slow half of moving to the next segment file.
/// </remarks>
public sealed class WalSpareBuilder : IMaintenanceTask
{
    private readonly WalManager _log;

    public WalSpareBuilder(WalManager log)
    {
        ArgumentNullException.ThrowIfNull(log);
        _log = log;
        log.AttachSpareBuilder();
    }

    public string Name => "wal spares";

    public bool TryDoWork(long budgetMicroseconds)
    {
        int before = _log.SpareCount;
        // This blocks the maintenance thread until the build finishes. Work is reported only when
        // the spare count grew, so a full set of spares lets the loop sleep.
        _log.EnsureSparesAsync().AsTask().GetAwaiter().GetResult();
        return _log.SpareCount > before;
    }
}
