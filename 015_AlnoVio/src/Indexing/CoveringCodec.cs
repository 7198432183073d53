using System;
using System.Buffers.Binary;
using System.Text;
using AlnoVio.Values;

namespace AlnoVio.Indexing;

/// <summary>
/// Compact tagged encoding for one index entry's covering (included) columns — each
/// included path's value at write time, stored in the entry's value section. A tag byte
/// per value (the value's <see cref="ElvitiaTypeCode"/>) keeps Undefined/Null distinct from
/// the JSON literals they decode to; strings (up to 64 KiB) are what genuinely need the
/// length.
/// <para>
/// Layout: a count byte, then per value a tag byte followed by its payload — Undefined /
/// Null: none; Boolean: 1 byte; Int64/Double: 8 bytes LE; Utf8: uint16 LE length plus the
/// bytes. A string longer than 65535 UTF-8 bytes, or a value of any other type, writes as
/// Undefined — covering-column values are best-effort.
/// </para>
/// </summary>
public static class CoveringCodec
{
    /// <summary>Encodes the covering values in the given order.</summary>
    /// <exception cref="ArgumentOutOfRangeException">More than 255 columns — a config-time error.</exception>
    public static byte[] Encode(ReadOnlySpan<ElvitiaValue> values)
    {
        // No columns encode to zero bytes with no count byte. Decode and TryReadAt read an empty
        // payload as no values.
        if (values.IsEmpty)
        {
            return Array.Empty<byte>();
        }

        // The limit is 255 because the count is a single byte.
        if (values.Length > 255)
        {
            throw new ArgumentOutOfRangeException(nameof(values), "at most 255 covering columns");
        }

        // Example: Int64 5, Null and Utf8 "ab" need 1 + 9 + 1 + 5 = 16 bytes.
        int size = 1; // count byte
        for (int i = 0; i < values.Length; i++)
        {
            size += 1 + PayloadSize(values[i]);
        }

        byte[] buffer = new byte[size];
        buffer[0] = (byte)values.Length;
        int o = 1;
        for (int i = 0; i < values.Length; i++)
        {
            // Write returns the bytes it used, tag included, so o always lands on the next tag.
            o += Write(buffer.AsSpan(o), values[i]);
        }

        return buffer;
    }

    /// <summary>
    /// Decodes a covering payload back into its values. An empty payload or a zero count
    /// decodes to an empty array; a truncated payload or an unrecognised tag also decodes
    /// to an empty array rather than surfacing corruption through a read-only method.
    /// </summary>
    public static ElvitiaValue[] Decode(ReadOnlySpan<byte> payload)
    {
        if (payload.IsEmpty)
        {
            return Array.Empty<ElvitiaValue>();
        }

        byte count = payload[0];
        if (count == 0)
        {
            return Array.Empty<ElvitiaValue>();
        }

        ElvitiaValue[] result = new ElvitiaValue[count];
        int o = 1;
        // Decoding is all-or-nothing. A truncated value or an unknown tag discards the values
        // already read, so callers cannot tell corruption from an empty payload. Bytes after the
        // last counted value are ignored.
        for (int i = 0; i < count; i++)
        {
            if (o >= payload.Length)
            {
                return Array.Empty<ElvitiaValue>();
            }

            if (!TryRead(payload, ref o, out result[i]))
            {
                return Array.Empty<ElvitiaValue>();
            }
        }

        return result;
    }

    /// <summary>
    /// Reads the covering value at zero-based <paramref name="index"/> without
    /// materialising the whole value array. Returns false (with Undefined) when the index
    /// is out of range or the payload is truncated or corrupt.
    /// </summary>
    public static bool TryReadAt(ReadOnlySpan<byte> payload, int index, out ElvitiaValue value)
    {
        value = ElvitiaValue.Undefined;
        if (payload.IsEmpty || index < 0)
        {
            return false;
        }

        byte count = payload[0];
        if (index >= count)
        {
            return false;
        }

        int o = 1;
        // Values are variable width, so reaching index means decoding every value before it; the
        // cost grows with index.
        for (int i = 0; i <= index; i++)
        {
            if (o >= payload.Length || !TryRead(payload, ref o, out value))
            {
                value = ElvitiaValue.Undefined;
                return false;
            }
        }

        return true;
    }

    private static int PayloadSize(ElvitiaValue value) => value.TypeCode switch
    {
        ElvitiaTypeCode.Undefined or ElvitiaTypeCode.Null => 0,
        ElvitiaTypeCode.Boolean => 1,
        ElvitiaTypeCode.Int64 or ElvitiaTypeCode.Double => 8,
        ElvitiaTypeCode.Utf8 => 2 + Encoding.UTF8.GetByteCount(value.AsString),
        _ => 0,
    };

    private static int Write(Span<byte> dest, ElvitiaValue value)
    {
        switch (value.TypeCode)
        {
            case ElvitiaTypeCode.Undefined:
                dest[0] = (byte)ElvitiaTypeCode.Undefined;
                return 1;

            case ElvitiaTypeCode.Null:
                dest[0] = (byte)ElvitiaTypeCode.Null;
                return 1;

            case ElvitiaTypeCode.Boolean:
                dest[0] = (byte)ElvitiaTypeCode.Boolean;
                dest[1] = (byte)(value.AsBoolean ? 1 : 0);
                return 2;

            case ElvitiaTypeCode.Int64:
                dest[0] = (byte)ElvitiaTypeCode.Int64;
                BinaryPrimitives.WriteInt64LittleEndian(dest[1..], value.AsInt64);
                return 9;

            case ElvitiaTypeCode.Double:
                dest[0] = (byte)ElvitiaTypeCode.Double;
                // The double is stored as its raw bit pattern, so NaN payloads and negative zero
                // read back exactly.
                BinaryPrimitives.WriteInt64LittleEndian(dest[1..], BitConverter.DoubleToInt64Bits(value.AsDouble));
                return 9;

            case ElvitiaTypeCode.Utf8:
                string s = value.AsString;
                int byteCount = Encoding.UTF8.GetByteCount(s);
                // The length prefix is a u16, so 65535 bytes is the longest string that keeps its
                // value.
                if (byteCount > ushort.MaxValue)
                {
                    dest[0] = (byte)ElvitiaTypeCode.Undefined; // covering column too large — written as Undefined
                    return 1;
                }

                dest[0] = (byte)ElvitiaTypeCode.Utf8;
                // The layout is tag at 0, length at 1–2 and string bytes from 3.
                BinaryPrimitives.WriteUInt16LittleEndian(dest[1..], (ushort)byteCount);
                Encoding.UTF8.GetBytes(s.AsSpan(), dest.Slice(3, byteCount));
                return 3 + byteCount;

            default:
                dest[0] = (byte)ElvitiaTypeCode.Undefined;
                return 1;
        }
    }

    private static bool TryRead(ReadOnlySpan<byte> payload, ref int o, out ElvitiaValue value)
    {
        value = ElvitiaValue.Undefined;
        if (o >= payload.Length)
        {
            return false;
        }

        // The tag byte is cast straight to the enum. Only the cases below are accepted, and any
        // other tag fails the read.
        ElvitiaTypeCode tag = (ElvitiaTypeCode)payload[o++];
        switch (tag)
        {
            case ElvitiaTypeCode.Undefined:
                value = ElvitiaValue.Undefined;
                return true;

            case ElvitiaTypeCode.Null:
                value = ElvitiaValue.Null;
                return true;

            case ElvitiaTypeCode.Boolean:
                if (o >= payload.Length)
                {
                    return false;
                }

                // Any non-zero byte reads as true.
                value = payload[o++] != 0 ? ElvitiaValue.True : ElvitiaValue.False;
                return true;

            case ElvitiaTypeCode.Int64:
                if (o + 8 > payload.Length)
                {
                    return false;
                }

                value = ElvitiaValue.FromInt64(BinaryPrimitives.ReadInt64LittleEndian(payload[o..]));
                o += 8;
                return true;

            case ElvitiaTypeCode.Double:
                if (o + 8 > payload.Length)
                {
                    return false;
                }

                value = ElvitiaValue.FromDouble(BitConverter.Int64BitsToDouble(BinaryPrimitives.ReadInt64LittleEndian(payload[o..])));
                o += 8;
                return true;

            case ElvitiaTypeCode.Utf8:
                if (o + 2 > payload.Length)
                {
                    return false;
                }

                ushort length = BinaryPrimitives.ReadUInt16LittleEndian(payload[o..]);
                o += 2;
                // The length is checked against the bytes left after the prefix, so a corrupt
                // length fails the read instead of slicing past the end.
                if (o + length > payload.Length)
                {
                    return false;
                }

                value = ElvitiaValue.FromString(Encoding.UTF8.GetString(payload.Slice(o, length)));
                o += length;
                return true;

            default:
                return false; // corrupt or unknown tag
        }
    }
}
