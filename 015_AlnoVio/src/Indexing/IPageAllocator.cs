using AlnoVio.Primitives;

namespace AlnoVio.Indexing;

/// <summary>The btree's view of page space: where NEW pages come from.</summary>
/// <remarks>
/// Trees are stores, not readers: every put, remove and insert allocates (copy-on-write
/// rewrites the whole root path, plus splits). Before this seam the Btree carried its own
/// next-page counter and simply grew the file past every committed root -- a deep UPDATE
/// churn grew the file without bound because freed pages were never reused. The allocator
/// is the engine's Comlink free list; trees borrow it (the engine owns its lifetime).
/// </remarks>
public interface IPageAllocator
{
    /// <summary>The next page a tree may write -- a freed page when one exists, else new space.</summary>
    PageId Allocate();

    /// <summary>
    /// A run of <paramref name="count"/> pages for an OVERFLOW chain -- LOGICALLY
    /// consecutive (page arithmetic across the run; partition archives interleave
    /// ASTORE/HISTORY runs, so contiguity must come from the chain's own math, never the
    /// id space): the first tries the shared FreeRun index (itself consecutive or
    /// nothing), else the run is fresh space. The default exists for allocators that
    /// only ever grow (the Comlink's emergency file, test allocators) -- they are
    /// contiguous by construction.
    /// </summary>
    PageId[] AllocateRun(int count)
    {
        // A negative count throws from the array allocation. Zero returns an empty run without
        // calling Allocate.
        var ids = new PageId[count];
        for (var i = 0; i < count; i++)
            ids[i] = Allocate();
        return ids;
    }

    /// <summary>Returns a page to the pool for reuse -- only ever called for pages no committed root reaches.</summary>
    void Free(PageId page) { }

    /// <summary>
    /// Takes <paramref name="page"/> out of any pool (free list and FreeRun index) for
    /// external STEWARDSHIP -- a promoted type tree's page the promoter must keep intact
    /// while snapshots may read it (engine_families.tex, commit-anchored release).
    /// </summary>
    void EnsureCovered(PageId page) { }
}
