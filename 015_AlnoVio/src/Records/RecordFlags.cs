namespace AlnoVio.Records;

/// <summary>Record header flags, stored at header bytes 12..14.</summary>
[Flags]
public enum RecordFlags : ushort
{
    None = 0,
    HasXmax = 1 << 0,
    Forwarded = 1 << 1,
    HasColumns = 1 << 2,
    HasPayload = 1 << 3,
    PayloadOverflow = 1 << 4,
    Relocation = 1 << 5,
}
