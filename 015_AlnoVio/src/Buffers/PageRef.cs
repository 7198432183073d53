using AlnoVio.Paging;
using AlnoVio.Primitives;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace AlnoVio.Buffers;

/// <summary>
/// A fixed page held for the duration of an access.
///
/// Page bytes are only valid while the page is fixed, so a reference is the only thing
/// callers receive. Disposing it releases the pin and the latch; using it afterwards is
/// caught by a check that compiles away unless ELVITIA_CHECKED is defined.
/// </summary>
public readonly ref struct PageRef : IDisposable
{
    /// <summary>
    /// In a default PageRef this is null, which is what IsEmpty reports and what makes Dispose a
    /// no-op.
    /// </summary>
    private readonly BufferPool _pool;
    private readonly Span<byte> _bytes;
    private readonly int _frameIndex;
    /// <summary>
    /// The frame's generation at fix time. Validate compares it to detect a frame that was evicted
    /// and reused.
    /// </summary>
    private readonly ulong _generation;
    private readonly PageLatchMode _mode;

    internal PageRef(BufferPool pool, Span<byte> bytes, int frameIndex, ulong generation, PageLatchMode mode)
    {
        _pool = pool;
        _bytes = bytes;
        _frameIndex = frameIndex;
        _generation = generation;
        _mode = mode;
        // The page id is read once from a frame snapshot, while the page is fixed.
        PageId = new PageId(pool.FrameSnapshot(frameIndex).PageId);
    }

    public PageId PageId { get; }

    public PageLatchMode Mode => _mode;

    public int FrameIndex => _frameIndex;

    public bool IsEmpty => _pool is null;

    /// <summary>The page's bytes. Valid only until this reference is disposed.</summary>
    public Span<byte> Bytes
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => _bytes;
    }

    public PageHeader Header
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new(_bytes);
    }

    /// <summary>Stamps the page's LSN and marks it dirty in the pool. The caller already holds it.</summary>
    public void MarkDirty(Primitives.Lsn pageLsn)
    {
        // Only a write-fixed page can be stamped and marked dirty; a read fix would let other
        // readers see a half-changed page.
        if (_mode != PageLatchMode.Write)
        {
            throw new InvalidOperationException(
                "a page fixed for reading cannot be marked dirty; fix it for writing instead");
        }

        _pool.MarkDirty(_frameIndex, pageLsn);
    }

    public void Dispose()
    {
        // An empty reference owns no pin or latch, so a default value inside a using block is
        // harmless.
        if (_pool is null)
        {
            return;
        }

        // The generation and mode are passed on so the pool can release the right kind of latch on
        // the right frame.
        _pool.Unfix(_frameIndex, _generation, _mode);
    }

    /// <summary>
    /// Calls to this method, including their arguments, are removed unless ELVITIA_CHECKED is
    /// defined.
    /// </summary>
    [Conditional("ELVITIA_CHECKED")]
    private void Validate()
    {
        if (_pool is null)
        {
            throw new InvalidOperationException("this PageRef is empty and points at no page");
        }

        PageFrame snapshot = _pool.FrameSnapshot(_frameIndex);
        if (snapshot.Generation != _generation)
        {
            throw new InvalidOperationException(
                $"PageRef for frame {_frameIndex} outlived its frame: expected generation {_generation}, " +
                $"found {snapshot.Generation}. The frame was evicted and reused while this reference was " +
                "still held, so its bytes now belong to a different page.");
        }

        if (snapshot.PinCount <= 0)
        {
            throw new InvalidOperationException($"PageRef for frame {_frameIndex} is being used after it was unpinned");
        }
    }
}
