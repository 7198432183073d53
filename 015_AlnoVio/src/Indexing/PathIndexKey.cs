using System.Buffers.Binary;
using AlnoVio.Primitives;
using AlnoVio.Values;

namespace AlnoVio.Indexing;

/// <summary>
/// Keys compare as raw bytes, so every field is big-endian and the row id follows the value to
/// order rows with equal values.
/// </summary>
public static class PathIndexKey
{
    public const int PrefixSize = 8;

    public const int SuffixSize = 8;

    /// <summary>
    /// Assembles one index key: object, path, ordered value, row. The row
    /// identifier is always the last eight bytes.
    /// </summary>
    public static byte[] Encode(ObjectId objectId, PathId pathId, ElvitiaValue value, Rid rid)
    {
        var body = KeyEncoder.Encode(value, SortDirection.Ascending);
        var key = new byte[PrefixSize + body.Length + SuffixSize];

        BinaryPrimitives.WriteUInt32BigEndian(key, objectId.Value);
        BinaryPrimitives.WriteUInt32BigEndian(key.AsSpan(4), pathId.Value);
        body.CopyTo(key.AsSpan(PrefixSize));
        // The encoded value varies in length, so readers find the row id by counting eight bytes
        // back from the end.
        BinaryPrimitives.WriteUInt64BigEndian(key.AsSpan(PrefixSize + body.Length), rid.Value);

        return key;
    }

    /// <summary>
    /// The first eight bytes of every key on one path of one object.
    /// </summary>
    public static byte[] PathPrefix(ObjectId objectId, PathId pathId)
    {
        var prefix = new byte[PrefixSize];
        BinaryPrimitives.WriteUInt32BigEndian(prefix, objectId.Value);
        BinaryPrimitives.WriteUInt32BigEndian(prefix.AsSpan(4), pathId.Value);
        return prefix;
    }

    /// <summary>
    /// Object, path and an ordered value, with the trailing eight bytes left out
    /// so the scan matches every row carrying that value.
    /// </summary>
    public static byte[] ValuePrefix(ObjectId objectId, PathId pathId, ElvitiaValue value)
    {
        var body = KeyEncoder.Encode(value, SortDirection.Ascending);
        var prefix = new byte[PrefixSize + body.Length];

        BinaryPrimitives.WriteUInt32BigEndian(prefix, objectId.Value);
        BinaryPrimitives.WriteUInt32BigEndian(prefix.AsSpan(4), pathId.Value);
        body.CopyTo(prefix.AsSpan(PrefixSize));

        return prefix;
    }

    /// <summary>
    /// The smallest byte string greater than every key under <paramref name="prefix"/>,
    /// or empty when it is the greatest possible and the scan runs to the end.
    /// </summary>
    public static byte[] UpperBound(ReadOnlySpan<byte> prefix)
    {
        var bound = prefix.ToArray();

        // Bumps the last byte below 255 and drops what follows; for example, 01 02 FF becomes 01
        // 03.
        for (var i = bound.Length - 1; i >= 0; i--)
        {
            if (bound[i] < byte.MaxValue)
            {
                bound[i]++;
                return bound[..(i + 1)];
            }
        }

        // Reached for an empty prefix or one made only of 255 bytes.
        return [];
    }

    public static Rid ExtractRid(ReadOnlySpan<byte> key)
    {
        if (key.Length < SuffixSize)
        {
            throw new ArgumentException($"key is only {key.Length} bytes and cannot hold a record id", nameof(key));
        }

        return new Rid(BinaryPrimitives.ReadUInt64BigEndian(key[^SuffixSize..]));
    }

    public static PathId ExtractPathId(ReadOnlySpan<byte> key)
    {
        if (key.Length < PrefixSize)
        {
            throw new ArgumentException($"key is only {key.Length} bytes and cannot hold a prefix", nameof(key));
        }

        return new PathId(BinaryPrimitives.ReadUInt32BigEndian(key[4..]));
    }

    public static ObjectId ExtractObjectId(ReadOnlySpan<byte> key)
    {
        // Only the leading four bytes are read, so keys shorter than a full prefix still work
        // here.
        if (key.Length < PrefixSize / 2)
        {
            throw new ArgumentException($"key is only {key.Length} bytes and cannot hold an object id", nameof(key));
        }

        return new ObjectId(BinaryPrimitives.ReadUInt32BigEndian(key));
    }
}
