using AlnoVio.Primitives;
using AlnoVio.Storage;

namespace AlnoVio.Wal;

/// <summary>
/// Appends records to one log segment and makes them durable.
/// </summary>
/// <remarks>
/// <para>
/// Appends go to an in-memory buffer under a short lock; nothing touches the device on the
/// append path. A flush takes everything buffered so far, writes it at its place in the segment
/// and syncs the device once, so every committer waiting on an LSN that write covers is released
/// by the same sync (group commit).
/// </para>
/// <para>
/// A record never spans segments: <see cref="Append"/> returns <see cref="Lsn.Invalid"/> when
/// the record does not fit in what is left, and the manager moves on to a spare.
/// </para>
/// </remarks>
public sealed class WalWriter
{
    private const int InitialBufferSize = 64 * 1024;

    private readonly IStorageDevice _device;
    private readonly long _segmentSize;
    private readonly uint _epoch;
    private readonly DurabilityLevel _durability;
    private readonly Lsn _segmentStart;
    private readonly Lsn _segmentEnd;

    /// <summary>Guards the buffer and <see cref="FilledThrough"/>.</summary>
    private readonly Lock _appendGate = new();
    /// <summary>One flush at a time; later flushers find their LSN already covered.</summary>
    private readonly SemaphoreSlim _flushGate = new(1, 1);

    private byte[] _buffer = new byte[InitialBufferSize];
    private int _buffered;
    /// <summary>The LSN of <c>_buffer[0]</c>.</summary>
    private Lsn _bufferStart;
    private Lsn _filled;
    /// <summary>The flushed and barriered ends, as LSN values; read without the lock.</summary>
    private ulong _flushed;
    private ulong _barriered;
    private long _flushCount;
    private long _barrierCount;
    private bool _retired;

    public WalWriter(IStorageDevice device, long segmentNumber, long segmentSize, uint epoch, DurabilityLevel durability)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentOutOfRangeException.ThrowIfNegative(segmentNumber);
        ArgumentOutOfRangeException.ThrowIfLessThan(segmentSize, WalSegmentHeader.HeaderSize + WalRecord.Overhead);

        _device = device;
        SegmentNumber = segmentNumber;
        _segmentSize = segmentSize;
        _epoch = epoch;
        _durability = durability;
        _segmentStart = new Lsn((ulong)(segmentNumber * segmentSize));
        _segmentEnd = new Lsn((ulong)((segmentNumber + 1) * segmentSize));
        // Until the header is written, the segment's first record position is where everything
        // stands.
        _bufferStart = _filled = _segmentStart.Advance(WalSegmentHeader.HeaderSize);
        _flushed = _barriered = _filled.Value;
    }

    /// <summary>The segment this writer fills.</summary>
    public long SegmentNumber { get; }

    /// <summary>The end of the bytes appended to this segment.</summary>
    public Lsn FilledThrough { get { using (_appendGate.EnterScope()) return _filled; } }

    /// <summary>The end of the bytes written to the device.</summary>
    public Lsn FlushedThrough => new(Volatile.Read(ref _flushed));

    /// <summary>The end of the bytes the last barrier made durable.</summary>
    public Lsn BarrieredThrough => new(Volatile.Read(ref _barriered));

    /// <summary>Flushes that wrote to the device.</summary>
    public long FlushCount => Interlocked.Read(ref _flushCount);

    /// <summary>Barriers set on this segment.</summary>
    public long BarrierCount => Interlocked.Read(ref _barrierCount);

    /// <summary>
    /// Sizes the segment file, writes its header and makes both durable. A recycled file keeps
    /// its old records, but they carry an older epoch and read as the end of the log.
    /// </summary>
    public async ValueTask InitialiseSegmentAsync(Guid databaseId, CancellationToken cancellationToken = default)
    {
        await _device.SetLengthAsync(_segmentSize, cancellationToken).ConfigureAwait(false);
        var header = new byte[WalSegmentHeader.HeaderSize];
        WalSegmentHeader.Write(header, SegmentNumber, databaseId, _epoch, _segmentSize);
        await _device.WriteAsync(0, header, cancellationToken).ConfigureAwait(false);
        await _device.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Appends a record and returns its LSN, or <see cref="Lsn.Invalid"/> when it does not fit
    /// in what is left of the segment.
    /// </summary>
    public Lsn Append(WalRecordType type, Xid xid, PageId pageId, Lsn prevLsnSameXid,
        WalRecordFlags flags, ReadOnlySpan<byte> payload)
    {
        int size = WalRecord.SizeFor(payload.Length);
        using (_appendGate.EnterScope())
        {
            ObjectDisposedException.ThrowIf(_retired, this);
            Lsn lsn = _filled;
            if (lsn.Value + (ulong)size > _segmentEnd.Value)
            {
                return Lsn.Invalid;
            }
            if (_buffered + size > _buffer.Length)
            {
                Array.Resize(ref _buffer, Math.Max(_buffer.Length * 2, _buffered + size));
            }
            WalRecord.Write(_buffer.AsSpan(_buffered), lsn, _epoch, type, xid, pageId, prevLsnSameXid, flags, payload);
            _buffered += size;
            _filled = lsn.Advance(size);
            return lsn;
        }
    }

    /// <summary>
    /// Writes everything buffered when <paramref name="throughLsn"/> is not yet on the device, and
    /// syncs it unless the durability level is <see cref="DurabilityLevel.None"/> and
    /// <paramref name="force"/> is not set.
    /// </summary>
    public void FlushThrough(Lsn throughLsn, bool force)
    {
        if (FlushedThrough >= throughLsn)
        {
            return;
        }
        _flushGate.Wait();
        try
        {
            if (FlushedThrough >= throughLsn)
            {
                return;
            }
            var (bytes, count, start, end) = TakeBuffered();
            long offset = (long)(start.Value - _segmentStart.Value);
            if (_device is ISyncStorageDevice sync)
            {
                sync.Write(offset, bytes.AsSpan(0, count));
                if (ShouldSync(force)) sync.Flush();
            }
            else
            {
                _device.WriteAsync(offset, bytes.AsMemory(0, count)).AsTask().GetAwaiter().GetResult();
                if (ShouldSync(force)) _device.FlushAsync().AsTask().GetAwaiter().GetResult();
            }
            Published(end);
        }
        finally
        {
            _flushGate.Release();
        }
    }

    /// <inheritdoc cref="FlushThrough(Lsn, bool)"/>
    public async ValueTask FlushThroughAsync(Lsn throughLsn, bool force, CancellationToken cancellationToken = default)
    {
        if (FlushedThrough >= throughLsn)
        {
            return;
        }
        await _flushGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (FlushedThrough >= throughLsn)
            {
                return;
            }
            var (bytes, count, start, end) = TakeBuffered();
            long offset = (long)(start.Value - _segmentStart.Value);
            await _device.WriteAsync(offset, bytes.AsMemory(0, count), cancellationToken).ConfigureAwait(false);
            if (ShouldSync(force))
            {
                await _device.FlushAsync(cancellationToken).ConfigureAwait(false);
            }
            Published(end);
        }
        finally
        {
            _flushGate.Release();
        }
    }

    /// <summary>
    /// Makes everything appended so far durable, whatever the durability level, and records how
    /// far that reaches.
    /// </summary>
    public async ValueTask BarrierAsync(CancellationToken cancellationToken = default)
    {
        Lsn through = FilledThrough;
        await FlushThroughAsync(through, force: true, cancellationToken).ConfigureAwait(false);
        await _flushGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (through > BarrieredThrough)
            {
                Volatile.Write(ref _barriered, through.Value);
            }
            Interlocked.Increment(ref _barrierCount);
        }
        finally
        {
            _flushGate.Release();
        }
    }

    /// <summary>Flushes what is left and closes the segment's device.</summary>
    public async ValueTask RetireAsync()
    {
        using (_appendGate.EnterScope())
        {
            if (_retired)
            {
                return;
            }
        }
        await FlushThroughAsync(FilledThrough, force: true).ConfigureAwait(false);
        using (_appendGate.EnterScope())
        {
            _retired = true;
        }
        await _device.DisposeAsync().ConfigureAwait(false);
    }

    private bool ShouldSync(bool force) => force || _durability != DurabilityLevel.None;

    /// <summary>
    /// Takes the buffered bytes and starts a fresh buffer at the current end. Called only under
    /// the flush gate, so the bytes taken are written before any later ones.
    /// </summary>
    private (byte[] Bytes, int Count, Lsn Start, Lsn End) TakeBuffered()
    {
        using (_appendGate.EnterScope())
        {
            var taken = (_buffer, _buffered, _bufferStart, _filled);
            _buffer = new byte[Math.Max(InitialBufferSize, _buffered)];
            _buffered = 0;
            _bufferStart = _filled;
            return taken;
        }
    }

    private void Published(Lsn end)
    {
        Volatile.Write(ref _flushed, end.Value);
        Interlocked.Increment(ref _flushCount);
    }
}
