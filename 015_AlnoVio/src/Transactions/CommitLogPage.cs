namespace AlnoVio.Transactions;

/// <summary>
/// One transaction-log page: 2 status bits per xid, four per byte, after the
/// shared 64-byte page envelope. <c>XIDsPerPage</c> = usable bytes × 4.
/// Here the page is presumed located, and the functions read/write its bytes.
/// </summary>
/// <remarks>
/// Xids within a page are <c>xid % XIDsPerPage</c>. Pure byte functions (no pool, no
/// mutation) - the store calls them with buffer-pool pages.
/// </remarks>
public static class CommitLogPage
{
    /// <summary>Status bits recorded per transaction ID (two bits
    /// encode the <see cref="XactStatus"/> outcomes).</summary>
    public const int BitsPerXid = 2;

    /// <summary>Xids packed per status byte (8 bits / 2 bits per
    /// xid), so a page's usable bytes hold <see cref="XidsPerPage"/> =
    /// usable bytes × <c>XidsPerByte</c> xids.</summary>
    public const int XidsPerByte = 4;

    /// <summary>Bytes available for status data within a log page
    /// (the 64-byte common page envelope reserved first).</summary>
    /// <param name="pageSize">The configured page size.</param>
    public static int UsableBytes(int pageSize)
        => pageSize - 64;

    /// <summary>Xids one log page tracks: usable bytes × 4 (2 bits
    /// each, 4 per byte).</summary>
    /// <param name="pageSize">The configured page size.</param>
    public static long XidsPerPage(int pageSize)
        => UsableBytes(pageSize) * 4L;

    /// <summary>The page index in the logical page space holding
    /// this xid's status: one divide by <see cref="XidsPerPage"/> per lookup.</summary>
    /// <param name="xid">The transaction id to locate.</param>
    /// <param name="pageSize">The configured page size (fixes xids per page).</param>
    public static long PageIndexOf(ulong xid, int pageSize)
        => (long)(xid / (ulong)XidsPerPage(pageSize));

    /// <summary>The xid's status from a fixed log page (its 2 bits):
    /// the caller locates the page via <see cref="PageIndexOf"/>.</summary>
    public static XactStatus Get(ReadOnlySpan<byte> page, ulong xid)
    {
        var (offset, shift) = Locate(page.Length, xid);
        // Masking with 0x3 keeps only this xid's two bits and drops the neighbours in the same
        // byte.
        return (XactStatus)((page[offset] >> shift) & 0x3);
    }

    /// <summary>Sets the xid's status in a fixed log page (normal writes
    /// go through WAL redo's <c>CommitLogSet</c> payload - see <see cref="CommitLogSetPayload"/>).</summary>
    public static void Set(Span<byte> page, ulong xid, XactStatus status)
    {
        var (offset, shift) = Locate(page.Length, xid);
        // The mask clears this xid's two bits before the new status is ORed in. The status must be
        // 0-3; a larger value would spill into the next xid's bits.
        var mask = (byte)(0x3 << shift);
        page[offset] = (byte)((page[offset] & ~mask) | ((byte)status << shift));
    }

    private static (int offset, int shift) Locate(int pageSize, ulong xid)
    {
        // Uses the span length as the page size, so callers must pass the whole page. For example,
        // 8192-byte pages hold 8128 * 4 = 32512 xids; xid 32517 is slot 5, at byte 65, shift 2.
        var xidWithinPage = xid % (ulong)XidsPerPage(pageSize);
        var offset = 64 + (int)(xidWithinPage / 4);
        var shift = (int)(xidWithinPage % 4) * 2;
        return (offset, shift);
    }
}
