/*
 * Immutable records naming a dropped index or object and the transaction that dropped it.
 */
using AlnoVio.Primitives;

namespace AlnoVio.Execution;

public readonly record struct DroppedIndexPages(
    ObjectId Table,
    string Name,
    PageId Root,
    Xid DroppedBy
);

public readonly record struct DroppedObject(
    ObjectId Id,
    Xid DroppedBy,
    string Name
);
