using AlnoVio.Primitives;

namespace AlnoVio.Recovery;

/// <summary>
/// A map from a page to the LSN of the last log record that changed it, kept only while an
/// incremental backup's pass is running.
/// </summary>
/// <remarks>
/// <para>
/// A page is a member of an incremental only when its LSN is at or after the requested one,
/// and <see cref="ChangedSince"/> answers that directly. <see cref="CoversFrom"/> records when the
/// map began watching, and a query from before that point throws instead of answering.
/// </para>
/// <para>
/// The map is addressed by page id directly, in chunks allocated lazily and only when a page in
/// their range is recorded, so ranges nothing touched cost no memory. Pages beyond the last chunk
/// are not tracked.
/// </para>
/// </remarks>
public sealed class PageLsnMap
{
    /// <summary>
    /// Where this map began watching, in the log's terms.
    /// </summary>
    /// <remarks>
    /// Everything at or after this point is recorded. A question about changes from <i>below</i>
    /// this cannot be answered from the map.
    /// </remarks>
    public Lsn StartedAt { get; }

    /// <summary>
    /// 65,536 pages per chunk times 16,384 chunks covers page ids below 1,073,741,824. A chunk of
    /// 65,536 ulongs takes 512 KiB once allocated.
    /// </summary>
    private const int PagesPerChunk = 65_536;
    private const int MaxChunks = 16_384;

    /// <summary>
    /// Only the outer array of null references is allocated up front. Chunks are created in Record.
    /// </summary>
    private readonly ulong[]?[] _chunks = new ulong[MaxChunks][];
    private readonly System.Threading.Lock _gate = new();
    private long _tracked;

    /// <summary>
    /// Initializes a map that begins watching at <paramref name="startedAt"/>.
    /// </summary>
    public PageLsnMap(Lsn startedAt) => StartedAt = startedAt;

    /// <summary>
    /// How many distinct pages carry an LSN.
    /// </summary>
    public long Tracked { get { lock (_gate) { return _tracked; } } }

    /// <summary>
    /// Records that <paramref name="page"/> was changed by the redo of a record at <paramref name="lsn"/>.
    /// </summary>
    /// <remarks>
    /// Keeps the greatest LSN seen rather than the latest applied.
    /// </remarks>
    public void Record(PageId page, Lsn lsn)
    {
        // The none page id is never recorded.
        if (page.IsNone)
        {
            return;
        }

        // For example, page 70,000 falls in chunk 1 at offset 4,464.
        var chunk = (int)(page.Value / PagesPerChunk);
        // Pages beyond the last chunk are dropped silently rather than throwing.
        if (chunk >= MaxChunks)
        {
            return;
        }

        var offset = (int)(page.Value % PagesPerChunk);

        lock (_gate)
        {
            var entries = _chunks[chunk] ??= new ulong[PagesPerChunk];
            // Zero marks an unrecorded entry, so only the first record for a page raises Tracked.
            if (entries[offset] == 0)
            {
                _tracked++;
            }

            // Keeping the maximum means a record applied out of order cannot lower a page's entry.
            if (entries[offset] < lsn.Value)
            {
                entries[offset] = lsn.Value;
            }
        }
    }

    /// <summary>
    /// Whether every record from <paramref name="lsn"/> on is covered, which is what lets a caller
    /// read <see cref="ChangedSince"/> instead of refusing.
    /// </summary>
    public bool CoversFrom(Lsn lsn) => lsn.Value >= StartedAt.Value;

    /// <summary>
    /// Every page a record changed at or after <paramref name="since"/>, in ascending page order.
    /// </summary>
    /// <exception cref="InvalidOperationException">
    /// <paramref name="since"/> is below <see cref="StartedAt"/>.
    /// </exception>
    public IReadOnlyList<PageId> ChangedSince(Lsn since)
    {
        if (!CoversFrom(since))
        {
            throw new InvalidOperationException(
                $"this page-LSN map began watching at LSN {StartedAt.Value} and cannot say what changed " +
                $"since {since.Value}; a backup from that point has to be a full one");
        }

        var pages = new List<PageId>();
        // The lock is held for the whole walk, so Record calls wait until the list is built.
        // Walking chunks and then offsets yields ascending page ids.
        lock (_gate)
        {
            for (var c = 0; c < MaxChunks; c++)
            {
                var chunk = _chunks[c];
                if (chunk is null)
                {
                    continue;
                }

                for (var o = 0; o < PagesPerChunk; o++)
                {
                    // The non-zero test keeps unrecorded entries out even when since is zero.
                    if (chunk[o] >= since.Value && chunk[o] != 0)
                    {
                        pages.Add(new PageId((uint)((c * PagesPerChunk) + o)));
                    }
                }
            }
        }

        return pages;
    }
}
