/*
 * Immutable foreign key linking local column paths to columns of a referenced object.
 */
using AlnoVio.Sql.Ast;
using AlnoVio.Primitives;

namespace AlnoVio.Sql.Catalog;

/// <summary>
/// OnDelete falls back to NoAction when omitted.
/// </summary>
public sealed record CatalogForeignKey(string Name, IReadOnlyList<PathId> Columns, ObjectId ReferencedObject, IReadOnlyList<PathId> ReferencedColumns, ReferentialAction OnDelete = ReferentialAction.NoAction);
