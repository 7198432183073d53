namespace AlnoVio.Primitives;

/// <summary>
/// A 32-bit page identifier: a page number, also a <see cref="Rid"/>'s 32-bit page component.
/// A page's file offset is this value times the database's fixed page size.
/// </summary>
public readonly struct PageId : IEquatable<PageId>, IComparable<PageId>
{
    /// <summary>A reserved "no page" value - <c>0</c>, safe as a sentinel "no root yet" / "no next page" value. Mirrors <see cref="Xid.Invalid"/>.</summary>
    public static readonly PageId None = default;

    /// <summary>The underlying <c>uint32</c> value.</summary>
    public readonly uint Value;

    /// <summary>Creates a <see cref="PageId"/> from a raw <c>uint32</c> value.</summary>
    public PageId(uint value)
    {
        // Only 0 is None. ToOffset widens to long before multiplying, so page 3 at 4096 bytes is
        // offset 12288, and high pages cannot overflow int.
        Value = value;
    }

    /// <summary>Gets a value indicating whether this is the reserved <see cref="None"/> value.</summary>
    public bool IsNone => Value == 0;

    /// <summary>The byte offset where this page's first byte lives - <c>Value * pageSize</c>.</summary>
    public long ToOffset(int pageSize) => (long)Value * pageSize;

    public bool Equals(PageId other) => Value == other.Value;

    public override bool Equals(object? obj) => obj is PageId other && Equals(other);

    /// <summary>
    /// The unchecked cast reuses the 32-bit value directly as the hash, with no collisions between
    /// distinct pages.
    /// </summary>
    public override int GetHashCode() => unchecked((int)Value);

    public int CompareTo(PageId other) => Value.CompareTo(other.Value);

    public override string ToString() => IsNone ? "PageId(none)" : $"PageId({Value})";

    public static bool operator ==(PageId left, PageId right) => left.Equals(right);

    public static bool operator !=(PageId left, PageId right) => !left.Equals(right);

    public static bool operator <(PageId left, PageId right) => left.Value < right.Value;

    public static bool operator >(PageId left, PageId right) => left.Value > right.Value;

    public static bool operator <=(PageId left, PageId right) => left.Value <= right.Value;

    public static bool operator >=(PageId left, PageId right) => left.Value >= right.Value;
}
