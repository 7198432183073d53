using AlnoVio.Primitives;

namespace AlnoVio.Wal;

/// <summary>
/// What a log writer offers the code that logs through it: append a record, and wait for the
/// log to be durable through a point.
/// </summary>
public interface IWalAppender
{
    /// <summary>
    /// Appends one record and returns the LSN it starts at, or <see cref="Lsn.Invalid"/> when it
    /// does not fit.
    /// </summary>
    Lsn Append(WalRecordType type, Xid xid, PageId pageId, Lsn prevLsnSameXid,
        WalRecordFlags flags, ReadOnlySpan<byte> payload);

    /// <summary>The end of the bytes appended so far.</summary>
    Lsn FilledThrough { get; }

    /// <summary>The end of the bytes known to be on the device.</summary>
    Lsn FlushedThrough { get; }

    /// <summary>Makes the log durable through <paramref name="throughLsn"/>.</summary>
    void FlushThrough(Lsn throughLsn);

    /// <summary>Makes the log durable through <paramref name="throughLsn"/>.</summary>
    ValueTask FlushThroughAsync(Lsn throughLsn, CancellationToken cancellationToken = default);
}
