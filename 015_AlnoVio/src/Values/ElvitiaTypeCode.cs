namespace AlnoVio.Values;

/// <summary>
/// The type of an <see cref="ElvitiaValue"/>. Stored on disk as the DJSON tag byte, so the numbers
/// stay fixed: the high nibble is the <see cref="ElvitiaTypeCodeExtensions.SortBand"/>, the low one the
/// member within its band (the record reader tests an Int64 column for tag 0x30).
/// </summary>
public enum ElvitiaTypeCode : byte
{
    Undefined = 0x00,
    Null = 0x10,
    Boolean = 0x20,
    Int64 = 0x30,
    Double = 0x31,
    Decimal = 0x32,
    Utf8 = 0x40,
    Guid = 0x50,
    DateTimeOffset = 0x60,
    Binary = 0x70,
    Array = 0x80,
    Object = 0x90,
}
