using AlnoVio.Sql.Ast;
using AlnoVio.Sql.Types;

namespace AlnoVio.Sql.Catalog;

/// <summary>
/// A routine parameter definition.
/// </summary>
public sealed record CatalogParameter(string Name, SqlType Type, Expression? Default);
