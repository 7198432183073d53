namespace AlnoVio.Execution.Optimization;

/// <summary>
/// A point-in-time picture of a table for the cost-based optimizer: how many
/// rows and how many pages, plus per-path distinct / presence / common-value /
/// range estimates.
/// </summary>
/// <remarks>
/// <para>
/// <see cref="EstimatedRows"/> and <see cref="Pages"/> come from walking the
/// heap's page chain: every page is counted, and the row count is extrapolated
/// from the slot counts of the sampled pages.
/// </para>
/// <para>
/// <see cref="DistinctOf"/>, <see cref="PresenceOf"/>, <see cref="MostCommonOf"/>,
/// and <see cref="BoundsOf"/> are <b>analysis estimates</b> derived from
/// <see cref="Sample"/>: a bounded scan of the live heap chain that
/// deserialises each record's <i>typed</i> layout and counts distinct values
/// per path. They are NOT continuously maintained — DML doesn't update
/// them; re-sample if the data has shifted materially.
/// </para>
/// <para>
/// The default sample limit decodes up to the first 16 pages of the chain;
/// big enough for the most-common-value list to be meaningful, small enough
/// that analysis stays cheap.
/// </para>
/// </remarks>
/// <param name="EstimatedRows">The row estimate extrapolated from the slot counts of the sampled pages.</param>
/// <param name="Pages">How many pages the chain walk visited when this snapshot was taken.</param>
/// <param name="SampledPages">How many of those pages the analysis actually decoded (≤ <paramref name="Pages"/>).</param>
/// <param name="SampledRows">Live rows decoded across the sampled pages. The denominator for <see cref="PresenceOf"/> and the base for the distinct-value extrapolation.</param>
/// <param name="PresentByPath">Per-path count of sampled records where the path was bound and non-null. <c>null</c> ⇒ unknown.</param>
/// <param name="CommonByPath">Per-path most-common values, each as a fraction of the sampled rows. <c>null</c> ⇒ unknown.</param>
/// <param name="BoundsByPath">Per-path minimum and maximum non-null values as observed in the sample. <c>null</c> ⇒ unknown.</param>
/// <param name="DistinctByPath">Per-path estimated distinct count over the live heap. When a path's distinct count in the sample reached the tracking cap, the observed count was a lower bound, so the estimate is scaled up to the table's row count. A <c>null</c> argument is stored as an empty map.</param>
public sealed record TableStatistics(
    long EstimatedRows,
    int Pages,
    int SampledPages,
    long SampledRows = 0,
    IReadOnlyDictionary<AlnoVio.Primitives.PathId, long>? DistinctByPath = null,
    IReadOnlyDictionary<AlnoVio.Primitives.PathId, long>? PresentByPath = null,
    IReadOnlyDictionary<AlnoVio.Primitives.PathId, IReadOnlyDictionary<AlnoVio.Values.ElvitiaValue, double>>? CommonByPath = null,
    IReadOnlyDictionary<AlnoVio.Primitives.PathId, (AlnoVio.Values.ElvitiaValue Min, AlnoVio.Values.ElvitiaValue Max)>? BoundsByPath = null)
{
    /// <summary>
    /// Shared empty maps let lookups treat a null map as "no entry" without allocating.
    /// </summary>
    private static readonly IReadOnlyDictionary<AlnoVio.Primitives.PathId, long> EmptyCounts =
        new Dictionary<AlnoVio.Primitives.PathId, long>();

    private static readonly IReadOnlyDictionary<AlnoVio.Primitives.PathId, (AlnoVio.Values.ElvitiaValue Min, AlnoVio.Values.ElvitiaValue Max)> EmptyBounds =
        new Dictionary<AlnoVio.Primitives.PathId, (AlnoVio.Values.ElvitiaValue Min, AlnoVio.Values.ElvitiaValue Max)>();

    private static readonly IReadOnlyDictionary<AlnoVio.Primitives.PathId, IReadOnlyDictionary<AlnoVio.Values.ElvitiaValue, double>> EmptyCommon =
        new Dictionary<AlnoVio.Primitives.PathId, IReadOnlyDictionary<AlnoVio.Values.ElvitiaValue, double>>();

    /// <summary>Statistics for a table that has not been (or could not be) sampled.</summary>
    public static TableStatistics Unknown { get; } = new TableStatistics(0, 0, 0);

    /// <summary>Per-path estimated distinct count; never <c>null</c>.</summary>
    public IReadOnlyDictionary<AlnoVio.Primitives.PathId, long> DistinctByPath { get; init; } =
        DistinctByPath ?? new Dictionary<AlnoVio.Primitives.PathId, long>();

    /// <summary>Most common values tracked per path during analysis.</summary>
    public const int MaxCommonValues = 8;

    /// <summary>
    /// Distinct values tracked per path during analysis. High-cardinality paths
    /// stop being fully tracked at this bound so the sample's memory footprint
    /// stays flat regardless of the data.
    /// </summary>
    public const int MaxTrackedValues = 1024;

    /// <summary>
    /// Default page budget for an analyzed sample. A compromise between
    /// analysis cost and estimate quality.
    /// </summary>
    public const int DefaultSampleLimit = 16;

    /// <summary>
    /// The distinct count for <paramref name="path"/>, or <c>null</c> when the
    /// path has no estimate.
    /// </summary>
    public long? DistinctOf(AlnoVio.Primitives.PathId path) =>
        DistinctByPath.TryGetValue(path, out var n) ? n : null;

    /// <summary>
    /// The fraction of live records where <paramref name="path"/> was bound
    /// and non-null, or <c>null</c> when the path wasn't observed during
    /// analysis (or the analysis didn't track presence).
    /// </summary>
    public double? PresenceOf(AlnoVio.Primitives.PathId path)
    {
        // A missing path returns null rather than 0, so "never observed" stays distinct from
        // "observed absent". A zero row count also returns null instead of dividing by zero.
        if (SampledRows <= 0 || !(PresentByPath ?? EmptyCounts).TryGetValue(path, out var count))
            return null;
        // For example, 120 present records out of 400 sampled rows gives 0.3.
        return count / (double)SampledRows;
    }

    /// <summary>
    /// The most common values for <paramref name="path"/>, each as a fraction
    /// of the sampled rows. <c>null</c> when the path wasn't observed.
    /// </summary>
    public IReadOnlyDictionary<AlnoVio.Values.ElvitiaValue, double>? MostCommonOf(AlnoVio.Primitives.PathId path) =>
        (CommonByPath ?? EmptyCommon).TryGetValue(path, out var map) ? map : null;

    /// <summary>
    /// The minimum and maximum non-null value observed for
    /// <paramref name="path"/>, or <c>null</c> when the path wasn't observed.
    /// </summary>
    public (AlnoVio.Values.ElvitiaValue Min, AlnoVio.Values.ElvitiaValue Max)? BoundsOf(AlnoVio.Primitives.PathId path) =>
        (BoundsByPath ?? EmptyBounds).TryGetValue(path, out var range) ? range : null;

    /// <summary>
    /// Walks the live heap chain and analyzes up to <paramref name="sampleLimit"/>
    /// of its pages, deserialising each record's <i>typed</i> layout to collect
    /// distinct / present / most-common / min-max estimates per path.
    /// Records shorter than a record header, and records whose payload has
    /// overflowed, are skipped.
    /// </summary>
    public static TableStatistics Sample(AlnoVio.Heap.HeapFile heap, int sampleLimit = DefaultSampleLimit)
    {
        ArgumentNullException.ThrowIfNull(heap);
        // A zero limit would decode no pages and always yield Unknown.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sampleLimit);
        var pool = heap.Pool;
        var pages = 0;
        var sampled = 0;
        long slotsScanned = 0;
        long sampledRows = 0;
        var values = new Dictionary<AlnoVio.Primitives.PathId, Dictionary<AlnoVio.Values.ElvitiaValue, long>>();
        var present = new Dictionary<AlnoVio.Primitives.PathId, long>();
        var bounds = new Dictionary<AlnoVio.Primitives.PathId, (AlnoVio.Values.ElvitiaValue Min, AlnoVio.Values.ElvitiaValue Max)>();
        var pageId = heap.FirstPage;
        while (!pageId.IsNone)
        {
            // Every page in the chain is visited and counted, including pages past the sample
            // limit. Only the decoding is bounded, not the walk itself.
            pages++;
            using var page = pool.Fix(pageId, AlnoVio.Buffers.PageLatchMode.Read);
            var sp = new AlnoVio.Paging.SlottedPage(page.Bytes);
            if (sampled < sampleLimit)
            {
                // The row count extrapolates from slots on sampled pages only. Pages past the
                // limit add to the page count but not to the slots.
                slotsScanned += sp.SlotCount;
                sampled++;
                for (var slot = 0; slot < sp.SlotCount; slot++)
                {
                    // Slots that cannot be read, or records under 16 bytes, are not rows for any
                    // statistic.
                    if (!sp.TryRead(slot, out var record) || record.Length < 16)
                        continue;
                    // Overflowed records are skipped, so they are not counted in the sampled rows
                    // that presence and common-value fractions divide by.
                    if (AlnoVio.Records.RecordAccessor.IsPayloadOverflowed(record))
                        continue;
                    sampledRows++;
                    Collect(record, heap.Schema, values, present, bounds);
                }
            }

            // The next page id must be read here, while the page is still fixed. The using
            // declaration releases the page at the end of each iteration.
            pageId = sp.Header.NextPage;
        }

        // An empty chain returns Unknown, which avoids dividing by a zero page count.
        if (pages == 0 || sampled == 0)
            return Unknown;
        // Average slots per sampled page times total pages. For example, 16 sampled pages holding
        // 800 slots in a 100-page chain give 800 / 16 * 100 = 5000. Every slot counts here,
        // including unreadable, short and overflowed ones, so this estimates slots rather than
        // decoded rows.
        var estimated = (long)Math.Round(slotsScanned / (double)sampled * pages);
        return new TableStatistics(
            estimated, pages, sampled, sampledRows,
            Extrapolate(values, sampledRows, estimated),
            present, MostCommon(values, sampledRows), bounds);
    }

    /// <summary>
    /// Walks every bound path on the record and updates the per-path counters.
    /// Distinct counts cap at <see cref="MaxTrackedValues"/>; the cap is a
    /// memory bound, not a semantic statement — <see cref="Extrapolate"/> turns
    /// a capped dictionary into an estimate of its population.
    /// </summary>
    private static void Collect(
        ReadOnlySpan<byte> record,
        AlnoVio.Records.RecordSchema schema,
        Dictionary<AlnoVio.Primitives.PathId, Dictionary<AlnoVio.Values.ElvitiaValue, long>> values,
        Dictionary<AlnoVio.Primitives.PathId, long> present,
        Dictionary<AlnoVio.Primitives.PathId, (AlnoVio.Values.ElvitiaValue Min, AlnoVio.Values.ElvitiaValue Max)> bounds)
    {
        AlnoVio.Values.ElvitiaValue value = default;
        foreach (var pathId in AlnoVio.Records.RecordAccessor.GetBoundPaths(record, schema))
        {
            // Unbound and null-like values are left out of presence, bounds and value counts
            // alike.
            if (!AlnoVio.Records.RecordAccessor.TryGetValue(record, schema, pathId, out value) || value.IsNullLike)
                continue;
            present[pathId] = present.GetValueOrDefault(pathId) + 1;
            // On a tie the existing bound is kept, so the stored Min and Max are the first values
            // seen that compare lowest and highest.
            bounds[pathId] = bounds.TryGetValue(pathId, out var range)
                ? (value.CompareTo(range.Min) < 0 ? value : range.Min, value.CompareTo(range.Max) > 0 ? value : range.Max)
                : (value, value);
            if (!values.TryGetValue(pathId, out var counts))
                values[pathId] = counts = new Dictionary<AlnoVio.Values.ElvitiaValue, long>();
            // Once the cap is reached, values not yet seen are dropped, but values already tracked
            // keep counting. A frequent value first met after the cap filled is never counted, for
            // distinct counts or most-common lists.
            if (counts.Count < MaxTrackedValues || counts.ContainsKey(value))
                counts[value] = counts.GetValueOrDefault(value) + 1;
        }
    }

    /// <summary>
    /// Converts the per-path value counts into most-common maps, each entry
    /// expressed as a fraction of the sampled rows.
    /// </summary>
    private static Dictionary<AlnoVio.Primitives.PathId, IReadOnlyDictionary<AlnoVio.Values.ElvitiaValue, double>> MostCommon(
        Dictionary<AlnoVio.Primitives.PathId, Dictionary<AlnoVio.Values.ElvitiaValue, long>> values,
        long sampledRows)
    {
        var common = new Dictionary<AlnoVio.Primitives.PathId, IReadOnlyDictionary<AlnoVio.Values.ElvitiaValue, double>>(values.Count);
        // With no sampled rows there is no denominator, so no path gets a most-common map.
        if (sampledRows <= 0)
            return common;
        foreach (var (path, counts) in values)
        {
            // Fractions are taken over all sampled rows, not over the rows where the path is
            // present. For a sparse path, the fractions therefore add up to at most its presence.
            common[path] = counts
                .OrderByDescending(entry => entry.Value)
                .Take(MaxCommonValues)
                .ToDictionary(entry => entry.Key, entry => entry.Value / (double)sampledRows);
        }
        return common;
    }

    /// <summary>
    /// Turns the per-path value counts into distinct-count estimates. A path's
    /// dictionary is capped at <see cref="MaxTrackedValues"/> while scanned, so
    /// its size is NOT the distinct count for a high-cardinality path. A path
    /// that filled the cap, or kept every sampled value distinct, is scaled up
    /// to the estimated row count (never below its observed count). Otherwise
    /// the dictionary size is the sample's distinct count.
    /// </summary>
    private static Dictionary<AlnoVio.Primitives.PathId, long> Extrapolate(
        Dictionary<AlnoVio.Primitives.PathId, Dictionary<AlnoVio.Values.ElvitiaValue, long>> values,
        long sampledRows,
        long estimatedRows)
    {
        var distinct = new Dictionary<AlnoVio.Primitives.PathId, long>(values.Count);
        foreach (var (path, counts) in values)
        {
            // A path counts as capped when it filled the tracking cap, or when every sampled row
            // gave it a distinct value. For example, 500 sampled rows with 500 distinct values
            // suggests a unique column, so the estimate is scaled to the full row count.
            var capped = counts.Count >= MaxTrackedValues
                || (sampledRows > 0 && counts.Count >= sampledRows);
            // Math.Max keeps the estimate from falling below what the sample already saw, even
            // when the row estimate is smaller.
            distinct[path] = capped ? Math.Max(counts.Count, estimatedRows) : counts.Count;
        }
        return distinct;
    }
}
