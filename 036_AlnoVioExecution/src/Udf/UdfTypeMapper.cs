namespace AlnoVio.Execution.Udf;

using AlnoVio.Sql.Types;
using AlnoVio.Udf;

/// <summary>
/// Bridges the surface contract's <see cref="UdfType"/> onto the engine's
/// <see cref="SqlType"/>. The mapping is total over the surface contract's
/// supported types; an unmapped kind fails loudly rather than defaulting.
/// </summary>
internal static class UdfTypeMapper
{
    public static SqlType ToSqlType(UdfType type)
    {
        SqlTypeKind kind = type.Kind switch
        {
            UdfTypeKind.Boolean => SqlTypeKind.Boolean,
            UdfTypeKind.Integer => SqlTypeKind.Integer,
            UdfTypeKind.Float => SqlTypeKind.Float,
            UdfTypeKind.Decimal => SqlTypeKind.Decimal,
            UdfTypeKind.String => SqlTypeKind.String,
            UdfTypeKind.Binary => SqlTypeKind.Binary,
            UdfTypeKind.Guid => SqlTypeKind.Guid,
            UdfTypeKind.DateTimeOffset => SqlTypeKind.DateTimeOffset,
            UdfTypeKind.Json => SqlTypeKind.Json,
            _ => throw new NotSupportedException($"UDF type kind '{type.Kind}' is not mapped"),
        };

        // Only String and Binary carry a length, and MaxLength is passed through as-is, including
        // -1. Other kinds get length 0.
        bool sized = type.Kind is UdfTypeKind.String or UdfTypeKind.Binary;
        int length = sized
            ? (type.MaxLength == -1 ? -1 : type.MaxLength)
            : 0;
        // A Decimal with no positive precision defaults to 18: precision 0 with scale 2 becomes
        // precision 18, scale 2. Scale is passed through for every kind.
        int precision = type.Kind == UdfTypeKind.Decimal
            ? (type.Precision > 0 ? type.Precision : 18)
            : 0;

        return new SqlType(
            kind, type.IsNullable, length, precision, type.Scale,
            0, null);
    }
}
