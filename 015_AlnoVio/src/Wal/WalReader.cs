using System.Buffers;
using AlnoVio.Primitives;
using AlnoVio.Storage;

namespace AlnoVio.Wal;

/// <summary>
/// Reads the log back, for redo, for crash recovery, and for a backup's WAL stream.
/// </summary>
/// <remarks>
/// <para>
/// This is the whole point of the log being byte addressed. A record's <see cref="Lsn"/> is its
/// position in the log, so the reader seeks there directly rather than replaying history from
/// the start. Recovery does not need a single buffer pool pass over every record since the
/// beginning of time.
/// </para>
/// <para>
/// The segment is held in one-megabyte windows rather than a read per record. Records are a
/// handful of dozen bytes, and a per-record device read would drive every syscall down to a few
/// bytes.
/// </para>
/// </remarks>
public sealed class WalReader
{
    /// <summary>The default read window.</summary>
    public const int DefaultWindowSize = 1 << 20;

    private readonly IStorageDevice _device;
    private readonly long _segmentSize;
    private readonly uint _epoch;
    private readonly Lsn _segmentStartLsn;
    private readonly byte[] _window;

    public WalReader(IStorageDevice device, long segmentNumber, long segmentSize, uint epoch, int windowSize = DefaultWindowSize)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentOutOfRangeException.ThrowIfNegative(segmentNumber);
        // The segment must hold its header plus at least one empty record.
        ArgumentOutOfRangeException.ThrowIfLessThan(segmentSize, WalSegmentHeader.HeaderSize + WalRecord.Overhead);
        // The window must fit the largest possible record. Otherwise no refill could ever buffer a
        // complete one.
        ArgumentOutOfRangeException.ThrowIfLessThan(windowSize, WalRecord.Overhead + WalRecord.MaxPayloadLength);

        _device = device;
        _segmentSize = segmentSize;
        _epoch = epoch;
        // A record's LSN is its byte position across the whole log, so a segment starts at
        // segmentNumber * segmentSize. Segment 3 of 16 MiB segments starts at LSN 50331648.
        _segmentStartLsn = new Lsn((ulong)(segmentNumber * segmentSize));
        _window = new byte[windowSize];
    }

    /// <summary>The LSN at which this segment's records begin.</summary>
    public Lsn FirstRecordLsn => _segmentStartLsn.Advance(WalSegmentHeader.HeaderSize);

    /// <summary>
    /// Opens a segment's header and returns a reader positioned at its first record.
    /// </summary>
    public static async ValueTask<WalReader> OpenAsync(
        IStorageDevice device, long segmentNumber, Guid expectedDatabaseId, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(device);

        var headerBytes = new byte[WalSegmentHeader.HeaderSize];
        // The device holds this segment alone, so its header sits at offset 0.
        await device.ReadExactAsync(0, headerBytes, cancellationToken).ConfigureAwait(false);

        if (!WalSegmentHeader.TryRead(headerBytes, segmentNumber, expectedDatabaseId, out var header, out var reason))
            throw new StorageDeviceException(StorageFaultKind.DeviceError, device.Name,
                "invalid WAL segment header: " + reason);

        // The segment size and epoch come from the header, not from the caller.
        return new WalReader(device, segmentNumber, header.SegmentSize, header.Epoch);
    }

    /// <summary>
    /// Opens a segment, reporting a missing or garbled header by returning <c>null</c> rather than
    /// throwing.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Redo runs against a data file restored from a backup, and a segment that was never written
    /// leaves its header pages as zeroes. Those are simply the end of the log, not a fault.
    /// </para>
    /// <para>
    /// A header that parses but is short or names another database still throws: someone assembled
    /// the backup wrongly, and replaying an empty tail would lose work silently.
    /// </para>
    /// </remarks>
    public static async ValueTask<WalReader?> TryOpenAsync(
        IStorageDevice device, long segmentNumber, Guid expectedDatabaseId, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(device);

        var headerBytes = new byte[WalSegmentHeader.HeaderSize];
        await device.ReadExactAsync(0, headerBytes, cancellationToken).ConfigureAwait(false);

        if (WalSegmentHeader.TryRead(headerBytes, segmentNumber, expectedDatabaseId, out var header, out var reason))
            return new WalReader(device, segmentNumber, header.SegmentSize, header.Epoch);

        // Only the bad-magic reason maps to null, and the match is on the exact text that
        // WalSegmentHeader.TryRead reports. Every other reason throws below.
        if (reason == "not a AlnoVio log segment (bad magic)")
            return null;

        throw new StorageDeviceException(StorageFaultKind.DeviceError, device.Name,
            "invalid WAL segment header: " + reason);
    }

    /// <summary>
    /// Scans from <paramref name="from"/> to the end of the segment, reporting each valid record
    /// to <paramref name="handler"/>.
    /// </summary>
    /// <param name="from">
    /// Where to start. Must be an LSN the caller already knows to be a record boundary, which in
    /// practice means a value previously returned by this method or by an <see cref="WalWriter"/>.
    /// </param>
    public async ValueTask<WalScanResult> ScanAsync(
        Lsn from, WalRecordHandler handler, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(handler);

        var segmentEnd = _segmentStartLsn.Advance((int)_segmentSize);
        // A from equal to segmentEnd is accepted, and the scan yields EndOfRange with no records
        // read.
        if (from < FirstRecordLsn || from > segmentEnd)
            throw new ArgumentOutOfRangeException(nameof(from), $"{from} lies outside segment range [{FirstRecordLsn}, {segmentEnd}]");

        var cursor = from;
        long recordsRead = 0;

        // The window tracks which stretch of the segment is currently buffered. It is filled and
        // refilled forward only.
        int buffered = 0;
        // With buffered at zero, the first pass always reads from the device.
        var windowStart = cursor;

        // The body runs at least once. When the cursor starts at the segment end, the refill reads
        // nothing and the available check returns EndOfRange.
        do
        {
            cancellationToken.ThrowIfCancellationRequested();

            // A complete record cannot be larger than the overhead plus the largest payload. Refill
            // once fewer than that remain in the window, or we might stop on what is only a
            // boundary and miss a record that genuinely fits.
            var offsetInWindow = (int)(cursor.Value - windowStart.Value);
            var available = buffered - offsetInWindow;
            if (available < WalRecord.Overhead + WalRecord.MaxPayloadLength)
            {
                // Slide the live bytes to the front, then top the window up.
                if (available > 0)
                    _window.AsSpan(offsetInWindow, available).CopyTo(_window);

                windowStart = cursor;
                buffered = available;

                // This is the device offset just past the bytes already buffered. A cursor 4096
                // bytes into the segment with 100 bytes kept reads from offset 4196.
                var avail = (long)(cursor.Value - _segmentStartLsn.Value) + available;
                // The read is bounded by the free window space and by what remains of the segment,
                // so it never reads past the segment end.
                int toRead = (int)Math.Min(_window.Length - available, _segmentSize - avail);
                if (toRead > 0)
                {
                    await _device.ReadExactAsync(avail, _window.AsMemory(available, toRead), cancellationToken)
                        .ConfigureAwait(false);
                    buffered += toRead;
                }

                offsetInWindow = 0;
                available = buffered;
            }

            // Zero available means nothing was kept and nothing could be read, which happens only
            // at the segment end.
            if (available <= 0)
                return new WalScanResult(cursor, WalScanStopReason.EndOfRange, recordsRead, null);

            // The cursor is passed as the LSN because the checksum is seeded with it. Any other
            // value fails every record.
            var status = WalRecord.TryRead(_window.AsSpan(offsetInWindow, available), cursor, _epoch, out var record);

            if (status != WalRecord.ReadStatus.Valid)
            {
                // At the tail of the log a stop is the normal case: record zero, then gibberish.
                // Mid-log it is corruption, and the reason is named so it can be reported.
                return new WalScanResult(cursor, MapStop(status), recordsRead, Describe(status, cursor));
            }

            // The payload span aliases _window, which the next refill slides and overwrites. A
            // handler that needs the bytes afterwards must copy them.
            var payload = _window.AsSpan(offsetInWindow + record.PayloadOffset, record.PayloadLength);
            var view = new WalRecordView(record, payload);

            recordsRead++;
            // When the handler stops the scan, the returned cursor lies past the record it
            // accepted, so a later scan resumes at the next record.
            if (!handler(view))
                return new WalScanResult(cursor.Advance(record.TotalLength), WalScanStopReason.EndOfRange, recordsRead, "stopped by handler");

            cursor = cursor.Advance(record.TotalLength);
        }
        while (cursor < segmentEnd);

        return new WalScanResult(cursor, WalScanStopReason.EndOfRange, recordsRead, null);
    }

    /// <summary>
    /// Finds the end of the log: the LSN at which the next record should be appended.
    /// </summary>
    /// <remarks>
    /// Crash recovery runs this once, at open, because after a crash the writer's tail position
    /// is what the log says and the truncation point is what the log holds. They are not the
    /// same, and reusing the former would write the next record over a suffix that was never
    /// flushed but was reachable.
    /// </remarks>
    public ValueTask<WalScanResult> FindEndOfLogAsync(Lsn from, CancellationToken cancellationToken = default) =>
        ScanAsync(from, static (in WalRecordView _) => true, cancellationToken);

    /// <summary>
    /// Valid never reaches this switch, because only failed reads are mapped.
    /// </summary>
    private static WalScanStopReason MapStop(WalRecord.ReadStatus status) => status switch
    {
        WalRecord.ReadStatus.Truncated => WalScanStopReason.Truncated,
        WalRecord.ReadStatus.MalformedLength => WalScanStopReason.MalformedLength,
        WalRecord.ReadStatus.StaleEpoch => WalScanStopReason.StaleEpoch,
        WalRecord.ReadStatus.ChecksumMismatch => WalScanStopReason.ChecksumMismatch,
        WalRecord.ReadStatus.UnknownType => WalScanStopReason.UnknownType,
        _ => WalScanStopReason.EndOfRange,
    };

    private static string Describe(WalRecord.ReadStatus status, Lsn at) => status switch
    {
        WalRecord.ReadStatus.Truncated => $"record at {at} is incomplete; at the tail this is a crash mid-write, not corruption",
        WalRecord.ReadStatus.MalformedLength => $"bytes at {at} do not frame a record; at the tail this is uninitialised log space",
        WalRecord.ReadStatus.StaleEpoch => $"record at {at} carries a stale segment epoch; it predates this segment's recycle",
        WalRecord.ReadStatus.ChecksumMismatch => $"record at {at} failed its checksum; the bytes are damaged or sit at the wrong offset",
        WalRecord.ReadStatus.UnknownType => $"record at {at} has an unrecognised type byte",
        _ => $"scan stopped at {at}",
    };
}
