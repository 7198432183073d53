using AlnoVio.Primitives;
using AlnoVio.Records;

namespace AlnoVio.Transactions;

/// <summary>
/// The transaction-stamped header every record carries when the database is
/// transactional — the xid that created it and the one that deleted it.
/// </summary>
/// <remarks>
/// <see cref="From(ReadOnlySpan{byte})"/> decodes the envelope once, turning raw
/// header bytes into visibility inputs.
///
/// Takes the header as a span rather than a decoded record — visibility needs only
/// the two xids, never the payload, so a caller holding a pinned page can read
/// them without copying the payload along with them.
/// </remarks>
public readonly record struct VersionStamp(Xid Xmin, Xid Xmax)
{
    /// <summary>The stamp the envelope at the start of <paramref name="record"/> carries.</summary>
    public static VersionStamp From(ReadOnlySpan<byte> record) =>
        new(RecordHeader.XminOf(record), RecordHeader.XmaxOf(record));
}
