namespace AlnoVio.Sql.Types;

/// <summary>
/// The kind discriminator of a SQL type.
/// </summary>
public enum SqlTypeKind
{
    /// <summary>Accepts any value without conversion.</summary>
    Variant,
    /// <summary>
    /// Variant has the implicit value zero, so a default SqlTypeKind is Variant.
    /// </summary>
    Boolean,
    Integer,
    Decimal,
    Float,
    String,
    Binary,
    Guid,
    DateTimeOffset,
    Vector,
    Json,
    Null,
}
