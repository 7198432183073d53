using System.Buffers.Binary;
using System.Runtime.CompilerServices;

namespace AlnoVio.Primitives;

/// <summary>
/// A record ID: a physical address (<c>page:32 | slot:16</c>) plus a 16-bit tag of whatever
/// the caller chooses to carry, packed into one 64-bit word.
/// </summary>
/// <remarks>
/// <para>
/// The tag is an optimization, not an identity component; its meaning is whatever the caller
/// assigns.
/// </para>
/// <para>
/// <see cref="Value"/> holds the page in bits 32..64, the slot in bits 16..32 and the tag in
/// bits 0..16.
/// </para>
/// </remarks>
public readonly struct Rid : IEquatable<Rid>, IComparable<Rid>
{
    /// <summary>
    /// The slot sits above the 16-bit tag and the page above the slot. These shifts and masks must
    /// agree with the packing constructor.
    /// </summary>
    private const int SlotShift = 16;
    private const int PageShift = 32;
    private const ulong TagMask = 0xFFFF;
    private const ulong SlotMask = 0xFFFF;

    /// <summary>The "no row" sentinel; mirrors <see cref="Xid.Invalid"/>.</summary>
    public static readonly Rid None = default;

    /// <summary>The packed 64-bit value - page in the high 32 bits, then the slot, then the 16-bit tag in the low 16 bits.</summary>
    public readonly ulong Value;

    /// <summary>Creates a <see cref="Rid"/> from a raw 64-bit packed value (tag included).</summary>
    public Rid(ulong value)
    {
        Value = value;
    }

    /// <summary>Creates a <see cref="Rid"/> from its three components.</summary>
    public Rid(PageId page, ushort slot, ushort tag = 0)
    {
        // For example, page 2, slot 5, tag 7 packs to 0x0000_0002_0005_0007.
        Value = ((ulong)page.Value << PageShift) | ((ulong)slot << SlotShift) | (ulong)tag;
    }

    /// <summary>The 32-bit page component - bits 32..64.</summary>
    public PageId Page
    {
        // Shifting right by 32 leaves only the page bits, so no mask is needed.
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new((uint)(Value >> PageShift));
    }

    /// <summary>The 16-bit slot component - bits 16..32.</summary>
    public ushort Slot
    {
        // A shift by 16 followed by the 0xFFFF mask drops both the tag below and the page above.
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => (ushort)((Value >> SlotShift) & SlotMask);
    }

    /// <summary>The 16-bit tag - bits 0..16.</summary>
    public ushort Tag
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => (ushort)(Value & TagMask);
    }

    /// <summary>Gets a value indicating whether this is the reserved <see cref="None"/> value.</summary>
    public bool IsNone => Value == 0;

    /// <summary>
    /// The tag takes part in equality. The same page and slot with different tags are unequal, and
    /// only an all-zero value is None.
    /// </summary>
    public bool Equals(Rid other) => Value == other.Value;

    public override bool Equals(object? obj) => obj is Rid other && Equals(other);

    /// <summary>
    /// The whole 64-bit word is hashed, so the tag also affects hashing.
    /// </summary>
    public override int GetHashCode() => Value.GetHashCode();

    /// <summary>Orders by <see cref="Value"/> - page-number-major: page, then slot, then tag.</summary>
    public int CompareTo(Rid other) => Value.CompareTo(other.Value);

    /// <summary>
    /// The output shows page:slot:tag, so page 2, slot 5, tag 7 prints as Rid(2:5:7).
    /// </summary>
    public override string ToString() => IsNone ? "Rid(none)" : $"Rid({Page.Value}:{Slot}:{Tag})";

    public static bool operator ==(Rid left, Rid right) => left.Equals(right);

    public static bool operator !=(Rid left, Rid right) => !left.Equals(right);

    public static bool operator <(Rid left, Rid right) => left.Value < right.Value;

    public static bool operator >(Rid left, Rid right) => left.Value > right.Value;

    public static bool operator <=(Rid left, Rid right) => left.Value <= right.Value;

    public static bool operator >=(Rid left, Rid right) => left.Value >= right.Value;
}
