/*
 * Tracks, under one lock, how much free space each page has, so a caller can get back a page that
 * is sure to fit a given number of bytes. Each page is put in one of 64 size classes by its share
 * of the page size. Record files or moves a page, Forget drops it, and TryTake removes and returns
 * a page from the lowest class that fits, so a taken page stays out of the map until it is
 * recorded again.
 */
using AlnoVio.Primitives;

namespace AlnoVio.Heap;

/// <summary>
/// An in-memory map of reusable space in pages.
/// Pages are classified into size buckets so the inserter can find one quickly.
/// </summary>
public sealed class FreeSpaceMap
{
    public const int Classes = 64;

    private readonly Lock _gate = new();
    private readonly int _pageSize;
    /// <summary>
    /// Each list holds the pages of one class, and a page sits in at most one list: the one
    /// _classOf names for it.
    /// </summary>
    private readonly List<PageId>[] _buckets = new List<PageId>[Classes];
    private readonly Dictionary<uint, int> _classOf = new();

    public FreeSpaceMap(int pageSize)
    {
        // With at least 64 bytes per page, each class spans at least one byte.
        ArgumentOutOfRangeException.ThrowIfLessThan(pageSize, Classes);
        _pageSize = pageSize;
        for (var i = 0; i < Classes; i++)
        {
            _buckets[i] = [];
        }
    }

    public int Count
    {
        get { using (_gate.EnterScope()) { return _classOf.Count; } }
    }

    /// <summary>Records or updates a page's free bytes.</summary>
    public void Record(PageId page, int freeBytes)
    {
        using (_gate.EnterScope())
        {
            RecordUnlocked(page, freeBytes);
        }
    }

    public void Forget(PageId page)
    {
        using (_gate.EnterScope())
        {
            if (_classOf.Remove(page.Value, out var current))
            {
                _buckets[current].Remove(page);
            }
        }
    }

    private void RecordUnlocked(PageId page, int freeBytes)
    {
        var cls = ClassFor(freeBytes);
        if (_classOf.TryGetValue(page.Value, out var existing))
        {
            // Returning here keeps a page from being added to its bucket a second time.
            if (existing == cls)
            {
                return;
            }

            _buckets[existing].Remove(page);
        }

        _classOf[page.Value] = cls;
        _buckets[cls].Add(page);
    }

    /// <summary>Takes a page from any bucket that guarantees the requested bytes fit.</summary>
    public bool TryTake(int bytes, out PageId page)
    {
        using (_gate.EnterScope())
        {
            return TryTakeUnlocked(bytes, out page);
        }
    }

    private bool TryTakeUnlocked(int bytes, out PageId page)
    {
        var required = RequiredClass(bytes);
        // A request close to a full page yields 64, and no class can promise that much.
        if (required >= Classes)
        {
            page = PageId.None;
            return false;
        }

        for (var cls = required; cls < Classes; cls++)
        {
            var bucket = _buckets[cls];
            if (bucket.Count > 0)
            {
                // Popping the last entry costs O(1); Remove elsewhere scans the list.
                page = bucket[^1];
                bucket.RemoveAt(bucket.Count - 1);
                _classOf.Remove(page.Value);
                return true;
            }
        }

        page = PageId.None;
        return false;
    }

    public void Clear()
    {
        using (_gate.EnterScope())
        {
            _classOf.Clear();
            foreach (var bucket in _buckets)
            {
                bucket.Clear();
            }
        }
    }

    private int ClassFor(int freeBytes)
    {
        if (freeBytes <= 0)
        {
            return 0;
        }

        // The long cast keeps the product from overflowing. For a page size of 8192, 1000 bytes
        // gives 64000 / 8192 = 7, which covers 896 to 1023 bytes; a fully free page gives 64 and
        // is clamped to 63.
        var scaled = freeBytes * (long)Classes / _pageSize;
        return (int)Math.Clamp(scaled, 0, Classes - 1);
    }

    private int RequiredClass(int bytes)
    {
        if (bytes <= 0)
        {
            return 0;
        }

        // The +1 skips the class the size falls in, whose pages may hold less. For a page size of
        // 8192, 1000 bytes needs class 8, whose pages hold at least 1024 bytes.
        var scaled = bytes * (long)Classes / _pageSize + 1;
        return (int)scaled;
    }
}
