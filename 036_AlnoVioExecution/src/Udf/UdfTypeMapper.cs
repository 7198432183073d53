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
            UdfTypeKind.Integer => SqlTypeKind.Integer,
            UdfTypeKind.BigInt => SqlTypeKind.BigInt,
            UdfTypeKind.Double => SqlTypeKind.Double,
            UdfTypeKind.Decimal => SqlTypeKind.Decimal,
            UdfTypeKind.Char => SqlTypeKind.Char,
            UdfTypeKind.VarChar => SqlTypeKind.VarChar,
            UdfTypeKind.Boolean => SqlTypeKind.Boolean,
            UdfTypeKind.Date => SqlTypeKind.Date,
            UdfTypeKind.DateTime => SqlTypeKind.DateTime,
            _ => throw new NotSupportedException($"UDF type kind '{type.Kind}' is not mapped"),
        };

        // Only Char and VarChar carry a length, and MaxLength is passed through as-is, including
        // -1. Other kinds get length 0.
        bool sized = type.Kind is UdfTypeKind.Char or UdfTypeKind.VarChar;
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
