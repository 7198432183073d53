/*
 * Immutable named check constraint whose condition is kept as a parsed expression tree.
 */
using AlnoVio.Sql.Ast;
using Expression = AlnoVio.Sql.Ast.Expression;

namespace AlnoVio.Sql.Catalog;

public sealed record CatalogCheck(string Name, Expression Condition);
