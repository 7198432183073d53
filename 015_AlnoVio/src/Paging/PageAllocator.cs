using AlnoVio.Buffers;
using AlnoVio.Primitives;
using AlnoVio.Recovery;
using AlnoVio.Wal;

namespace AlnoVio.Paging;

public sealed partial class PageAllocator
{
    /// <summary>
    /// Hands out one page: the first clear bit from the search band on, initialising and growing
    /// into a new band when every searched one is full. The claim is a logged
    /// <see cref="WalRecordType.ExtentAlloc"/> on the band's map page.
    /// </summary>
    public PageId Allocate()
    {
        var perBand = AllocationMapPage.PagesPerBand(_pageSize);
        Span<byte> payload = stackalloc byte[ExtentChangePayload.Size];

        using (_gate.EnterScope())
        {
            for (var band = _searchBand; ; band++)
            {
                var map = new PageId(_basePage.Value + (uint)(band * perBand));
                // As in AllocateRun, the device covers the map page before it is latched.
                EnsureDeviceCovers(map);
                using var mapPin = _pool.Fix(map, PageLatchMode.Write);
                InitialiseMapIfNeeded(mapPin, map);

                // Slot 0 is the map page's own.
                var index = AllocationMapPage.FindFree(mapPin.Bytes, from: 1, limit: perBand);
                if (index < 0)
                {
                    // A full band is not searched again until a free in it pulls the start back.
                    _searchBand = band + 1;
                    continue;
                }

                var page = new PageId(map.Value + (uint)index);
                EnsureDeviceCovers(page);
                ExtentChangePayload.Write(payload, index);
                _mutator.Mutate(mapPin, WalRecordType.ExtentAlloc, _writer, payload);
                AllocatedCount++;
                return page;
            }
        }
    }
}
