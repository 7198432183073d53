using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Text;
using AlnoVio.Primitives;

namespace AlnoVio.Values;

/// <summary>
/// A single typed value in NQL's universal value domain (01-data-model.md §3.1).
/// </summary>
/// <remarks>
/// <para>
/// <see cref="ElvitiaValue"/> is a struct rather than an immutable class: it is the most
/// allocation-sensitive type in the value domain, created and copied at very high rate during
/// query evaluation, and so is designed to avoid heap allocation for every scalar variant (§5
/// of 02-architecture.md — "avoid allocation in hot paths"). Scalar tags
/// (<see cref="ElvitiaTypeCode.Undefined"/>, <see cref="ElvitiaTypeCode.Null"/>,
/// <see cref="ElvitiaTypeCode.Boolean"/>, <see cref="ElvitiaTypeCode.Int64"/>,
/// <see cref="ElvitiaTypeCode.Double"/>) are packed by value — <see cref="ElvitiaTypeCode.Boolean"/>,
/// <see cref="ElvitiaTypeCode.Int64"/>, and <see cref="ElvitiaTypeCode.Double"/> all share one
/// 64-bit field. <see cref="ElvitiaTypeCode.Decimal"/>
/// (128 bits) cannot fit that single field, so it shares a separate reference slot with the
/// heap-backed tags (<see cref="ElvitiaTypeCode.Utf8"/>, <see cref="ElvitiaTypeCode.Guid"/>,
/// <see cref="ElvitiaTypeCode.DateTimeOffset"/>, <see cref="ElvitiaTypeCode.Binary"/>,
/// <see cref="ElvitiaTypeCode.Array"/>, <see cref="ElvitiaTypeCode.Object"/>): a value never uses
/// both fields at once, so this is a layout detail, not a semantic union — kept correct by
/// the invariant that <see cref="TypeCode"/> alone decides which accessor is legal.
/// </para>
/// <para>
/// <b>UTF-8, not UTF-16:</b> <see cref="ElvitiaTypeCode.Utf8"/> values are held as .NET UTF-16
/// strings rather than UTF-8 bytes. Ordering still follows UTF-8: text is compared by code
/// point (<see cref="CompareUtf8"/>), which is the same order as a byte-wise comparison of the
/// UTF-8 encodings (§3.1.1.3), and <see cref="CompareTo"/> uses that comparison for text.
/// </para>
/// <para>
/// <b>Type-incoherent comparisons:</b> <see cref="CompareTo"/> first orders values by
/// <see cref="ElvitiaTypeCodeExtensions.SortBand"/> — type-code major — and only compares
/// within a band when both operands are in the same one. §2.3's type-incoherence rule
/// (same-type, or string-number interchange via an explicit TO_* call) is not re-enforced
/// here — it belongs to the expression/query layer (§6), which must be able to discover and
/// <b>report</b> a type error rather than have this type silently resolve one.
/// </para>
/// </remarks>
public readonly struct ElvitiaValue : System.IEquatable<ElvitiaValue>, System.IComparable<ElvitiaValue>
{
    /// <summary>
    /// Holds the Boolean as 0 or 1, the Int64 itself, or the raw bits of a Double. It is zero for
    /// every other tag.
    /// </summary>
    private readonly long _scalar;

    /// <summary>
    /// Holds the boxed decimal, Guid or DateTimeOffset, or the string, byte array or list. It is
    /// null for the scalar tags.
    /// </summary>
    private readonly object? _reference;

    /// <summary>
    /// Each tag must be paired with the field its accessor reads, because the accessors cast
    /// _reference after checking only the tag.
    /// </summary>
    private ElvitiaValue(ElvitiaTypeCode typeCode, long scalar, object? reference)
    {
        TypeCode = typeCode;
        _scalar = scalar;
        _reference = reference;
    }

    /// <summary>The type of this value (01-data-model.md §3.1).</summary>
    public ElvitiaTypeCode TypeCode { get; }

    /// <summary>
    /// <c>true</c> only for <see cref="ElvitiaTypeCode.Undefined"/> or <see cref="ElvitiaTypeCode.Null"/>
    /// (01-data-model.md §3.1.1.1, §5).
    /// </summary>
    public bool IsNullLike => TypeCode.IsNullLike();

    /// <summary>Whether this value is the distinguished absent-path value (§3.1).</summary>
    public bool IsUndefined => TypeCode == ElvitiaTypeCode.Undefined;

    /// <summary>The <see cref="ElvitiaTypeCode.Undefined"/> value (§3.1).</summary>
    public static ElvitiaValue Undefined => new(ElvitiaTypeCode.Undefined, 0, null);

    /// <summary>The <see cref="ElvitiaTypeCode.Null"/> value, an explicit null distinct from <see cref="Undefined"/> (§3.1).</summary>
    public static ElvitiaValue Null => new(ElvitiaTypeCode.Null, 0, null);

    /// <summary>A <see cref="ElvitiaTypeCode.Boolean"/> value of <c>true</c>.</summary>
    public static ElvitiaValue True => new(ElvitiaTypeCode.Boolean, 1, null);

    /// <summary>A <see cref="ElvitiaTypeCode.Boolean"/> value of <c>false</c>.</summary>
    public static ElvitiaValue False => new(ElvitiaTypeCode.Boolean, 0, null);

    /// <summary>Wraps a <see cref="bool"/> as a <see cref="ElvitiaTypeCode.Boolean"/> value.</summary>
    public static ElvitiaValue FromBoolean(bool value) => value ? True : False;

    /// <summary>Wraps a <see cref="long"/> as an <see cref="ElvitiaTypeCode.Int64"/> value.</summary>
    public static ElvitiaValue FromInt64(long value) => new(ElvitiaTypeCode.Int64, value, null);

    /// <summary>
    /// Wraps a <see cref="double"/> as a <see cref="ElvitiaTypeCode.Double"/> value.
    /// </summary>
    /// <remarks>
    /// Normalizes -0.0 to +0.0 first — 01-data-model.md §3.1.1.1 requires the two to compare
    /// equal and to hash identically. Does not otherwise validate the value.
    /// </remarks>
    public static ElvitiaValue FromDouble(double value)
    {
        if (value == 0d)
        {
            // In IEEE 754, -0.0 == 0d is true, so this rewrites a negative zero as +0.0. The
            // stored bits then have one form for zero, and ToString never prints "-0".
            value = 0d;
        }

        return new ElvitiaValue(ElvitiaTypeCode.Double, BitConverter.DoubleToInt64Bits(value), null);
    }

    /// <summary>
    /// Wraps a <see cref="decimal"/> as a <see cref="ElvitiaTypeCode.Decimal"/> value, normalizing
    /// its representation (<c>1.0</c>, <c>1.00</c>, <c>1.000</c> all become the same
    /// representation).
    /// </summary>
    public static ElvitiaValue FromDecimal(decimal value)
    {
        // Dividing by one written at the maximum scale of 28 strips trailing fractional zeros,
        // so the recorded scale is the minimal one even at full 28-digit precision.
        static object Normalise(decimal d) => d / 1.0000000000000000000000000000m;
        // The decimal is boxed into _reference because its 128 bits do not fit in _scalar.
        return new ElvitiaValue(ElvitiaTypeCode.Decimal, 0, Normalise(value));
    }

    /// <summary>Wraps a <see cref="string"/> as a <see cref="ElvitiaTypeCode.Utf8"/> value.</summary>
    /// <remarks>
    /// Replaces any unpaired UTF-16 surrogate with U+FFFD first — 01-data-model.md §3.1's own
    /// "No Undecodable Text Values" — so a string constructed directly can never hold text
    /// that has no UTF-8 encoding. See <see cref="FromTrustedString"/> for the one exception.
    /// </remarks>
    public static ElvitiaValue FromString([NotNull] string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        return new ElvitiaValue(ElvitiaTypeCode.Utf8, 0, ReplaceUnpairedSurrogates(value));
    }

    /// <summary>
    /// Decodes a UTF-8 byte sequence into a <see cref="ElvitiaTypeCode.Utf8"/>-tagged
    /// <see cref="ElvitiaValue"/>. Malformed UTF-8 is deterministically replaced with U+FFFD
    /// (01-data-model.md §3.1).
    /// </summary>
    public static ElvitiaValue FromUtf8Bytes(System.ReadOnlySpan<byte> utf8) =>
        new(ElvitiaTypeCode.Utf8, 0, Encoding.UTF8.GetString(utf8));

    /// <summary>
    /// Like <see cref="FromString"/>, but <b>skips</b> the unpaired-surrogate scan — for a caller
    /// that is already guaranteed a well-formed string, such as one decoded through
    /// <see cref="System.Text.Encoding.UTF8"/>, which already replaces malformed input with U+FFFD,
    /// and that cannot afford an extra linear scan per value on its hot path.
    /// </summary>
    public static ElvitiaValue FromTrustedString([NotNull] string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        return new ElvitiaValue(ElvitiaTypeCode.Utf8, 0, value);
    }

    private static string ReplaceUnpairedSurrogates([NotNull] string value)
    {
        // The first scan allocates nothing, so a well-formed string comes back as the same
        // instance.
        bool anyUnpaired = false;
        for (int i = 0; i < value.Length; i++)
        {
            char c = value[i];
            if (char.IsSurrogate(c))
            {
                if (char.IsHighSurrogate(c) && i + 1 < value.Length && char.IsLowSurrogate(value[i + 1]))
                {
                    // A valid high-low pair is skipped as one unit, so its low half is not seen as
                    // unpaired.
                    i++;
                }
                else
                {
                    anyUnpaired = true;
                    break;
                }
            }
        }

        if (!anyUnpaired)
        {
            return value;
        }

        var chars = new char[value.Length];
        for (int i = 0; i < value.Length; i++)
        {
            char c = value[i];
            if (!char.IsSurrogate(c))
            {
                chars[i] = c;
            }
            else if (char.IsHighSurrogate(c) && i + 1 < value.Length && char.IsLowSurrogate(value[i + 1]))
            {
                chars[i] = c;
                chars[i + 1] = value[i + 1];
                i++;
            }
            else
            {
                chars[i] = '\uFFFD';
            }
        }

        return new string(chars);
    }

    /// <summary>Wraps a <see cref="Guid"/> as a <see cref="ElvitiaTypeCode.Guid"/> value.</summary>
    public static ElvitiaValue FromGuid(Guid value) => new(ElvitiaTypeCode.Guid, 0, value);

    /// <summary>Wraps a <see cref="DateTimeOffset"/> as a <see cref="ElvitiaTypeCode.DateTimeOffset"/> value.</summary>
    public static ElvitiaValue FromDateTimeOffset(DateTimeOffset value) => new(ElvitiaTypeCode.DateTimeOffset, 0, value);

    /// <summary>Wraps immutable opaque bytes as a <see cref="ElvitiaTypeCode.Binary"/> value.</summary>
    public static ElvitiaValue FromBinary([NotNull] byte[] value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // The array is stored as given, not copied. Changing it after this call changes this
        // value's equality, hash and order with it.
        return new ElvitiaValue(ElvitiaTypeCode.Binary, 0, value);
    }

    /// <summary>Wraps an ordered sequence of values as a <see cref="ElvitiaTypeCode.Array"/> value.</summary>
    public static ElvitiaValue FromArray([NotNull] IReadOnlyList<ElvitiaValue> items)
    {
        ArgumentNullException.ThrowIfNull(items);
        // The list is stored as given, so changing it afterwards changes this value's equality,
        // hash and order.
        return new ElvitiaValue(ElvitiaTypeCode.Array, 0, items);
    }

    /// <summary>
    /// Wraps a set of bound <c>(path, value)</c> members as an
    /// <see cref="ElvitiaTypeCode.Object"/> value.
    /// </summary>
    /// <remarks>
    /// Members are ordered by <see cref="PathId"/> value here, so every accessor, every
    /// comparison (<see cref="CompareTo"/>), and every hash sees them in one order. A path
    /// bound more than once is rejected (§3.1 forbids a document from binding one path more
    /// than once).
    /// </remarks>
    /// <exception cref="System.ArgumentException">
    /// <paramref name="members"/> binds the same path twice.
    /// </exception>
    public static ElvitiaValue FromObject([NotNull] IReadOnlyList<KeyValuePair<PathId, ElvitiaValue>> members)
    {
        ArgumentNullException.ThrowIfNull(members);

        // 0- and 1-member objects are the common case and ordered by construction, so the
        // sort-then-validate path below is skipped for them.
        if (members.Count <= 1)
        {
            // Here the caller's list itself is stored, not a copy.
            return new ElvitiaValue(ElvitiaTypeCode.Object, 0, members);
        }

        // OrderBy sorts into a new array and leaves the caller's list in its own order. After
        // sorting, duplicate paths sit next to each other, so one pass over neighbours finds them.
        var ordered = members.OrderBy(m => m.Key.Value).ToArray();
        for (int i = 1; i < ordered.Length; i++)
        {
            // Example: paths 7, 3, 7 sort to 3, 7, 7, and the second 7 is reported.
            if (ordered[i].Key == ordered[i - 1].Key)
            {
                throw new ArgumentException(
                    $"object binds path {ordered[i].Key} twice; a document may not bind one path more than once",
                    nameof(members));
            }
        }

        return new ElvitiaValue(ElvitiaTypeCode.Object, 0, ordered);
    }

    /// <summary>The value as a <see cref="bool"/> (valid only for <see cref="ElvitiaTypeCode.Boolean"/>).</summary>
    /// <exception cref="System.InvalidOperationException">This value is not <see cref="ElvitiaTypeCode.Boolean"/>.</exception>
    public bool AsBoolean
    {
        get
        {
            if (TypeCode != ElvitiaTypeCode.Boolean)
            {
                throw new InvalidOperationException($"value is {TypeCode}, not Boolean");
            }

            // Only 0 and 1 are ever stored for a Boolean, through True and False.
            return _scalar != 0;
        }
    }

    /// <summary>The value as a <see cref="long"/> (valid only for <see cref="ElvitiaTypeCode.Int64"/>).</summary>
    /// <exception cref="System.InvalidOperationException">This value is not <see cref="ElvitiaTypeCode.Int64"/>.</exception>
    public long AsInt64
    {
        get
        {
            if (TypeCode != ElvitiaTypeCode.Int64)
            {
                throw new InvalidOperationException($"value is {TypeCode}, not Int64");
            }

            return _scalar;
        }
    }

    /// <summary>The value as a <see cref="double"/> (valid only for <see cref="ElvitiaTypeCode.Double"/>).</summary>
    /// <exception cref="System.InvalidOperationException">This value is not <see cref="ElvitiaTypeCode.Double"/>.</exception>
    public double AsDouble
    {
        get
        {
            if (TypeCode != ElvitiaTypeCode.Double)
            {
                throw new InvalidOperationException($"value is {TypeCode}, not Double");
            }

            return BitConverter.Int64BitsToDouble(_scalar);
        }
    }

    /// <summary>The value as a <see cref="decimal"/> (valid only for <see cref="ElvitiaTypeCode.Decimal"/>).</summary>
    /// <exception cref="System.InvalidOperationException">This value is not <see cref="ElvitiaTypeCode.Decimal"/>.</exception>
    public decimal AsDecimal
    {
        get
        {
            if (TypeCode != ElvitiaTypeCode.Decimal)
            {
                throw new InvalidOperationException($"value is {TypeCode}, not Decimal");
            }

            return (decimal)_reference!;
        }
    }

    /// <summary>The value as a <see cref="string"/> (valid only for <see cref="ElvitiaTypeCode.Utf8"/>).</summary>
    /// <exception cref="System.InvalidOperationException">This value is not <see cref="ElvitiaTypeCode.Utf8"/>.</exception>
    public string AsString
    {
        get
        {
            if (TypeCode != ElvitiaTypeCode.Utf8)
            {
                throw new InvalidOperationException($"value is {TypeCode}, not Utf8");
            }

            return (string)_reference!;
        }
    }

    /// <summary>The value as a <see cref="Guid"/> (valid only for <see cref="ElvitiaTypeCode.Guid"/>).</summary>
    /// <exception cref="System.InvalidOperationException">This value is not <see cref="ElvitiaTypeCode.Guid"/>.</exception>
    public Guid AsGuid
    {
        get
        {
            if (TypeCode != ElvitiaTypeCode.Guid)
            {
                throw new InvalidOperationException($"value is {TypeCode}, not Guid");
            }

            return (Guid)_reference!;
        }
    }

    /// <summary>The value as a <see cref="DateTimeOffset"/> (valid only for <see cref="ElvitiaTypeCode.DateTimeOffset"/>).</summary>
    /// <exception cref="System.InvalidOperationException">This value is not <see cref="ElvitiaTypeCode.DateTimeOffset"/>.</exception>
    public DateTimeOffset AsDateTimeOffset
    {
        get
        {
            if (TypeCode != ElvitiaTypeCode.DateTimeOffset)
            {
                throw new InvalidOperationException($"value is {TypeCode}, not DateTimeOffset");
            }

            return (DateTimeOffset)_reference!;
        }
    }

    /// <summary>The value's raw bytes (valid only for <see cref="ElvitiaTypeCode.Binary"/>).</summary>
    /// <exception cref="System.InvalidOperationException">This value is not <see cref="ElvitiaTypeCode.Binary"/>.</exception>
    public System.ReadOnlySpan<byte> AsBinary
    {
        get
        {
            if (TypeCode != ElvitiaTypeCode.Binary)
            {
                throw new InvalidOperationException($"value is {TypeCode}, not Binary");
            }

            // The span reads the stored array directly, with no copy.
            return (byte[])_reference!;
        }
    }

    /// <summary>The value's items (valid only for <see cref="ElvitiaTypeCode.Array"/>), in index order.</summary>
    /// <exception cref="System.InvalidOperationException">This value is not <see cref="ElvitiaTypeCode.Array"/>.</exception>
    public IReadOnlyList<ElvitiaValue> AsArray
    {
        get
        {
            if (TypeCode != ElvitiaTypeCode.Array)
            {
                throw new InvalidOperationException($"value is {TypeCode}, not Array");
            }

            return (IReadOnlyList<ElvitiaValue>)_reference!;
        }
    }

    /// <summary>The value's bound members (valid only for <see cref="ElvitiaTypeCode.Object"/>), sorted by path id.</summary>
    /// <exception cref="System.InvalidOperationException">This value is not <see cref="ElvitiaTypeCode.Object"/>.</exception>
    public IReadOnlyList<KeyValuePair<PathId, ElvitiaValue>> AsObject
    {
        get
        {
            if (TypeCode != ElvitiaTypeCode.Object)
            {
                throw new InvalidOperationException($"value is {TypeCode}, not Object");
            }

            return (IReadOnlyList<KeyValuePair<PathId, ElvitiaValue>>)_reference!;
        }
    }

    /// <summary>
    /// §3.1.1.1's equality-comparison relation: two <c>Int64</c>/<c>Double</c>/<c>Decimal</c>
    /// operands are equal iff their canonical exact numeric forms are; every other pairing
    /// requires the same type and equal content — including <see cref="Undefined"/> and
    /// <see cref="Null"/> being unequal to each other.
    /// </summary>
    public bool Equals(ElvitiaValue other)
    {
        // The numeric check comes before the tag test, so Int64 3, Double 3.0 and Decimal 3.00 are
        // equal though their tags differ. NaN also equals NaN here, unlike IEEE, so it can serve
        // as a hash key.
        if (TypeCode.IsNumeric() && other.TypeCode.IsNumeric())
        {
            var left = CanonicalNumber.From(this);
            var right = CanonicalNumber.From(other);
            return left.Equals(right);
        }

        if (TypeCode != other.TypeCode)
        {
            return false;
        }

        // Text compares ordinally by UTF-16 unit, with no culture or normalisation applied.
        return TypeCode switch
        {
            ElvitiaTypeCode.Undefined or ElvitiaTypeCode.Null => true,
            ElvitiaTypeCode.Boolean => _scalar == other._scalar,
            ElvitiaTypeCode.Utf8 => string.Equals(AsString, other.AsString, StringComparison.Ordinal),
            ElvitiaTypeCode.Guid => AsGuid.Equals(other.AsGuid),
            ElvitiaTypeCode.DateTimeOffset => AsDateTimeOffset.Equals(other.AsDateTimeOffset),
            ElvitiaTypeCode.Binary => ((System.ReadOnlySpan<byte>)AsBinary).SequenceEqual(other.AsBinary),
            ElvitiaTypeCode.Array => ArrayEquals(AsArray, other.AsArray),
            ElvitiaTypeCode.Object => ObjectEquals(AsObject, other.AsObject),
            _ => false,
        };
    }

    private static bool ArrayEquals(IReadOnlyList<ElvitiaValue> a, IReadOnlyList<ElvitiaValue> b)
    {
        if (a.Count != b.Count)
        {
            return false;
        }

        for (int i = 0; i < a.Count; i++)
        {
            // Elements use this same numeric-aware Equals, so [1] equals [1.0].
            if (!a[i].Equals(b[i]))
            {
                return false;
            }
        }

        return true;
    }

    private static bool ObjectEquals(
        IReadOnlyList<KeyValuePair<PathId, ElvitiaValue>> a,
        IReadOnlyList<KeyValuePair<PathId, ElvitiaValue>> b)
    {
        if (a.Count != b.Count)
        {
            return false;
        }

        for (int i = 0; i < a.Count; i++)
        {
            // Index-by-index matching works because FromObject stores members sorted by path, so
            // equal objects list their paths in the same order.
            if (a[i].Key != b[i].Key || !a[i].Value.Equals(b[i].Value))
            {
                return false;
            }
        }

        return true;
    }

    /// <inheritdoc />
    public override bool Equals([NotNullWhen(true)] object? obj) => obj is ElvitiaValue other && Equals(other);

    /// <summary>
    /// Hashes consistently with <see cref="Equals(ElvitiaValue)"/>: all numeric values
    /// (<see cref="ElvitiaTypeCode.Int64"/>/<see cref="ElvitiaTypeCode.Double"/>/<see cref="ElvitiaTypeCode.Decimal"/>)
    /// hash through their shared canonical exact number (§3.1.1.2), so
    /// <c>double(3.0) == int64(3)</c> implies equal hashes; every other type hashes by its
    /// own type tag plus its own type-native components (an ordinal string hash for text,
    /// raw bytes for binary, etc.).
    /// </summary>
    public override int GetHashCode()
    {
        // Numeric tags hash through the canonical number before any tag is mixed in, so Int64 3
        // and Double 3.0 hash alike, as Equals requires.
        if (TypeCode.IsNumeric())
        {
            return CanonicalNumber.From(this).GetHashCode();
        }

        // System.HashCode uses a random seed for each process, so these hashes must not be stored
        // or compared across processes.
        switch (TypeCode)
        {
            case ElvitiaTypeCode.Undefined:
            case ElvitiaTypeCode.Null:
                // Undefined and Null each hash to their own tag value, so the two hash
                // differently.
                return (byte)TypeCode;
            case ElvitiaTypeCode.Boolean:
                return HashCode.Combine(TypeCode, _scalar);
            case ElvitiaTypeCode.Utf8:
                return HashCode.Combine(TypeCode, AsString.GetHashCode(StringComparison.Ordinal));
            case ElvitiaTypeCode.Guid:
                return HashCode.Combine(TypeCode, AsGuid);
            case ElvitiaTypeCode.DateTimeOffset:
                return HashCode.Combine(TypeCode, AsDateTimeOffset);
            case ElvitiaTypeCode.Binary:
                return BinaryHash(AsBinary);
            case ElvitiaTypeCode.Array:
                return ArrayHash(AsArray);
            case ElvitiaTypeCode.Object:
                return ObjectHash(AsObject);
        }

        return (byte)TypeCode;
    }

    private static int BinaryHash(System.ReadOnlySpan<byte> bytes)
    {
        var hash = new HashCode();
        hash.Add(ElvitiaTypeCode.Binary);
        hash.AddBytes(bytes);
        return hash.ToHashCode();
    }

    private static int ArrayHash(IReadOnlyList<ElvitiaValue> items)
    {
        var hash = new HashCode();
        hash.Add(ElvitiaTypeCode.Array);
        foreach (ElvitiaValue item in items)
        {
            // Adding each item calls its own GetHashCode, so nested numbers hash canonically and
            // array hashes agree with ArrayEquals.
            hash.Add(item);
        }

        return hash.ToHashCode();
    }

    private static int ObjectHash(IReadOnlyList<KeyValuePair<PathId, ElvitiaValue>> members)
    {
        var hash = new HashCode();
        hash.Add(ElvitiaTypeCode.Object);
        // Members are sorted by path, so equal objects feed the hash in the same order.
        foreach ((PathId key, ElvitiaValue value) in members)
        {
            hash.Add(key);
            hash.Add(value);
        }

        return hash.ToHashCode();
    }

    /// <summary>
    /// Total ordering: by <see cref="ElvitiaTypeCodeExtensions.SortBand"/> (type-code major),
    /// then within one band by that type's own comparison semantics — canonical exact numeric
    /// value whenever both operands are in the numeric band (§3.1.1.2), code-point-wise UTF-8
    /// comparison for string-in-string (§3.1.1.3), element-then-length then byte-wise ordinal
    /// for binary (§3.1.1.3), and so on per
    /// <see cref="ElvitiaTypeCodeExtensions.SortBand"/>'s own documented per-type tie-break.
    /// </summary>
    public int CompareTo(ElvitiaValue other)
    {
        // Every band holds a single type except band 3. Past this check, tags can differ only
        // between numeric types.
        int band = TypeCode.SortBand().CompareTo(other.TypeCode.SortBand());
        if (band != 0)
        {
            return band;
        }

        if (TypeCode.IsNumeric() && other.TypeCode.IsNumeric())
        {
            // Int64 vs Int64 and Decimal vs Decimal compare their native values directly,
            // which is exact; every mixed pairing goes through CanonicalNumber.
            if (TypeCode == ElvitiaTypeCode.Int64 && other.TypeCode == ElvitiaTypeCode.Int64)
            {
                // Int64 against Int64 compares the raw longs and skips building two canonical
                // numbers.
                return _scalar.CompareTo(other._scalar);
            }

            if (TypeCode == ElvitiaTypeCode.Decimal && other.TypeCode == ElvitiaTypeCode.Decimal)
            {
                // decimal.CompareTo is exact, so this agrees with the canonical comparison.
                decimal leftDecimal = AsDecimal;
                return leftDecimal.CompareTo(other.AsDecimal);
            }

            // Every other numeric pairing, Double against Double included, builds two canonical
            // numbers. NaN sorts above +∞ and equals NaN, so the order stays total.
            return CanonicalNumber.From(this).CompareTo(CanonicalNumber.From(other));
        }

        // From here both tags are the same, since each non-numeric band holds one type. Booleans
        // order false (0) before true (1).
        return TypeCode switch
        {
            ElvitiaTypeCode.Undefined or ElvitiaTypeCode.Null => 0,
            ElvitiaTypeCode.Boolean => _scalar.CompareTo(other._scalar),
            ElvitiaTypeCode.Utf8 => CompareByCodePoint(AsString, other.AsString),
            ElvitiaTypeCode.Guid => AsGuid.CompareTo(other.AsGuid),
            ElvitiaTypeCode.DateTimeOffset => AsDateTimeOffset.CompareTo(other.AsDateTimeOffset),
            ElvitiaTypeCode.Binary => ((System.ReadOnlySpan<byte>)AsBinary).SequenceCompareTo(other.AsBinary),
            ElvitiaTypeCode.Array => CompareArrays(AsArray, other.AsArray),
            ElvitiaTypeCode.Object => CompareObjects(AsObject, other.AsObject),
            _ => 0,
        };
    }

    /// <summary>
    /// Code-point-wise comparison of two strings — functionally equivalent to byte-wise
    /// comparison of each string's own UTF-8 encoding (§3.1.1.3), but without materialising
    /// either string's UTF-8 bytes first. Surrogate pairs are compared by assembling their
    /// full code point (still O(1) per code point, no allocation); every non-surrogate char
    /// is compared directly, one per iteration — the common case for ASCII-dominated data
    /// (document property names, string ORDER BY keys).
    /// </summary>
    public static int CompareUtf8(string left, string right)
    {
        // The private helper skips null checks. CompareTo reaches it only with strings from Utf8
        // values, and no factory stores null text.
        ArgumentNullException.ThrowIfNull(left);
        ArgumentNullException.ThrowIfNull(right);
        return CompareByCodePoint(left, right);
    }

    /// <summary>
    /// Example: U+FFFD is the single unit 0xFFFD, while U+1F600 is the pair D83D DE00. Comparing
    /// units would put the emoji first, but comparing code points puts 0xFFFD below 0x1F600, which
    /// matches UTF-8 byte order. The two indices move separately because a pair moves one side on
    /// by two while the other side moves on by one.
    /// </summary>
    private static int CompareByCodePoint(string left, string right)
    {
        int i = 0;
        int j = 0;
        while (i < left.Length && j < right.Length)
        {
            char a = left[i];
            char b = right[j];
            // Fast path: when neither char is a surrogate (U+D800–U+DFFF), comparing the
            // UTF-16 code units directly is the same order as comparing code points.
            if ((a < 0xD800 || a > 0xDFFF) && (b < 0xD800 || b > 0xDFFF))
            {
                if (a != b)
                {
                    return a.CompareTo(b);
                }

                i++;
                j++;
                continue;
            }

            // At least one side is a surrogate: compare full code points, which is the same
            // order as comparing the UTF-8 encodings byte-wise.
            int codePointLeft = NextCodePoint(left, ref i);
            int codePointRight = NextCodePoint(right, ref j);
            if (codePointLeft != codePointRight)
            {
                return codePointLeft.CompareTo(codePointRight);
            }
        }

        // When the loop ends with one side used up, the side with units left is longer and sorts
        // after. Both at zero means equal. Example: "ab" < "abc".
        return (left.Length - i).CompareTo(right.Length - j);
    }

    /// <summary>
    /// Returns the code point at <paramref name="text"/>[<paramref name="index"/>] and
    /// advances past it — two chars for a surrogate pair, one otherwise (an unpaired
    /// surrogate is returned as is).
    /// </summary>
    private static int NextCodePoint(string text, ref int index)
    {
        char c = text[index];
        if (char.IsHighSurrogate(c) && index + 1 < text.Length && char.IsLowSurrogate(text[index + 1]))
        {
            int codePoint = char.ConvertToUtf32(c, text[index + 1]);
            index += 2;
            return codePoint;
        }

        // An unpaired surrogate is compared as its own value in the range 0xD800 to 0xDFFF.
        // FromString and FromUtf8Bytes never store one, but FromTrustedString and CompareUtf8
        // callers can pass one in.
        index++;
        return c;
    }

    /// <summary>
    /// Lexicographic by element, and a shorter prefix sorts first. Example: [1, 2] &lt; [1, 2, 0],
    /// and [2] &gt; [1, 5].
    /// </summary>
    private static int CompareArrays(IReadOnlyList<ElvitiaValue> a, IReadOnlyList<ElvitiaValue> b)
    {
        int count = System.Math.Min(a.Count, b.Count);
        for (int i = 0; i < count; i++)
        {
            int order = a[i].CompareTo(b[i]);
            if (order != 0)
            {
                return order;
            }
        }

        return a.Count.CompareTo(b.Count);
    }

    private static int CompareObjects(
        IReadOnlyList<KeyValuePair<PathId, ElvitiaValue>> a,
        IReadOnlyList<KeyValuePair<PathId, ElvitiaValue>> b)
    {
        int count = System.Math.Min(a.Count, b.Count);
        for (int i = 0; i < count; i++)
        {
            // At each position the path decides before the value.
            int pathOrder = a[i].Key.CompareTo(b[i].Key);
            if (pathOrder != 0)
            {
                return pathOrder;
            }

            int valueOrder = a[i].Value.CompareTo(b[i].Value);
            if (valueOrder != 0)
            {
                return valueOrder;
            }
        }

        return a.Count.CompareTo(b.Count);
    }

    /// <inheritdoc />
    public override string ToString() => TypeCode switch
    {
        ElvitiaTypeCode.Undefined => "undefined",
        ElvitiaTypeCode.Null => "null",
        ElvitiaTypeCode.Boolean => AsBoolean ? "true" : "false",
        ElvitiaTypeCode.Int64 => _scalar.ToString(CultureInfo.InvariantCulture),
        ElvitiaTypeCode.Double => AsDouble.ToString("R", CultureInfo.InvariantCulture),
        ElvitiaTypeCode.Decimal => AsDecimal.ToString(CultureInfo.InvariantCulture),
        ElvitiaTypeCode.Utf8 => "\"" + AsString + "\"",
        ElvitiaTypeCode.Guid => AsGuid.ToString(),
        ElvitiaTypeCode.DateTimeOffset => AsDateTimeOffset.ToString("O", CultureInfo.InvariantCulture),
        ElvitiaTypeCode.Binary => "0x" + System.Convert.ToHexString(AsBinary),
        ElvitiaTypeCode.Array => $"[{AsArray.Count} item(s)]",
        ElvitiaTypeCode.Object => $"{{{AsObject.Count} member(s)}}",
        _ => TypeCode.ToString(),
    };

    /// <summary>Equivalent to <see cref="Equals(ElvitiaValue)"/> — the numeric-aware relation.</summary>
    public static bool operator ==(ElvitiaValue left, ElvitiaValue right) => left.Equals(right);

    /// <summary>Negation of <see cref="operator ==(ElvitiaValue, ElvitiaValue)"/>.</summary>
    public static bool operator !=(ElvitiaValue left, ElvitiaValue right) => !left.Equals(right);

    /// <summary>Less-than, per <see cref="CompareTo(ElvitiaValue)"/>.</summary>
    public static bool operator <(ElvitiaValue left, ElvitiaValue right) => left.CompareTo(right) < 0;

    /// <summary>Greater-than, per <see cref="CompareTo(ElvitiaValue)"/>.</summary>
    public static bool operator >(ElvitiaValue left, ElvitiaValue right) => left.CompareTo(right) > 0;

    /// <summary>Less-than-or-equal, per <see cref="CompareTo(ElvitiaValue)"/>.</summary>
    public static bool operator <=(ElvitiaValue left, ElvitiaValue right) => left.CompareTo(right) <= 0;

    /// <summary>Greater-than-or-equal, per <see cref="CompareTo(ElvitiaValue)"/>.</summary>
    public static bool operator >=(ElvitiaValue left, ElvitiaValue right) => left.CompareTo(right) >= 0;
}
