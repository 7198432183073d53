namespace AlnoVio.Primitives;

/// <summary>
/// A log sequence number: the byte address of a record in the write-ahead log, a monotonically
/// increasing 64-bit counter across segments. The segment a record lives in is
/// <c>Value / segmentSize</c> and the offset within it is <c>Value % segmentSize</c>, computed
/// once per operation rather than stored.
/// </summary>
public readonly struct Lsn : IEquatable<Lsn>, IComparable<Lsn>
{
    /// <summary>The invalid LSN, a reserved value safe as a "not set" key or sentinel.</summary>
    public static readonly Lsn Invalid = default;

    /// <summary>The underlying <c>uint64</c> value.</summary>
    public readonly ulong Value;

    /// <summary>Creates an <see cref="Lsn"/> from a byte address.</summary>
    public Lsn(ulong value)
    {
        // Any ulong is accepted, and 0 reads as Invalid. For example, Value 5000 with a 4096-byte
        // segment is segment 1 at offset 904.
        Value = value;
    }

    /// <summary>Gets a value indicating whether this LSN is the reserved <see cref="Invalid"/> value.</summary>
    public bool IsInvalid => Value == 0;

    /// <summary>The segment this LSN lives in - <c>Value / segmentSize</c>.</summary>
    public long SegmentNumber(int segmentSize) => (long)(Value / (ulong)segmentSize);

    /// <summary>The byte offset within the segment <see cref="SegmentNumber"/> names - <c>Value % segmentSize</c>.</summary>
    public long OffsetInSegment(int segmentSize) => (long)(Value % (ulong)segmentSize);

    /// <summary>Advances this LSN by <paramref name="byteCount"/> bytes.</summary>
    public Lsn Advance(int byteCount) => new(Value + (ulong)byteCount);

    /// <summary>
    /// Equality and ordering use only the byte address, so LSNs compare in log order across
    /// segments.
    /// </summary>
    public bool Equals(Lsn other) => Value == other.Value;

    public override bool Equals(object? obj) => obj is Lsn other && Equals(other);

    public override int GetHashCode() => Value.GetHashCode();

    /// <summary>
    /// The comparison is unsigned, so addresses above long.MaxValue still order after smaller ones.
    /// </summary>
    public int CompareTo(Lsn other) => Value.CompareTo(other.Value);

    public override string ToString() => IsInvalid ? "Lsn(invalid)" : $"Lsn(0x{Value:X})";

    public static bool operator ==(Lsn left, Lsn right) => left.Equals(right);

    public static bool operator !=(Lsn left, Lsn right) => !left.Equals(right);

    public static bool operator <(Lsn left, Lsn right) => left.Value < right.Value;

    public static bool operator >(Lsn left, Lsn right) => left.Value > right.Value;

    public static bool operator <=(Lsn left, Lsn right) => left.Value <= right.Value;

    public static bool operator >=(Lsn left, Lsn right) => left.Value >= right.Value;
}
