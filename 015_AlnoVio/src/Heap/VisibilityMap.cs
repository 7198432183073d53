using AlnoVio.Primitives;

namespace AlnoVio.Heap;

/// <summary>
/// Per-page visibility marks, each recording the page's successor, kept
/// in lazily allocated chunks.
/// </summary>
public sealed partial class VisibilityMap
{
    /// <summary>One chunk holds this many page words.</summary>
    private const int PagesPerChunk = 1024 * 64;

    /// <summary>
    /// The chunk directory is a fixed pointer table, so it is never
    /// reallocated. 16Ki chunks of 65536 pages is 2^30 pages.
    /// </summary>
    private const int MaxChunks = 1024 * 16;

    private readonly ulong[][] _chunks = new ulong[MaxChunks][];
    private long _entries;
    private readonly Lock _growth = new();

    /// <summary>Pages marked so far; a zero word is an unmarked page.</summary>
    public long Count => Interlocked.Read(in _entries);

    public void MarkAllVisible(PageId page, PageId next)
    {
        if (page.IsNone)
            return;

        var chunk = ChunkFor(page.Value, create: true);
        if (chunk is null)
            return;

        // With 65536 pages per chunk, page 70000 lands at offset 4464.
        var offset = (int)(page.Value % PagesPerChunk);
        // Exchange returns the old word, and only a change from zero is counted. Marking a page
        // again updates its successor without inflating Count.
        if (Interlocked.Exchange(ref chunk[offset], Encode(next)) == 0)
            Interlocked.Increment(ref _entries);
    }

    public bool TryGetSuccessor(PageId page, out PageId next)
    {
        next = PageId.None;
        if (page.IsNone)
            return false;

        var chunk = ChunkFor(page.Value, create: false);
        if (chunk is null)
            return false;

        var word = Volatile.Read(ref chunk[page.Value % PagesPerChunk]);
        if (word == 0)
            return false;

        next = Decode(word);
        return true;
    }

    private static ulong Encode(PageId next)
        => 1UL | ((ulong)(next.IsNone ? 0u : next.Value + 1u) << 32);

    private static PageId Decode(ulong word)
    {
        var encoded = (uint)(word >> 32);
        return encoded == 0 ? PageId.None : new PageId(encoded - 1u);
    }
}
