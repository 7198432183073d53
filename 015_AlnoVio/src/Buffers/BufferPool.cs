using AlnoVio.Paging;
using AlnoVio.Primitives;
using AlnoVio.Storage;

namespace AlnoVio.Buffers;

/// <summary>
/// The page cache between the engine and its data device: a fixed set of frames, each holding
/// one page, handed out as <see cref="PageRef"/>s that pin the frame and hold its latch.
/// </summary>
/// <remarks>
/// <para>
/// The pool knows nothing of the log. Its only notion of what is durable is the LSN the
/// background writer and the checkpointer pass to <see cref="TryWriteBackOldest(Lsn)"/>: a
/// dirty page is written back — by that call or by eviction — only once its page LSN is below
/// that point, which is the write-ahead rule. <see cref="FlushAllAsync"/> and
/// <see cref="Force"/> write regardless; their callers have flushed the log first, or the pages
/// were never logged.
/// </para>
/// <para>
/// One gate guards the page table, pin counts, dirty marks and the clock hand. Latches are
/// taken outside it, after the pin, so a waiter on a latch never holds the gate.
/// </para>
/// </remarks>
public sealed class BufferPool : IAsyncDisposable
{
    private readonly IStorageDevice _device;
    private readonly ISyncStorageDevice? _syncDevice;
    private readonly PageFrame[] _frames;
    private readonly byte[] _memory;
    private readonly Dictionary<uint, int> _resident;
    private readonly Lock _gate = new();

    /// <summary>How long a miss waits for a frame to become claimable before it gives up.</summary>
    private const int ClaimWaitMilliseconds = 10_000;

    /// <summary>Serialises the write-backs that run outside the gate (background, force, flush).</summary>
    private readonly Lock _writeBack = new();

    private int _clockHand;
    private int _dirtyCount;

    /// <summary>The highest durable LSN a caller has reported; eviction writes back below it.</summary>
    private ulong _durable;

    private long _hits;
    private long _misses;
    private long _evictions;
    private long _misstampedWriteBacks;
    private long _unchecksummedWriteBacks;
    private bool _disposed;

    public BufferPool(IStorageDevice device, int pageSize, int frameCount)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentOutOfRangeException.ThrowIfLessThan(pageSize, PageHeader.Size);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(frameCount);

        _device = device;
        _syncDevice = device as ISyncStorageDevice;
        PageSize = pageSize;
        _frames = new PageFrame[frameCount];
        _memory = new byte[checked(pageSize * frameCount)];
        _resident = new Dictionary<uint, int>(frameCount);
    }

    /// <summary>The device the pages live on.</summary>
    public IStorageDevice Device => _device;

    /// <summary>Bytes in one page.</summary>
    public int PageSize { get; }

    /// <summary>Fixes that found the page resident.</summary>
    public long Hits => Interlocked.Read(ref _hits);

    /// <summary>Fixes that had to read the page from the device.</summary>
    public long Misses => Interlocked.Read(ref _misses);

    /// <summary>Pages pushed out of a frame to make room for another.</summary>
    public long Evictions => Interlocked.Read(ref _evictions);

    /// <summary>Write-backs whose page header carried another LSN than the one it was marked dirty at.</summary>
    public long MisstampedWriteBacks => Interlocked.Read(ref _misstampedWriteBacks);

    /// <summary>Write-backs whose page failed its own checksum.</summary>
    public long UnchecksummedWriteBacks => Interlocked.Read(ref _unchecksummedWriteBacks);

    /// <summary>Frames holding a change not yet on the device.</summary>
    public int DirtyCount => Volatile.Read(ref _dirtyCount);

    /// <summary>The lowest recovery LSN over the dirty frames, or 0 when none is dirty.</summary>
    public ulong OldestRecoveryLsn
    {
        get
        {
            using (_gate.EnterScope())
            {
                ulong oldest = 0;
                for (int i = 0; i < _frames.Length; i++)
                {
                    ref PageFrame frame = ref _frames[i];
                    if (frame.IsDirty && frame.RecoveryLsn != 0 && (oldest == 0 || frame.RecoveryLsn < oldest))
                        oldest = frame.RecoveryLsn;
                }
                return oldest;
            }
        }
    }

    /// <summary>Fixes a page, reading it from the device when it is not resident.</summary>
    public PageRef Fix(PageId pageId, PageLatchMode mode, BufferAccessStrategy strategy = BufferAccessStrategy.Normal)
    {
        int frame = Pin(pageId, strategy, out ulong generation);
        try
        {
            if (mode == PageLatchMode.Write) _frames[frame].Latch.AcquireWrite(frame);
            else _frames[frame].Latch.AcquireRead(frame);
        }
        catch
        {
            Unpin(frame);
            throw;
        }
        return new PageRef(this, FrameBytes(frame), frame, generation, mode);
    }

    /// <summary>Fixes a page only if its latch is free now; never waits on another holder.</summary>
    public bool TryFix(PageId pageId, PageLatchMode mode, out PageRef page)
    {
        int frame = Pin(pageId, BufferAccessStrategy.Normal, out ulong generation);
        bool latched = mode == PageLatchMode.Write
            ? _frames[frame].Latch.TryAcquireWrite()
            : _frames[frame].Latch.TryAcquireRead();
        if (!latched)
        {
            Unpin(frame);
            page = default;
            return false;
        }
        page = new PageRef(this, FrameBytes(frame), frame, generation, mode);
        return true;
    }

    /// <summary>
    /// Fixes a page for writing without reading it, stamped with a fresh header. The frame
    /// counts as dirty from here, so a later force or flush writes it.
    /// </summary>
    public PageRef FixNew(PageId pageId, ObjectId objectId, PageType pageType)
    {
        int frame;
        ulong generation;
        long deadline = 0;
        while (true)
        {
            using (_gate.EnterScope())
            {
                ThrowIfDisposed();
                if (_resident.TryGetValue(pageId.Value, out frame))
                {
                    _frames[frame].PinCount++;
                    _frames[frame].ClockReference = 1;
                }
                else if ((frame = ClaimFrame()) >= 0)
                {
                    FrameBytes(frame).Clear();
                    Occupy(frame, pageId, objectId, default, BufferAccessStrategy.Normal);
                }
                if (frame >= 0)
                {
                    generation = _frames[frame].Generation;
                    break;
                }
            }
            WaitForFrame(ref deadline);
        }

        _frames[frame].Latch.AcquireWrite(frame);
        var bytes = FrameBytes(frame);
        PageHeader.Initialise(bytes, pageId, objectId, pageType);
        using (_gate.EnterScope())
        {
            ref PageFrame f = ref _frames[frame];
            f.ObjectId = objectId.Value;
            f.PageLsn = 0;
            if (!f.IsDirty)
            {
                f.IsDirty = true;
                _dirtyCount++;
            }
        }
        return new PageRef(this, bytes, frame, generation, PageLatchMode.Write);
    }

    /// <summary>Whether the page is resident or lies inside the device.</summary>
    public bool PageExists(PageId pageId)
    {
        if (pageId.IsNone) return false;
        using (_gate.EnterScope())
        {
            if (_resident.ContainsKey(pageId.Value)) return true;
        }
        return pageId.ToOffset(PageSize) + PageSize <= DeviceLength();
    }

    /// <summary>A copy of a frame's descriptor.</summary>
    public PageFrame FrameSnapshot(int frameIndex) => _frames[frameIndex];

    /// <summary>Stamps a write-fixed frame's LSN and marks it dirty; the first dirtying sets its recovery LSN.</summary>
    public void MarkDirty(int frameIndex, Lsn pageLsn)
    {
        using (_gate.EnterScope())
        {
            ref PageFrame frame = ref _frames[frameIndex];
            frame.PageLsn = pageLsn.Value;
            if (!frame.IsDirty)
            {
                frame.IsDirty = true;
                _dirtyCount++;
            }
            if (frame.RecoveryLsn == 0) frame.RecoveryLsn = pageLsn.Value;
        }
    }

    /// <summary>Releases a fix: the latch first, then the pin.</summary>
    public void Unfix(int frameIndex, ulong generation, PageLatchMode mode)
    {
        if (_frames[frameIndex].Generation != generation)
            throw new InvalidOperationException(
                $"frame {frameIndex} was reused while a reference to it was still held");
        if (mode == PageLatchMode.Write) _frames[frameIndex].Latch.ReleaseWrite(frameIndex);
        else _frames[frameIndex].Latch.ReleaseRead(frameIndex);
        Unpin(frameIndex);
    }

    /// <summary>
    /// Writes back the dirty page with the oldest recovery LSN whose page LSN is below
    /// <paramref name="durable"/>. False when there is none.
    /// </summary>
    public bool TryWriteBackOldest(Lsn durable)
    {
        using (_writeBack.EnterScope())
        {
            int chosen = -1;
            using (_gate.EnterScope())
            {
                if (durable.Value > _durable) _durable = durable.Value;
                ulong best = ulong.MaxValue;
                for (int i = 0; i < _frames.Length; i++)
                {
                    ref PageFrame frame = ref _frames[i];
                    if (!frame.IsDirty || frame.PageLsn >= durable.Value) continue;
                    if (chosen < 0 || frame.RecoveryLsn < best)
                    {
                        chosen = i;
                        best = frame.RecoveryLsn;
                    }
                }
                if (chosen < 0) return false;
                _frames[chosen].PinCount++;
            }

            WriteBackPinned(chosen);
            return true;
        }
    }

    /// <summary>Writes the given pages if they are resident and dirty, then flushes the device.</summary>
    public void Force(IEnumerable<PageId> pages)
    {
        ArgumentNullException.ThrowIfNull(pages);
        using (_writeBack.EnterScope())
        {
            foreach (var pageId in pages)
            {
                int frame;
                using (_gate.EnterScope())
                {
                    if (!_resident.TryGetValue(pageId.Value, out frame) || !_frames[frame].IsDirty) continue;
                    _frames[frame].PinCount++;
                }
                WriteBackPinned(frame);
            }
        }
        if (_syncDevice is not null) _syncDevice.Flush();
        else _device.FlushAsync().AsTask().GetAwaiter().GetResult();
    }

    /// <summary>Writes every dirty page and flushes the device. The caller has made the log durable first.</summary>
    public async ValueTask FlushAllAsync(CancellationToken cancellationToken = default)
    {
        using (_writeBack.EnterScope())
        {
            for (int i = 0; i < _frames.Length; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                using (_gate.EnterScope())
                {
                    if (!_frames[i].IsDirty) continue;
                    _frames[i].PinCount++;
                }
                WriteBackPinned(i);
            }
        }
        await _device.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Drops every frame without writing anything; the device stays open and is the caller's.</summary>
    public ValueTask DisposeAsync()
    {
        using (_gate.EnterScope())
        {
            _disposed = true;
            _resident.Clear();
        }
        return ValueTask.CompletedTask;
    }

    private Span<byte> FrameBytes(int frame) => _memory.AsSpan(frame * PageSize, PageSize);

    /// <summary>Pins the page's frame, loading it on a miss, and reports the frame's generation.</summary>
    private int Pin(PageId pageId, BufferAccessStrategy strategy, out ulong generation)
    {
        long deadline = 0;
        while (true)
        {
            using (_gate.EnterScope())
            {
                ThrowIfDisposed();
                if (_resident.TryGetValue(pageId.Value, out int frame))
                {
                    _hits++;
                    _frames[frame].PinCount++;
                    if (strategy == BufferAccessStrategy.Normal) _frames[frame].ClockReference = 1;
                    generation = _frames[frame].Generation;
                    return frame;
                }
                frame = ClaimFrame();
                if (frame >= 0)
                {
                    _misses++;
                    ReadPage(pageId, frame);
                    var header = new PageHeader(FrameBytes(frame));
                    Occupy(frame, pageId, header.ObjectId, header.PageLsn, strategy);
                    generation = _frames[frame].Generation;
                    return frame;
                }
            }
            WaitForFrame(ref deadline);
        }
    }

    /// <summary>
    /// Every frame is pinned or waits on the log: the log barrier and the background writer run on
    /// the maintenance loop's thread, so a miss gives them a bounded time to free one. Outside the gate.
    /// </summary>
    private void WaitForFrame(ref long deadline)
    {
        if (deadline == 0) deadline = Environment.TickCount64 + ClaimWaitMilliseconds;
        else if (Environment.TickCount64 > deadline)
            throw new InvalidOperationException(
                $"all {_frames.Length} buffer frames are pinned or hold changes the log has not yet made durable; " +
                "flush the log and let the checkpointer or background writer write pages back, or open the pool with more frames");
        Thread.Sleep(1);
    }

    private void Unpin(int frame)
    {
        using (_gate.EnterScope())
        {
            _frames[frame].PinCount--;
        }
    }

    /// <summary>Makes a claimed frame the page's, pinned once. Under the gate.</summary>
    private void Occupy(int frame, PageId pageId, ObjectId objectId, Lsn pageLsn, BufferAccessStrategy strategy)
    {
        ref PageFrame f = ref _frames[frame];
        f.PageId = pageId.Value;
        f.ObjectId = objectId.Value;
        f.PinCount = 1;
        f.PageLsn = pageLsn.Value;
        f.RecoveryLsn = 0;
        f.Generation++;
        f.ClockReference = strategy == BufferAccessStrategy.Normal ? (byte)1 : (byte)0;
        f.State = FrameState.Resident;
        f.IsDirty = false;
        f.HasFullPageImageSinceCheckpoint = false;
        _resident[pageId.Value] = frame;
    }

    /// <summary>
    /// A free frame, or one emptied by the clock: an unpinned, unreferenced frame, written back
    /// first when dirty and only when the log is durable past its LSN; -1 when there is none. Under the gate.
    /// </summary>
    private int ClaimFrame()
    {
        // Two full turns: the first clears reference bits, the second finds what they protected.
        for (int step = 0; step <= 2 * _frames.Length; step++)
        {
            int i = _clockHand;
            _clockHand = (i + 1) % _frames.Length;
            ref PageFrame frame = ref _frames[i];
            if (frame.State == FrameState.Free) return i;
            if (frame.PinCount > 0) continue;
            if (frame.ClockReference > 0)
            {
                frame.ClockReference = 0;
                continue;
            }
            if (frame.IsDirty)
            {
                if (frame.PageLsn >= _durable) continue;
                WriteFrame(i);
                MarkClean(i);
            }
            _resident.Remove(frame.PageId);
            frame.State = FrameState.Free;
            _evictions++;
            return i;
        }

        return -1;
    }

    /// <summary>Writes a frame the caller pinned, under its read latch, then unpins it.</summary>
    private void WriteBackPinned(int frame)
    {
        try
        {
            _frames[frame].Latch.AcquireRead(frame);
            try
            {
                WriteFrame(frame);
                using (_gate.EnterScope()) MarkClean(frame);
            }
            finally
            {
                _frames[frame].Latch.ReleaseRead(frame);
            }
        }
        finally
        {
            Unpin(frame);
        }
    }

    private void MarkClean(int frame)
    {
        ref PageFrame f = ref _frames[frame];
        if (!f.IsDirty) return;
        f.IsDirty = false;
        f.RecoveryLsn = 0;
        _dirtyCount--;
    }

    /// <summary>Writes one frame's bytes to its page, counting a header that disagrees with the frame.</summary>
    private void WriteFrame(int frame)
    {
        ref PageFrame f = ref _frames[frame];
        var header = new PageHeader(FrameBytes(frame));
        if (header.PageType != PageType.Unknown)
        {
            if (header.PageLsn.Value != f.PageLsn) Interlocked.Increment(ref _misstampedWriteBacks);
            if (!header.VerifyChecksum()) Interlocked.Increment(ref _unchecksummedWriteBacks);
        }

        long offset = new PageId(f.PageId).ToOffset(PageSize);
        if (_syncDevice is not null)
            _syncDevice.Write(offset, FrameBytes(frame));
        else
            _device.WriteAsync(offset, _memory.AsMemory(frame * PageSize, PageSize)).AsTask().GetAwaiter().GetResult();
    }

    /// <summary>Reads a page into a frame; a page past the device's end reads as zeros.</summary>
    private void ReadPage(PageId pageId, int frame)
    {
        long offset = pageId.ToOffset(PageSize);
        if (offset + PageSize > DeviceLength())
        {
            FrameBytes(frame).Clear();
            return;
        }

        if (_syncDevice is not null)
            _syncDevice.ReadExact(offset, FrameBytes(frame));
        else
            _device.ReadExactAsync(offset, _memory.AsMemory(frame * PageSize, PageSize)).AsTask().GetAwaiter().GetResult();
    }

    private long DeviceLength()
        => _syncDevice?.GetLength() ?? _device.GetLengthAsync().AsTask().GetAwaiter().GetResult();

    private void ThrowIfDisposed() => ObjectDisposedException.ThrowIf(_disposed, this);
}
