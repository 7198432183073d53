using System.Buffers.Binary;
using System.Runtime.InteropServices;

using Elvitia.Srv.Abstractions.Analytics;

namespace Elvitia.Srv.Core.Analytics;

/// <summary>
/// Writes one raw telemetry segment. Single writer only.
/// </summary>
public sealed class SegmentWriter : IDisposable
{
    private readonly Stream _stream;
    private readonly bool _leaveOpen;
    private byte[] _blockBuffer = Array.Empty<byte>();

    /// <summary>
    /// Initializes a new instance of the <see cref="SegmentWriter"/> class.
    /// </summary>
    /// <param name="stream">A stream positioned at the start of the new file.</param>
    /// <param name="segmentId">The segment id, at most 32 UTF-8 bytes.</param>
    /// <param name="nodeRuntimeId">The node that produced it.</param>
    /// <param name="createdUtc">The creation time.</param>
    /// <param name="leaveOpen">Whether disposing should leave the stream open.</param>
    public SegmentWriter(Stream stream, string segmentId, int nodeRuntimeId, DateTimeOffset createdUtc, bool leaveOpen = false)
    {
        ArgumentNullException.ThrowIfNull(stream);
        ArgumentException.ThrowIfNullOrWhiteSpace(segmentId);

        _stream = stream;
        _leaveOpen = leaveOpen;
        SegmentId = segmentId;
        NodeRuntimeId = nodeRuntimeId;
        CreatedUtc = createdUtc;

        Span<byte> header = stackalloc byte[SegmentFormat.HeaderSize];
        SegmentFormat.WriteHeader(header, segmentId, nodeRuntimeId, createdUtc);
        _stream.Write(header);
        BytesWritten = SegmentFormat.HeaderSize;
    }

    /// <summary>Gets the segment id.</summary>
    public string SegmentId { get; }

    /// <summary>Gets the node that produced the events.</summary>
    public int NodeRuntimeId { get; }

    /// <summary>Gets the creation time.</summary>
    public DateTimeOffset CreatedUtc { get; }

    /// <summary>Gets the number of events written so far.</summary>
    public long EventCount { get; private set; }

    /// <summary>Gets the number of bytes written so far, to the end of the last whole block.</summary>
    public long BytesWritten { get; private set; }

    /// <summary>Gets a value indicating whether the segment has been sealed.</summary>
    public bool IsSealed { get; private set; }

    /// <summary>
    /// Writes a block of events.
    /// </summary>
    /// <param name="events">The events; copied so the caller's buffer can be reused at once.</param>
    public void WriteBlock(ReadOnlySpan<RequestEvent> events)
    {
        // Writing after Seal throws ObjectDisposedException.
        ObjectDisposedException.ThrowIf(IsSealed, this);

        // An empty span writes nothing, so no block ever carries a count of 0.
        if (events.IsEmpty)
        {
            return;
        }

        // The events' in-memory bytes are written as they are, so the block carries the process's
        // own struct layout and byte order.
        ReadOnlySpan<byte> payload = MemoryMarshal.AsBytes(events);
        int total = SegmentFormat.BlockHeaderSize + payload.Length;

        if (_blockBuffer.Length < total)
        {
            // The buffer grows to fit the largest block seen, is never smaller than 64 KiB, and
            // never shrinks.
            _blockBuffer = new byte[Math.Max(total, 64 * 1024)];
        }

        // Sliced to this block because the buffer can be larger.
        Span<byte> block = _blockBuffer.AsSpan(0, total);
        System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(block, events.Length);
        System.Buffers.Binary.BinaryPrimitives.WriteUInt64LittleEndian(block[4..], SegmentFormat.Checksum(payload));
        payload.CopyTo(block[SegmentFormat.BlockHeaderSize..]);

        _stream.Write(block);

        // The counters move only after Write returns, so a throwing write leaves BytesWritten at
        // the end of the last whole block.
        EventCount += events.Length;
        BytesWritten += total;
    }

    /// <summary>Writes the footer and marks the segment sealed.</summary>
    /// <param name="droppedEvents">Events the ring dropped since the previous segment was written.</param>
    public void Seal(long droppedEvents)
    {
        // A repeated Seal does nothing, and the first dropped count stands.
        if (IsSealed)
        {
            return;
        }

        Span<byte> footer = stackalloc byte[SegmentFormat.FooterSize];
        BinaryPrimitives.WriteInt32LittleEndian(footer, SegmentFormat.FooterSentinel);
        BinaryPrimitives.WriteInt64LittleEndian(footer[4..], EventCount);
        BinaryPrimitives.WriteInt64LittleEndian(footer[12..], droppedEvents);
        SegmentFormat.EndMagic.CopyTo(footer[20..]);

        _stream.Write(footer);
        BytesWritten += SegmentFormat.FooterSize;
        IsSealed = true;

        _stream.Flush();
    }

    /// <summary>Flushes what has been written so far, so an open segment survives a crash.</summary>
    public void Flush() => _stream.Flush();

    /// <inheritdoc/>
    public void Dispose()
    {
        // Dispose flushes but writes no footer, so a writer disposed while unsealed leaves a file
        // without one.
        _stream.Flush();
        if (!_leaveOpen)
        {
            _stream.Dispose();
        }
    }
}
