using System.Buffers;
using System.Buffers.Binary;
using System.Text;
using AlnoVio.Primitives;
using AlnoVio.Values;

namespace AlnoVio.Indexing;

/// <summary>
/// Encodes <see cref="ElvitiaValue"/> indexed values into order-preserving byte strings:
/// <list type="bullet">
///   <item><description>
///     <b>Byte order = value order.</b> Unsigned bytewise comparison of two encoded keys
///     agrees with the logical comparison of the values. The encoding is self-delimiting —
///     no key is a prefix of another — so concatenating keys yields the same ordering.
///   </description></item>
///   <item><description>
///     <b>Equal values → equal bytes.</b> Numbers go through <see cref="CanonicalNumber"/>;
///     strings UTF-8 encode.
///   </description></item>
///   <item><description>
///     <b>Deterministic across processes and machines.</b> No hashing, no per-process
///     seeds, no <c>GetHashCode</c>.
///   </description></item>
/// </list>
///
/// <para><b>Format.</b> Each value starts with a <see cref="ElvitiaTypeCodeExtensions.SortBand"/>
/// byte. Numbers carry a class byte, a sign byte, then a fixed-width biased exponent and one
/// byte per digit so byte order tracks magnitude. Strings escape interior NULs as
/// <c>0x00 0xFF</c> and terminate with <c>0x00 0x00</c>. Containers (arrays, objects)
/// encode each child with its own band byte and terminate with <c>0x00 0x00</c>, so a key that
/// covers an array does not collide with one that covers a longer array sharing its prefix.</para>
///
/// <para><b>Descending.</b> <see cref="SortDirection.Descending"/> encodes ascending and
/// then byte-complements the result, so byte order is exactly value-descending
/// (<c>0xFF − b</c>).
/// <see cref="EncodeComposite"/> complements each column independently, per the index's
/// per-component direction.</para>
/// </summary>
public static class KeyEncoder
{
    private const byte Terminator = 0x00;
    /// <summary>
    /// This follows a 0x00 to mark a literal NUL. Only 0x00 0x00 ends a string or container.
    /// </summary>
    private const byte EscapeMarker = 0xFF;
    /// <summary>
    /// 4 page bytes + 2 slot bytes + 2 tag bytes.
    /// </summary>
    public const int EntryRidBytes = 8;

    /// <summary>Returns the encoded key as a freshly allocated byte array.</summary>
    public static byte[] Encode(ElvitiaValue value, SortDirection direction = SortDirection.Ascending)
    {
        var buffer = ArrayBufferWriter.Rent();
        try
        {
            Encode(ref buffer, value, direction);
            return buffer.ToArray();
        }
        finally
        {
            buffer.Return();
        }
    }

    /// <summary>
    /// Encodes an N-valued composite key: each member encoded as by <see cref="Encode"/>,
    /// concatenated in <paramref name="values"/> order under its own pairwise direction.
    /// Because every member encoding is self-delimiting, byte-wise comparison of
    /// <see cref="EncodeComposite"/> outputs is the lexicographic comparison of the member
    /// values in their directed orders. <paramref name="directions"/> must match
    /// <paramref name="values"/> one-for-one; when <c>null</c> every member encodes
    /// ascending.
    /// </summary>
    public static byte[] EncodeComposite(
        IReadOnlyList<ElvitiaValue> values,
        IReadOnlyList<SortDirection>? directions = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        EnsureDirections(values.Count, directions);

        var buffer = ArrayBufferWriter.Rent();
        try
        {
            WriteComposite(ref buffer, values, directions);
            return buffer.ToArray();
        }
        finally
        {
            buffer.Return();
        }
    }

    /// <summary>
    /// Writes the <see cref="EncodeComposite"/> key directly into
    /// <paramref name="destination"/> and returns the byte count — no allocation, no copy.
    /// Throws <see cref="ArgumentException"/> when the encoded key exceeds the destination.
    /// </summary>
    public static int WriteComposite(
        IReadOnlyList<ElvitiaValue> values,
        IReadOnlyList<SortDirection>? directions,
        Span<byte> destination)
    {
        ArgumentNullException.ThrowIfNull(values);
        EnsureDirections(values.Count, directions);

        var buffer = new SpanKeyWriter(destination);
        try
        {
            WriteComposite(ref buffer, values, directions);
            return buffer.Length;
        }
        catch (InvalidOperationException ex) when (ex.Message.StartsWith("destination is", StringComparison.Ordinal))
        {
            throw new ArgumentException(ex.Message, nameof(destination), ex);
        }
    }

    /// <summary>
    /// Encodes an index entry: the composite value key followed by the
    /// 8-byte big-endian RID suffix (<c>page.value‖slot‖tag</c>). Byte-wise comparison of two
    /// entries orders by value first and RID second, and because <see cref="EncodeComposite"/>
    /// is self-delimiting it can never read the RID suffix bytes of one key as continuing the
    /// value of its neighbor.
    /// </summary>
    public static byte[] EncodeEntry(
        IReadOnlyList<ElvitiaValue> values,
        Rid rid,
        IReadOnlyList<SortDirection>? directions = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        EnsureDirections(values.Count, directions);

        var buffer = ArrayBufferWriter.Rent();
        try
        {
            WriteComposite(ref buffer, values, directions);
            AppendRid(ref buffer, rid);
            return buffer.ToArray();
        }
        finally
        {
            buffer.Return();
        }
    }

    /// <summary>
    /// The pooled twin of <see cref="EncodeEntry"/>: encodes into a rented
    /// scratch buffer and returns a <see cref="RentedEntry"/> that must be disposed
    /// when the caller is finished with it. The bytes are
    /// byte-identical to <c>EncodeEntry(values, rid, directions)</c>.
    /// </summary>
    public static RentedEntry RentEntry(
        IReadOnlyList<ElvitiaValue> values,
        Rid rid,
        IReadOnlyList<SortDirection>? directions = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        EnsureDirections(values.Count, directions);

        var buffer = ArrayBufferWriter.Rent();
        WriteComposite(ref buffer, values, directions);
        AppendRid(ref buffer, rid);
        return buffer.DetachEntry();
    }

    /// <summary>
    /// Encodes an index entry from an ALREADY-ENCODED value prefix — the bytes
    /// <see cref="EncodeComposite" /> produced for the composite — plus the 8-byte RID
    /// suffix (<c>page.value‖slot‖tag</c>). For the same values this is byte-identical to
    /// <see cref="EncodeEntry" />.
    /// </summary>
    public static byte[] EncodeEntryFromPrefix(ReadOnlySpan<byte> valuePrefix, Rid rid)
    {
        // The array is sized exactly, so the length check in WriteEntryFromPrefix always passes
        // here.
        var entry = new byte[valuePrefix.Length + EntryRidBytes];
        WriteEntryFromPrefix(valuePrefix, rid, entry);
        return entry;
    }

    /// <summary>
    /// The allocation-free form of <see cref="EncodeEntryFromPrefix" />: writes the
    /// already-encoded value prefix plus the 8-byte RID suffix straight into
    /// <paramref name="destination" /> and returns the byte count. Throws when the entry
    /// exceeds the destination.
    /// </summary>
    public static int WriteEntryFromPrefix(ReadOnlySpan<byte> valuePrefix, Rid rid, Span<byte> destination)
    {
        int total = valuePrefix.Length + EntryRidBytes;
        if (destination.Length < total)
        {
            throw new ArgumentException(
                $"destination is {destination.Length} bytes; entry needs {total}",
                nameof(destination));
        }

        valuePrefix.CopyTo(destination);
        // The RID takes 8 bytes after the prefix: page in bytes 0–3, slot in 4–5 and tag in 6–7,
        // all big-endian. Equal values therefore order by page, then slot, then tag.
        BinaryPrimitives.WriteUInt32BigEndian(destination[valuePrefix.Length..], rid.Page.Value);
        BinaryPrimitives.WriteUInt16BigEndian(destination[(valuePrefix.Length + 4)..], rid.Slot);
        BinaryPrimitives.WriteUInt16BigEndian(destination[(valuePrefix.Length + 4 + 2)..], rid.Tag);
        return total;
    }

    private static void AppendRid(ref ArrayBufferWriter buffer, Rid rid)
    {
        buffer.WriteUInt32BigEndian(rid.Page.Value);
        buffer.WriteUInt16BigEndian(rid.Slot);
        buffer.WriteUInt16BigEndian(rid.Tag);
    }

    /// <summary>
    /// A disposable, byte-identical encoding produced by <see cref="RentEntry" />. Owns a
    /// rented pooled buffer until disposed; for an empty entry there is nothing to return,
    /// so it is a no-op.
    /// </summary>
    public readonly struct RentedEntry : IDisposable
    {
        private readonly byte[] _buffer;
        private readonly int _length;
        private readonly bool _pooled;

        internal RentedEntry(byte[] buffer, int length, bool pooled)
        {
            _buffer = buffer;
            _length = length;
            _pooled = pooled;
        }

        /// <summary>The encoded entry bytes. Valid only until <see cref="Dispose" />.</summary>
        public ReadOnlySpan<byte> Span => _buffer.AsSpan(0, _length);

        public void Dispose()
        {
            // A default RentedEntry has _pooled false, so the null buffer is never touched. Copies
            // of this struct share one array, so only one copy should be disposed.
            if (_pooled && _buffer.Length != 0)
            {
                ArrayPool<byte>.Shared.Return(_buffer);
            }
        }
    }

    private static void EnsureDirections(int valueCount, IReadOnlyList<SortDirection>? directions)
    {
        // A null directions list means all ascending. A count mismatch throws before any buffer is
        // rented or written.
        if (directions is not null && directions.Count != valueCount)
        {
            throw new ArgumentException(
                $"{valueCount} value(s) but {directions.Count} direction(s)", nameof(directions));
        }
    }

    private static void WriteComposite<TWriter>(
        ref TWriter buffer, IReadOnlyList<ElvitiaValue> values, IReadOnlyList<SortDirection>? directions)
        where TWriter : struct, IKeyWriter, allows ref struct
    {
        for (int i = 0; i < values.Count; i++)
        {
            // directions[i] stays in range because EnsureDirections has already matched the
            // counts.
            Encode(ref buffer, values[i], directions is null ? SortDirection.Ascending : directions[i]);
        }
    }

    private static void Encode<TWriter>(
        ref TWriter buffer, ElvitiaValue value, SortDirection direction) where TWriter : struct, IKeyWriter, allows ref struct
    {
        // Descending is the byte complement of the ascending encoding: since the ascending
        // encoding is self-delimiting, complementing it exactly reverses the byte order.
        int start = buffer.Length;
        EncodeAscending(ref buffer, value);
        if (direction == SortDirection.Descending)
        {
            // Each column is complemented on its own, so an ascending column next to a descending
            // one keeps its own order.
            buffer.Complement(start);
        }
    }

    private static void EncodeAscending<TWriter>(ref TWriter buffer, ElvitiaValue value) where TWriter : struct, IKeyWriter, allows ref struct
    {
        buffer.Write(value.TypeCode.SortBand());

        switch (value.TypeCode)
        {
            case ElvitiaTypeCode.Undefined:
            case ElvitiaTypeCode.Null:
                break;

            case ElvitiaTypeCode.Boolean:
                // false (0) sorts before true (1).
                buffer.Write(value.AsBoolean ? (byte)1 : (byte)0);
                break;

            case ElvitiaTypeCode.Int64:
            case ElvitiaTypeCode.Double:
            case ElvitiaTypeCode.Decimal:
                EncodeNumber(ref buffer, CanonicalNumber.From(value));
                break;

            case ElvitiaTypeCode.Utf8:
                // UTF-8 byte order matches code point order, so bytewise comparison orders strings
                // by code point.
                EncodeBytes(ref buffer, Encoding.UTF8.GetBytes(value.AsString));
                break;

            case ElvitiaTypeCode.Guid:
                {
                    Span<byte> guidBytes = stackalloc byte[16];
                    // The GUID's bytes are written big-endian, so keys order by that byte
                    // sequence. A 16-byte span always fits, so the result is not checked.
                    value.AsGuid.TryWriteBytes(guidBytes, bigEndian: true, out _);
                    buffer.Write(guidBytes);
                    break;
                }

            case ElvitiaTypeCode.DateTimeOffset:
                // UtcTicks makes the same instant at different offsets encode equal.
                buffer.WriteInt64Ordered(value.AsDateTimeOffset.UtcTicks);
                break;

            case ElvitiaTypeCode.Binary:
                EncodeBytes(ref buffer, value.AsBinary);
                break;

            case ElvitiaTypeCode.Array:
                foreach (var child in value.AsArray)
                {
                    // Children are always written ascending. A descending array is handled by the
                    // single complement over the whole value in Encode.
                    EncodeAscending(ref buffer, child);
                }

                buffer.Write(Terminator);
                buffer.Write(Terminator);
                break;

            case ElvitiaTypeCode.Object:
                foreach (var entry in value.AsObject)
                {
                    // Each value is preceded by its 4-byte big-endian key id, so entries compare
                    // by key id first and then by value. Their order in the bytes is the
                    // enumeration order of AsObject.
                    buffer.WriteUInt32BigEndian(entry.Key.Value);
                    EncodeAscending(ref buffer, entry.Value);
                }

                buffer.Write(Terminator);
                buffer.Write(Terminator);
                break;

            default:
                throw new ArgumentOutOfRangeException(
                    nameof(value), value.TypeCode, "unknown type code");
        }
    }

    private static void EncodeNumber<TWriter>(ref TWriter buffer, CanonicalNumber number) where TWriter : struct, IKeyWriter, allows ref struct
    {
        buffer.Write((byte)number.Class);
        if (number.Class != CanonicalNumber.NumberClass.Finite)
        {
            return; // Non-finite numbers carry no exponent / digits.
        }

        // Sign-with-magnitude byte: 0x00 negative, 0x01 zero, 0x02 positive.
        buffer.Write((byte)(number.Sign + 1));
        // This early return makes +0 and -0 encode identically.
        if (number.Sign == 0)
        {
            return; // +0 and -0 are both exactly this byte; nothing else matters.
        }

        bool negative = number.Sign < 0;

        int groupStart = buffer.Length;

        // Biased exponent as 4 big-endian bytes, so magnitude orders under byte comparison.
        buffer.WriteUInt32BigEndian(unchecked((uint)((long)number.Exponent + int.MaxValue)));

        // One byte per digit, biased by one: each digit ∈ [0, 9] →
        // biased byte ∈ [1, 10]. Terminate with 0x00, sentinel below any digit byte.
        foreach (byte digit in number.Digits)
        {
            // The +1 bias keeps every digit byte above the 0x00 terminator, so a shorter digit
            // string sorts first. For example, 1.2 sorts below 1.25.
            buffer.Write((byte)(digit + 1));
        }

        buffer.Write(Terminator);
        if (negative)
        {
            // Only the exponent, digits and terminator are complemented, not the sign byte, so a
            // larger negative magnitude sorts lower. For example, ascending magnitudes 1.2 → 02 03
            // 00 and 1.25 → 02 03 06 00 become FD FC FF and FD FC F9 FF, so -1.25 < -1.2.
            buffer.Complement(groupStart);
        }
    }

    /// <summary>
    /// Reads a leading non-negative whole number of at most 18 significant digits out of a
    /// key or index entry that BEGINS with one (as written by <see cref="EncodeComposite"/>).
    /// <paramref name="consumed"/> receives the length of the number's encoding, terminator
    /// included. Returns <c>false</c> for anything else.
    /// </summary>
    public static bool TryDecodeLeadingInt64(ReadOnlySpan<byte> key, out long value, out int consumed)
    {
        value = 0;
        consumed = 0;

        // Band byte (number band 3), class byte (finite, 1): the only encoding the leading
        // slice is defined for.
        if (key.Length < 3 || key[0] != 3)
        {
            return false;
        }
        int i = 1;
        if (key[i++] != 1)
        {
            return false;
        }

        // Sign byte: 0 = negative, 1 = ZERO, 2 = positive. Zero encodes no exponent and
        // no digits — the slice ends right there (consumed = 3).
        int sign = key[i++] - 1;
        if (sign == 0)
        {
            consumed = i;
            return true;
        }
        // Negative values are rejected rather than decoded, because their exponent and digit group
        // is stored complemented.
        if (sign < 0)
        {
            return false;
        }

        // Biased exponent (4 bytes big-endian, bias = int.MaxValue) then the digit bytes
        // (digit + 1 ∈ [1, 10]) until the 0x00 terminator.
        if (i + 5 > key.Length)
        {
            return false;
        }
        // The unsigned-to-int cast and the subtraction both wrap, undoing the writer's bias. For
        // example, exponent 3 is stored as 0x8000_0002; that reads back as -2147483646, and
        // subtracting int.MaxValue wraps to 3.
        int exponent = unchecked((int)BinaryPrimitives.ReadUInt32BigEndian(key.Slice(i)) - int.MaxValue);
        i += 4;

        // Accumulate the digit string into a long. More than 18 digits, a non-digit byte,
        // or a missing terminator → not decodable as a clean leading long.
        long magnitude = 0;
        int digitCount = 0;
        while (i < key.Length && key[i] != (byte)Terminator)
        {
            int digitByte = key[i++] - 1;
            if ((uint)digitByte > 9)
            {
                return false;
            }
            magnitude = magnitude * 10 + digitByte;
            digitCount++;
            // At most 18 digits means magnitude stays below 10^18, so the accumulation above can
            // never overflow a long.
            if (digitCount > 18)
            {
                return false; // ≥ 10^18: too close to the int64 range, stay on the exact path.
            }
        }
        if (i >= key.Length || key[i] != (byte)Terminator || digitCount == 0)
        {
            return false; // no terminator or no digits — the slice was not properly delimited.
        }
        i++; // Past the terminator.

        // The value is read as digits × 10^(exponent − digitCount). For example, digits 1,2 with
        // exponent 4 give 12 × 10² = 1200.
        int normalizedExponent = exponent - digitCount;
        if (normalizedExponent >= 0)
        {
            for (int pad = 0; pad < normalizedExponent; pad++)
            {
                // Checking before multiplying keeps the ×10 from overflowing. 922337203685477580
                // still scales to 9223372036854775800, but one more than that is rejected.
                if (magnitude > long.MaxValue / 10)
                {
                    return false; // ≥ 2^63: past the int64 range entirely.
                }
                magnitude *= 10;
            }
        }
        else
        {
            // A negative normalized exponent is not a clean leading long.
            return false;
        }

        value = magnitude;
        consumed = i;
        return true;
    }

    /// <summary>
    /// Reads the leading <see cref="ElvitiaTypeCode.Utf8"/> value out of a key or index entry
    /// that BEGINS with one (as written by <see cref="EncodeComposite"/>), returning the
    /// decoded text. Mirrors the writer's <see cref="EncodeBytes"/> escape: an interior NUL is
    /// written as <c>0x00 0xFF</c>, and the string closes with <c>0x00 0x00</c> —
    /// anything else reads as a malformed slice.
    /// </summary>
    public static bool TryDecodeLeadingUtf8(ReadOnlySpan<byte> key, out string text, out int consumed)
    {
        text = "";
        consumed = 0;

        // Band byte (string band 4): the only encoding the leading slice is defined for.
        if (key.Length < 3 || key[0] != 4)
        {
            return false;
        }

        // Strings virtually never exceed a stack frame, but a long key
        // gets a rented buffer instead.
        Span<byte> stack = stackalloc byte[256];
        byte[]? rented = null;
        int written = 0;

        int i = 1;
        while (i < key.Length)
        {
            byte b = key[i++];
            if (b != Terminator)
            {
                KeyEncoder.Append(ref stack, ref rented, ref written, b);
                continue;
            }

            // Only 0x00 0x00 ends the string. For example, "a\0b" is stored as 61 00 FF 62 00 00
            // and decodes back to the 3 bytes 61 00 62.
            if (i < key.Length && key[i] == Terminator)
            {
                i++; // Past the closing 0x00 0x00 — the slice is properly delimited.
                consumed = i;
                // Once Append has switched to the rented array, the text lives there, not in the
                // 256-byte stack span.
                text = written == 0 ? "" : Encoding.UTF8.GetString(
                    (rented is null ? stack : rented.AsSpan()).Slice(0, written));
                if (rented is not null)
                {
                    ArrayPool<byte>.Shared.Return(rented);
                }

                return true;
            }

            if (i < key.Length && key[i] == EscapeMarker)
            {
                i++; // The writer's escaped NUL: a literal 0x00 BYTE in the string.
                Append(ref stack, ref rented, ref written, Terminator);
                continue;
            }

            // 0x00 followed by neither the escape nor the terminator (or nothing): not a
            // writer-produced slice.
            if (rented is not null)
            {
                ArrayPool<byte>.Shared.Return(rented);
            }

            return false;
        }

        if (rented is not null)
        {
            ArrayPool<byte>.Shared.Return(rented);
        }

        return false; // No terminator found — the slice was not properly delimited.
    }

    internal static void Append(
        ref Span<byte> stack, ref byte[]? rented, ref int write, byte value)
    {
        if (write < stack.Length)
        {
            stack[write++] = value;
            return;
        }

        if (rented is null)
        {
            // The first spill rents at least 512 bytes and copies the 256 stack bytes. Reassigning
            // the caller's span to the rented array lets later writes index past 256 in the same
            // way.
            rented = ArrayPool<byte>.Shared.Rent(Math.Max(512, stack.Length * 2));
            stack.CopyTo(rented);
            stack = rented;
        }
        else if (write >= rented.Length)
        {
            // Growth doubles the array and returns the old one to the pool, so at most one rented
            // array is ever outstanding.
            var grown = ArrayPool<byte>.Shared.Rent(rented.Length * 2);
            rented.AsSpan(0, write).CopyTo(grown);
            ArrayPool<byte>.Shared.Return(rented);
            rented = grown;
            stack = rented;
        }

        stack[write++] = value;
    }

    private static void EncodeBytes<TWriter>(ref TWriter buffer, ReadOnlySpan<byte> bytes) where TWriter : struct, IKeyWriter, allows ref struct
    {
        // Interior NULs are escaped as 0x00 0xFF; every other byte is copied as is.
        foreach (byte b in bytes)
        {
            if (b == Terminator)
            {
                buffer.Write(Terminator);
                // The escape pair 00 FF sorts above the terminator 00 00 and below any byte 01 or
                // higher. So "a" < "a\0" < "a\x01".
                buffer.Write(EscapeMarker);
            }
            else
            {
                buffer.Write(b);
            }
        }

        buffer.Write(Terminator);
        buffer.Write(Terminator);
    }

    /// <summary>
    /// Per-instance byte sink: the PUBLIC <see cref="KeyEncoder"/> operations construct
    /// their own <see cref="ArrayBufferWriter"/> or <see cref="SpanKeyWriter"/>, so two
    /// concurrent encodes can never interleave writes into one shared buffer.
    /// </summary>
    private interface IKeyWriter
    {
        int Length { get; }
        void Write(byte value);
        void Write(scoped ReadOnlySpan<byte> value);
        void WriteUInt32BigEndian(uint value);
        void WriteUInt16BigEndian(ushort value);
        void WriteInt64Ordered(long value);
        void Complement(int from);
    }

    /// <summary>
    /// The <see cref="EncodeComposite(IReadOnlyList{ElvitiaValue}, IReadOnlyList{SortDirection})"/>
    /// sink: starts on a pooled buffer and grows it on demand.
    /// </summary>
    private struct ArrayBufferWriter : IKeyWriter
    {
        private byte[] _buffer;
        private bool _pooled;

        /// <summary>
        /// The pool may hand back more than 64 bytes. Length, not the array size, marks the written
        /// end.
        /// </summary>
        public static ArrayBufferWriter Rent() => new() { _buffer = ArrayPool<byte>.Shared.Rent(64), _pooled = true };

        public void Return()
        {
            if (_pooled)
            {
                ArrayPool<byte>.Shared.Return(_buffer);
            }

            // Resetting to an empty, unpooled array makes a second Return a no-op instead of a
            // second return to the pool.
            _buffer = [];
            _pooled = false;
        }

        public int Length { get; private set; }

        public void Write(byte value)
        {
            EnsureCapacity(1);
            _buffer[Length++] = value;
        }

        public void Write(scoped ReadOnlySpan<byte> value)
        {
            EnsureCapacity(value.Length);
            value.CopyTo(_buffer.AsSpan(Length));
            Length += value.Length;
        }

        public void WriteUInt32BigEndian(uint value)
        {
            EnsureCapacity(4);
            BinaryPrimitives.WriteUInt32BigEndian(_buffer.AsSpan(Length), value);
            Length += 4;
        }

        public void WriteUInt16BigEndian(ushort value)
        {
            EnsureCapacity(2);
            BinaryPrimitives.WriteUInt16BigEndian(_buffer.AsSpan(Length), value);
            Length += 2;
        }

        public void WriteInt64Ordered(long value)
        {
            EnsureCapacity(8);
            // Flipping the sign bit maps signed order onto unsigned byte order. For example,
            // long.MinValue → 00…00, -1 → 7F FF…FF, and 0 → 80 00…00.
            ulong biased = unchecked((ulong)value ^ 0x8000_0000_0000_0000UL);
            BinaryPrimitives.WriteUInt64BigEndian(_buffer.AsSpan(Length), biased);
            Length += 8;
        }

        public void Complement(int from)
        {
            for (int i = from; i < Length; i++)
            {
                // ~b equals 0xFF − b, which reverses unsigned byte order.
                _buffer[i] = unchecked((byte)~_buffer[i]);
            }
        }

        public byte[] ToArray() => _buffer.AsSpan(0, Length).ToArray();

        public ReadOnlySpan<byte> Written => _buffer.AsSpan(0, Length);

        /// <summary>
        /// Hand the encoded bytes to the caller (the
        /// <see cref="KeyEncoder.RentEntry" /> path) instead of returning them to the
        /// pool: ownership of the rented buffer moves to the returned
        /// <see cref="RentedEntry" /> alone, so the caller's <c>Dispose</c> is the only
        /// return. Byte-identical to <see cref="ToArray" />.
        /// </summary>
        public RentedEntry DetachEntry()
        {
            // A rented array may be longer than Length, so the entry carries the length and Span
            // exposes only the written bytes.
            var entry = new RentedEntry(_buffer, Length, _pooled);
            // Clearing the fields transfers ownership, so this writer can no longer return or
            // reuse the array.
            _buffer = [];
            _pooled = false;
            Length = 0;
            return entry;
        }

        private void EnsureCapacity(int additional)
        {
            if (Length + additional <= _buffer.Length)
            {
                return;
            }

            // The grown array is a plain allocation, not a pooled one, and _pooled is cleared. For
            // example, a 64-byte buffer that needs 70 bytes becomes 128 bytes, and Return and
            // RentedEntry.Dispose then leave it alone.
            var grown = new byte[Math.Max(_buffer.Length * 2, Length + additional)];
            _buffer.AsSpan(0, Length).CopyTo(grown);
            if (_pooled)
            {
                ArrayPool<byte>.Shared.Return(_buffer);
                _pooled = false;
            }

            _buffer = grown;
        }
    }

    /// <summary>
    /// The allocation-free <see cref="WriteComposite"/> sink over a caller-owned span.
    /// Throws on capacity exhaustion instead of reallocating, surfaced by the
    /// public entry point as an argument error.
    /// </summary>
    private ref struct SpanKeyWriter : IKeyWriter
    {
        private readonly Span<byte> _buffer;

        public SpanKeyWriter(Span<byte> buffer) => _buffer = buffer;

        public int Length { get; private set; }

        public void Write(byte value)
        {
            EnsureCapacity(1);
            _buffer[Length++] = value;
        }

        public void Write(scoped ReadOnlySpan<byte> value)
        {
            EnsureCapacity(value.Length);
            value.CopyTo(_buffer[Length..]);
            Length += value.Length;
        }

        public void WriteUInt32BigEndian(uint value)
        {
            EnsureCapacity(4);
            BinaryPrimitives.WriteUInt32BigEndian(_buffer[Length..], value);
            Length += 4;
        }

        public void WriteUInt16BigEndian(ushort value)
        {
            EnsureCapacity(2);
            BinaryPrimitives.WriteUInt16BigEndian(_buffer[Length..], value);
            Length += 2;
        }

        public void WriteInt64Ordered(long value)
        {
            EnsureCapacity(8);
            ulong biased = unchecked((ulong)value ^ 0x8000_0000_0000_0000UL);
            BinaryPrimitives.WriteUInt64BigEndian(_buffer[Length..], biased);
            Length += 8;
        }

        public void Complement(int from)
        {
            for (int i = from; i < Length; i++)
            {
                _buffer[i] = unchecked((byte)~_buffer[i]);
            }
        }

        private void EnsureCapacity(int additional)
        {
            if (Length + additional > _buffer.Length)
            {
                // Nothing is reallocated here. WriteComposite matches this message prefix to
                // rethrow the error as ArgumentException.
                throw new InvalidOperationException(
                    $"destination is {_buffer.Length} bytes; composite needs at least {Length + additional}");
            }
        }
    }
}
