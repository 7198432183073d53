namespace AlnoVio.Values;

/// <summary>
/// The type of an <see cref="ElvitiaValue"/>. Stored on disk as the DJSON tag byte, so the numbers
/// stay fixed; the order follows <see cref="ElvitiaTypeCodeExtensions.SortBand"/>.
/// </summary>
public enum ElvitiaTypeCode : byte
{
    Undefined = 0,
    Null = 1,
    Boolean = 2,
    Int64 = 3,
    Double = 4,
    Decimal = 5,
    Utf8 = 6,
    Guid = 7,
    DateTimeOffset = 8,
    Binary = 9,
    Array = 10,
    Object = 11,
}
