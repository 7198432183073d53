using System.Buffers.Binary;
using System.IO.Hashing;
using AlnoVio.Primitives;
using AlnoVio.Storage;
using static AlnoVio.Transactions.TransactionMaps;

namespace AlnoVio.Paging;

/// <summary>
/// The database's self-description: what it is, how big its pages are, and how far
/// along it is (docs/storage-format §3.2, §3.3, §5).
/// </summary>
/// <remarks>
/// <para>
/// A superblock records the <b>database's identity</b>, its <b>page size</b>, its
/// <b>timeline</b>, the redo bound <see cref="LastCheckpointLsn"/>, the locations of
/// the newest durable transaction-maps generation, the catalog root and the path-index
/// manifest.
/// </para>
/// <para>
/// <b>Two copies, because a torn write must always leave one intact</b> (§3.2).
/// Each carries a strictly increasing generation; writing picks the copy that is
/// currently older; reading takes whichever copy is <i>valid and newer</i>. A
/// checksum over the image rejects a torn copy before the magic is believed, and a
/// format version rejects files this build cannot read.
/// </para>
/// </remarks>
public readonly record struct Superblock
{
    /// <summary>The signature at offset 8; written little-endian it reads <c>"ASI_DDB\0"</c>.</summary>
    public const ulong Magic = 0x00424444_5F495341UL;

    /// <summary>The format version this build writes.</summary>
    public const ushort CurrentFormatVersion = 5;

    /// <summary>
    /// The oldest format version this build will read. Equal to
    /// <see cref="CurrentFormatVersion"/>: older metadata fails with
    /// <see cref="SuperblockFault.FromThePast"/>.
    /// </summary>
    public const ushort MinimumReadableFormatVersion = 5;

    /// <summary>Bytes a copy actually uses; the rest of its stride is reserved (§3.3).</summary>
    public const int Size = 128;

    /// <summary>The offset of copy A.</summary>
    public const int CopyAOffset = 0;

    /// <summary>The offset of copy B.</summary>
    public const int CopyBOffset = 512;

    /// <summary>
    /// All fields are little-endian within one 128-byte copy: checksum at 0..7, magic at 8..15,
    /// version at 16..17, page size at 20..23, identity at 24..39, generation at 40..47, redo bound
    /// at 48..55, timeline at 56..59, the three map pages at 60..71, a zero field at 72..75,
    /// catalog root at 76..79 and manifest at 80..83. Bytes 18..19 and 84..127 stay zero.
    /// </summary>
    private const int ChecksumOffset = 0;
    private const int MagicOffset = 8;
    private const int FormatVersionOffset = 16;
    private const int PageSizeOffset = 20;
    private const int DatabaseIdOffset = 24;
    private const int GenerationOffset = 40;
    private const int LastCheckpointLsnOffset = 48;
    private const int TimelineOffset = 56;
    private const int MapStatusOffset = 60;
    private const int MapTimestampsOffset = 64;
    private const int MapParentsOffset = 68;
    private const int MapPagesPerMapOffset = 72;
    private const int CatalogRootOffset = 76;
    private const int PathIndexManifestOffset = 80;

    /// <summary>The database's identity.</summary>
    public Guid DatabaseId { get; init; }

    /// <summary>Bytes per page.</summary>
    public int PageSize { get; init; }

    /// <summary>
    /// The volume's write timeline, advanced by one on each restore from a backup, or
    /// zero before any restore has happened.
    /// </summary>
    public uint Timeline { get; init; }

    /// <summary>
    /// The redo bound: where replay may begin, because everything before it has been
    /// checkpointed.
    /// </summary>
    public Lsn LastCheckpointLsn { get; init; }

    /// <summary>
    /// The three locations of the newest durable transaction-maps generation
    /// (<c>docs/storage-format.md</c> §6.3).
    /// </summary>
    public Layout MapLayout { get; init; }

    /// <summary>The generation of this copy; every write advances it past both copies on the device.</summary>
    public ulong Generation { get; init; }

    /// <summary>
    /// The table catalog's root, or <see cref="PageId.Null"/> while the database holds
    /// no tables.
    /// </summary>
    /// <remarks>
    /// Advanced through <see cref="SuperblockRecorder.RecordCatalogRoot"/>.
    /// </remarks>
    public PageId CatalogRoot { get; init; }

    /// <summary>
    /// The first page of the path-index manifest chain, or <see cref="PageId.Null"/>
    /// while there is none.
    /// </summary>
    /// <remarks>
    /// Advanced through <see cref="SuperblockRecorder.RecordPathIndexManifest"/>.
    /// </remarks>
    public PageId PathIndexManifest { get; init; }

    /// <summary>Renders this superblock into <paramref name="destination"/>, stamping its checksum.</summary>
    public void Write(Span<byte> destination)
    {
        // Zeroing first keeps the gaps and the unused tail at zero, so an image's checksum depends
        // only on its fields. A destination shorter than Size throws here.
        destination[..Size].Clear();
        BinaryPrimitives.WriteUInt64LittleEndian(destination[MagicOffset..], Magic);
        BinaryPrimitives.WriteUInt16LittleEndian(destination[FormatVersionOffset..], CurrentFormatVersion);
        BinaryPrimitives.WriteInt32LittleEndian(destination[PageSizeOffset..], PageSize);
        DatabaseId.TryWriteBytes(destination[DatabaseIdOffset..]);
        BinaryPrimitives.WriteUInt64LittleEndian(destination[GenerationOffset..], Generation);
        BinaryPrimitives.WriteUInt64LittleEndian(destination[LastCheckpointLsnOffset..], LastCheckpointLsn.Value);
        BinaryPrimitives.WriteUInt32LittleEndian(destination[TimelineOffset..], Timeline);
        BinaryPrimitives.WriteUInt32LittleEndian(destination[MapStatusOffset..], MapLayout.Status.Value);
        BinaryPrimitives.WriteUInt32LittleEndian(destination[MapTimestampsOffset..], MapLayout.Timestamps.Value);
        BinaryPrimitives.WriteUInt32LittleEndian(destination[MapParentsOffset..], MapLayout.Parents.Value);
        BinaryPrimitives.WriteInt32LittleEndian(destination[MapPagesPerMapOffset..], 0);
        BinaryPrimitives.WriteUInt32LittleEndian(destination[CatalogRootOffset..], CatalogRoot.Value);
        BinaryPrimitives.WriteUInt32LittleEndian(destination[PathIndexManifestOffset..], PathIndexManifest.Value);
        // This must run last, because the checksum covers every byte written above it.
        Stamp(destination);
    }

    private static void Stamp(Span<byte> image)
        => BinaryPrimitives.WriteUInt64LittleEndian(image[ChecksumOffset..], Compute(image));

    /// <summary>
    /// The checksum covers bytes 8..127, which is everything except the checksum field, and is
    /// seeded with the magic value. Changing the seed, the range or Size makes every existing copy
    /// fail with ChecksumMismatch.
    /// </summary>
    private static ulong Compute(ReadOnlySpan<byte> image)
        => XxHash3.HashToUInt64(image[MagicOffset..(MagicOffset + (Size - MagicOffset))], (long)Magic);

    /// <summary>
    /// Parses and verifies one copy. A copy that is truncated, foreign, damaged, or
    /// written by a format version this build cannot read is rejected, and
    /// <paramref name="fault"/> names why.
    /// </summary>
    public static bool TryRead(ReadOnlySpan<byte> image, out Superblock superblock, out SuperblockFault fault)
    {
        superblock = default;
        if (image.Length < Size)
        {
            fault = SuperblockFault.Truncated;
            return false;
        }
        // The magic is tested before the checksum, so a foreign or blank region reports
        // NotADatabase rather than ChecksumMismatch.
        if (BinaryPrimitives.ReadUInt64LittleEndian(image[MagicOffset..]) != Magic)
        {
            fault = SuperblockFault.NotADatabase;
            return false;
        }
        if (BinaryPrimitives.ReadUInt64LittleEndian(image[ChecksumOffset..]) != Compute(image))
        {
            fault = SuperblockFault.ChecksumMismatch;
            return false;
        }

        // The version is trusted only after the checksum passes, so a torn copy is never reported
        // as a version fault. With both bounds at 5, only version 5 is accepted.
        var version = BinaryPrimitives.ReadUInt16LittleEndian(image[FormatVersionOffset..]);
        if (version > CurrentFormatVersion)
        {
            fault = SuperblockFault.FromTheFuture;
            return false;
        }
        if (version < MinimumReadableFormatVersion)
        {
            fault = SuperblockFault.FromThePast;
            return false;
        }

        // Bytes 72..75 are not parsed here, and Write always stores zero there.
        superblock = new Superblock
        {
            DatabaseId = new Guid(image.Slice(DatabaseIdOffset, 16)),
            PageSize = BinaryPrimitives.ReadInt32LittleEndian(image[PageSizeOffset..]),
            Generation = BinaryPrimitives.ReadUInt64LittleEndian(image[GenerationOffset..]),
            LastCheckpointLsn = new Lsn(BinaryPrimitives.ReadUInt64LittleEndian(image[LastCheckpointLsnOffset..])),
            Timeline = BinaryPrimitives.ReadUInt32LittleEndian(image[TimelineOffset..]),
            MapLayout = new Layout(
                new PageId(BinaryPrimitives.ReadUInt32LittleEndian(image[MapStatusOffset..])),
                new PageId(BinaryPrimitives.ReadUInt32LittleEndian(image[MapTimestampsOffset..])),
                new PageId(BinaryPrimitives.ReadUInt32LittleEndian(image[MapParentsOffset..]))),
            CatalogRoot = new PageId(BinaryPrimitives.ReadUInt32LittleEndian(image[CatalogRootOffset..])),
            PathIndexManifest = new PageId(BinaryPrimitives.ReadUInt32LittleEndian(image[PathIndexManifestOffset..])),
        };
        fault = SuperblockFault.None;
        return true;
    }

    /// <summary>Reads both copies as they stand, with no judgement between them; either may be <see langword="null"/>.</summary>
    public static async ValueTask<(Superblock? A, Superblock? B)> ReadBothAsync(
        IStorageDevice device, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(device);
        // Faults are dropped here, so a missing or damaged copy simply comes back null.
        var (a, _) = await ReadCopyAsync(device, CopyAOffset, cancellationToken).ConfigureAwait(false);
        var (b, _) = await ReadCopyAsync(device, CopyBOffset, cancellationToken).ConfigureAwait(false);
        return (a, b);
    }

    /// <summary>
    /// Reads both copies and returns the valid one of higher generation.
    /// Neither valid is corruption, reported with the fault of each copy.
    /// </summary>
    public static async ValueTask<Superblock> ReadAsync(
        IStorageDevice device, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(device);

        var (a, faultA) = await ReadCopyAsync(device, CopyAOffset, cancellationToken).ConfigureAwait(false);
        var (b, faultB) = await ReadCopyAsync(device, CopyBOffset, cancellationToken).ConfigureAwait(false);

        // When both copies are valid with equal generations, copy A wins.
        var chosen = Newest(a, b);
        return chosen ?? throw new StorageDeviceException(
            StorageFaultKind.Corrupt, device.Name,
            "neither superblock copy could be read: copy A " + Describe(faultA) + ", copy B " + Describe(faultB));
    }

    /// <summary>
    /// Commits a new generation: writes the copy that is <b>not</b> the current one, with the
    /// generation advanced.
    /// </summary>
    /// <remarks>
    /// Writing the older copy lets the write be torn anywhere and still leave the other copy
    /// whole. Returns the committed image, which is <c>superblock</c> with its generation filled
    /// in; the device is flushed before it returns.
    /// </remarks>
    public static async ValueTask<Superblock> WriteAsync(
        IStorageDevice device, Superblock superblock, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(superblock.PageSize);

        var (a, b) = await ReadBothAsync(device, cancellationToken).ConfigureAwait(false);
        // An unreadable copy counts as generation 0. For example, A at 7 and B at 8 gives 9, and a
        // fresh device with neither copy readable gives 1.
        var generation = Math.Max(a?.Generation ?? 0, b?.Generation ?? 0) + 1;

        // The copy with the lower generation is overwritten, and A is overwritten on a tie. With A
        // at 7 and B at 8, this writes A, so B survives a torn write. If B is unreadable it counts
        // as 0 and is the copy rewritten.
        var offset = (a?.Generation ?? 0) <= (b?.Generation ?? 0) ? CopyAOffset : CopyBOffset;

        // Any Generation passed in by the caller is ignored and replaced.
        superblock = superblock with { Generation = generation };
        var image = new byte[Size];
        superblock.Write(image);
        await device.WriteAsync(offset, image, cancellationToken).ConfigureAwait(false);
        // The caller gets the returned superblock only after this flush.
        await device.FlushAsync(cancellationToken).ConfigureAwait(false);
        return superblock;
    }

    /// <summary>
    /// Overwrites the format version of an image and restamps its checksum. Test support only:
    /// lets a test forge a superblock of a different format version.
    /// </summary>
    public static void OverwriteFormatVersionForTesting(Span<byte> image, ushort version)
    {
        BinaryPrimitives.WriteUInt16LittleEndian(image[FormatVersionOffset..], version);
        // The version field lies inside the checksummed range. Without restamping, the forged
        // image would fail as ChecksumMismatch instead of reaching the version checks.
        Stamp(image);
    }

    private static Superblock? Newest(Superblock? a, Superblock? b)
        => a is null ? b : (b is not null && a.Value.Generation < b.Value.Generation ? b : a);

    private static async ValueTask<(Superblock? Superblock, SuperblockFault Fault)> ReadCopyAsync(
        IStorageDevice device, int offset, CancellationToken cancellationToken)
    {
        var buffer = new byte[Size];
        // The length is checked before reading, so a device too short for this copy reports
        // Truncated instead of the read failing. On a fresh volume, copy B stays Truncated until
        // the second write, which targets offset 512.
        if (await device.GetLengthAsync(cancellationToken).ConfigureAwait(false) < offset + Size)
            return (null, SuperblockFault.Truncated);

        await device.ReadExactAsync(offset, buffer, cancellationToken).ConfigureAwait(false);
        return TryRead(buffer, out var parsed, out var fault) ? (parsed, SuperblockFault.None) : (null, fault);
    }

    private static string Describe(SuperblockFault fault) => fault switch
    {
        SuperblockFault.NotADatabase => "is not a AlnoVio database (no magic number)",
        SuperblockFault.ChecksumMismatch => "failed its checksum",
        SuperblockFault.FromTheFuture => "records a format version this build cannot read",
        SuperblockFault.FromThePast => $"records format version {4} or older, which this build cannot read — the record format changed and its pages would be misread rather than rejected",
        SuperblockFault.Truncated => "is past the end of the device",
        _ => "is unreadable",
    };
}
