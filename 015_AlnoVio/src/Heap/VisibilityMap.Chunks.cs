using AlnoVio.Primitives;

namespace AlnoVio.Heap;

public sealed partial class VisibilityMap
{
    /// <summary>
    /// Drops a page's mark: the page has changed, so its rows are no longer known to be visible
    /// to everyone. A page never marked is left alone.
    /// </summary>
    public void Clear(PageId page)
    {
        if (page.IsNone)
            return;

        var chunk = ChunkFor(page.Value, create: false);
        if (chunk is null)
            return;

        // Only a change from a mark to zero is counted, mirroring MarkAllVisible.
        if (Interlocked.Exchange(ref chunk[page.Value % PagesPerChunk], 0) != 0)
            Interlocked.Decrement(ref _entries);
    }

    /// <summary>
    /// The chunk holding <paramref name="page"/>'s word, allocated on first use when
    /// <paramref name="create"/> is set; null when it does not exist yet or the page lies past
    /// the directory.
    /// </summary>
    private ulong[]? ChunkFor(uint page, bool create)
    {
        var index = page / PagesPerChunk;
        if (index >= MaxChunks)
            return null;

        var chunk = Volatile.Read(ref _chunks[index]);
        if (chunk is not null || !create)
            return chunk;

        // Growth is rare; the lock only keeps two first markers of one chunk from each
        // installing their own.
        lock (_growth)
        {
            chunk = _chunks[index];
            if (chunk is null)
            {
                chunk = new ulong[PagesPerChunk];
                Volatile.Write(ref _chunks[index], chunk);
            }
            return chunk;
        }
    }
}
