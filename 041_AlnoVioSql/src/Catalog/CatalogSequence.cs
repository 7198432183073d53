/*
 * Holds a catalog sequence's start, increment and next value as 64-bit integers in an init-only
 * positional record.
 */
using AlnoVio.Primitives;
using AlnoVio.Sql.Ast;

namespace AlnoVio.Sql.Catalog;

public sealed record CatalogSequence(
    ObjectId Id,
    string Schema,
    string Name,
    long StartWith,
    long IncrementBy,
    long NextValue)
    : CatalogObject(Id, Schema, Name)
{
    public override ObjectKind Kind => ObjectKind.Sequence;
}
