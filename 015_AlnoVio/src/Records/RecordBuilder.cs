using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Generic;
using AlnoVio.Json;
using AlnoVio.Primitives;
using AlnoVio.Values;

namespace AlnoVio.Records;

/// <summary>Builds one physical record for a schema version: pinned columns and the payload.</summary>
public sealed class RecordBuilder
{
    /// <summary>Payloads at or above this size spill to overflow pages (spec §5.5).</summary>
    public const int DefaultInlineLimit = 2048;

    private readonly ElvitiaValue[] _values;
    private readonly bool[] _set;
    private int _columnCount;
    private ElvitiaValue _payload;
    private byte[]? _previousOverflowReference;

    public RecordBuilder(RecordSchema schema)
    {
        // The ?. lets a null schema reach the throw below as ArgumentNullException instead of a
        // NullReferenceException here.
        _values = new ElvitiaValue[schema?.ColumnCount ?? 0];
        _set = new bool[schema?.ColumnCount ?? 0];
        _payload = ElvitiaValue.Undefined;
        Schema = schema ?? throw new ArgumentNullException(nameof(schema));
    }

    /// <summary>The schema version the record is built against.</summary>
    public RecordSchema Schema { get; }

    /// <summary>Re-initializes the builder while preserving its reusable slot arrays.</summary>
    public void Clear()
    {
        // _set entries are only raised together with _columnCount. A count of zero therefore means
        // both arrays are already clear.
        if (_columnCount > 0)
        {
            Array.Clear(_set, 0, _set.Length);
            Array.Clear(_values, 0, _values.Length);
            _columnCount = 0;
        }
        _payload = ElvitiaValue.Undefined;
        // Dropped so that one record's previous reference is never spilled against by the next
        // record the builder produces.
        _previousOverflowReference = null;
    }

    /// <summary>
    /// Seeds an update rewrite with the previous version's overflow reference (spec §5.5)
    /// so a value that spills again can be spilled against the superseded version instead
    /// of as a full copy. An empty reference clears it.
    /// </summary>
    public RecordBuilder SetPreviousOverflowReference(ReadOnlySpan<byte> reference)
    {
        // Copied because the caller's span may not outlive this call, while Build runs later.
        _previousOverflowReference = reference.IsEmpty ? null : reference.ToArray();
        return this;
    }

    /// <summary>Sets a pinned column. The path must have a slot in <see cref="Schema"/>.</summary>
    public RecordBuilder SetColumn(PathId path, ElvitiaValue value)
    {
        if (!Schema.TryGetSlot(path, out int slot))
            throw new ArgumentException($"path {path} is not pinned by schema {Schema.SchemaId}; set it in the payload instead", nameof(path));
        return SetColumnAt(slot, value);
    }

    /// <summary>Sets the pinned column at a slot ordinal.</summary>
    public RecordBuilder SetColumnAt(int slot, ElvitiaValue value)
    {
        // The unsigned comparison also rejects negative slots.
        if ((uint)slot >= (uint)_values.Length)
            throw new ArgumentOutOfRangeException(nameof(slot));
        // Setting the same slot twice replaces the value without counting it again.
        if (!_set[slot])
        {
            _set[slot] = true;
            _columnCount++;
        }
        _values[slot] = value;
        return this;
    }

    /// <summary>
    /// Sets the record's DJSON payload — the object holding non-pinned paths. Must be an
    /// object, or undefined for no payload.
    /// </summary>
    public RecordBuilder SetPayload(ElvitiaValue payload)
    {
        // Undefined is allowed and means no payload. Build sets HasPayload only for an object.
        if (payload.TypeCode != ElvitiaTypeCode.Undefined && payload.TypeCode != ElvitiaTypeCode.Object)
            throw new ArgumentException($"a record payload must be an object, got {payload.TypeCode}", nameof(payload));
        _payload = payload;
        return this;
    }

    /// <summary>
    /// Builds the record bytes. A payload at or above the overflow's inline limit
    /// spills to overflow pages via <paramref name="overflow"/>; without one a payload
    /// at or above <see cref="DefaultInlineLimit"/> throws.
    /// </summary>
    public byte[] Build(Xid xmin, IPayloadOverflow? overflow = null)
    {
        Prepare(overflow, out byte[] payloadBytes, out RecordFlags flags, out int total, out bool hasColumns, out bool hasPayload);
        byte[] record = new byte[total];
        Write(record, xmin, payloadBytes, flags, hasColumns, hasPayload);
        return record;
    }

    /// <summary>
    /// Builds the record as above, but into a buffer rented from the shared pool, so
    /// a hot write path does not allocate per record. Return the segment's backing
    /// array to <see cref="ArrayPool{T}.Shared"/> once its bytes have been copied out.
    /// </summary>
    public ArraySegment<byte> BuildPooled(Xid xmin, IPayloadOverflow? overflow = null)
    {
        Prepare(overflow, out byte[] payloadBytes, out RecordFlags flags, out int total, out bool hasColumns, out bool hasPayload);
        // Rent may return a larger, previously used array. The segment and the span passed to
        // Write cover exactly total bytes.
        byte[] buffer = ArrayPool<byte>.Shared.Rent(total);
        Write(buffer.AsSpan(0, total), xmin, payloadBytes, flags, hasColumns, hasPayload);
        return new ArraySegment<byte>(buffer, 0, total);
    }

    private void Prepare(IPayloadOverflow? overflow, out byte[] payloadBytes, out RecordFlags flags,
        out int total, out bool hasColumns, out bool hasPayload)
    {
        hasColumns = _columnCount > 0;
        hasPayload = _payload.TypeCode == ElvitiaTypeCode.Object;

        int columnBytes = 0;
        if (hasColumns)
            for (int slot = 0; slot < Schema.ColumnCount; slot++)
                if (_set[slot])
                    columnBytes += DjsonWriter.EncodedSize(_values[slot]);

        payloadBytes = Array.Empty<byte>();
        bool overflowed = false;
        if (hasPayload)
        {
            payloadBytes = DjsonWriter.Encode(_payload);
            // When an overflow is given, its own InlineLimit decides the spill and
            // DefaultInlineLimit plays no part. The threshold is inclusive: a payload equal to the
            // limit spills.
            if (overflow is not null && payloadBytes.Length >= overflow.InlineLimit)
            {
                byte[] reference = new byte[overflow.ReferenceSize];
                byte[]? previousReference = _previousOverflowReference;
                if (previousReference is { Length: > 0 })
                    overflow.Spill(payloadBytes, previousReference, reference);
                else
                    overflow.Spill(payloadBytes, reference);
                // From here the payload region holds the fixed-size reference. Total is computed
                // from the reference size, not the encoded payload.
                payloadBytes = reference;
                overflowed = true;
            }
            else if (overflow is null && payloadBytes.Length >= DefaultInlineLimit)
            {
                throw new InvalidOperationException(
                    $"the payload is {payloadBytes.Length} bytes, which needs overflow pages; " +
                    "pass an IPayloadOverflow to Build");
            }
        }

        int nullBitmapBytes = hasColumns ? Schema.NullBitmapBytes : 0;
        // Every schema slot gets a descriptor, set or not. This keeps descriptor positions fixed
        // by slot number, which the accessor relies on.
        int slotDescriptorBytes = hasColumns ? Schema.ColumnCount * RecordAccessor.SlotDescriptorSize : 0;
        total = RecordHeader.Size + nullBitmapBytes + slotDescriptorBytes + columnBytes + payloadBytes.Length;

        flags = RecordFlags.None;
        if (hasColumns) flags |= RecordFlags.HasColumns;
        // An overflowed payload keeps HasPayload as well, so readers reach the overflow check
        // instead of treating the record as payload-less.
        if (hasPayload) flags |= RecordFlags.HasPayload;
        if (overflowed) flags |= RecordFlags.PayloadOverflow;
    }

    /// <summary>Writes a record into a destination span (spec §5.1: header | null bitmap | slot descriptors | column data | payload).</summary>
    private void Write(Span<byte> record, Xid xmin, byte[] payloadBytes, RecordFlags flags,
        bool hasColumns, bool hasPayload)
    {
        var header = new RecordHeader(record)
        {
            Xmin = xmin,
            SchemaId = Schema.SchemaId,
            Flags = flags,
            ColumnCount = hasColumns ? (ushort)Schema.ColumnCount : (ushort)0,
        };

        int nullBitmapBytes = hasColumns ? Schema.NullBitmapBytes : 0;
        int slotDescriptorBytes = hasColumns ? Schema.ColumnCount * RecordAccessor.SlotDescriptorSize : 0;
        int bodyOffset = RecordHeader.Size;

        // Columns (slot desc + encoded data), then the payload.
        if (hasColumns)
        {
            int nullBitmap = bodyOffset;
            int slotDescriptorBase = nullBitmap + nullBitmapBytes;
            int columnDataBase = slotDescriptorBase + slotDescriptorBytes;
            int columnDataRel = 0;
            // A pooled buffer may hold old bytes. Unset slots must read as null with zero
            // descriptors, which GetPayload's furthest-end scan depends on.
            record.Slice(nullBitmap, nullBitmapBytes + slotDescriptorBytes).Clear();
            for (int slot = 0; slot < Schema.ColumnCount; slot++)
            {
                if (!_set[slot]) continue;
                record[nullBitmap + slot / 8] |= (byte)(1 << (slot % 8));
                int written = DjsonWriter.Encode(_values[slot], record.Slice(columnDataBase + columnDataRel));
                int descriptor = slotDescriptorBase + slot * RecordAccessor.SlotDescriptorSize;
                // Offsets and lengths are stored as 16-bit values relative to the start of column
                // data.
                BinaryPrimitives.WriteUInt16LittleEndian(record.Slice(descriptor), (ushort)columnDataRel);
                BinaryPrimitives.WriteUInt16LittleEndian(record.Slice(descriptor + 2), (ushort)written);
                columnDataRel += written;
            }
            if (hasPayload)
                payloadBytes.CopyTo(record.Slice(columnDataBase + columnDataRel));
        }
        else if (hasPayload)
        {
            payloadBytes.CopyTo(record.Slice(bodyOffset));
        }
    }
}
