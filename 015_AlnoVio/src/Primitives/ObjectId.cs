namespace AlnoVio.Primitives;

/// <summary>
/// A 32-bit stable object identifier: the stable handle a catalog key's value side carries,
/// as opposed to a physical <see cref="Rid"/>.
/// </summary>
/// <remarks>
/// Distinct from <see cref="Xid"/> (a transaction identifier) and from
/// <see cref="PageId"/>/<see cref="Rid"/> (physical storage coordinates).
/// </remarks>
public readonly struct ObjectId : IEquatable<ObjectId>, IComparable<ObjectId>
{
    /// <summary>The "no object" sentinel; mirrors <see cref="PageId.None"/>, <see cref="Xid.Invalid"/>.</summary>
    public static readonly ObjectId None = default;

    /// <summary>The underlying <c>uint32</c> value.</summary>
    public readonly uint Value;

    /// <summary>Creates an <see cref="ObjectId"/> from a raw <c>uint32</c> value.</summary>
    public ObjectId(uint value)
    {
        // Any uint is accepted, and only 0 is None.
        Value = value;
    }

    /// <summary>Gets a value indicating whether this is the reserved <see cref="None"/> value.</summary>
    public bool IsNone => Value == 0;

    public bool Equals(ObjectId other) => Value == other.Value;

    public override bool Equals(object? obj) => obj is ObjectId other && Equals(other);

    /// <summary>
    /// The unchecked cast keeps all 32 bits. Values above int.MaxValue give negative hashes but
    /// stay distinct.
    /// </summary>
    public override int GetHashCode() => unchecked((int)Value);

    /// <summary>
    /// The ordering is unsigned, so values above int.MaxValue sort after small ones.
    /// </summary>
    public int CompareTo(ObjectId other) => Value.CompareTo(other.Value);

    public override string ToString() => IsNone ? "ObjectId(none)" : $"ObjectId({Value})";

    public static bool operator ==(ObjectId left, ObjectId right) => left.Equals(right);

    public static bool operator !=(ObjectId left, ObjectId right) => !left.Equals(right);

    public static bool operator <(ObjectId left, ObjectId right) => left.Value < right.Value;

    public static bool operator >(ObjectId left, ObjectId right) => left.Value > right.Value;

    public static bool operator <=(ObjectId left, ObjectId right) => left.Value <= right.Value;

    public static bool operator >=(ObjectId left, ObjectId right) => left.Value >= right.Value;
}
