using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Elvitia.Srv.Abstractions.Analytics;

namespace Elvitia.Srv.Core.Analytics;

/// <summary>A segment, read back: its sealed header plus every event it could recover.</summary>
/// <param name="SegmentId">The segment's file id.</param>
/// <param name="NodeRuntimeId">The node that wrote it.</param>
/// <param name="CreatedUtc">When writing began.</param>
/// <param name="Events">Every event whose block verified, in write order.</param>
/// <param name="DroppedEvents">The seal's count of events shed while it was being written.</param>
/// <param name="Sealed">
/// <c>true</c> when the seal was present and intact. An unsealed segment is one the node died
/// writing: every block that verified is still valid, and the run is what it says it was.
/// </param>
/// <param name="Truncated">
/// <c>true</c> when the file ended partway through a block. Everything before that point is
/// intact; that point is where the writer was when the process stopped.
/// </param>
/// <param name="CorruptBlocks">
/// Blocks whose checksum did not match. A block is the unit of distrust, so a torn or
/// overwritten region costs at most that block's <see cref="SegmentFormat.MaxBlockEvents"/>
/// events, and the block after it is read again.
/// </param>
public sealed record SegmentReadResult
{
    /// <summary>The segment's file id.</summary>
    public required string SegmentId { get; init; }

    /// <summary>The node that wrote it.</summary>
    public required int NodeRuntimeId { get; init; }

    /// <summary>When writing began.</summary>
    public required DateTimeOffset CreatedUtc { get; init; }

    /// <summary>Every event whose block verified, in write order.</summary>
    public required IReadOnlyList<RequestEvent> Events { get; init; }

    /// <summary>The seal's count of events shed while it was being written.</summary>
    public long DroppedEvents { get; init; }

    /// <summary>
    /// <c>true</c> when the seal was present and intact. An unsealed segment is one the node
    /// died writing: every block that verified is still valid, and the run is what it says it was.
    /// </summary>
    public bool Sealed { get; init; }

    /// <summary>
    /// <c>true</c> when the file ended partway through a block. Everything before that point is
    /// intact; that point is where the writer was when the process stopped.
    /// </summary>
    public bool Truncated { get; init; }

    /// <summary>
    /// Blocks whose checksum did not match. A block is the unit of distrust, so a torn or
    /// overwritten region costs at most that block's <see cref="SegmentFormat.MaxBlockEvents"/>
    /// events, and the block after it is read again.
    /// </summary>
    public int CorruptBlocks { get; init; }
}

/// <summary>
/// Reads a segment back, tolerating every way one can be left.
/// </summary>
/// <remarks>
/// <para>
/// The reader never assumes the file is whole. It reads block by block, verifies each against
/// its own checksum, and stops only where the file can no longer be framed at all. So a node
/// that died mid-block keeps every event it had already verified, and one block overwritten by a
/// fault costs that block, not the rest.
/// </para>
/// <para>
/// Nothing here is <c>async</c>: callers read a file they were just handed, and the cost is one
/// read plus a checksum per block.
/// </para>
/// </remarks>
public static class SegmentReader
{
    /// <summary>Reads a segment from the front, header to whatever intact end it has.</summary>
    public static SegmentReadResult Read(Stream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);

        // The header is a fixed 64 bytes: magic at 0, version at 8, event size at 12, creation
        // time at 16, node id at 24, id length at 28, and id bytes from 32 to the end. A file
        // shorter than that has no framing to recover from.
        Span<byte> header = stackalloc byte[64];
        var headerRead = stream.ReadAtLeast(header, 64, throwOnEndOfStream: false);
        if (headerRead < 64)
            throw new InvalidDataException("Segment is shorter than its header.");

        if (!header[..8].SequenceEqual(SegmentFormat.Magic))
            throw new InvalidDataException("Not a ElvitiaSrv analytics segment.");

        var version = BinaryPrimitives.ReadInt32LittleEndian(header[8..]);
        if (version != 1)
            throw new InvalidDataException($"Unsupported segment version {version}.");

        var eventSize = BinaryPrimitives.ReadInt32LittleEndian(header[12..]);
        if (eventSize != SegmentFormat.EventSize)
        {
            // A body this build cannot index is not silently misread as something else.
            throw new InvalidDataException(
                $"Segment event size {eventSize} does not match this build's {SegmentFormat.EventSize}.");
        }

        // The creation time is stored as Unix microseconds, little-endian like every other field
        // here.
        var createdUtc = SegmentFormat.FromUnixMicros(BinaryPrimitives.ReadInt64LittleEndian(header[16..]));
        var nodeRuntimeId = BinaryPrimitives.ReadInt32LittleEndian(header[24..]);
        var idLength = BinaryPrimitives.ReadInt32LittleEndian(header[28..]);
        // The id bytes have only 32 slots (32..64). Clamping keeps a damaged length inside the
        // header, so a stored 40 reads 32 bytes and a negative one reads none.
        idLength = Math.Clamp(idLength, 0, 32);
        var segmentId = Encoding.UTF8.GetString(header.Slice(32, idLength));

        var events = new List<RequestEvent>();
        var corrupt = 0;
        var truncated = false;
        var sealed_ = false;
        long dropped = 0;

        // There are 4 bytes of event count and then 8 bytes of checksum. They are read in two
        // steps because a count of -1 is followed by the seal rather than a checksum.
        Span<byte> word = stackalloc byte[12];
        // Grown to the largest block seen and reused for every later block. This is only valid
        // because each block's events are copied into the list before the next read.
        var scratch = Array.Empty<byte>();

        while (true)
        {
            var wordRead = stream.ReadAtLeast(word[..4], 4, throwOnEndOfStream: false);
            if (wordRead == 0)
            {
                // A clean end: the file finishes on a block boundary.
                break;
            }
            // One to three bytes means the count word itself was torn.
            if (wordRead < 4)
            {
                truncated = true;
                break;
            }

            var count = BinaryPrimitives.ReadInt32LittleEndian(word);
            if (count == -1)
            {
                // After the -1 sentinel, the seal is 24 bytes: the dropped count at offset 8 and
                // the end magic at offset 16. A seal that is short or lacks the magic counts as
                // truncation, not as a seal.
                Span<byte> seal = stackalloc byte[24];
                if (stream.ReadAtLeast(seal, seal.Length, throwOnEndOfStream: false) < seal.Length
                    || !seal.Slice(16, 8).SequenceEqual(SegmentFormat.EndMagic))
                {
                    truncated = true;
                    break;
                }

                dropped = BinaryPrimitives.ReadInt64LittleEndian(seal[8..]);
                sealed_ = true;
                break;
            }

            if (count <= 0 || (long)count * SegmentFormat.EventSize > (stream.CanSeek ? stream.Length - stream.Position : Array.MaxLength))
            {
                // Neither a block's event count nor the seal sentinel is negative, and no block
                // runs past the end of the file, so this word is not on a block boundary any more.
                // Everything before it still stands.
                truncated = true;
                break;
            }

            // This fills the 8 checksum bytes behind the count already in word.
            if (stream.ReadAtLeast(word[4..], 8, throwOnEndOfStream: false) < 8)
            {
                truncated = true;
                break;
            }

            var checksum = BinaryPrimitives.ReadUInt64LittleEndian(word[4..]);
            var bodyBytes = count * SegmentFormat.EventSize;

            // The body is read whole and only then indexed, so a block whose count points at
            // bytes the file does not contain cannot be half-read.
            if (scratch.Length < bodyBytes) scratch = new byte[bodyBytes];
            var body = scratch.AsSpan(0, bodyBytes);
            if (stream.ReadAtLeast(body, bodyBytes, throwOnEndOfStream: false) < bodyBytes)
            {
                truncated = true;
                break;
            }

            // The checksum covers only the body, not the count word in front of it.
            if (SegmentFormat.Checksum(body) != checksum)
            {
                // The block is counted and skipped; the next block is framed by its own count
                // word, so reading goes on from there.
                corrupt++;
                continue;
            }

            // This reinterprets the verified bytes as events. It relies on the event-size check
            // above: a body written with a different event size would otherwise be cut at the
            // wrong boundaries.
            events.AddRange(MemoryMarshal.Cast<byte, RequestEvent>(body));
        }

        return new SegmentReadResult
        {
            SegmentId = segmentId,
            NodeRuntimeId = nodeRuntimeId,
            CreatedUtc = createdUtc,
            Events = events,
            DroppedEvents = dropped,
            Sealed = sealed_,
            Truncated = truncated,
            CorruptBlocks = corrupt,
        };
    }
}
