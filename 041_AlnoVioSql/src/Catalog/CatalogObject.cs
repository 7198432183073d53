/*
 * Abstract base record for catalog entries, carrying id, schema and name.
 */
using AlnoVio.Sql.Ast;
using AlnoVio.Primitives;

namespace AlnoVio.Sql.Catalog;

public abstract record CatalogObject(ObjectId Id, string Schema, string Name)
{
    /// <summary>
    /// Each derived record must supply its own kind.
    /// </summary>
    public abstract ObjectKind Kind { get; }

    /// <summary>
    /// Rebuilt on each access, e.g. schema "sales" and name "orders" give "sales.orders".
    /// </summary>
    public string QualifiedName => $"{Schema}.{Name}";
}
