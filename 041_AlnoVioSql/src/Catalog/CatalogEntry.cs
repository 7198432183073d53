using System.Collections.Generic;
using AlnoVio.Primitives;

namespace AlnoVio.Sql.Catalog;

/// <summary>A catalog entry: the object, the first page of its heap chain,
/// and the roots of its live indexes (name → page id).
///
/// <para><see cref="DroppedBy"/> records the drop transaction that tombstoned
/// the entry. <see cref="DroppedIndexes"/> lists dropped indexes whose roots
/// are still kept; see <see cref="Debts"/>. Both default to none, which is the
/// all-live entry.</para>
/// </summary>
public sealed record CatalogEntry(
    CatalogObject Object,
    PageId FirstPage,
    IReadOnlyDictionary<string, PageId> IndexRoots,
    Xid DroppedBy = default,
    // The indexes the drop punched: name, root page and xid of the dropping txn.
    IReadOnlyList<DroppedIndex> DroppedIndexes = null)
{
    /// <summary>True iff a drop transaction has tombstoned this entry.</summary>
    public bool IsDropped => DroppedBy != Xid.Invalid && DroppedBy.Value != 0;

    /// <summary>The tombstoned indexes whose roots are still kept. Empty on an
    /// entry that carries no debts.</summary>
    public IReadOnlyList<DroppedIndex> Debts => DroppedIndexes ?? System.Array.Empty<DroppedIndex>();
}

/// <summary>One tombstoned index: its name, its last root, and the xid of the
/// drop transaction that removed it.</summary>
public readonly record struct DroppedIndex(string Name, PageId Root, Xid DroppedBy);
