using System.Buffers.Binary;

namespace AlnoVio.Primitives;

/// <summary>
/// A transaction identifier: an unsigned counter held in a 64-bit word.
/// </summary>
public readonly struct Xid : IEquatable<Xid>, IComparable<Xid>
{
    /// <summary>The invalid transaction id - never committed, never becomes committed.</summary>
    public static readonly Xid Invalid = default;

    /// <summary>The bootstrap transaction id.</summary>
    public static readonly Xid Bootstrap = new(1);

    /// <summary>The first non-reserved transaction id - everything below this is a reserved system id.</summary>
    public static readonly Xid FirstNormal = new(100);

    /// <summary>The underlying value, held in a <c>ulong</c>.</summary>
    public readonly ulong Value;

    /// <summary>Creates an <see cref="Xid"/> from a raw <c>ulong</c> value.</summary>
    public Xid(ulong value)
    {
        // Any ulong is accepted. 0 is Invalid, 1 is Bootstrap, and everything below 100 is
        // reserved, so Bootstrap is not IsNormal.
        Value = value;
    }

    /// <summary>Gets a value indicating whether this is <see cref="Invalid"/>.</summary>
    public bool IsInvalid => Value == 0;

    /// <summary>Gets a value indicating whether this id falls at or above <see cref="FirstNormal"/>.</summary>
    public bool IsNormal => Value >= FirstNormal.Value;

    /// <summary>
    /// Equality and ordering use only the raw counter, so a larger value always compares as later.
    /// </summary>
    public bool Equals(Xid other) => Value == other.Value;

    public override bool Equals(object? obj) => obj is Xid other && Equals(other);

    public override int GetHashCode() => Value.GetHashCode();

    /// <summary>
    /// The comparison is unsigned across the full 64-bit range.
    /// </summary>
    public int CompareTo(Xid other) => Value.CompareTo(other.Value);

    public override string ToString() => IsInvalid ? "Xid(invalid)" : $"Xid({Value})";

    public static bool operator ==(Xid left, Xid right) => left.Equals(right);

    public static bool operator !=(Xid left, Xid right) => !left.Equals(right);

    public static bool operator <(Xid left, Xid right) => left.Value < right.Value;

    public static bool operator >(Xid left, Xid right) => left.Value > right.Value;

    public static bool operator <=(Xid left, Xid right) => left.Value <= right.Value;

    public static bool operator >=(Xid left, Xid right) => left.Value >= right.Value;
}
