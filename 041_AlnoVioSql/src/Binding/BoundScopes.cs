using AlnoVio.Sql.Ast;
using AlnoVio.Sql.Catalog;
using AlnoVio.Sql.Types;

namespace AlnoVio.Sql.Binding;

/// <summary>
/// A plain table reference needs only the first five arguments. The query, shred, function and CTE
/// members default to null, and IsRecursiveWorkingTable defaults to false.
/// </summary>
public sealed record BoundSource(
    int Index,
    string? Alias,
    CatalogTable Table,
    IReadOnlyList<CatalogColumn> Columns,
    TemporalClause? Temporal = null,
    BoundQuery? Query = null,
    BoundShred? Shred = null,
    BoundMultiStatementTvf? MultiStatementTvf = null,
    BoundExternalTvf? ExternalTvf = null,
    BoundRecursiveCte? RecursiveCte = null,
    bool IsRecursiveWorkingTable = false);

public sealed record BoundMultiStatementTvf(CatalogFunction Function, IReadOnlyList<BoundExpression> Arguments);

/// <summary>
/// This has the same shape as BoundMultiStatementTvf, so only the record type tells the two call
/// kinds apart.
/// </summary>
public sealed record BoundExternalTvf(CatalogFunction Function, IReadOnlyList<BoundExpression> Arguments);

/// <summary>
/// Bound recursive CTE reference. Anchors run once and seed the accumulator;
/// recursive arms iterate until a fixed point. <see cref="RecursiveArms"/> reference
/// the CTE itself as their working table.
/// </summary>
public sealed record BoundRecursiveCte(
    string Name,
    IReadOnlyList<BoundQuery> Anchors,
    IReadOnlyList<BoundQuery> RecursiveArms,
    bool IsAll);
public sealed record BoundShred(BoundExpression Document, string? Path, IReadOnlyList<BoundShredColumn>? Columns = null);
public sealed record BoundShredColumn(string Name, string Path, SqlType Type);
