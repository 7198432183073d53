/*
 * Keeps a tree's list of runs as encoded LsmRunDescriptor records in a linked chain of LsmManifest
 * pages, each a slotted directory. Add walks from the root to the first page with room and appends
 * a fresh, linked page when the chain runs out; Remove walks until a page holds the sequence and
 * logs the removal there; Read gathers every record and sorts it. Every operation on an instance
 * runs under one lock, and every page change goes through the mutator as a WAL record.
 */
using System.Buffers.Binary;
using AlnoVio.Buffers;
using AlnoVio.Paging;
using AlnoVio.Primitives;
using AlnoVio.Recovery;
using AlnoVio.Wal;

namespace AlnoVio.Indexing;

/// <summary>
/// The durable record of which runs a tree comprises.
///
/// A chain of <see cref="PageType.LsmManifest"/> pages, each holding a slotted directory of
/// <see cref="LsmRunDescriptor"/> records. Additions are logged as <see cref="WalRecordType.LsmFlushCommit"/>,
/// removals as <see cref="WalRecordType.LsmCompact"/>.
/// </summary>
public sealed class LsmManifest
{
    private readonly BufferPool _pool;
    private readonly PageMutator _mutator;
    private readonly IPageAllocator _allocator;
    private readonly int _pageSize;

    /// <summary>
    /// Serialises manifest reads and mutations on this handle.
    /// </summary>
    private readonly Lock _gate = new();

    /// <summary>
    /// Private, so Create and Open are the only ways in; Open takes the root on trust until Fix
    /// checks each page's type.
    /// </summary>
    private LsmManifest(BufferPool pool, PageMutator mutator, IPageAllocator allocator, int pageSize, PageId root)
    {
        _pool = pool;
        _mutator = mutator;
        _allocator = allocator;
        _pageSize = pageSize;
        Root = root;
    }

    public PageId Root { get; }

    /// <summary>The largest slot record a manifest page will hold: the page less its 64-byte header and one slot.</summary>
    public int MaxRecordSize => _pageSize - 64 - 4;

    /// <summary>Creates the root manifest page.</summary>
    public static LsmManifest Create(BufferPool pool, PageMutator mutator, IPageAllocator allocator, int pageSize, Xid writer)
    {
        ArgumentNullException.ThrowIfNull(pool);
        ArgumentNullException.ThrowIfNull(mutator);
        ArgumentNullException.ThrowIfNull(allocator);

        // The root is allocated before construction so Root is already set when its PageInit
        // record is logged.
        var manifest = new LsmManifest(pool, mutator, allocator, pageSize, allocator.Allocate());
        manifest.InitialisePage(writer, manifest.Root);
        return manifest;
    }

    /// <summary>Opens an existing manifest from its root page.</summary>
    public static LsmManifest Open(BufferPool pool, PageMutator mutator, IPageAllocator allocator, int pageSize, PageId root)
    {
        ArgumentNullException.ThrowIfNull(pool);
        ArgumentNullException.ThrowIfNull(mutator);
        ArgumentNullException.ThrowIfNull(allocator);

        return new LsmManifest(pool, mutator, allocator, pageSize, root);
    }

    /// <summary>Appends a run, logging <see cref="WalRecordType.LsmFlushCommit"/> under <paramref name="writer"/>.</summary>
    public void Add(Xid writer, LsmRunDescriptor descriptor)
    {
        ArgumentNullException.ThrowIfNull(descriptor);

        // A page holds at most MaxRecordSize bytes of record, so a larger descriptor is refused
        // here, before the lock is taken or the chain is walked.
        var encoded = new byte[descriptor.EncodedSize];
        descriptor.Write(encoded);
        if(encoded.Length > MaxRecordSize)
            throw new ArgumentException(
                $"run {descriptor.Sequence} needs {encoded.Length} bytes ({descriptor.DataExtents.Count} data " +
                $"extent(s)) and a manifest page holds {MaxRecordSize}",
                nameof(descriptor));

        using(_gate.EnterScope())
        {
            var current = Root;
            while(true)
            {
                PageId next;
                using(var page = Fix(current))
                {
                    var directory = new SlottedPage(page.Bytes);
                    // Room after compaction counts too, so a page whose slots were freed by Remove
                    // is reused rather than skipped.
                    if(directory.ContiguousFreeBytes >= encoded.Length
                        || directory.FreeBytesAfterCompaction >= encoded.Length)
                    {
                        _mutator.Mutate(page, WalRecordType.LsmFlushCommit, writer, encoded);
                        return;
                    }

                    // The next link is read while the page is still fixed; the page is released
                    // before Append, which fixes it again to link the new page.
                    next = page.Header.NextPage;
                }

                // With only a full root, Append returns a fresh page, and the next pass of the
                // loop inserts into it.
                current = next.IsNone ? Append(writer, current) : next;
            }
        }
    }

    /// <summary>Removes the run with the given sequence number, logging <see cref="WalRecordType.LsmCompact"/>.</summary>
    public void Remove(Xid writer, long sequence)
    {
        // The removal record carries just the sequence; the redo handler finds the matching slot
        // by it. An unknown sequence walks the whole chain and logs nothing.
        Span<byte> payload = stackalloc byte[sizeof(long)];
        BinaryPrimitives.WriteInt64LittleEndian(payload, sequence);

        using(_gate.EnterScope())
        {
            for(var current = Root; !current.IsNone;)
            {
                using(var page = Fix(current))
                {
                    // The page is scanned first, so the removal is logged only against the page
                    // that carries the run.
                    if(Holds(page.Bytes, sequence))
                    {
                        _mutator.Mutate(page, WalRecordType.LsmCompact, writer, payload);
                        return;
                    }

                    current = page.Header.NextPage;
                }
            }
        }
    }

    /// <summary>Every run the manifest records, in sequence order.</summary>
    public IReadOnlyList<LsmRunDescriptor> Read()
    {
        var found = new List<LsmRunDescriptor>();
        using(_gate.EnterScope())
        {
            for(var current = Root; !current.IsNone;)
            {
                using var page = Fix(current);
                var directory = new SlottedPage(page.Bytes);
                for(var slot = 0; slot < directory.Header.SlotCount; slot++)
                    if(directory.TryRead(slot, out var record))
                        found.Add(LsmRunDescriptor.Read(record));

                current = page.Header.NextPage;
            }
        }

        // Chain order is not sequence order, since a record lands on whichever page first has
        // room, including an earlier page emptied by removals.
        return [.. found.OrderBy(descriptor => descriptor.Sequence)];
    }

    /// <summary>How many manifest pages the chain currently comprises.</summary>
    public int PageCount
    {
        get
        {
            // The count comes from walking the whole chain on each call, under the same lock as
            // the mutations.
            var count = 0;
            using(_gate.EnterScope())
            {
                for(var current = Root; !current.IsNone;)
                {
                    using var page = Fix(current);
                    ++count;
                    current = page.Header.NextPage;
                }
            }

            return count;
        }
    }

    private static bool Holds(Span<byte> page, long sequence)
    {
        var slotted = new SlottedPage(page);
        for(var slot = 0; slot < slotted.Header.SlotCount; slot++)
            if(slotted.TryRead(slot, out var record) && LsmRunDescriptor.SequenceOf(record) == sequence)
                return true;

        return false;
    }

    private PageId Append(Xid writer, PageId previous)
    {
        // The fresh page gets its PageInit record before the link to it is logged, so in log order
        // the chain never points at an uninitialised page.
        var fresh = _allocator.Allocate();
        InitialisePage(writer, fresh);

        using(var page = Fix(previous))
        {
            // The link reuses the HeapLink record type, with an 8-byte payload naming the previous
            // and the fresh page.
            Span<byte> linked = stackalloc byte[8];
            HeapLinkPayload.Write(linked, previous, fresh);
            _mutator.Mutate(page, WalRecordType.HeapLink, writer, linked);
        }

        return fresh;
    }

    private void InitialisePage(Xid writer, PageId pageId)
    {
        using(var page = _pool.Fix(pageId, PageLatchMode.Write))
        {
            Span<byte> payload = stackalloc byte[9];
            PageInitPayload.Write(payload, pageId, ObjectId.None, PageType.LsmManifest);
            _mutator.Mutate(page, WalRecordType.PageInit, writer, payload);
        }
    }

    private PageRef Fix(PageId pageId)
    {
        // Every fix takes a write latch, including those made by Read and PageCount.
        var page = _pool.Fix(pageId, PageLatchMode.Write);
        var header = new PageHeader(page.Bytes);
        if(header.PageType != PageType.LsmManifest)
        {
            var bad = new PageHeader(page.Bytes).PageType;
            // The page is released before throwing, so a wrong root does not leave its latch held.
            page.Dispose();
            throw new InvalidOperationException($"page {pageId.Value} holds {bad} rather than a manifest; the manifest root is wrong");
        }

        return page;
    }
}
