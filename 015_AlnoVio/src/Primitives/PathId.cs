namespace AlnoVio.Primitives;

/// <summary>
/// The catalog's opaque <c>uint32</c> path identifier: a single 32-bit value, <c>0</c> being
/// invalid.
/// </summary>
/// <remarks>
/// Distinct from <see cref="ObjectId"/> (a structure's stable handle) - the two id spaces never
/// mix.
/// </remarks>
public readonly struct PathId : IEquatable<PathId>, IComparable<PathId>
{
    /// <summary>The "no path id" sentinel; mirrors <see cref="Xid.Invalid"/>.</summary>
    public static readonly PathId None = default;

    /// <summary>The underlying <c>uint32</c> value.</summary>
    public readonly uint Value;

    /// <summary>Creates a <see cref="PathId"/> from a raw <c>uint32</c> value.</summary>
    public PathId(uint value)
    {
        // Any uint is accepted, and only 0 is None. A schema compares pinned paths by this raw
        // value.
        Value = value;
    }

    /// <summary>Gets a value indicating whether this is the reserved <see cref="None"/> value.</summary>
    public bool IsNone => Value == 0;

    public bool Equals(PathId other) => Value == other.Value;

    public override bool Equals(object? obj) => obj is PathId other && Equals(other);

    /// <summary>
    /// The unchecked cast keeps all 32 bits, so distinct paths hash distinctly.
    /// </summary>
    public override int GetHashCode() => unchecked((int)Value);

    /// <summary>
    /// The ordering is unsigned and follows the raw value; it is not the order in which paths are
    /// pinned.
    /// </summary>
    public int CompareTo(PathId other) => Value.CompareTo(other.Value);

    public override string ToString() => IsNone ? "PathId(none)" : $"PathId({Value})";

    public static bool operator ==(PathId left, PathId right) => left.Equals(right);

    public static bool operator !=(PathId left, PathId right) => !left.Equals(right);

    public static bool operator <(PathId left, PathId right) => left.Value < right.Value;

    public static bool operator >(PathId left, PathId right) => left.Value > right.Value;

    public static bool operator <=(PathId left, PathId right) => left.Value <= right.Value;

    public static bool operator >=(PathId left, PathId right) => left.Value >= right.Value;
}
