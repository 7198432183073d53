using AlnoVio.Indexing;
using AlnoVio.Paging;
using AlnoVio.Primitives;
using AlnoVio.Storage;

namespace AlnoVio.Recovery;

/// <summary>One checksum failure or a page whose own header contradicts itself.</summary>
public readonly record struct IntegrityViolation(PageId PageId, string Description);

/// <summary>The outcome of an offline scan of a database file.</summary>
/// <param name="PagesChecked">Pages that were not all zeros and were therefore checked.</param>
/// <param name="Violations">What did not check out.</param>
/// <param name="LeakedPages">Pages an allocation map marked <i>in use</i> that were still all zeros.</param>
/// <remarks>
/// <para>
/// A page whose bytes are all zero is neither checked nor counted.
/// </para>
/// <para>
/// <see cref="LeakedPages"/> is the space a crash can cost: pages taken by a write that never
/// completed stay marked and stay empty.
/// </para>
/// </remarks>
public readonly record struct IntegrityReport(
    long PagesChecked,
    IReadOnlyList<IntegrityViolation> Violations,
    long LeakedPages = 0)
{
    /// <summary>Whether the scan found no violations; leaked pages do not count against it.</summary>
    public bool IsClean => Violations.Count == 0;

    /// <inheritdoc/>
    public override string ToString()
    {
        // Leaked pages show up in the text even when the scan is clean, because they do not make
        // it unclean.
        var leaked = LeakedPages == 0 ? string.Empty : $", {LeakedPages} leaked page(s)";
        return IsClean
            ? $"clean: {PagesChecked} page(s) checked{leaked}"
            : $"{Violations.Count} violation(s) across {PagesChecked} page(s){leaked}: " +
              string.Join("; ", Violations.Take(5).Select(v => $"page {v.PageId.Value}: {v.Description}"));
    }
}

/// <summary>
/// Scans a database file page by page, reporting every checksum mismatch, page-id mismatch and
/// page layout fault rather than stopping at the first.
/// </summary>
public sealed class IntegrityChecker
{
    private readonly IStorageDevice _device;
    private int _pageSize;

    /// <summary>Initializes a checker for a file of a known page size.</summary>
    public IntegrityChecker(IStorageDevice device, int pageSize) =>
        (_device, _pageSize) = (device ?? throw new ArgumentNullException(nameof(device)), pageSize);

    /// <summary>Scans every page and reports what did not check out.</summary>
    public async ValueTask<IntegrityReport> CheckAsync(CancellationToken cancellationToken = default)
    {
        var violations = new List<IntegrityViolation>();
        var length = await _device.GetLengthAsync(cancellationToken).ConfigureAwait(false);
        // Integer division drops a trailing partial page. For example, 10,000 bytes at a
        // 4,096-byte page size gives 2 pages.
        var pageCount = length / _pageSize;
        var buffer = new byte[_pageSize];
        long checkedPages = 0;

        // Allocation maps and all-zero pages are collected during the scan, because leak detection
        // needs both before it can count.
        var bands = new List<(PageId BasePage, byte[] Bitmap)>();
        var untouched = new HashSet<uint>();

        // Page 0 is not scanned. The loop covers pages 1 to pageCount - 1.
        for (long index = 1; index < pageCount; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            await _device.ReadExactAsync(index * _pageSize, buffer, cancellationToken).ConfigureAwait(false);

            var pageId = new PageId((uint)index);
            var header = new PageHeader(buffer);

            // The page-type test is a cheap filter, so the full byte scan runs only on pages that
            // might be blank.
            if (header.PageType == default(PageType) && IsAllZero(buffer))
            {
                // Blank pages are not counted as checked. They are kept only so leak counting can
                // match them against the allocation maps.
                untouched.Add(pageId.Value);
                continue;
            }

            checkedPages++;

            if (header.PageType == PageType.AllocationMap)
            {
                // buffer[..] copies the array, which is needed because the next iteration
                // overwrites the buffer.
                bands.Add((pageId, buffer[..]));
            }

            // Maps are collected before header validation, so a map that fails validation still
            // takes part in leak counting.
            if (!header.Validate(pageId, out var reason))
            {
                violations.Add(new IntegrityViolation(pageId, reason));
                // A page with a bad header skips structural checks, so each page yields at most
                // one violation.
                continue;
            }

            var structural = header.PageType switch
            {
                PageType.Heap => Validate(new SlottedPage(buffer)),
                PageType.BTreeInner or PageType.BTreeLeaf => Validate(new BTreeNode(buffer)),
                PageType.LsmRun => ValidateRun(buffer.AsSpan(64)),
                _ => null,
            };

            if (structural is not null)
            {
                violations.Add(new IntegrityViolation(pageId, structural));
            }
        }

        return new IntegrityReport(checkedPages, violations, Leaked(bands, untouched, pageCount));
    }

    private long Leaked(List<(PageId BasePage, byte[] Bitmap)> bands, HashSet<uint> untouched, long pageCount)
    {
        // With no maps or no blank pages there is nothing to match, so the bitmap walk is skipped.
        if (bands.Count == 0 || untouched.Count == 0)
        {
            return 0;
        }

        var perBand = AllocationMapPage.PagesPerBand(_pageSize);
        long leaked = 0;

        foreach (var (basePage, bitmap) in bands)
        {
            for (var i = 0; i < perBand; i++)
            {
                var page = basePage.Value + (uint)i;
                // Bits describing pages past the end of the file are ignored.
                if (page >= pageCount)
                {
                    break; // Past the end of the file.
                }

                // Bit i of the bitmap describes page (basePage + i) within this band.
                if (untouched.Contains(page) && AllocationMapPage.Get(bitmap, i))
                {
                    leaked++;
                }
            }
        }

        return leaked;
    }

    private static string? Validate(SlottedPage page) => page.Validate(out var reason) ? null : reason;

    private static string? Validate(BTreeNode node) => node.Validate(out var reason) ? null : reason;

    private static string? ValidateRun(ReadOnlySpan<byte> block) =>
        LsmBlock.Validate(block, out var reason) ? null : reason;

    private static bool IsAllZero(ReadOnlySpan<byte> page)
    {
        foreach (var b in page)
        {
            if (b != 0)
            {
                return false;
            }
        }

        return true;
    }
}
