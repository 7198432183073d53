using AlnoVio.Primitives;

namespace AlnoVio.Wal;

/// <summary>
/// How a WAL scan ended.
/// </summary>
/// <param name="EndOfLog">The LSN just past the last clean record.</param>
/// <param name="StopReason">What ended the scan.</param>
/// <param name="RecordsRead">Records read before the stop.</param>
/// <param name="Detail">Human-readable detail about the stop.</param>
public readonly record struct WalScanResult(Lsn EndOfLog, WalScanStopReason StopReason,
    long RecordsRead, string Detail);

/// <summary>
/// A decoded WAL record plus a read-only view of its payload.
/// </summary>
public readonly ref struct WalRecordView(WalRecord.Parsed header, ReadOnlySpan<byte> payload)
{
    /// <summary>
    /// The header is a parsed copy, while the payload only views a buffer owned elsewhere.
    /// </summary>
    public WalRecord.Parsed Header { get; } = header;
    /// <summary>
    /// Because this is a ref struct, a view cannot be stored in a field, boxed, or held across an
    /// await.
    /// </summary>
    public ReadOnlySpan<byte> Payload { get; } = payload;
}
