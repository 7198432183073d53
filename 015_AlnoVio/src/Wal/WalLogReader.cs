using AlnoVio.Primitives;
using AlnoVio.Storage;

namespace AlnoVio.Wal;

/// <summary>
/// Multi-segment WAL scanner (SPEC.md §6.1). Walks segments from a starting LSN, in
/// order, until the end of the valid log, a CRC failure or torn write, or until the
/// handler asks to stop. Callers (the connection layer, recovery) decide whether to
/// truncate, replay, or stop.
/// </summary>
public static class WalLogReader
{
    /// <summary>Scans the WAL starting at <paramref name="from"/>, delivering records until the end of the valid log.</summary>
    public static async ValueTask<WalScanResult> ScanAsync(
        IStorageEnvironment environment,
        long segmentSize,
        Guid databaseId,
        Lsn from,
        WalRecordHandler handler,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(environment);
        ArgumentNullException.ThrowIfNull(handler);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(segmentSize);

        // The segment that holds from: segmentSize 1024 and from 2500 give segment 2, and that
        // segment's reader starts at offset 2500.
        var startSegment = (long)(from.Value / (ulong)segmentSize);
        long segment = startSegment;
        Lsn physicalStart = from;
        // Returned as is when the first segment cannot be opened: zero records, stopped at from.
        var result = new WalScanResult(from, WalScanStopReason.EndOfRange, 0, null);
        long totalRecords = 0;
        bool stopped = false;

        // Wrap handler so we can detect a handler stop and propagate cleanly.
        bool InnerHandler(in WalRecordView record)
        {
            if (handler(record))
                return true;
            // Lets the loop tell a handler stop apart from the end of a segment.
            stopped = true;
            return false;
        }

        while (!stopped)
        {
            var name = WalManager.NameOf(segment);
            IStorageDevice device;
            try
            {
                device = await environment.OpenAsync(name, StorageOpenMode.OpenExisting, cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (StorageDeviceException)
            {
                // No more segments — valid end (or nothing to read at all).
                break;
            }

            await using IStorageDevice openedDevice = device;
            WalReader? reader = await WalReader.TryOpenAsync(device, segment, databaseId, cancellationToken)
                .ConfigureAwait(false);
            // Ends the scan with the previous segment's result.
            if (reader is null)
                break;

            // Only the first segment starts at from. Later segments start at their first record,
            // not at their raw base offset.
            Lsn scanFrom = segment == startSegment ? physicalStart : reader.FirstRecordLsn;
            result = await reader.ScanAsync(scanFrom, InnerHandler, cancellationToken).ConfigureAwait(false);
            totalRecords += result.RecordsRead;
            // The reader counts only its own segment, so the running total replaces that count.
            result = result with { RecordsRead = totalRecords };

            if (stopped)
                break;

            // Damage ends the whole scan, so later segments are never read and the caller sees the
            // stop reason.
            if (result.StopReason is WalScanStopReason.ChecksumMismatch)
                break;

            segment++;
            physicalStart = new Lsn((ulong)((segment) * segmentSize));
            if (!await ExistsAsync(environment, segment, cancellationToken).ConfigureAwait(false))
            {
                // No next segment — valid end.
                break;
            }
        }

        return result;
    }

    private static async ValueTask<bool> ExistsAsync(
        IStorageEnvironment environment,
        long segment,
        CancellationToken cancellationToken)
    {
        var name = WalManager.NameOf(segment);
        var entries = await environment.ListAsync(name, cancellationToken).ConfigureAwait(false);
        return entries.Any(entry => string.Equals(entry.Name, name, StringComparison.Ordinal));
    }

    /// <summary>
    /// Scans to the end of the valid log without delivering records — used by
    /// <see cref="WalManager.OpenAsync"/> to locate <c>EndOfValidLogLsn</c> on startup.
    /// </summary>
    public static ValueTask<WalScanResult> FindEndOfLogAsync(
        IStorageEnvironment environment,
        long segmentSize,
        Guid databaseId,
        Lsn from,
        CancellationToken cancellationToken = default)
        => ScanAsync(environment, segmentSize, databaseId, from, static (in WalRecordView _) => true, cancellationToken);
}
