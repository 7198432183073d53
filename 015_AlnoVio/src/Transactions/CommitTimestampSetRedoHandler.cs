using AlnoVio.Paging;
using AlnoVio.Recovery;
using AlnoVio.Wal;

namespace AlnoVio.Transactions;

/// <summary>
/// WAL redo for <see cref="WalRecordType.CommitTimestampSet"/>: write the
/// xid's commit timestamp on its commit timestamp page (idempotent: replay converges
/// to the logged timestamp).
/// </summary>
public sealed class CommitTimestampSetRedoHandler : IRedoHandler
{
    /// <inheritdoc cref="IRedoHandler.Type"/>
    public WalRecordType Type => WalRecordType.CommitTimestampSet;

    /// <inheritdoc cref="IRedoHandler.Apply"/>
    public void Apply(ReadOnlySpan<byte> payload, Span<byte> page)
    {
        var (xid, ticks, commitLsn) = CommitTimestampSetPayload.Read(payload);
        // The slot is overwritten whole with the logged pair, so replaying a record converges to
        // the same bytes.
        CommitTimestampPage.Set(page, xid.Value, ticks, commitLsn);
        // The checksum is recomputed after the slot changes, so the page verifies once it is
        // written back.
        new SlottedPage(page).Header.UpdateChecksum();
    }
}
