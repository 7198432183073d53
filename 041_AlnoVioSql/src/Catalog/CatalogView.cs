using AlnoVio.Primitives;
using AlnoVio.Sql.Ast;

namespace AlnoVio.Sql.Catalog;

/// <summary>
/// A view definition.
/// </summary>
public sealed record CatalogView(
    ObjectId Id,
    string Schema,
    string Name,
    IReadOnlyList<CatalogColumn> Columns,
    QueryExpression Body) : CatalogObject(Id, Schema, Name)
{
    /// <inheritdoc />
    public override ObjectKind Kind => ObjectKind.View;
}
