using System.Globalization;
using Elvitia.Srv.Abstractions.Analytics;

namespace Elvitia.Srv.Core.Analytics;

/// <summary>Configuration for the analytics pipeline and its segment files.</summary>
public sealed record AnalyticsOptions
{
    /// <summary>Where segments are written. Created if absent.</summary>
    public required string Directory { get; init; }

    /// <summary>Roll a segment once it reaches this many bytes.</summary>
    public long MaxSegmentBytes { get; init; } = 8L * 1024 * 1024;

    /// <summary>Roll a segment once it has been open this long, so a quiet node still produces history.</summary>
    public TimeSpan MaxSegmentAge { get; init; } = TimeSpan.FromSeconds(60);

    /// <summary>The consumer's read size per wake-up.</summary>
    /// <remarks>
    /// Bounds the catch-up latency after a burst. Scales with the core count, between 1024 and
    /// 32768 events.
    /// </remarks>
    public int DrainBatchSize { get; init; } = Math.Clamp(
        Environment.ProcessorCount * 1024, 1024, 32768);

    /// <summary>
    /// Idle back-off for the consumer: ~40 wake-ups/s when the node is quiet, and never more
    /// than this much latency from a catch-up batch to its segment.
    /// </summary>
    public TimeSpan IdleDelay { get; init; } = TimeSpan.FromMilliseconds(25);

    /// <summary>
    /// Maximum bytes of segments awaiting upload. When exceeded, the oldest are deleted
    /// unsent — disk safety bounds the cost of an outage.
    /// </summary>
    public long MaxBacklogBytes { get; init; } = 512L * 1024 * 1024;
}

/// <summary>The on-disk segment directory: open, roll, list, trim.</summary>
/// <remarks>
/// Synchronous because it has a one-writer contract (the consumer task), and a synchronous
/// store keeps the consumer's cancellation and flush ordering locally obvious. Its only <c>async</c>
/// consumer is the uploader, which reads <see cref="ListSealed"/> and deletes.
/// </remarks>
public sealed class SegmentStore
{
    /// <summary>
    /// A segment is ".open" while it is being written and ".seg" once it is sealed. Only ".seg"
    /// files are listed, counted against the backlog, trimmed or deleted.
    /// </summary>
    private const string OpenExtension = ".open";
    private const string SealedExtension = ".seg";

    private readonly TimeProvider _clock;
    private readonly Func<int> _nodeRuntimeId;
    private int _counter;

    /// <summary>Creates the store, ensuring the directory exists.</summary>
    /// <param name="options">The configuration.</param>
    /// <param name="nodeRuntimeId">The node's id, fixed for the store's lifetime.</param>
    /// <param name="clock">The clock; <c>null</c> for system UTC. A fake clock makes roll thresholds testable.</param>
    public SegmentStore(AnalyticsOptions options, int nodeRuntimeId, TimeProvider? clock = null)
        : this(options, () => nodeRuntimeId, clock) { }

    /// <summary>Creates the store, asking <paramref name="nodeRuntimeId"/> for the id at each open.</summary>
    /// <remarks>
    /// A delegate because callers cannot always supply it up front. The id is read when a
    /// segment is opened and when its id is minted.
    /// </remarks>
    public SegmentStore(AnalyticsOptions options, Func<int> nodeRuntimeId, TimeProvider? clock = null)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(nodeRuntimeId);
        Options = options;
        _nodeRuntimeId = nodeRuntimeId;
        _clock = clock ?? TimeProvider.System;
        Directory.CreateDirectory(options.Directory);
    }

    /// <summary>The configuration this store was built with.</summary>
    public AnalyticsOptions Options { get; }

    /// <summary>This node's id, as currently known.</summary>
    public int NodeRuntimeId => _nodeRuntimeId();

    /// <summary>
    /// On startup, renames leftover <c>.open</c> files to <c>.seg</c>. A <c>.open</c> file with
    /// a seal is complete — the process died between seal and rename — and one without a seal
    /// is read back as unsealed. Files that cannot be renamed are left in place.
    /// </summary>
    public int RecoverOrphans()
    {
        var recovered = 0;
        foreach (var open in Directory.EnumerateFiles(Options.Directory, "*" + OpenExtension))
        {
            var sealed_ = Path.ChangeExtension(open, SealedExtension);
            try
            {
                // Overwrite lets an orphan replace a ".seg" of the same name instead of staying
                // stuck as ".open".
                File.Move(open, sealed_, overwrite: true);
                recovered++;
            }
            catch (IOException)
            {
                // Held by a reader; left for a later recovery.
            }
        }
        return recovered;
    }

    /// <summary>Opens a fresh segment under a unique id.</summary>
    public OpenSegment Open()
    {
        var segmentId = NextSegmentId();
        var openPath = Path.Combine(Options.Directory, segmentId + OpenExtension);
        // CreateNew makes an id collision throw instead of truncating an existing file. Share.Read
        // lets readers open the file while it is still being written.
        var stream = new FileStream(
            openPath, new FileStreamOptions
            {
                Mode = FileMode.CreateNew,
                Access = FileAccess.Write,
                Share = FileShare.Read,
                Options = FileOptions.SequentialScan,
                BufferSize = 65536,
            });
        var createdUtc = _clock.GetUtcNow();
        return new OpenSegment(
            new SegmentWriter(stream, segmentId, NodeRuntimeId, createdUtc, false),
            openPath,
            Path.ChangeExtension(openPath, SealedExtension),
            createdUtc);
    }

    /// <summary>Sealed segments, ordered by id.</summary>
    public IReadOnlyList<SegmentFile> ListSealed()
    {
        var result = new List<SegmentFile>();
        foreach (var path in Directory.EnumerateFiles(Options.Directory, "*" + SealedExtension))
        {
            var info = new FileInfo(path);
            // CreatedUtc here is the file system's creation time, not the time stored in the
            // segment header.
            result.Add(new SegmentFile(
                Path.GetFileNameWithoutExtension(path),
                path,
                info.Length,
                new DateTimeOffset(info.CreationTimeUtc, TimeSpan.Zero)));
        }
        // Ids lead with the node and then the time, so one node's segments sort oldest first.
        result.Sort((a, b) => string.CompareOrdinal(a.Id, b.Id));
        return result;
    }

    /// <summary>Total bytes of segments awaiting upload.</summary>
    public long BacklogBytes()
    {
        long total = 0;
        foreach (var f in ListSealed()) total += f.SizeBytes;
        return total;
    }

    /// <summary>Deletes one sealed segment.</summary>
    public void Delete(string segmentId)
    {
        var path = Path.Combine(Options.Directory, segmentId + SealedExtension);
        try
        {
            File.Delete(path);
        }
        catch (FileNotFoundException)
        {
            // Already removed — the ledger and the disk agreeing is all that matters.
        }
    }

    /// <summary>Deletes oldest sealed segments while the backlog exceeds its cap.</summary>
    public int TrimBacklog()
    {
        // The sum and the deletions use the same oldest-first snapshot. Example: with a 512 MiB
        // cap and segments of 300, 200 and 100 MiB (600 in all), only the 300 MiB one is deleted,
        // leaving 300.
        var segments = ListSealed();
        var total = 0L;
        foreach (var f in segments) total += f.SizeBytes;
        var deleted = 0;
        foreach (var f in segments)
        {
            // A backlog exactly at the cap is kept; deletion happens only above it.
            if (total <= Options.MaxBacklogBytes) break;
            // Delete ignores a file that is already gone, so the count can include segments that
            // something else removed.
            Delete(f.Id);
            total -= f.SizeBytes;
            deleted++;
        }
        return deleted;
    }

    /// <summary>
    /// Ids sort by node, then time, then ordinal, so one node's retention and upload both work
    /// oldest first with no extra bookkeeping. The ordinal keeps segments opened within the
    /// same tick distinct.
    /// </summary>
    private string NextSegmentId()
    {
        // Ticks come from the injected clock, so a fake clock fixes the time part of the id.
        var utc = _clock.GetUtcNow().UtcTicks;
        // Interlocked keeps ordinals distinct if Open is ever called from more than one thread.
        // The counter starts again at zero for each store instance.
        var ordinal = Interlocked.Increment(ref _counter);
        // Every part is fixed-width lowercase hex, so ordinal string order matches numeric order.
        // Node 42 becomes "0000002a", and a negative id prints as its two's-complement bits. The
        // ordinal widens past four digits after 65535.
        return string.Create(CultureInfo.InvariantCulture, $"{NodeRuntimeId:x8}-{utc:x16}-{ordinal:x4}");
    }
}

/// <summary>A sealed segment file awaiting upload.</summary>
public readonly record struct SegmentFile(string Id, string Path, long SizeBytes, DateTimeOffset CreatedUtc);

/// <summary>An open segment. Owned by the single consuming task.</summary>
public sealed class OpenSegment : IDisposable
{
    private string _openPath;
    private string _sealedPath;

    public OpenSegment(SegmentWriter writer, string openPath, string sealedPath, DateTimeOffset createdUtc)
    {
        _openPath = openPath;
        _sealedPath = sealedPath;
        Writer = writer;
        CreatedUtc = createdUtc;
    }

    /// <summary>The writer behind this segment.</summary>
    public SegmentWriter Writer { get; }

    /// <summary>The segment's unique id, which becomes the sealed file's name.</summary>
    public string Id => Writer.SegmentId;

    /// <summary>When the segment was opened.</summary>
    public DateTimeOffset CreatedUtc { get; }

    /// <summary>Bytes written so far.</summary>
    public long BytesWritten => Writer.BytesWritten;

    /// <summary>Events written so far.</summary>
    public long EventCount => Writer.EventCount;

    /// <summary>Whether the segment has hit its roll threshold by size or age.</summary>
    public bool ShouldRoll(AnalyticsOptions options, DateTimeOffset now)
        => Writer.BytesWritten >= options.MaxSegmentBytes
           || now - CreatedUtc >= options.MaxSegmentAge;

    /// <summary>
    /// Seals the segment and renames <c>.open</c> → <c>.seg</c>. The rename is the commit: a
    /// sealed file is complete by construction, and an <c>.open</c> file left by a crash is a
    /// partial one the reader knows to treat as such.
    /// </summary>
    public void Seal(long droppedEvents)
    {
        // The order matters. The seal is written first, then disposing flushes and closes the
        // handle, and the rename comes last. A crash before the rename leaves a sealed ".open"
        // file, which RecoverOrphans renames.
        Writer.Seal(droppedEvents);
        Writer.Dispose();
        File.Move(_openPath, _sealedPath, overwrite: true);
    }

    /// <inheritdoc />
    public void Dispose() => Writer.Dispose();
}
