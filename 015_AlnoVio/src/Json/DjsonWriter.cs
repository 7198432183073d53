using System.Buffers;
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Text;
using AlnoVio.Primitives;
using AlnoVio.Values;

namespace AlnoVio.Json;

/// <summary>
/// Encodes <see cref="ElvitiaValue"/> trees as DJSON bytes.
/// </summary>
/// <remarks>
/// <para>
/// Objects carry a path directory -- each member's <see cref="PathId"/> and the offset of
/// its value within the container -- so a reader lands on <c>$.smithers.emptyScore</c> by
/// binary search instead of scanning the document, which is what makes per-row document
/// reads cheap enough for a projection over hundreds of thousands of rows. Arrays carry an
/// offset per element for the same reason.
/// </para>
/// <para>
/// Two write shapes, deliberately. <see cref="Encode(ElvitiaValue)"/> returns a fresh array
/// and is the convenient one. <see cref="Encode(ElvitiaValue, Span{byte})"/> writes into
/// caller memory and is the one the engine uses -- a transaction reads a document, binds a
/// changed path, and re-encodes, and that loop must not allocate per binding.
/// </para>
/// </remarks>
public static class DjsonWriter
{
    /// <summary>Bytes one object-directory entry occupies: path (4), value offset (4), type code (1).</summary>
    internal const int MemberEntrySize = sizeof(uint) + sizeof(int) + 1;

    /// <summary>The number of bytes <paramref name="value"/> encodes to.</summary>
    public static int EncodedSize(ElvitiaValue value)
    {
        // Every case here must match the bytes Write emits, because Encode(value, destination)
        // callers size their buffer from this. Decimal is four 32-bit parts, and DateTimeOffset is
        // 8 tick bytes plus 2 offset-minute bytes.
        switch (value.TypeCode)
        {
            case ElvitiaTypeCode.Undefined or ElvitiaTypeCode.Null: return 1;
            case ElvitiaTypeCode.Boolean: return 2;
            case ElvitiaTypeCode.Int64 or ElvitiaTypeCode.Double: return 1 + sizeof(long);
            case ElvitiaTypeCode.Decimal: return 1 + 16;
            case ElvitiaTypeCode.Guid: return 1 + 16;
            case ElvitiaTypeCode.DateTimeOffset: return 1 + sizeof(long) + sizeof(short);
            // The length prefix counts UTF-8 bytes, which is the same count WriteString and the
            // direct Encode path write.
            case ElvitiaTypeCode.Utf8: return 1 + sizeof(int) + Encoding.UTF8.GetByteCount(value.AsString);
            case ElvitiaTypeCode.Binary: return 1 + sizeof(int) + value.AsBinary.Length;
        }

        // Containers are sized by running the write into a rented writer: the header
        // carries the container's own length, and that is cheaper than reasoning out each case.
        var writer = ArrayBufferWriter.Rent();
        // Return runs even when Write throws on an unknown type code, so the pooled array always
        // goes back to the pool.
        try
        {
            Write(ref writer, value);
            return writer.Length;
        }
        finally
        {
            writer.Return();
        }
    }

    /// <summary>Encodes <paramref name="value"/> into a fresh array.</summary>
    public static byte[] Encode(ElvitiaValue value)
    {
        // Scalars are sized without the ArrayBufferWriter round-trip -- the binding loop's
        // inner body, so every avoided rented writer and copy is worth it.
        switch (value.TypeCode)
        {
            case ElvitiaTypeCode.Undefined or ElvitiaTypeCode.Null:
                // Undefined and Null are the tag alone, one byte each.
                return [(byte)value.TypeCode];
            case ElvitiaTypeCode.Boolean:
                return [(byte)value.TypeCode, value.AsBoolean ? (byte)1 : (byte)0];
            case ElvitiaTypeCode.Int64:
            {
                var buffer = new byte[1 + sizeof(long)];
                buffer[0] = (byte)value.TypeCode;
                // The value is little-endian at offset 1, matching the writer path, for 9 bytes in
                // all.
                BinaryPrimitives.WriteInt64LittleEndian(buffer.AsSpan(1), value.AsInt64);
                return buffer;
            }
            case ElvitiaTypeCode.Double:
            {
                var buffer = new byte[1 + sizeof(long)];
                buffer[0] = (byte)value.TypeCode;
                // Raw IEEE bits are stored, so NaN payloads and negative zero round-trip exactly.
                BinaryPrimitives.WriteInt64LittleEndian(
                    buffer.AsSpan(1), BitConverter.DoubleToInt64Bits(value.AsDouble));
                return buffer;
            }
        }

        var writer = ArrayBufferWriter.Rent();
        try
        {
            Write(ref writer, value);
            return writer.ToArray();
        }
        finally
        {
            writer.Return();
        }
    }

    /// <summary>
    /// Encodes <paramref name="value"/> into <paramref name="destination"/> and returns the
    /// byte count -- the destination must be at least <see cref="EncodedSize"/> long.
    /// </summary>
    public static int Encode(ElvitiaValue value, Span<byte> destination)
    {
        // Scalars are the binding loop's inner body: writing them directly avoids renting
        // an ArrayBufferWriter and copying through it just to write a few bytes.
        switch (value.TypeCode)
        {
            case ElvitiaTypeCode.Undefined or ElvitiaTypeCode.Null:
                // Each scalar case checks the size before writing anything, so a short destination
                // is left untouched when this throws.
                if (destination.Length < 1)
                    throw new ArgumentException(
                        $"destination holds {destination.Length} bytes but the value needs 1",
                        nameof(destination));
                destination[0] = (byte)value.TypeCode;
                return 1;
            case ElvitiaTypeCode.Boolean:
                if (destination.Length < 2)
                    throw new ArgumentException(
                        $"destination holds {destination.Length} bytes but the value needs 2",
                        nameof(destination));
                destination[0] = (byte)value.TypeCode;
                destination[1] = value.AsBoolean ? (byte)1 : (byte)0;
                return 2;
            case ElvitiaTypeCode.Int64:
                if (destination.Length < 9)
                    throw new ArgumentException(
                        $"destination holds {destination.Length} bytes but the value needs {9}",
                        nameof(destination));
                destination[0] = (byte)value.TypeCode;
                BinaryPrimitives.WriteInt64LittleEndian(destination[1..], value.AsInt64);
                return 9;
            case ElvitiaTypeCode.Double:
                if (destination.Length < 9)
                    throw new ArgumentException(
                        $"destination holds {destination.Length} bytes but the value needs {9}",
                        nameof(destination));
                destination[0] = (byte)value.TypeCode;
                BinaryPrimitives.WriteInt64LittleEndian(
                    destination[1..], BitConverter.DoubleToInt64Bits(value.AsDouble));
                return 9;
            case ElvitiaTypeCode.Utf8:
            {
                var s = value.AsString;
                var utf8Size = Encoding.UTF8.GetByteCount(s);
                var size = 1 + sizeof(int) + utf8Size;
                if (destination.Length < size)
                    throw new ArgumentException(
                        $"destination holds {destination.Length} bytes but the value needs {size}",
                        nameof(destination));
                destination[0] = (byte)value.TypeCode;
                BinaryPrimitives.WriteInt32LittleEndian(destination[1..], utf8Size);
                // The length prefix is the UTF-8 byte count, not the char count. "é" is 1 char but
                // 2 bytes, so it encodes to 7 bytes.
                Encoding.UTF8.GetBytes(s.AsSpan(), destination.Slice(1 + sizeof(int), utf8Size));
                return size;
            }
            case ElvitiaTypeCode.Binary:
            {
                var bytes = value.AsBinary;
                var size = 1 + sizeof(int) + bytes.Length;
                if (destination.Length < size)
                    throw new ArgumentException(
                        $"destination holds {destination.Length} bytes but the value needs {size}",
                        nameof(destination));
                destination[0] = (byte)value.TypeCode;
                BinaryPrimitives.WriteInt32LittleEndian(destination[1..], bytes.Length);
                bytes.CopyTo(destination[(1 + sizeof(int))..]);
                return size;
            }
        }

        // Containers rent the ArrayBufferWriter and copy its bytes straight into the
        // destination, skipping ToArray; the writer is borrowed and returned per call.
        var writer = ArrayBufferWriter.Rent();
        try
        {
            Write(ref writer, value);
            // The container is fully rendered before the size check, so a short destination is
            // still never partly written.
            if (destination.Length < writer.Length)
                throw new ArgumentException(
                    $"destination holds {destination.Length} bytes but the value needs {writer.Length}",
                    nameof(destination));
            writer.CopyTo(destination);
            return writer.Length;
        }
        finally
        {
            writer.Return();
        }
    }

    private static void Write(ref ArrayBufferWriter writer, ElvitiaValue value)
    {
        // The tag is always the first byte, and it is what every reader checks first.
        writer.WriteByte((byte)value.TypeCode);

        switch (value.TypeCode)
        {
            case ElvitiaTypeCode.Undefined:
            case ElvitiaTypeCode.Null:
                return;

            case ElvitiaTypeCode.Boolean:
                writer.WriteByte(value.AsBoolean ? (byte)1 : (byte)0);
                return;

            case ElvitiaTypeCode.Int64:
                writer.WriteInt64(value.AsInt64);
                return;

            case ElvitiaTypeCode.Double:
                writer.WriteInt64(BitConverter.DoubleToInt64Bits(value.AsDouble));
                return;

            case ElvitiaTypeCode.Decimal:
                WriteDecimal(ref writer, value.AsDecimal);
                return;

            case ElvitiaTypeCode.Utf8:
                WriteString(ref writer, value.AsString);
                return;

            case ElvitiaTypeCode.Guid:
                WriteGuid(ref writer, value.AsGuid);
                return;

            case ElvitiaTypeCode.DateTimeOffset:
                var dto = value.AsDateTimeOffset;
                writer.WriteInt64(dto.Ticks);
                // DateTimeOffset.Ticks is the clock time in its own offset, not UTC. The offset is
                // stored beside it in whole minutes, and the range of ±14 hours (±840 minutes)
                // fits a short.
                writer.WriteInt16((short)dto.Offset.TotalMinutes);
                return;

            case ElvitiaTypeCode.Binary:
                var bytes = value.AsBinary;
                writer.WriteInt32(bytes.Length);
                writer.WriteBytes(bytes);
                return;

            case ElvitiaTypeCode.Array:
                WriteArray(ref writer, value.AsArray);
                return;

            case ElvitiaTypeCode.Object:
                WriteObject(ref writer, value.AsObject);
                return;
        }

        // This is reached only for a type code with no case above. The tag byte is already in the
        // writer, which the caller returns in its finally.
        throw new ArgumentOutOfRangeException(nameof(value), value.TypeCode, "unknown type code");
    }

    private static void WriteString(ref ArrayBufferWriter writer, string value)
    {
        var byteCount = Encoding.UTF8.GetByteCount(value);
        writer.WriteInt32(byteCount);

        // Encode into a scratch buffer rather than the writer: GetBytes needs a Span and the
        // writer hands out reservations by offset. Pooled, so a long string is not an
        // allocation per call.
        var scratch = ArrayPool<byte>.Shared.Rent(byteCount);
        try
        {
            // The rented array may be longer than byteCount, so only the written prefix is copied
            // out.
            var written = Encoding.UTF8.GetBytes(value.AsSpan(), scratch);
            writer.WriteBytes(scratch.AsSpan(0, written));
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(scratch);
        }
    }

    private static void WriteGuid(ref ArrayBufferWriter writer, Guid value)
    {
        Span<byte> bytes = stackalloc byte[16];
        // Big-endian puts the 16 bytes in the order of the textual form, not in the Guid's default
        // byte order.
        value.TryWriteBytes(bytes, bigEndian: true, out _);
        writer.WriteBytes(bytes);
    }

    private static void WriteDecimal(ref ArrayBufferWriter writer, decimal value)
    {
        Span<int> bits = stackalloc int[4];
        // GetBits yields lo, mid, hi and then the sign/scale word, and they are written in that
        // order as little-endian ints.
        decimal.GetBits(value, bits);
        for (var i = 0; i < 4; i++)
            writer.WriteInt32(bits[i]);
    }

    private static void WriteArray(ref ArrayBufferWriter writer, IReadOnlyList<ElvitiaValue> items)
    {
        // The layout is tag, 4-byte length, 4-byte count, one 4-byte offset per element, then the
        // elements. The length and the offsets are measured from the byte after the length field.
        var containerStart = writer.Reserve(sizeof(int));      // length, patched below
        var payloadStart = writer.Length;

        writer.WriteInt32(items.Count);
        var tableStart = writer.Reserve(sizeof(int) * items.Count);

        for (var i = 0; i < items.Count; i++)
        {
            // Each slot gets the position where its element is about to start, measured from
            // payloadStart, before Write moves Length on. For [null] that is 8.
            writer.PatchInt32(tableStart + i * sizeof(int), writer.Length - payloadStart);
            Write(ref writer, items[i]);
        }

        // This is patched last, once the nested writes have fixed the size. For [null] it is 9, so
        // the whole value is 14 bytes.
        writer.PatchInt32(containerStart, writer.Length - payloadStart);
    }

    private static void WriteObject(ref ArrayBufferWriter writer, IReadOnlyList<KeyValuePair<PathId, ElvitiaValue>> members)
    {
        // Entries go out in list order, and TryGetMember's binary search only finds members when
        // that order ascends by path value.
        var sorted = new List<KeyValuePair<PathId, ElvitiaValue>>(members);
        sorted.Sort((a, b) => a.Key.Value.CompareTo(b.Key.Value));

        var containerStart = writer.Reserve(sizeof(int));
        var payloadStart = writer.Length;

        // The count is written as 16 bits, and readers treat it as signed.
        writer.WriteInt16((short)sorted.Count);
        var directoryStart = writer.Reserve(MemberEntrySize * sorted.Count);

        for (var i = 0; i < sorted.Count; i++)
        {
            var entry = directoryStart + i * MemberEntrySize;
            // The int cast keeps the path's bit pattern, and readers take it back as a uint.
            writer.PatchInt32(entry, (int)sorted[i].Key.Value);
            writer.PatchByte(entry + sizeof(uint), (byte)sorted[i].Value.TypeCode);
            // The offset is measured from payloadStart. With one member the directory ends before
            // byte 16, so the stored offset is 11.
            writer.PatchInt32(entry + sizeof(uint) + 1, writer.Length - payloadStart);
            Write(ref writer, sorted[i].Value);
        }

        writer.PatchInt32(containerStart, writer.Length - payloadStart);
    }

    private static ArrayPool<byte> ArrayPool => ArrayPool<byte>.Shared;

    /// <summary>
    /// A growable byte buffer with positional patching -- the writer needs to go back and
    /// fill lengths and table offsets after the bodies they describe, which a forward-only
    /// <see cref="System.IO.MemoryStream"/> does not offer without a second pass.
    /// </summary>
    /// <remarks>
    /// A <see langword="struct"/>, borrowed from a pool per write: at a scalar-heavy
    /// multi-million-row materialization every per-write heap object is GC work, and a
    /// worklist path binds a document member per row. The writer is strictly scoped -- each
    /// entry point renders exactly one value -- so there is never an outstanding borrow when
    /// a new one is taken, which is the safety rule for shared mutable storage.
    /// </remarks>
    private struct ArrayBufferWriter
    {
        private byte[] _buffer;
        private bool _pooled;

        /// <summary>
        /// A 256-byte start covers small documents without growing. The pool may hand back a larger
        /// array.
        /// </summary>
        public static ArrayBufferWriter Rent()
            => new() { _buffer = ArrayPool.Rent(256), _pooled = true };

        public void Return()
        {
            if (_pooled)
                ArrayPool.Return(_buffer);
            // Return leaves the writer empty and unpooled, so a second Return cannot hand the same
            // array back twice.
            _buffer = [];
            _pooled = false;
        }

        public int Length { get; private set; }

        public void WriteByte(byte value)
        {
            EnsureCapacity(1);
            _buffer[Length++] = value;
        }

        public void WriteInt16(short value)
        {
            EnsureCapacity(sizeof(short));
            BinaryPrimitives.WriteInt16LittleEndian(_buffer.AsSpan(Length), value);
            Length += sizeof(short);
        }

        public void WriteInt32(int value)
        {
            EnsureCapacity(sizeof(int));
            BinaryPrimitives.WriteInt32LittleEndian(_buffer.AsSpan(Length), value);
            Length += sizeof(int);
        }

        public void WriteInt64(long value)
        {
            EnsureCapacity(sizeof(long));
            BinaryPrimitives.WriteInt64LittleEndian(_buffer.AsSpan(Length), value);
            Length += sizeof(long);
        }

        public void WriteBytes(ReadOnlySpan<byte> value)
        {
            EnsureCapacity(value.Length);
            value.CopyTo(_buffer.AsSpan(Length));
            Length += value.Length;
        }

        /// <summary>Reserves space for later patching and returns its offset.</summary>
        public int Reserve(int byteCount)
        {
            EnsureCapacity(byteCount);
            var offset = Length;
            // Pooled arrays keep their old contents, so zeroing makes an unpatched reservation
            // read as zeros instead of stale bytes.
            _buffer.AsSpan(Length, byteCount).Clear();
            Length += byteCount;
            return offset;
        }

        /// <summary>
        /// A patch writes only inside bytes already reserved, so it never grows the buffer.
        /// Reserved offsets stay valid across growth because the old contents are copied to the
        /// same positions.
        /// </summary>
        public void PatchInt32(int offset, int value)
            => BinaryPrimitives.WriteInt32LittleEndian(_buffer.AsSpan(offset), value);

        public void PatchByte(int offset, byte value)
            => _buffer[offset] = value;

        public byte[] ToArray() => _buffer.AsSpan(0, Length).ToArray();
        public void CopyTo(Span<byte> destination) => _buffer.AsSpan(0, Length).CopyTo(destination);

        private void EnsureCapacity(int additional)
        {
            // Growth takes the larger of double the buffer and the exact need. Writing 1000 bytes
            // at Length 0 into a 256-byte buffer grows it to 1000, not 512.
            if (Length + additional <= _buffer.Length)
                return;

            // Grow into a fresh, unpooled array; the pooled one goes back to the pool
            // right away, so Return does not hand it back a second time.
            var grown = new byte[Math.Max(_buffer.Length * 2, Length + additional)];
            _buffer.AsSpan(0, Length).CopyTo(grown);
            if (_pooled)
            {
                ArrayPool.Return(_buffer);
                _pooled = false;
            }
            _buffer = grown;
        }
    }
}
