using System.Buffers.Binary;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using AlnoVio.Primitives;
using AlnoVio.Values;

namespace AlnoVio.Json;

/// <summary>Navigation over a <see cref="DjsonWriter"/> buffer without materialising the value tree.</summary>
/// <remarks>
/// These exist for the same reason the Madrigal's sorted node arrays do: a document's
/// structure is data, not code, and reading one must never become an allocation. They
/// return spans into the caller's buffer, and signal a miss by returning false rather
/// than throwing -- a projection that finds no member is a normal outcome, and exception
/// machinery has no place in a per-row read path.
/// </remarks>
public static partial class DjsonReader
{
    /// <summary>Container header bytes: tag, 4-byte length, 2-byte member count.</summary>
    private const int ObjectHeaderSize = 1 + 4 + 2;

    /// <summary>Container header bytes: tag, 4-byte length, 4-byte element count.</summary>
    private const int ArrayHeaderSize = 1 + 4 + 4;

    /// <summary>The type of a value without decoding it -- the first byte is the tag.</summary>
    public static ElvitiaTypeCode PeekTypeCode(ReadOnlySpan<byte> source)
    {
        if (source.IsEmpty)
            throw new ArgumentException("empty DJSON buffer", nameof(source));
        // Any byte is cast as-is, so a byte outside the enum's named values comes back as an
        // unnamed ElvitiaTypeCode rather than as an error.
        return (ElvitiaTypeCode)source[0];
    }

    /// <summary>
    /// A <see cref="ElvitiaTypeCode.Utf8"/> value's text, as a view into <paramref name="source"/>
    /// -- the projection terminal uses this to answer a distincts member from its spans
    /// without materialising anything.
    /// </summary>
    public static bool TryGetUtf8Payload(ReadOnlySpan<byte> source, out ReadOnlySpan<byte> utf8)
    {
        utf8 = default;
        // Layout is the tag, a 4-byte little-endian byte count, then the bytes. "abc" takes 8
        // bytes, with its payload at offset 5 and a length of 3.
        if (source.Length < 1 + sizeof(int) || source[0] != (byte)ElvitiaTypeCode.Utf8)
            return false;
        var length = BinaryPrimitives.ReadInt32LittleEndian(source.Slice(1));
        // A negative length, or one that runs past the buffer, is a miss and not a throw.
        if (length < 0 || 1 + sizeof(int) + length > source.Length)
            return false;
        utf8 = source.Slice(1 + sizeof(int), length);
        return true;
    }

    /// <summary>
    /// The sub-buffer bound to <paramref name="path"/> in an object, or
    /// <see langword="false"/> when this one holds no such member (or is not an object).
    /// The returned span is a view into <paramref name="source"/>.
    /// </summary>
    public static bool TryGetMember(ReadOnlySpan<byte> source, PathId path, out ReadOnlySpan<byte> value)
    {
        value = default;
        if (source.Length < 1 || source[0] != (byte)ElvitiaTypeCode.Object)
            return false;
        // The header is the tag, the container length and the member count. An object buffer
        // shorter than that cannot hold even an empty directory.
        if (source.Length < ObjectHeaderSize)
            return false;

        var containerLength = BinaryPrimitives.ReadInt32LittleEndian(source.Slice(1));
        // The member count sits right after the length field, at offset 5. It is a signed 16-bit
        // value, so a negative count is treated as corrupt.
        var memberCount = BinaryPrimitives.ReadInt16LittleEndian(source.Slice(5));
        if (memberCount < 0)
            return false;

        var payloadOffset = 1 + sizeof(int); // after the tag and the container length
        // containerLength counts from the member count onward and leaves out the tag and the
        // length field itself. The whole value therefore ends at containerEnd.
        var containerEnd = payloadOffset + containerLength;
        if (containerLength < 0 || containerEnd > source.Length)
            return false;

        // Directory entries start after the 2-byte count, at absolute offset 7.
        var directoryOffset = payloadOffset + 2;
        if (directoryOffset + memberCount * DjsonWriter.MemberEntrySize > source.Length)
            return false;

        // The directory is sorted by path, so this is a binary search over fixed-size
        // entries -- documents have few members, but a nested $in projection scans a
        // directory per embedded document and should not be quadratic about it.
        var lo = 0;
        var hi = memberCount - 1;
        while (lo <= hi)
        {
            var mid = (lo + hi) >> 1;
            // Each entry is the path (4 bytes), then the type byte (1), then the value offset (4).
            var entry = directoryOffset + mid * DjsonWriter.MemberEntrySize;
            var entryPath = BinaryPrimitives.ReadUInt32LittleEndian(source.Slice(entry));

            if (entryPath == path.Value)
            {
                // The offset skips the path and the type byte and is relative to payloadOffset.
                // With one member, the directory fills 7..15, the value starts at 16 and the
                // stored offset is 11.
                var offset = BinaryPrimitives.ReadInt32LittleEndian(source.Slice(entry + 4 + 1));
                var absolute = payloadOffset + offset;
                if (absolute < 0 || absolute >= source.Length)
                    return false;
                // The slice runs to the end of the buffer, not to the member's end. The value's
                // own tag and length header bound it.
                value = source.Slice(absolute);
                return true;
            }

            if (entryPath < path.Value)
                lo = mid + 1;
            else
                hi = mid - 1;
        }

        return false;
    }

    /// <summary>
    /// The type of the member bound to <paramref name="path"/> -- one directory entry,
    /// without reading the value it points at. <see langword="false"/> when this is not
    /// an object or holds no such member.
    /// </summary>
    /// <remarks>
    /// The same lookup <see cref="TryGetMember"/> runs, minus the branch the caller did
    /// not ask for: pairing <see cref="PeekTypeCode"/> with <see cref="TryGetMember"/>
    /// searches the directory twice, once for the type byte and once for the range, when
    /// the directory entry already holds both. The estimator's member case checks only
    /// whether a document can hold a path; the joiners check that, and then the key's
    /// type -- and that second check is where this pays, everywhere a candidate list is
    /// proved rather than trusted.
    /// </remarks>
    public static bool TryGetMemberTypeCode(
        ReadOnlySpan<byte> source, PathId path, out ElvitiaTypeCode typeCode)
    {
        typeCode = ElvitiaTypeCode.Undefined;
        if (source.Length < ObjectHeaderSize || source[0] != (byte)ElvitiaTypeCode.Object)
            return false;

        // This is the same layout as TryGetMember, but only the directory bound is checked,
        // because the value bytes are never read.
        var memberCount = BinaryPrimitives.ReadInt16LittleEndian(source.Slice(5));
        const int directoryOffset = ObjectHeaderSize; // relative to the tag byte
        if (memberCount < 0 ||
            directoryOffset + memberCount * DjsonWriter.MemberEntrySize > source.Length)
            return false;

        var lo = 0;
        var hi = memberCount - 1;
        while (lo <= hi)
        {
            var mid = (lo + hi) >> 1;
            var entry = directoryOffset + mid * DjsonWriter.MemberEntrySize;
            var entryPath = BinaryPrimitives.ReadUInt32LittleEndian(source.Slice(entry));

            if (entryPath == path.Value)
            {
                // The type byte sits right after the 4-byte path. The value's offset is never read
                // or validated here.
                typeCode = (ElvitiaTypeCode)source[entry + 4];
                return true;
            }

            if (entryPath < path.Value)
                lo = mid + 1;
            else
                hi = mid - 1;
        }

        return false;
    }

    /// <summary>
    /// An object's member paths -- every path a document can hold, for the estimator's
    /// can-it-hold question, where the declared schema still answers but costs a dictionary
    /// lookup per candidate document per term. Empty when this is not an object.
    /// </summary>
    public static PathId[] GetMemberPaths(ReadOnlySpan<byte> source)
    {
        if (source.Length < ObjectHeaderSize || source[0] != (byte)ElvitiaTypeCode.Object)
            return [];
        var memberCount = BinaryPrimitives.ReadInt16LittleEndian(source.Slice(5));
        const int directoryOffset = ObjectHeaderSize; // relative to the tag byte
        // Zero members yields an empty array, just as a non-object does, so the result cannot tell
        // the two apart.
        if (memberCount <= 0 ||
            directoryOffset + memberCount * DjsonWriter.MemberEntrySize > source.Length)
            return [];

        var paths = new PathId[memberCount];
        for (var i = 0; i < memberCount; i++)
        {
            var entry = directoryOffset + i * DjsonWriter.MemberEntrySize;
            paths[i] = new PathId(BinaryPrimitives.ReadUInt32LittleEndian(source.Slice(entry)));
        }
        return paths;
    }

    /// <summary>The sub-buffer at <paramref name="index"/>, or false if out of range / not an array.</summary>
    public static bool TryGetElement(ReadOnlySpan<byte> source, int index, out ReadOnlySpan<byte> value)
    {
        value = default;
        if (index < 0 || source.Length < ArrayHeaderSize || source[0] != (byte)ElvitiaTypeCode.Array)
            return false;

        var payloadOffset = 1 + sizeof(int);
        // The element count sits where objects keep their member count, at offset 5, but it takes
        // 4 bytes. A negative count fails the check below for every non-negative index.
        var count = BinaryPrimitives.ReadInt32LittleEndian(source.Slice(payloadOffset));
        if (index >= count)
            return false;

        var tableOffset = payloadOffset + sizeof(int);
        // Table entries are 4-byte offsets relative to payloadOffset. For [null] the table is at
        // 9, the element at 13, and the stored offset is 8.
        if (tableOffset + count * sizeof(int) > source.Length)
            return false;

        var offset = BinaryPrimitives.ReadInt32LittleEndian(source.Slice(tableOffset + index * sizeof(int)));
        var absolute = payloadOffset + offset;
        if (absolute < 0 || absolute >= source.Length)
            return false;

        value = source.Slice(absolute);
        return true;
    }

    /// <summary>Element count of an array value, or -1 if the buffer is not one.</summary>
    public static int GetArrayLength(ReadOnlySpan<byte> source)
        => source.Length < ArrayHeaderSize || source[0] != (byte)ElvitiaTypeCode.Array
            ? -1
            : BinaryPrimitives.ReadInt32LittleEndian(source.Slice(1 + sizeof(int)));

    /// <summary>Materialises the value a buffer holds, consuming none of it. Allocates; use when a caller needs the tree.</summary>
    public static ElvitiaValue Decode(ReadOnlySpan<byte> source)
        => Read(source, out _);

    /// <summary>
    /// Confirms <paramref name="body"/> holds at least <paramref name="needed"/> bytes before
    /// a fixed-width read trusts them -- the read path discovers a malformed buffer as a
    /// thrown bounds error rather than by re-validating on every member fetch, so this is the
    /// one place that failure is turned into an argument error naming what was malformed.
    /// Compiled out of release builds: the caller stores these buffers, so a buffer that
    /// fails here means the write path produced nonsense -- a logic error the debug oracle
    /// must catch, not a data fault to be reported per value.
    /// </summary>
    [Conditional("DEBUG")]
    private static void DemandBody(ReadOnlySpan<byte> body, int needed, ElvitiaTypeCode typeCode)
    {
        // The hex head is capped at 16 bytes, so the message stays short even for a large body.
        if (body.Length < needed)
            throw new ArgumentOutOfRangeException(
                nameof(body),
                $"{typeCode} needs {needed} body bytes but only {body.Length} remain " +
                $"(head={Convert.ToHexString(body[..Math.Min(body.Length, 16)])})");
    }
}
