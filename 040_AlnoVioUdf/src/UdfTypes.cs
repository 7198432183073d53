/*
 * Describes a UDF value type as a kind plus nullability, maximum length, precision and scale, with
 * one preset per kind.
 */
namespace AlnoVio.Udf;

public enum UdfTypeKind
{
    Boolean,
    Integer,
    Float,
    Decimal,
    String,
    Binary,
    Guid,
    DateTimeOffset,
    Json
}

/// <summary>
/// As a record struct, two types are equal only when all five fields match.
/// </summary>
public readonly record struct UdfType(
    UdfTypeKind Kind,
    bool IsNullable = true,
    int MaxLength = -1,
    int Precision = 0,
    int Scale = 0)
{
    /// <summary>
    /// Stands for no length limit, the same value MaxLength defaults to.
    /// </summary>
    public const int Unbounded = -1;

    public static UdfType Integer { get; } = new(UdfTypeKind.Integer);
    public static UdfType Boolean { get; } = new(UdfTypeKind.Boolean);
    public static UdfType Float { get; } = new(UdfTypeKind.Float);
    public static UdfType Decimal { get; } = new(UdfTypeKind.Decimal);
    public static UdfType String { get; } = new(UdfTypeKind.String);
    public static UdfType Binary { get; } = new(UdfTypeKind.Binary);
    public static UdfType Guid { get; } = new(UdfTypeKind.Guid);
    public static UdfType DateTimeOffset { get; } = new(UdfTypeKind.DateTimeOffset);
    public static UdfType Json { get; } = new(UdfTypeKind.Json);
}
