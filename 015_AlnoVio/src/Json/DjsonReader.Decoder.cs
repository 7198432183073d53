using System.Buffers.Binary;
using System.Text;
using AlnoVio.Primitives;
using AlnoVio.Values;

namespace AlnoVio.Json;

public static partial class DjsonReader
{
    /// <summary>
    /// Materialises the value at the front of <paramref name="source"/> -- the inverse of
    /// <see cref="DjsonWriter.Encode(ElvitiaValue)"/> -- and reports how many bytes it took.
    /// </summary>
    public static ElvitiaValue Read(ReadOnlySpan<byte> source, out int consumed)
    {
        var typeCode = PeekTypeCode(source);
        // Everything after the one tag byte. Each consumed count below adds 1 for that tag.
        var body = source[1..];

        switch (typeCode)
        {
            case ElvitiaTypeCode.Undefined:
                consumed = 1;
                return ElvitiaValue.Undefined;

            case ElvitiaTypeCode.Null:
                consumed = 1;
                return ElvitiaValue.Null;

            case ElvitiaTypeCode.Boolean:
                // Any nonzero byte reads as true, not only 1.
                DemandBody(body, 1, typeCode);
                consumed = 2;
                return ElvitiaValue.FromBoolean(body[0] != 0);

            case ElvitiaTypeCode.Int64:
                DemandBody(body, sizeof(long), typeCode);
                consumed = 1 + sizeof(long);
                return ElvitiaValue.FromInt64(BinaryPrimitives.ReadInt64LittleEndian(body));

            case ElvitiaTypeCode.Double:
                DemandBody(body, sizeof(long), typeCode);
                consumed = 1 + sizeof(long);
                // The 8 bytes are the double's bit pattern, so NaN payloads and negative zero come
                // back exactly as written.
                return ElvitiaValue.FromDouble(BitConverter.Int64BitsToDouble(BinaryPrimitives.ReadInt64LittleEndian(body)));

            case ElvitiaTypeCode.Decimal:
            {
                DemandBody(body, 16, typeCode);
                // lo, mid, hi, then the sign/scale word -- the order DjsonWriter takes them from GetBits.
                Span<int> bits = stackalloc int[4];
                for (var i = 0; i < 4; i++)
                    bits[i] = BinaryPrimitives.ReadInt32LittleEndian(body[(i * sizeof(int))..]);
                consumed = 1 + 16;
                return ElvitiaValue.FromDecimal(new decimal(bits));
            }

            case ElvitiaTypeCode.Guid:
                DemandBody(body, 16, typeCode);
                consumed = 1 + 16;
                // Read with bigEndian: true, so this must match the byte order the writer stores
                // the Guid in.
                return ElvitiaValue.FromGuid(new Guid(body[..16], bigEndian: true));

            case ElvitiaTypeCode.DateTimeOffset:
            {
                // Ticks (8 bytes), then the offset in minutes (2 bytes), 11 bytes with the tag. An
                // offset or tick count that DateTimeOffset does not accept throws from its
                // constructor.
                DemandBody(body, sizeof(long) + sizeof(short), typeCode);
                var ticks = BinaryPrimitives.ReadInt64LittleEndian(body);
                var minutes = BinaryPrimitives.ReadInt16LittleEndian(body[sizeof(long)..]);
                consumed = 1 + sizeof(long) + sizeof(short);
                return ElvitiaValue.FromDateTimeOffset(new DateTimeOffset(ticks, TimeSpan.FromMinutes(minutes)));
            }

            case ElvitiaTypeCode.Utf8:
            {
                var length = ReadLength(body, typeCode);
                // A 5-byte string takes 1 + 4 + 5 = 10 bytes.
                consumed = 1 + sizeof(int) + length;
                // Encoding.UTF8 replaces malformed input, so the string is trusted as decoded.
                return ElvitiaValue.FromTrustedString(Encoding.UTF8.GetString(body.Slice(sizeof(int), length)));
            }

            case ElvitiaTypeCode.Binary:
            {
                var length = ReadLength(body, typeCode);
                consumed = 1 + sizeof(int) + length;
                return ElvitiaValue.FromBinary(body.Slice(sizeof(int), length).ToArray());
            }

            case ElvitiaTypeCode.Array:
                // consumed is set first so that the whole container, tag included, is handed down.
                // Element offsets are then checked against that span, not against the rest of
                // source.
                consumed = 1 + sizeof(int) + ReadLength(body, typeCode);
                return ReadArray(source[..consumed]);

            case ElvitiaTypeCode.Object:
                consumed = 1 + sizeof(int) + ReadLength(body, typeCode);
                return ReadObject(source[..consumed]);
        }

        // Reached for any tag not handled above. The message names the tag byte.
        throw new ArgumentException($"unknown DJSON type tag {(byte)typeCode}", nameof(source));
    }

    /// <summary>The 4-byte length after the tag, checked against what remains.</summary>
    private static int ReadLength(ReadOnlySpan<byte> body, ElvitiaTypeCode typeCode)
    {
        // body starts after the tag, so the length is checked against what follows its own four
        // bytes.
        DemandBody(body, sizeof(int), typeCode);
        var length = BinaryPrimitives.ReadInt32LittleEndian(body);
        if (length < 0 || sizeof(int) + length > body.Length)
            throw new ArgumentException(
                $"{typeCode} claims {length} bytes but only {body.Length - sizeof(int)} remain", nameof(body));
        return length;
    }

    /// <summary>An array: count, offset table, then the elements, offsets measured after the length field.</summary>
    private static ElvitiaValue ReadArray(ReadOnlySpan<byte> container)
    {
        const int payloadOffset = 1 + sizeof(int);
        var count = BinaryPrimitives.ReadInt32LittleEndian(container[payloadOffset..]);
        var tableOffset = payloadOffset + sizeof(int);
        // The product is taken as long, so a huge count cannot wrap past the check. 600,000,000
        // elements would need a 2,400,000,000-byte table.
        if (count < 0 || tableOffset + (long)count * sizeof(int) > container.Length)
            throw new ArgumentException($"an array of {count} elements overruns its container", nameof(container));

        var items = new ElvitiaValue[count];
        for (var i = 0; i < count; i++)
        {
            var offset = BinaryPrimitives.ReadInt32LittleEndian(container[(tableOffset + i * sizeof(int))..]);
            // Each offset locates its element, so the size an element reports is not needed here.
            items[i] = Read(ElementAt(container, payloadOffset + offset), out _);
        }
        return ElvitiaValue.FromArray(items);
    }

    /// <summary>An object: member count, then the path directory, then the values.</summary>
    private static ElvitiaValue ReadObject(ReadOnlySpan<byte> container)
    {
        const int payloadOffset = 1 + sizeof(int);
        // The member count is 16-bit, so an object holds at most 32,767 members.
        var count = BinaryPrimitives.ReadInt16LittleEndian(container[payloadOffset..]);
        var directoryOffset = payloadOffset + sizeof(short);
        if (count < 0 || directoryOffset + count * DjsonWriter.MemberEntrySize > container.Length)
            throw new ArgumentException($"an object of {count} members overruns its container", nameof(container));

        var members = new KeyValuePair<PathId, ElvitiaValue>[count];
        for (var i = 0; i < count; i++)
        {
            // Path (4), type byte (1), value offset (4), as DjsonWriter patches them.
            var entry = directoryOffset + i * DjsonWriter.MemberEntrySize;
            var path = new PathId(BinaryPrimitives.ReadUInt32LittleEndian(container[entry..]));
            // The + 1 steps over the type byte. The member's type is taken from the value's own
            // tag instead.
            var offset = BinaryPrimitives.ReadInt32LittleEndian(container[(entry + sizeof(uint) + 1)..]);
            members[i] = new(path, Read(ElementAt(container, payloadOffset + offset), out _));
        }
        return ElvitiaValue.FromObject(members);
    }

    /// <summary>
    /// Offsets are measured within the container. An offset at its very end is refused, because an
    /// element needs at least its tag byte.
    /// </summary>
    private static ReadOnlySpan<byte> ElementAt(ReadOnlySpan<byte> container, int absolute)
    {
        if (absolute < 0 || absolute >= container.Length)
            throw new ArgumentException($"an element offset of {absolute} lies outside its container", nameof(container));
        return container[absolute..];
    }
}
