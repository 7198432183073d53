using AlnoVio;
using AlnoVio.Paging;
using AlnoVio.Primitives;
using AlnoVio.Recovery;
using AlnoVio.Storage;
using AlnoVio.Transactions;
using AlnoVio.Wal;

namespace AlnoVio.Recovery;

/// <summary>
/// A consistent copy of a database taken while it is running, and the means to restore
/// one — doc 18 §3.2.
/// <para>
/// The copy is not transactionally consistent. It is a copy of the data pages and of
/// the commit log at one instant, and restoring it mounts it and runs the same recovery
/// a crash would: the data pages that were mid-write at that instant are torn, and redo
/// from the log rewrites them.
/// </para>
/// <para>
/// Point-in-time restore replays forward from the copy, so it reaches any instant from
/// the completion of the copy onward and none before it; rebuilding from an earlier
/// backup is the recourse for an earlier instant.
/// </para>
/// </summary>
public sealed class BackupManager
{
    /// <summary>The name of the data image within a backup's set of files.</summary>
    public const string DataImageName = "data";

    /// <summary>The name of the manifest within a backup's set of files.</summary>
    public const string ManifestName = "manifest";

    /// <summary>The name of the delta within an incremental backup's set of files.</summary>
    public const string DeltaName = "delta";

    private const int ManifestBytes = 96;

    private readonly int _pageSize;

    public BackupManager(int pageSize)
    {
        _pageSize = pageSize;
    }

    /// <summary>The page size this manager was constructed with.</summary>
    public int PageSize => _pageSize;

    /// <summary>
    /// Copies the database's data pages and every log segment they were caught under.
    /// The database keeps running throughout: the copy reads one page at a time, so a page
    /// being written at that instant may be torn, which recovery repairs from the log.
    /// </summary>
    public static async ValueTask<BackupSet> BackupAsync(
        IStorageDevice dataDevice,
        IStorageEnvironment walEnvironment,
        long segmentSize,
        Guid databaseId,
        int timelineId,
        int pageSizeInBytes,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(dataDevice);
        ArgumentNullException.ThrowIfNull(walEnvironment);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(segmentSize);

        // The data pages are copied before any log segment is listed. The log copied afterwards
        // then also holds the records of writes that landed while the pages were being read, and
        // redo uses them to repair a torn page.
        var dataImage = await CopyDataAsync(dataDevice, pageSizeInBytes, cancellationToken)
            .ConfigureAwait(false);

        var segments = new List<BackupSegment>();
        long first = long.MaxValue;
        long last = 0;
        foreach (long number in (await walEnvironment.ListAsync("wal-",
                     cancellationToken).ConfigureAwait(false))
            .Select(static entry => WalManager.NumberOf(entry.Name))
            .Where(static number => number.HasValue)
            .Select(static number => number!.Value)
            .OrderBy(static number => number))
        {
            IStorageDevice device = await walEnvironment.OpenAsync(WalManager.NameOf(number),
                StorageOpenMode.OpenExisting, cancellationToken).ConfigureAwait(false);
            long length = await device.GetLengthAsync(cancellationToken).ConfigureAwait(false);
            var image = new byte[length];
            await device.ReadExactAsync(0, image, cancellationToken).ConfigureAwait(false);
            segments.Add(new BackupSegment(number, image));

            (long segmentFirst, long segmentLast) = await ScanCommitRangeAsync(
                new ImageDevice(image, WalManager.NameOf(number)), number,
                databaseId, cancellationToken).ConfigureAwait(false);
            // A segment with no commit gives (0, 0). Its 0 is kept out of the minimum, so an empty
            // segment cannot pull the first commit time down to zero.
            if (segmentFirst > 0)
            {
                first = Math.Min(first, segmentFirst);
            }

            last = Math.Max(last, segmentLast);
        }

        // The data image has already been read by this point, but with no segment no backup is
        // returned.
        if (segments.Count == 0)
        {
            throw new InvalidOperationException(
                "a backup needs at least one log segment: without one there is nothing to " +
                "replay the data image forward from, and the copy is not consistent at any " +
                "instant");
        }

        // The consistency point is the latest commit time in the copied log. The page count drops
        // a trailing partial page, so 10,000 bytes at 4,096 a page give 2. The segment number
        // recorded is the lowest copied.
        var manifest = new BackupManifest(
            databaseId,
            timelineId,
            pageSizeInBytes,
            dataImage.Length / pageSizeInBytes,
            segments[0].Number,
            last,
            first == long.MaxValue ? 0 : first,
            last,
            DateTimeOffset.UtcNow.UtcTicks);
        return new BackupSet(manifest, dataImage, segments);
    }

    /// <summary>
    /// Reads a finished backup and reports what is wrong with it, so a verification is a
    /// check that it can be restored rather than a believed property.
    /// <para>A page whose checksum does not match is <i>reported</i> together with the
    /// others like it, because a copy taken while the database is running copies each page
    /// in turn and a page in the middle of being written at that moment is torn — it is
    /// expected, and recovery repairs it from the log. They are counted and their first
    /// named here so the number is known.</para>
    /// <para>A log segment that stops on a checksum mismatch is reported too, because the
    /// records past that point cannot be read.</para></summary>
    public static async ValueTask<IReadOnlyList<string>> VerifyAsync(
        BackupSet backup,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(backup);

        var faults = new List<string>();
        BackupManifest manifest = backup.Manifest;

        // A page size of zero or less ends the check early, because the page count below divides
        // by it.
        if (manifest.PageSize <= 0)
        {
            faults.Add($"the manifest names a page size of {manifest.PageSize}");
            return faults;
        }

        int pageCount = backup.DataImage.Length / manifest.PageSize;
        if (pageCount != manifest.PageCount)
        {
            faults.Add($"the manifest claims {manifest.PageCount} page(s) and the image holds {pageCount}");
        }

        int mismatched = 0;
        PageId? firstMismatch = null;
        // Page 0 is never checksum-checked here; only pages from 1 upward are.
        for (int index = 1; index < pageCount; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            Span<byte> page = backup.DataImage.AsSpan(index * manifest.PageSize, manifest.PageSize);
            var header = new PageHeader(page);
            // Free pages are skipped and are never counted as mismatched.
            if (header.PageType == PageType.Free)
            {
                continue;
            }

            // A mismatch is counted, not thrown. Only the first page number is kept, for the
            // message.
            if (!header.Validate(new PageId((uint)index), out _))
            {
                mismatched++;
                firstMismatch ??= new PageId((uint)index);
            }
        }

        if (mismatched > 0)
        {
            faults.Add(
                $"{mismatched} page(s) do not match their own checksum, the first at {firstMismatch!.Value.Value} — a page copied while it was being written is " +
                "expected and is repaired by the log during restore, so this is a fault only if the log does not cover them");
        }

        // Without a log there is nothing for redo to work from, so a torn page could never be
        // repaired.
        if (backup.Segments.Count == 0)
        {
            faults.Add("the backup carries no log segment, so its data image is consistent at no instant");
        }

        foreach (BackupSegment segment in backup.Segments)
        {
            var device = new ImageDevice(segment.Image, $"wal-{segment.Number:D10}.log");
            // Any failure opening or scanning the segment becomes a fault for that segment.
            // Cancellation is excluded from the filter and still propagates.
            try
            {
                WalReader reader = await WalReader.OpenAsync(device, segment.Number,
                    manifest.DatabaseId, cancellationToken).ConfigureAwait(false);
                WalScanResult scan = await reader.ScanAsync(reader.FirstRecordLsn,
                    static (in WalRecordView _) => true, cancellationToken).ConfigureAwait(false);
                if (scan.StopReason == WalScanStopReason.ChecksumMismatch)
                {
                    faults.Add(
                        $"segment {segment.Number} stops at {scan.EndOfLog.Value:X} with a checksum " +
                        "mismatch, so the records past that point are not readable");
                }
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                faults.Add($"segment {segment.Number} cannot be opened: {exception.Message}");
            }
        }

        return faults;
    }

    /// <summary>
    /// Reads a backup stored under <paramref name="prefix"/> in <paramref name="source"/>
    /// and reports what is wrong with it, the same checks as <see cref="VerifyAsync"/> but
    /// reading the data image one page at a time rather than holding it in memory.
    /// </summary>
    public static async ValueTask<IReadOnlyList<string>> VerifyFromAsync(
        IStorageEnvironment source,
        string prefix,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentException.ThrowIfNullOrEmpty(prefix);

        var faults = new List<string>();
        BackupManifest manifest;
        try
        {
            manifest = await ReadManifestAsync(source, cancellationToken, prefix).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // An unreadable manifest is the only fault reported, since every later check depends
            // on its values.
            return ["the manifest cannot be read: " + exception.Message];
        }

        // Returned before any division by the page size.
        if (manifest.PageSize <= 0)
        {
            return [$"the manifest names a page size of {manifest.PageSize}"];
        }

        await using IStorageDevice image = await source.OpenAsync(prefix + DataImageName,
            StorageOpenMode.OpenExisting, cancellationToken).ConfigureAwait(false);

        long length = await image.GetLengthAsync(cancellationToken).ConfigureAwait(false);
        long pages = length / manifest.PageSize;
        if (pages != manifest.PageCount)
        {
            faults.Add($"the manifest claims {manifest.PageCount} page(s) and the image holds {pages}");
        }

        int unreadable = 0;
        PageId? firstUnreadable = null;
        var page = new byte[manifest.PageSize];
        // Same range as VerifyAsync: page 0 is skipped and a trailing partial page is never read.
        for (long index = 1; index < pages; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            await image.ReadExactAsync(index * manifest.PageSize, page, cancellationToken)
                .ConfigureAwait(false);
            var header = new PageHeader(page);
            if (header.PageType == PageType.Free)
            {
                continue;
            }

            if (!header.Validate(new PageId((uint)index), out _))
            {
                unreadable++;
                firstUnreadable ??= new PageId((uint)index);
            }
        }

        if (unreadable > 0)
        {
            faults.Add(
                $"{unreadable} page(s) do not match their own checksum, the first at {firstUnreadable!.Value.Value} — a page copied while it was being written is " +
                "expected and is repaired by the log during restore, so this is a fault only if the log does not cover them");
        }

        IReadOnlyList<StorageEntry> entries =
            await source.ListAsync(prefix + "wal-", cancellationToken).ConfigureAwait(false);
        // Only names under the prefix that begin with the log name are looked at here.
        if (entries.Count == 0)
        {
            faults.Add("the backup carries no log segment, so its data image is consistent at no instant");
        }

        foreach (StorageEntry entry in entries)
        {
            await using IStorageDevice device = await source.OpenAsync(entry.Name,
                StorageOpenMode.OpenExisting, cancellationToken).ConfigureAwait(false);

            // The prefix is cut off before parsing, so the segment number comes from the plain log
            // name. A name that does not parse is reported and its contents are not scanned.
            long? segmentNumber = WalManager.SegmentNumberOf(entry.Name[prefix.Length..]);
            if (!segmentNumber.HasValue)
            {
                faults.Add("'" + entry.Name + "' is not a log segment this archive should hold");
                continue;
            }

            long number = segmentNumber.Value;
            // Same rule as VerifyAsync: failures become faults, and cancellation is rethrown.
            try
            {
                WalReader reader = await WalReader.OpenAsync(device, number,
                    manifest.DatabaseId, cancellationToken).ConfigureAwait(false);
                WalScanResult scan = await reader.ScanAsync(reader.FirstRecordLsn,
                    static (in WalRecordView _) => true, cancellationToken).ConfigureAwait(false);
                if (scan.StopReason == WalScanStopReason.ChecksumMismatch)
                {
                    faults.Add(
                        $"segment {number} stops at {scan.EndOfLog.Value:X} with a checksum " +
                        "mismatch, so the records past that point are not readable");
                }
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                faults.Add($"segment {number} cannot be opened: {exception.Message}");
            }
        }

        return faults;
    }

    /// <summary>
    /// Copies the data image and every log segment from <paramref name="walEnvironment"/>
    /// under <paramref name="destination"/> with <paramref name="prefix"/> in front of each
    /// name, and writes the manifest beside them. A database's write-ahead log lives in one
    /// environment and its data image in another, and booting on the copy reads both by
    /// their own names (doc 04 §2.2, §2.4).
    /// </summary>
    public static async ValueTask<BackupManifest> BackupToAsync(
        IStorageDevice dataDevice,
        IStorageEnvironment walEnvironment,
        IStorageEnvironment destination,
        long segmentSize,
        Guid databaseId,
        int timelineId,
        int pageSizeInBytes,
        CancellationToken cancellationToken = default,
        string prefix = "",
        long takenAtTicks = 0)
    {
        ArgumentNullException.ThrowIfNull(dataDevice);
        ArgumentNullException.ThrowIfNull(walEnvironment);
        ArgumentNullException.ThrowIfNull(destination);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(segmentSize);

        // Data first, then log, for the same reason as in BackupAsync: the log has to reach past
        // every write that could have torn a copied page.
        long pageCount = await CopyDataToAsync(dataDevice, destination, prefix + DataImageName,
            pageSizeInBytes, cancellationToken).ConfigureAwait(false);

        IReadOnlyList<StorageEntry> entries =
            await walEnvironment.ListAsync("wal-", cancellationToken).ConfigureAwait(false);

        int copied = 0;
        long highest = 0;
        long first = long.MaxValue;
        long last = 0;
        foreach (long number in entries
                     .Select(static entry => WalManager.NumberOf(entry.Name))
                     .Where(static number => number.HasValue)
                     .Select(static number => number!.Value)
                     .OrderBy(static number => number))
        {
            IStorageDevice source = await walEnvironment.OpenAsync(WalManager.NameOf(number),
                StorageOpenMode.OpenExisting, cancellationToken).ConfigureAwait(false);
            await CopyDeviceAsync(source, destination, prefix + WalManager.NameOf(number),
                pageSizeInBytes, cancellationToken).ConfigureAwait(false);
            copied++;
            highest = Math.Max(highest, number);

            await using IStorageDevice copy = await destination.OpenAsync(prefix + WalManager.NameOf(number),
                StorageOpenMode.OpenExisting, cancellationToken).ConfigureAwait(false);
            (long segmentFirst, long segmentLast) = await ScanCommitRangeAsync(copy, number,
                databaseId, cancellationToken).ConfigureAwait(false);
            if (segmentFirst > 0)
            {
                first = Math.Min(first, segmentFirst);
            }

            last = Math.Max(last, segmentLast);
        }

        if (copied == 0)
        {
            throw new InvalidOperationException(
                "a backup needs at least one log segment: without one there is nothing to " +
                "replay the data image forward from, and the copy is not consistent at any " +
                "instant");
        }

        // This path records the highest segment number copied, not the lowest. If no commit was
        // found at all, FirstCommitTicks is 0.
        var manifest = new BackupManifest(
            databaseId,
            timelineId,
            pageSizeInBytes,
            pageCount,
            highest,
            last,
            first == long.MaxValue ? 0 : first,
            last,
            takenAtTicks == 0 ? DateTimeOffset.UtcNow.UtcTicks : takenAtTicks);
        await WriteManifestAsync(destination, prefix + ManifestName, manifest, cancellationToken)
            .ConfigureAwait(false);
        return manifest;
    }

    /// <summary>
    /// Copies only the pages the running database changed since
    /// <paramref name="pageLsns"/> was started, together with the log — an incremental
    /// backup, which restoring chains to the <paramref name="baseBackup"/> it was taken
    /// against (doc 18 §3.2, §7.2).
    /// <para>This gives a backup proportional to the work since the last one rather than
    /// to the size of the database. The correctness is the same argument on a shorter page
    /// list.</para>
    /// </summary>
    public static async ValueTask<BackupManifest> BackupChangesAsync(
        IStorageDevice dataDevice,
        IStorageEnvironment walEnvironment,
        IStorageEnvironment destination,
        PageLsnMap pageLsns,
        BackupManifest baseBackup,
        long segmentSize,
        Guid databaseId,
        int timelineId,
        int pageSizeInBytes,
        CancellationToken cancellationToken = default,
        string prefix = "",
        long takenAtTicks = 0)
    {
        ArgumentNullException.ThrowIfNull(dataDevice);
        ArgumentNullException.ThrowIfNull(walEnvironment);
        ArgumentNullException.ThrowIfNull(destination);
        ArgumentNullException.ThrowIfNull(pageLsns);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(segmentSize);

        // The map's own start is used as the cut-off, so the pages returned are all those changed
        // since the map began.
        Lsn since = pageLsns.StartedAt;
        IReadOnlyList<PageId> changed = pageLsns.ChangedSince(since);

        // The changed pages are written before the log is copied. The log then covers any page
        // caught mid-write in the delta.
        long written = await WriteDeltaAsync(dataDevice, destination, prefix + DeltaName,
            changed, pageSizeInBytes, cancellationToken).ConfigureAwait(false);

        (int copied, long first, long last, long highest) = await CopySegmentsAsync(
            walEnvironment, destination, prefix, databaseId, pageSizeInBytes, cancellationToken)
            .ConfigureAwait(false);

        if (copied == 0)
        {
            throw new InvalidOperationException(
                "a backup needs at least one log segment: without one there is nothing to " +
                "replay the changed pages forward from, and the copy is not consistent at any " +
                "instant");
        }

        // For an incremental backup the page count is the number of delta entries actually
        // written, not the size of the database. SinceLsn is held at 1 or more: a map started at
        // LSN 0 records 1.
        var manifest = new BackupManifest(
            databaseId,
            timelineId,
            pageSizeInBytes,
            written,
            highest,
            last,
            first,
            last,
            takenAtTicks == 0 ? DateTimeOffset.UtcNow.UtcTicks : takenAtTicks,
            baseBackup.TakenAtTicks,
            Math.Max(1u, since.Value));
        await WriteManifestAsync(destination, prefix + ManifestName, manifest, cancellationToken)
            .ConfigureAwait(false);
        return manifest;
    }

    /// <summary>
    /// Writes one entry per page in <paramref name="pages"/> — its number, then its current
    /// contents — and returns the number written.
    /// <para>A page taken mid-write is torn and the log repairs it: an incremental backup,
    /// like the first one, is a consistent copy rather than an exact image of any single
    /// instant (doc 18 §3.2).</para>
    /// </summary>
    private static async ValueTask<long> WriteDeltaAsync(
        IStorageDevice dataDevice,
        IStorageEnvironment destination,
        string name,
        IReadOnlyList<PageId> pages,
        int pageSizeInBytes,
        CancellationToken cancellationToken)
    {
        long dataLength = await dataDevice.GetLengthAsync(cancellationToken).ConfigureAwait(false);
        IStorageDevice target = await destination.OpenAsync(name,
            StorageOpenMode.OpenOrCreate, cancellationToken).ConfigureAwait(false);

        var entry = new byte[4 + pageSizeInBytes];
        long written = 0;
        // The target is first sized for every requested page and then cut back to the entries
        // written, so skipped pages leave no zero-filled tail.
        await target.SetLengthAsync(pages.Count * (long)entry.Length, cancellationToken)
            .ConfigureAwait(false);
        foreach (PageId page in pages)
        {
            long offset = page.Value * pageSizeInBytes;
            // A page that lies wholly or partly past the data device's current end is left out,
            // not read short.
            if (offset + pageSizeInBytes > dataLength)
            {
                continue;
            }

            // Each entry is a 4-byte little-endian page number followed by the page. At 4,096
            // bytes a page an entry is 4,100 bytes, and 3 entries take 12,300.
            System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(entry, page.Value);
            await dataDevice.ReadExactAsync(offset, entry.AsMemory(4), cancellationToken)
                .ConfigureAwait(false);
            // Entries are packed in the order given, each at its index times the entry length,
            // with no gaps for skipped pages.
            await target.WriteAsync(written * entry.Length, entry, cancellationToken).ConfigureAwait(false);
            written++;
        }
        // This is the final length. With 3 entries of 4,100 bytes it is 12,300, however many pages
        // were requested.
        await target.SetLengthAsync(written * entry.Length, cancellationToken).ConfigureAwait(false);
        await target.FlushAsync(cancellationToken).ConfigureAwait(false);
        return written;
    }

    /// <summary>
    /// Copies every log segment under <paramref name="walEnvironment"/>, naming them with
    /// <paramref name="prefix"/>, and returns how many and over what range of commit
    /// timestamps — which is what a manifest records.
    /// </summary>
    private static async ValueTask<(int Copied, long First, long Last, long Highest)>
        CopySegmentsAsync(
            IStorageEnvironment walEnvironment,
            IStorageEnvironment destination,
            string prefix,
            Guid databaseId,
            int pageSizeInBytes,
            CancellationToken cancellationToken)
    {
        IReadOnlyList<StorageEntry> entries =
            await walEnvironment.ListAsync("wal-", cancellationToken).ConfigureAwait(false);

        int copied = 0;
        long highest = 0;
        long first = long.MaxValue;
        long last = 0;
        foreach (long number in entries
                     .Select(static entry => WalManager.NumberOf(entry.Name))
                     .Where(static number => number.HasValue)
                     .Select(static number => number!.Value)
                     .OrderBy(static number => number))
        {
            IStorageDevice source = await walEnvironment.OpenAsync(WalManager.NameOf(number),
                StorageOpenMode.OpenExisting, cancellationToken).ConfigureAwait(false);
            await CopyDeviceAsync(source, destination, prefix + WalManager.NameOf(number),
                pageSizeInBytes, cancellationToken).ConfigureAwait(false);
            copied++;
            highest = Math.Max(highest, number);

            await using IStorageDevice copy = await destination.OpenAsync(prefix + WalManager.NameOf(number),
                StorageOpenMode.OpenExisting, cancellationToken).ConfigureAwait(false);
            (long segmentFirst, long segmentLast) = await ScanCommitRangeAsync(copy, number,
                databaseId, cancellationToken).ConfigureAwait(false);
            if (segmentFirst > 0)
            {
                first = Math.Min(first, segmentFirst);
            }

            last = Math.Max(last, segmentLast);
        }

        return (copied, first == long.MaxValue ? 0 : first, last, highest);
    }

    /// <summary>
    /// Reads a backup's manifest back out of <paramref name="destination"/>.
    /// <para>A destination with no manifest in it is not a backup, and the error says so
    /// here rather than as a page-format failure from the restore that would have run on
    /// it: an interrupted copy leaves exactly that, a destination with pages and no
    /// manifest, and recovering it would fail with an error that reads as a broken
    /// database rather than an unfinished copy.</para></summary>
    public static async ValueTask<BackupManifest> ReadManifestAsync(
        IStorageEnvironment destination,
        CancellationToken cancellationToken = default,
        string prefix = "")
    {
        ArgumentNullException.ThrowIfNull(destination);

        IStorageDevice device;
        try
        {
            // Only a storage failure to open is turned into the "not a backup" error. Other
            // exceptions pass through as they are.
            device = await destination.OpenAsync(prefix + ManifestName,
                StorageOpenMode.OpenExisting, cancellationToken).ConfigureAwait(false);
        }
        catch (StorageDeviceException exception)
        {
            throw new InvalidOperationException(
                "this destination holds no manifest, so it is not a backup: either the copy was " +
                "interrupted before it finished, or nothing ever wrote one here", exception);
        }

        var bytes = new byte[ManifestBytes];
        // A manifest shorter than 96 bytes fails here in the exact read; it is not parsed with
        // zeros.
        await device.ReadExactAsync(0, bytes, cancellationToken).ConfigureAwait(false);
        return ReadManifest(bytes);
    }

    private static async ValueTask WriteManifestAsync(
        IStorageEnvironment destination,
        string name,
        BackupManifest manifest,
        CancellationToken cancellationToken)
    {
        // The manifest is a fixed 96 bytes. Its fields fill offsets 0 to 87, and bytes 88 to 95
        // stay zero.
        var bytes = new byte[ManifestBytes];
        Span<byte> span = bytes;
        // The id is written big-endian and the numbers little-endian. ReadManifest has to mirror
        // these offsets and byte orders exactly.
        manifest.DatabaseId.TryWriteBytes(span.Slice(0, 16), bigEndian: true, out _);
        System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(span.Slice(16), manifest.TimelineId);
        System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(span.Slice(20), manifest.PageSize);
        System.Buffers.Binary.BinaryPrimitives.WriteInt64LittleEndian(span.Slice(24), manifest.PageCount);
        System.Buffers.Binary.BinaryPrimitives.WriteInt64LittleEndian(span.Slice(32), manifest.SegmentNumber);
        System.Buffers.Binary.BinaryPrimitives.WriteInt64LittleEndian(span.Slice(40), manifest.ConsistentAtTicks);
        System.Buffers.Binary.BinaryPrimitives.WriteInt64LittleEndian(span.Slice(48), manifest.FirstCommitTicks);
        System.Buffers.Binary.BinaryPrimitives.WriteInt64LittleEndian(span.Slice(56), manifest.LastCommitTicks);
        System.Buffers.Binary.BinaryPrimitives.WriteInt64LittleEndian(span.Slice(64), manifest.TakenAtTicks);
        System.Buffers.Binary.BinaryPrimitives.WriteInt64LittleEndian(span.Slice(72), manifest.BaseTakenAtTicks);
        System.Buffers.Binary.BinaryPrimitives.WriteUInt64LittleEndian(span.Slice(80), manifest.SinceLsn);

        IStorageDevice device = await destination.OpenAsync(name, StorageOpenMode.OpenOrCreate,
            cancellationToken).ConfigureAwait(false);
        // The length is set before writing, so a longer older manifest under the same name cannot
        // leave bytes behind.
        await device.SetLengthAsync(bytes.Length, cancellationToken).ConfigureAwait(false);
        await device.WriteAsync(0, bytes, cancellationToken).ConfigureAwait(false);
        await device.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    private static BackupManifest ReadManifest(ReadOnlySpan<byte> bytes) => new(
        new Guid(bytes.Slice(0, 16), bigEndian: true),
        System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(bytes.Slice(16)),
        System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(bytes.Slice(20)),
        System.Buffers.Binary.BinaryPrimitives.ReadInt64LittleEndian(bytes.Slice(24)),
        System.Buffers.Binary.BinaryPrimitives.ReadInt64LittleEndian(bytes.Slice(32)),
        System.Buffers.Binary.BinaryPrimitives.ReadInt64LittleEndian(bytes.Slice(40)),
        System.Buffers.Binary.BinaryPrimitives.ReadInt64LittleEndian(bytes.Slice(48)),
        System.Buffers.Binary.BinaryPrimitives.ReadInt64LittleEndian(bytes.Slice(56)),
        System.Buffers.Binary.BinaryPrimitives.ReadInt64LittleEndian(bytes.Slice(64)),
        System.Buffers.Binary.BinaryPrimitives.ReadInt64LittleEndian(bytes.Slice(72)),
        System.Buffers.Binary.BinaryPrimitives.ReadUInt64LittleEndian(bytes.Slice(80)));

    private static async ValueTask<long> CopyDataToAsync(
        IStorageDevice dataDevice,
        IStorageEnvironment destination,
        string name,
        int pageSizeInBytes,
        CancellationToken cancellationToken)
    {
        long dataLength = await dataDevice.GetLengthAsync(cancellationToken).ConfigureAwait(false);
        IStorageDevice target = await destination.OpenAsync(name,
            StorageOpenMode.OpenOrCreate, cancellationToken).ConfigureAwait(false);
        await target.SetLengthAsync(dataLength, cancellationToken).ConfigureAwait(false);

        var page = new byte[pageSizeInBytes];
        long pages = 0;
        // Whole pages only. The target is sized to the full device length, but a trailing partial
        // page is never written.
        for (long offset = 0; offset + pageSizeInBytes <= dataLength; offset += pageSizeInBytes)
        {
            await dataDevice.ReadExactAsync(offset, page, cancellationToken).ConfigureAwait(false);
            await target.WriteAsync(offset, page, cancellationToken).ConfigureAwait(false);
            pages++;
        }

        await target.FlushAsync(cancellationToken).ConfigureAwait(false);
        return pages;
    }

    private static async ValueTask CopyDeviceAsync(
        IStorageDevice source,
        IStorageEnvironment destination,
        string name,
        int chunkSize,
        CancellationToken cancellationToken)
    {
        long length = await source.GetLengthAsync(cancellationToken).ConfigureAwait(false);
        IStorageDevice target = await destination.OpenAsync(name,
            StorageOpenMode.OpenOrCreate, cancellationToken).ConfigureAwait(false);
        await target.SetLengthAsync(length, cancellationToken).ConfigureAwait(false);

        var buffer = new byte[chunkSize];
        // The last chunk is shorter. For a 10,000-byte device and 4,096-byte chunks the reads are
        // 4,096, 4,096 and 1,808 bytes.
        for (long offset = 0; offset < length; offset += chunkSize)
        {
            int take = (int)Math.Min(chunkSize, length - offset);
            await source.ReadExactAsync(offset, buffer.AsMemory(0, take), cancellationToken).ConfigureAwait(false);
            await target.WriteAsync(offset, buffer.AsMemory(0, take), cancellationToken).ConfigureAwait(false);
        }

        await target.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Applies an incremental backup's delta onto <paramref name="destination"/>, which
    /// already holds its base, and returns how many pages it wrote.
    /// <para>Entries are read off the source as they are found rather than loaded whole,
    /// because a delta holds a full page copy for each page it carries and an incremental
    /// backup may be large.</para></summary>
    private static async ValueTask<long> ApplyDeltaAsync(
        IStorageEnvironment source,
        IStorageDevice destination,
        string prefix,
        int pageSize,
        CancellationToken cancellationToken)
    {
        IStorageDevice delta = await source.OpenAsync(prefix + DeltaName,
            StorageOpenMode.OpenExisting, cancellationToken).ConfigureAwait(false);
        long length = await delta.GetLengthAsync(cancellationToken).ConfigureAwait(false);

        var entry = new byte[4 + pageSize];
        long applied = 0;
        // A trailing fragment shorter than one whole entry is never read or applied.
        for (long offset = 0; offset + entry.Length <= length; offset += entry.Length)
        {
            await delta.ReadExactAsync(offset, entry, cancellationToken).ConfigureAwait(false);
            uint page = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(entry);
            // The product is formed as a long, so page 1,000,000 at 4,096 bytes gives offset
            // 4,096,000,000, past the int range.
            long target = page * (long)pageSize;

            long destinationLength = await destination.GetLengthAsync(cancellationToken).ConfigureAwait(false);
            // The length is read again for each entry, so the destination only ever grows, up to
            // the end of the highest page applied.
            if (target + pageSize > destinationLength)
            {
                await destination.SetLengthAsync(target + pageSize, cancellationToken).ConfigureAwait(false);
            }

            await destination.WriteAsync(target, entry.AsMemory(4), cancellationToken).ConfigureAwait(false);
            applied++;
        }

        await destination.FlushAsync(cancellationToken).ConfigureAwait(false);
        return applied;
    }

    private static async ValueTask StageSegmentsAsync(
        IStorageEnvironment source,
        IStorageEnvironment walScratch,
        string prefix,
        int pageSize,
        CancellationToken cancellationToken)
    {
        IReadOnlyList<StorageEntry> entries =
            await source.ListAsync(prefix + "wal-", cancellationToken).ConfigureAwait(false);
        foreach (StorageEntry entry in entries)
        {
            IStorageDevice device = await source.OpenAsync(entry.Name, StorageOpenMode.OpenExisting,
                cancellationToken).ConfigureAwait(false);
            // The stored name loses its prefix, so recovery finds the segment in scratch under the
            // plain log name.
            await CopyDeviceAsync(device, walScratch, entry.Name[prefix.Length..], pageSize,
                cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Copies a device's entire contents into <paramref name="destination"/>, resizing the
    /// destination to match, and flushes.
    /// <para>Used for a backup's data image: a device carries its own length, so there is
    /// no length to pass in.</para></summary>
    private static async ValueTask CopyToDeviceAsync(
        IStorageDevice source,
        IStorageDevice destination,
        int chunkSize,
        CancellationToken cancellationToken)
    {
        long length = await source.GetLengthAsync(cancellationToken).ConfigureAwait(false);
        await destination.SetLengthAsync(length, cancellationToken).ConfigureAwait(false);

        var buffer = new byte[chunkSize];
        long offset = 0;
        while (offset < length)
        {
            // The same chunking as CopyDeviceAsync: the last read takes only the bytes left.
            int take = (int)Math.Min(chunkSize, length - offset);
            await source.ReadExactAsync(offset, buffer.AsMemory(0, take), cancellationToken)
                .ConfigureAwait(false);
            await destination.WriteAsync(offset, buffer.AsMemory(0, take), cancellationToken)
                .ConfigureAwait(false);
            offset += chunkSize;
        }

        await destination.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    private static async ValueTask<byte[]> CopyDataAsync(
        IStorageDevice dataDevice,
        int pageSizeInBytes,
        CancellationToken cancellationToken)
    {
        long dataLength = await dataDevice.GetLengthAsync(cancellationToken).ConfigureAwait(false);
        var dataImage = new byte[dataLength];
        var page = new byte[pageSizeInBytes];
        // Only whole pages are copied. If the device length is not a multiple of the page size,
        // the last partial page's bytes stay zero in the image.
        for (long offset = 0; offset + pageSizeInBytes <= dataLength; offset += pageSizeInBytes)
        {
            await dataDevice.ReadExactAsync(offset, page, cancellationToken).ConfigureAwait(false);
            page.CopyTo(dataImage.AsSpan((int)offset));
        }

        return dataImage;
    }

    /// <summary>
    /// Copies the data pages and one log segment from a database that is still running.
    /// </summary>
    /// <remarks>
    /// Each copy is of a length read just before it, so a log that grew during the copy
    /// is cut at the length here and not at a record boundary: the last segment is the
    /// one that was being written, and its final record stops where the copy did, which
    /// is the torn tail recovery is built to meet and stop at.
    /// </remarks>
    public static async ValueTask<BackupSet> BackupAsync(
        IStorageDevice dataDevice,
        IStorageDevice walDevice,
        long segmentNumber,
        Guid databaseId,
        int timelineId,
        int pageSizeInBytes,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(dataDevice);
        ArgumentNullException.ThrowIfNull(walDevice);

        // Each length is read just before its own copy starts. Data and log are then copied only up
        // to those lengths, even if the database grows meanwhile.
        long dataLength = await dataDevice.GetLengthAsync(cancellationToken).ConfigureAwait(false);

        var dataImage = new byte[dataLength];
        var page = new byte[pageSizeInBytes];
        for (long offset = 0; offset + pageSizeInBytes <= dataLength; offset += pageSizeInBytes)
        {
            await dataDevice.ReadExactAsync(offset, page, cancellationToken).ConfigureAwait(false);
            page.CopyTo(dataImage.AsSpan((int)offset));
        }

        // The log image is the length read after the data copy. Records appended after that
        // moment are not in it.
        long walLength = await walDevice.GetLengthAsync(cancellationToken).ConfigureAwait(false);
        var walImage = new byte[walLength];
        await walDevice.ReadExactAsync(0, walImage, cancellationToken).ConfigureAwait(false);

        (long first, long last) = await ScanCommitRangeAsync(
            new ImageDevice(walImage, walDevice.Name), segmentNumber,
            databaseId, cancellationToken).ConfigureAwait(false);

        var manifest = new BackupManifest(
            databaseId,
            timelineId,
            pageSizeInBytes,
            dataLength / pageSizeInBytes,
            segmentNumber,
            last,
            first,
            last,
            DateTimeOffset.UtcNow.UtcTicks);
        return new BackupSet(manifest, dataImage, walImage);
    }

    /// <summary>
    /// Restores a backup to its consistency point, or to a later instant the log it
    /// carries reaches, by mounting it with an ordinary recovery.
    /// </summary>
    public static async ValueTask<RestoreResult> RestoreAsync(
        BackupSet backup,
        RecoveryTarget target,
        IStorageDevice destination,
        IStorageEnvironment walScratch,
        long segmentSize,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(backup);
        ArgumentNullException.ThrowIfNull(destination);
        ArgumentNullException.ThrowIfNull(walScratch);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(segmentSize);

        // Only a time target is checked against the manifest beforehand. Other kinds go straight
        // to recovery.
        if (target.Kind == RecoveryTargetKind.Time)
        {
            if (!backup.Manifest.Covers(target.Ticks))
            {
                // The message says whether the instant lies before the consistency point or past
                // the end of the archived log.
                string reason = target.Ticks < backup.Manifest.ConsistentAtTicks
                    ? "point-in-time restore replays forward from a base backup and cannot rewind past one; " +
                      "reaching an earlier instant needs an earlier backup"
                    : "the archived log does not extend that far";
                throw new ArgumentOutOfRangeException(nameof(target),
                    $"this backup can restore to any instant from " +
                    $"{new DateTimeOffset(backup.Manifest.ConsistentAtTicks, TimeSpan.Zero):O} to " +
                    $"{new DateTimeOffset(backup.Manifest.LastCommitTicks, TimeSpan.Zero):O}, " +
                    $"which does not include {new DateTimeOffset(target.Ticks, TimeSpan.Zero):O} — {reason}");
            }
        }

        // The destination's length is set to the whole image first, so nothing of a longer
        // previous database remains past it.
        await destination.SetLengthAsync(backup.DataImage.Length, cancellationToken).ConfigureAwait(false);
        await destination.WriteAsync(0, backup.DataImage, cancellationToken).ConfigureAwait(false);

        foreach (BackupSegment segment in backup.Segments)
        {
            // Segments are staged under their plain names with OpenOrCreate, and each one is
            // flushed before recovery reads it.
            IStorageDevice device = await walScratch.OpenAsync(WalManager.NameOf(segment.Number),
                StorageOpenMode.OpenOrCreate, cancellationToken).ConfigureAwait(false);
            await device.SetLengthAsync(segment.Image.Length, cancellationToken).ConfigureAwait(false);
            await device.WriteAsync(0, segment.Image, cancellationToken).ConfigureAwait(false);
            await device.FlushAsync(cancellationToken).ConfigureAwait(false);
        }

        var transactions = new Transactions.TransactionManager();
        var manager = new RecoveryManager(destination, backup.Manifest.PageSize);
        RecoveryResult result = await manager.RecoverAsync(walScratch, segmentSize,
            backup.Manifest.DatabaseId, transactions, target, cancellationToken).ConfigureAwait(false);

        // The restored database gets the next timeline number and a fresh id. The pair it carries
        // is then never the same as the pair of the database the backup came from.
        return new RestoreResult(backup.Manifest.TimelineId + 1, Guid.NewGuid(), result, transactions);
    }

    /// <summary>
    /// Restores from a backup read out of a destination <i>before</i> being copied back
    /// into one — doc 18 §3.2's "from media and onto a database", which
    /// <c>RestoreAsync(BackupSet, ...)</c> cannot serve because it needs the whole backup
    /// in memory as arrays.
    /// <para>
    /// The data image and each log segment are streamed onto the destination one device
    /// at a time with a chunk-sized buffer, so restoring costs memory proportional to the
    /// chunk rather than to the database. The log is staged onto a scratch environment
    /// rather than sitting there, because recovery ends by truncating the trailing partial
    /// record of the segment the backup was being written into, and that truncation has to
    /// be a change of the copy rather than of the backup source.
    /// </para>
    /// </summary>
    public static async ValueTask<RestoreResult> RestoreFromAsync(
        IStorageEnvironment source,
        RecoveryTarget target,
        IStorageDevice destination,
        IStorageEnvironment walScratch,
        long segmentSize,
        CancellationToken cancellationToken = default,
        string prefix = "",
        WalArchive? archive = null)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(destination);
        ArgumentNullException.ThrowIfNull(walScratch);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(segmentSize);

        BackupManifest manifest = await ReadManifestAsync(source, cancellationToken, prefix).ConfigureAwait(false);

        // Checked before anything is written to the destination, so an uncovered instant leaves it
        // untouched.
        if (target.Kind == RecoveryTargetKind.Time && !manifest.Covers(target.Ticks))
        {
            throw new ArgumentOutOfRangeException(nameof(target),
                $"this backup can restore to any instant from " +
                $"{new DateTimeOffset(manifest.ConsistentAtTicks, TimeSpan.Zero):O} to " +
                $"{new DateTimeOffset(manifest.LastCommitTicks, TimeSpan.Zero):O}, and " +
                $"{new DateTimeOffset(target.Ticks, TimeSpan.Zero):O} is outside it");
        }

        // Doc 18 §3.2, §6.1: a full backup copies its own image; an incremental one reads
        // its base's image out of the catalog beside it, copies it, applies the delta over
        // it, and lets the log redo the pages that were mid-write when the delta was taken.
        if (manifest.IsIncremental)
        {
            // The base is found from the time it was taken, not from a stored name. It has to sit
            // in the same source as the incremental under the prefix the catalog gives for those
            // ticks.
            string basePrefix = BackupCatalog.PrefixFor(manifest.BaseTakenAtTicks);
            IStorageDevice baseImage = await source.OpenAsync(basePrefix + DataImageName,
                StorageOpenMode.OpenExisting, cancellationToken).ConfigureAwait(false);
            // The base image's length is taken from its own device. Any page the delta carries
            // past that end is added by ApplyDeltaAsync, which grows the destination.
            await CopyToDeviceAsync(baseImage, destination, manifest.PageSize, cancellationToken)
                .ConfigureAwait(false);
            // The delta goes on only after the whole base image is copied, so each page it carries
            // replaces the base's version of that page.
            await ApplyDeltaAsync(source, destination, prefix, manifest.PageSize, cancellationToken)
                .ConfigureAwait(false);
            // The base's log goes into scratch first. Its prefix is stripped, so its segments sit
            // under the same plain names the incremental's own will use.
            await StageSegmentsAsync(source, walScratch, basePrefix, manifest.PageSize, cancellationToken)
                .ConfigureAwait(false);
        }
        else
        {
            IStorageDevice dataDevice = await source.OpenAsync(prefix + DataImageName,
                StorageOpenMode.OpenExisting, cancellationToken).ConfigureAwait(false);
            await CopyToDeviceAsync(dataDevice, destination, manifest.PageSize, cancellationToken)
                .ConfigureAwait(false);
        }
        // Segments are staged for the incremental backup after its base's. CopyDeviceAsync opens
        // with OpenOrCreate and sets the length before writing, so a segment number both sets
        // carry ends up holding the incremental's copy.
        await StageSegmentsAsync(source, walScratch, prefix, manifest.PageSize, cancellationToken)
            .ConfigureAwait(false);
        if (archive is not null)
        {
            // Doc 18 §3.2, §6: archived segments extend the log past the backup's own end.
            await archive.StageAsync(walScratch, manifest.PageSize, cancellationToken).ConfigureAwait(false);
        }

        var transactions = new Transactions.TransactionManager();
        var recovery = new RecoveryManager(destination, manifest.PageSize);
        RecoveryResult result = await recovery.RecoverAsync(walScratch, segmentSize,
            manifest.DatabaseId, transactions, target, cancellationToken).ConfigureAwait(false);

        // Same rule as the in-memory restore: the next timeline and a new id.
        return new RestoreResult(manifest.TimelineId + 1, Guid.NewGuid(), result, transactions);
    }

    private static async ValueTask<(long First, long Last)> ScanCommitRangeAsync(
        IStorageDevice walDevice,
        long segmentNumber,
        Guid databaseId,
        CancellationToken cancellationToken)
    {
        var reader = await WalReader.OpenAsync(walDevice, segmentNumber, databaseId, cancellationToken)
            .ConfigureAwait(false);
        long first = long.MaxValue;
        long last = 0;
        // The scan runs over the device it is given. Every record type is read past, and only
        // commits contribute.
        await reader.ScanAsync(reader.FirstRecordLsn,
            (in WalRecordView record) =>
            {
                if (record.Header.Type != WalRecordType.XactCommit)
                {
                    return true;
                }

                long ticks = XactCommitPayload.ReadCommitTicks(record.Payload);
                // Commits with a zero time are ignored, so they can widen neither end of the
                // range.
                if (ticks > 0)
                {
                    first = Math.Min(first, ticks);
                    last = Math.Max(last, ticks);
                }

                return true;
            }, cancellationToken).ConfigureAwait(false);
        // If the scan met no commit, or only commits without a positive time, the result is (0,
        // 0).
        return (first == long.MaxValue ? 0 : first, last);
    }

    /// <summary>A read-only device over a byte image, for verifying a backup in place.</summary>
    private sealed class ImageDevice : IStorageDevice
    {
        private readonly byte[] _image;
        private readonly string _name;

        public ImageDevice(byte[] image, string name)
        {
            _image = image;
            _name = name;
        }

        public string Name => _name;
        public StorageCapabilities Capabilities => StorageCapabilities.None;
        public int SectorSize => 512;

        public ValueTask<long> GetLengthAsync(CancellationToken cancellationToken = default) =>
            ValueTask.FromResult((long)_image.Length);

        /// <summary>
        /// Every change is refused, so scanning a segment while verifying cannot alter the backup's
        /// bytes.
        /// </summary>
        public ValueTask SetLengthAsync(long length, CancellationToken cancellationToken = default) =>
            throw new NotSupportedException("a backup being verified is not being changed");

        public ValueTask ReadExactAsync(long offset, Memory<byte> destination,
            CancellationToken cancellationToken = default)
        {
            // The offset is checked against the image before the cast to int, so an out-of-range
            // read throws a storage error and never reads past the array.
            if (offset < 0 || offset + destination.Length > _image.Length)
            {
                throw new StorageDeviceException(
                    $"{_name}: read of {destination.Length} bytes at offset {offset} extends past the " +
                    $"image length {_image.Length}");
            }

            _image.AsSpan((int)offset, destination.Length).CopyTo(destination.Span);
            return ValueTask.CompletedTask;
        }

        public ValueTask WriteAsync(long offset, ReadOnlyMemory<byte> source,
            CancellationToken cancellationToken = default) =>
            throw new NotSupportedException("a backup being verified is not being changed");

        public ValueTask WriteGatherAsync(long offset,
            IReadOnlyList<ReadOnlyMemory<byte>> sources, CancellationToken cancellationToken = default) =>
            throw new NotSupportedException("a backup being verified is not being changed");

        public ValueTask FlushAsync(CancellationToken cancellationToken = default) =>
            ValueTask.CompletedTask;

        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }
}
