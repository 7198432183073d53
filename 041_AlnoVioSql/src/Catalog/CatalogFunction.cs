/*
 * Describes a catalog function by identity, parameters, optional scalar return type and body, and
 * derives its variety from which optional members are set.
 */
using AlnoVio.Primitives;
using AlnoVio.Sql.Ast;
using AlnoVio.Sql.Types;

namespace AlnoVio.Sql.Catalog;

public sealed record CatalogFunction(
    ObjectId Id,
    string Schema,
    string Name,
    IReadOnlyList<CatalogParameter> Parameters,
    SqlType? ReturnType,
    IReadOnlyList<Statement> Body,
    QueryExpression? TableBody = null,
    string? ReturnTableVariable = null,
    IReadOnlyList<CatalogColumn>? ReturnTableColumns = null,
    object? External = null)
    : CatalogObject(Id, Schema, Name)
{
    public override ObjectKind Kind => ObjectKind.Function;
    /// <summary>
    /// Either an inline query or declared return columns makes it table-valued, including external
    /// ones.
    /// </summary>
    public bool IsTableValued => TableBody is not null || ReturnTableColumns is not null;
    /// <summary>
    /// Both the inline and multi-statement checks exclude external functions, so an external
    /// table-valued one is neither.
    /// </summary>
    public bool IsInlineTableValued => TableBody is not null && External is null;
    public bool IsMultiStatementTableValued =>
        ReturnTableColumns is not null && TableBody is null && External is null;
    public bool IsExternal => External is not null;
}
