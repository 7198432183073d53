/*
 * Immutable index description pairing each column name with its sort direction.
 */
using AlnoVio.Sql.Ast;

namespace AlnoVio.Sql.Catalog;

public sealed record CatalogIndex(string Name, IReadOnlyList<(string Column, SortDirection Direction)> Columns, bool IsUnique, bool IsPrimaryKey);
