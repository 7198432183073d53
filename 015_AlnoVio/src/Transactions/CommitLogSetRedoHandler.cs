using AlnoVio.Paging;
using AlnoVio.Recovery;
using AlnoVio.Wal;

namespace AlnoVio.Transactions;

/// <summary>
/// WAL redo for <see cref="WalRecordType.CommitLogSet"/>: set the xid's status
/// bits on the addressed commit-log page and refresh the page checksum
/// (replay converges the page to what was logged).
/// </summary>
public sealed class CommitLogSetRedoHandler : IRedoHandler
{
    /// <inheritdoc cref="IRedoHandler.Type"/>
    public WalRecordType Type => WalRecordType.CommitLogSet;

    /// <inheritdoc cref="IRedoHandler.Apply"/>
    public void Apply(ReadOnlySpan<byte> payload, Span<byte> page)
    {
        var (xid, status) = CommitLogSetPayload.Read(payload);
        // Writing the same two bits again leaves the page unchanged, so replaying a record more
        // than once converges.
        CommitLogPage.Set(page, xid.Value, status);
        // The checksum is recomputed after the bits change, so the page still verifies once it is
        // written back.
        new SlottedPage(page).Header.UpdateChecksum();
    }
}
