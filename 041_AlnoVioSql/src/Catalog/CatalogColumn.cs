using AlnoVio.Primitives;
using AlnoVio.Sql.Ast;
using AlnoVio.Sql.Types;

namespace AlnoVio.Sql.Catalog;

/// <summary>
/// A column of a table — a name, where it lives inside the row, and what kind of value
/// it holds.
/// </summary>
/// <param name="Name">The column's name.</param>
/// <param name="Path">Where the column's value lives inside the row.</param>
/// <param name="Type">The kind of value the column holds.</param>
/// <param name="Ordinal">The column's position, counting from zero.</param>
/// <param name="ComputedAs">
/// The expression a computed column evaluates (<c>AS expression</c>), or
/// <c>null</c> when the column is stored.
/// </param>
/// <param name="IsPersisted">Whether a computed column's value is stored alongside the others.</param>
/// <param name="Default">
/// The expression an <c>INSERT</c> that omits the column takes the value of (<c>DEFAULT</c>),
/// or <c>null</c> when the column has none.
/// </param>
/// <param name="IsIdentity">
/// Whether the column is an identity column, whose values are generated from
/// <paramref name="IdentitySeed"/> and <paramref name="IdentityIncrement"/>.
/// </param>
/// <param name="IdentitySeed">The first value an identity column generates.</param>
/// <param name="IdentityIncrement">How far one generated value is from the next.</param>
public sealed record CatalogColumn(
    string Name,
    PathId Path,
    SqlType Type,
    int Ordinal,
    Expression? ComputedAs = null,
    bool IsPersisted = false,
    Expression? Default = null,
    bool IsIdentity = false,
    long IdentitySeed = 1,
    long IdentityIncrement = 1)
{
    /// <summary>Whether the column is computed.</summary>
    public bool IsComputed => ComputedAs is not null;

    /// <summary>
    /// Whether an <c>INSERT</c> must supply the column: it is not nullable, not computed,
    /// has no default and is not an identity column.
    /// </summary>
    public bool IsRequired => !Type.IsNullable && !IsComputed && Default is null && !IsIdentity;
}
