/*
 * Holds a catalog procedure's identity, parameters and statement body, and reports its Kind as a
 * procedure.
 */
using AlnoVio.Primitives;
using AlnoVio.Sql.Ast;
using AlnoVio.Sql.Types;

namespace AlnoVio.Sql.Catalog;

public sealed record CatalogProcedure(
    ObjectId Id,
    string Schema,
    string Name,
    IReadOnlyList<CatalogParameter> Parameters,
    IReadOnlyList<Statement> Body)
    : CatalogObject(Id, Schema, Name)
{
    public override ObjectKind Kind => ObjectKind.Procedure;
}
