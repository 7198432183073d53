using System.Buffers.Binary;
using System.IO.Hashing;
using System.Runtime.InteropServices;
using System.Text;

using Elvitia.Srv.Abstractions.Analytics;

namespace Elvitia.Srv.Core.Analytics;

/// <summary>
/// The on-disk layout of one raw telemetry segment file.
/// <para>
/// <code>
/// 64-byte header
///   [8]  magic "DSRVSEG1"
///   [4]  format version
///   [4]  event size in bytes
///   [8]  creation time, unix microseconds
///   [4]  node runtime id
///   [4]  segment id length
///   [32] segment id, UTF-8, zero-padded
/// blocks, repeated to end of file
///   [4]  event count
///   [8]  xxh3 of the payload
///   [event count * event size] the events themselves
/// footer, present once sealed
///   [4]  -1, which cannot be a block's event count
///   [8]  event count
///   [8]  dropped events since the previous segment
///   [8]  "DSRVEND1"
/// </code>
/// </para>
/// <para>
/// Each block carries its own event count and checksum, so a torn block is detectable and an
/// unsealed or footer-less file still tells a reader how many events it holds.
/// </para>
/// </summary>
internal static class SegmentFormat
{
    public const int Version = 1;
    public const int HeaderSize = 64;
    /// <summary>
    /// A 4-byte event count plus an 8-byte checksum.
    /// </summary>
    public const int BlockHeaderSize = 12;
    /// <summary>
    /// A 4-byte sentinel plus three 8-byte fields: 4 + 8 + 8 + 8 = 28.
    /// </summary>
    public const int FooterSize = 28;

    /// <summary>
    /// The count a footer writes in place of a block header. A block never carries a negative
    /// count, which is what lets a reader distinguish the two without a length field.
    /// </summary>
    public const int FooterSentinel = -1;

    public const int MaxSegmentIdBytes = 32;

    public static ReadOnlySpan<byte> Magic => "DSRVSEG1"u8;

    public static ReadOnlySpan<byte> EndMagic => "DSRVEND1"u8;

    public static int EventSize => Marshal.SizeOf<RequestEvent>();

    public static void WriteHeader(Span<byte> destination, string segmentId, int nodeRuntimeId, DateTimeOffset createdUtc)
    {
        // Cleared first so that unused id bytes are zero padding.
        destination[..HeaderSize].Clear();

        Magic.CopyTo(destination);
        BinaryPrimitives.WriteInt32LittleEndian(destination[8..], Version);
        BinaryPrimitives.WriteInt32LittleEndian(destination[12..], EventSize);
        BinaryPrimitives.WriteInt64LittleEndian(destination[16..], ToUnixMicros(createdUtc));
        BinaryPrimitives.WriteInt32LittleEndian(destination[24..], nodeRuntimeId);

        byte[] id = Encoding.UTF8.GetBytes(segmentId);
        // The length check comes after the fixed fields are written, so a throw leaves a partly
        // filled header in destination.
        if (id.Length > MaxSegmentIdBytes)
        {
            throw new ArgumentException($"Segment id must be at most {MaxSegmentIdBytes} UTF-8 bytes.", nameof(segmentId));
        }

        BinaryPrimitives.WriteInt32LittleEndian(destination[28..], id.Length);
        // The id starts at offset 32, after its length at 28. That offset is the value of
        // MaxSegmentIdBytes, so changing the constant also moves the id. With 32 bytes at offset
        // 32, the id ends exactly at the end of the 64-byte header.
        id.CopyTo(destination.Slice(MaxSegmentIdBytes, id.Length));
    }

    /// <summary>
    /// Integer division truncates toward zero, so sub-microsecond ticks are dropped.
    /// </summary>
    public static long ToUnixMicros(DateTimeOffset value) =>
        (value.UtcTicks - DateTimeOffset.UnixEpoch.UtcTicks) / TimeSpan.TicksPerMicrosecond;

    public static DateTimeOffset FromUnixMicros(long micros) =>
        DateTimeOffset.UnixEpoch.AddTicks(micros * TimeSpan.TicksPerMicrosecond);

    public static ulong Checksum(ReadOnlySpan<byte> payload) => XxHash3.HashToUInt64(payload);
}
