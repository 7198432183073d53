using AlnoVio.Values;

namespace AlnoVio.Sql.Types;

/// <summary>
/// The type of a SQL expression, column or parameter as the binder sees it: a kind, its
/// nullability, and the size metadata the kind carries.
/// </summary>
/// <remarks>
/// <see cref="MaxLength"/> belongs to strings and binaries (-1 is unbounded, 0 unspecified),
/// <see cref="Precision"/> and <see cref="Scale"/> to decimals, <see cref="Dimensions"/> to
/// vectors. <see cref="TypeSystem"/> holds the resolution and compatibility rules.
/// </remarks>
public readonly record struct SqlType(
    SqlTypeKind Kind,
    bool IsNullable = true,
    int MaxLength = 0,
    int Precision = 0,
    int Scale = 0,
    int Dimensions = 0,
    string? Collation = null)
{
    /// <summary>A nullable variant: accepts any value.</summary>
    public static SqlType Variant => new(SqlTypeKind.Variant);

    /// <summary>A nullable integer.</summary>
    public static SqlType Integer => new(SqlTypeKind.Integer);

    /// <summary>A nullable float.</summary>
    public static SqlType Float => new(SqlTypeKind.Float);

    /// <summary>A nullable boolean.</summary>
    public static SqlType Boolean => new(SqlTypeKind.Boolean);

    /// <summary>A nullable JSON document.</summary>
    public static SqlType Json => new(SqlTypeKind.Json);

    /// <summary>True for the variant kind, whose values are checked only at run time.</summary>
    public bool IsVariant => Kind == SqlTypeKind.Variant;

    /// <summary>True for integer, decimal and float.</summary>
    public bool IsNumeric => Kind is SqlTypeKind.Integer or SqlTypeKind.Decimal or SqlTypeKind.Float;

    /// <summary>False for the kinds that have no order or equality in SQL: JSON and vectors.</summary>
    public bool IsComparable => Kind is not (SqlTypeKind.Json or SqlTypeKind.Vector);

    /// <summary>The storage type code a value of this kind is held as.</summary>
    public ElvitiaTypeCode StorageType => Kind switch
    {
        SqlTypeKind.Boolean => ElvitiaTypeCode.Boolean,
        SqlTypeKind.Integer => ElvitiaTypeCode.Int64,
        SqlTypeKind.Decimal => ElvitiaTypeCode.Decimal,
        SqlTypeKind.Float => ElvitiaTypeCode.Double,
        SqlTypeKind.String => ElvitiaTypeCode.Utf8,
        SqlTypeKind.Binary => ElvitiaTypeCode.Binary,
        SqlTypeKind.Guid => ElvitiaTypeCode.Guid,
        SqlTypeKind.DateTimeOffset => ElvitiaTypeCode.DateTimeOffset,
        SqlTypeKind.Vector => ElvitiaTypeCode.Array,
        SqlTypeKind.Json => ElvitiaTypeCode.Object,
        SqlTypeKind.Null => ElvitiaTypeCode.Null,
        _ => ElvitiaTypeCode.Undefined,
    };

    /// <summary>The same type with the given nullability.</summary>
    public SqlType WithNullability(bool isNullable) => this with { IsNullable = isNullable };

    /// <summary>
    /// The type of a literal value: NULL is the NULL type, any other value is its kind, not
    /// nullable, sized to the value.
    /// </summary>
    public static SqlType Of(ElvitiaValue value)
    {
        switch (value.TypeCode)
        {
            case ElvitiaTypeCode.Boolean: return new(SqlTypeKind.Boolean, false);
            case ElvitiaTypeCode.Int64: return new(SqlTypeKind.Integer, false);
            case ElvitiaTypeCode.Double: return new(SqlTypeKind.Float, false);
            case ElvitiaTypeCode.Decimal:
                var number = new System.Data.SqlTypes.SqlDecimal(value.AsDecimal);
                return new(SqlTypeKind.Decimal, false, Precision: number.Precision, Scale: number.Scale);
            case ElvitiaTypeCode.Utf8: return new(SqlTypeKind.String, false, MaxLength: value.AsString.Length);
            case ElvitiaTypeCode.Binary: return new(SqlTypeKind.Binary, false, MaxLength: value.AsBinary.Length);
            case ElvitiaTypeCode.Guid: return new(SqlTypeKind.Guid, false);
            case ElvitiaTypeCode.DateTimeOffset: return new(SqlTypeKind.DateTimeOffset, false);
            case ElvitiaTypeCode.Array or ElvitiaTypeCode.Object: return new(SqlTypeKind.Json, false);
            default: return new(SqlTypeKind.Null);
        }
    }

    /// <summary>
    /// The type as SQL text, e.g. <c>nvarchar(40)</c>, <c>decimal(18,2)</c>, <c>bigint NOT NULL</c>.
    /// </summary>
    public override string ToString()
    {
        if (Kind == SqlTypeKind.Null)
            return "null";
        var text = TypeSystem.CanonicalName(Kind) + Kind switch
        {
            SqlTypeKind.Decimal => $"({Precision},{Scale})",
            SqlTypeKind.String or SqlTypeKind.Binary when MaxLength == -1 => "(max)",
            SqlTypeKind.String or SqlTypeKind.Binary when MaxLength != 0 => $"({MaxLength})",
            SqlTypeKind.Vector when Dimensions != 0 => $"({Dimensions})",
            _ => "",
        };
        if (Collation is not null)
            text += " COLLATE " + Collation;
        return IsNullable ? text : text + " NOT NULL";
    }
}
