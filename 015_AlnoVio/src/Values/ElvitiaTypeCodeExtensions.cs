namespace AlnoVio.Values;

/// <summary>
/// Classification and sort-order helpers for <see cref="ElvitiaTypeCode"/> (01-data-model.md §3.1).
/// </summary>
public static class ElvitiaTypeCodeExtensions
{
    /// <summary>Whether the type takes part in the numeric domain: Int64, Double, or Decimal (§3.1.1).</summary>
    public static bool IsNumeric(this ElvitiaTypeCode code) =>
        code is ElvitiaTypeCode.Int64 or ElvitiaTypeCode.Double or ElvitiaTypeCode.Decimal;

    /// <summary>Whether the type is <see cref="ElvitiaTypeCode.Undefined"/> or <see cref="ElvitiaTypeCode.Null"/>.</summary>
    public static bool IsNullLike(this ElvitiaTypeCode code) =>
        code is ElvitiaTypeCode.Undefined or ElvitiaTypeCode.Null;

    /// <summary>Whether the type is an <see cref="ElvitiaTypeCode.Array"/> or an <see cref="ElvitiaTypeCode.Object"/>.</summary>
    public static bool IsComposite(this ElvitiaTypeCode code) =>
        code is ElvitiaTypeCode.Array or ElvitiaTypeCode.Object;

    /// <summary>
    /// The type's position in the cross-type sort order. All numeric types share one band, so
    /// they compare with each other by value.
    /// </summary>
    /// <exception cref="System.ArgumentOutOfRangeException"><paramref name="code"/> is not a known type.</exception>
    public static byte SortBand(this ElvitiaTypeCode code) => code switch
    {
        ElvitiaTypeCode.Undefined => 0,
        ElvitiaTypeCode.Null => 1,
        ElvitiaTypeCode.Boolean => 2,
        ElvitiaTypeCode.Int64 or ElvitiaTypeCode.Double or ElvitiaTypeCode.Decimal => 3,
        ElvitiaTypeCode.Utf8 => 4,
        ElvitiaTypeCode.Guid => 5,
        ElvitiaTypeCode.DateTimeOffset => 6,
        ElvitiaTypeCode.Binary => 7,
        ElvitiaTypeCode.Array => 8,
        ElvitiaTypeCode.Object => 9,
        _ => throw new System.ArgumentOutOfRangeException(nameof(code), code, "unknown type code"),
    };
}
