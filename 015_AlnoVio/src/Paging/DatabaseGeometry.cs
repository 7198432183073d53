using System.Buffers.Binary;
using AlnoVio.Buffers;
using AlnoVio.Primitives;
using AlnoVio.Storage;
using AlnoVio.Transactions;

namespace AlnoVio.Paging;

/// <summary>
/// Everything about a database that is fixed once it exists: which database it is, the size
/// of one page, and where the transaction maps sit. Derived from the superblock rather than
/// from the options a call happens to pass, so it cannot drift from the file it describes.
/// </summary>
/// <remarks>
/// The page size is the one number here with no way back. Every file offset in the system is
/// a page number multiplied by it, so a database created at one size opened at another does
/// not fail to open — it reads garbage that happens to have the right shape. That is why
/// <see cref="EnsurePageSize"/> exists.
/// </remarks>
public readonly record struct DatabaseGeometry
{
    /// <summary>Which database this is, so a data file cannot be opened as another one's.</summary>
    public required Guid DatabaseId { get; init; }

    /// <summary>Bytes in one page on the device.</summary>
    public required int PageSize { get; init; }

    /// <summary>
    /// The timeline recorded in the superblock.
    /// </summary>
    public required uint Timeline { get; init; }

    /// <summary>Where the two lifecycle maps sit. See <see cref="TransactionMaps.Layout"/>.</summary>
    public required TransactionMaps.Layout MapLayout { get; init; }

    /// <summary>
    /// Opens a buffer pool positioned at this geometry. The pool is handed its page size
    /// rather than being asked to infer it — a pool that guessed would be guessing at exactly
    /// the number that has to be right.
    /// </summary>
    public BufferPool OpenBufferPool(IStorageDevice device, int frameCount = 1024)
        => new(device, checked((int)PageSize), frameCount);

    /// <summary>
    /// Opens the transaction maps at this geometry.
    /// </summary>
    /// <remarks>
    /// <paramref name="layout"/> defaults to <see cref="MapLayout"/>, which is where a
    /// database puts its maps.
    /// </remarks>
    public TransactionMaps OpenTransactionMaps(BufferPool pool, AlnoVio.Recovery.PageMutator mutator, AlnoVio.Indexing.IPageAllocator allocator,
        TransactionMaps.Layout? layout = null)
        => TransactionMaps.Create(pool, mutator, allocator, layout ?? MapLayout, checked((int)PageSize));

    /// <summary>
    /// Refuses a page size the file was not made with, so opening at the wrong size is
    /// reported as such instead of as a checksum failure on some page.
    /// </summary>
    public void EnsurePageSize(int pageSize)
    {
        // The mismatch is reported as a corrupt data file rather than as a bad argument, so
        // callers handle it like any other file that does not fit the database.
        if (pageSize != PageSize)
        {
            throw new StorageDeviceException(StorageFaultKind.Corrupt, "data",
                $"database was written with {PageSize}-byte pages but opened as {pageSize}");
        }
    }

    /// <summary>
    /// Refuses a data file that belongs to a different database.
    /// </summary>
    public void EnsureBelongsTo(Guid databaseId)
    {
        // This is compared against the identity read from a data file. Any difference is refused,
        // because page numbers from one database mean nothing in another.
        if (databaseId != DatabaseId)
        {
            throw new StorageDeviceException(StorageFaultKind.Corrupt, "data",
                $"data file belongs to a different database ({DatabaseId:D}, not {databaseId:D})");
        }
    }
}

/// <summary>
/// An opened database: its fixed geometry and the recorder that moves it forward.
/// </summary>
public readonly record struct OpenedDatabase(DatabaseGeometry Geometry, SuperblockRecorder Recorder);

/// <summary>
/// Creating and opening database files.
/// </summary>
public static class DatabaseFile
{
    /// <summary>
    /// Creates an empty database on <paramref name="device"/>.
    /// </summary>
    /// <remarks>
    /// The superblock starts at timeline 1, and a device already holding a superblock at
    /// either copy is refused rather than rewritten — creating over a database must be a
    /// positive act, because the layout written below is not the layout the old data is on.
    /// </remarks>
    public static async ValueTask<OpenedDatabase> CreateAsync(IStorageDevice device, DatabaseOptions options,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(device);
        // Allocation map pages reserve a fixed 64-byte header. A page smaller than that could not
        // hold even the header.
        ArgumentOutOfRangeException.ThrowIfLessThan(options.PageSize, 64);
        // Page headers store offsets in 16-bit fields, so a page must not be larger than they can address.
        ArgumentOutOfRangeException.ThrowIfGreaterThan(options.PageSize, (int)ushort.MaxValue);

        // Both copies are checked, so a device whose primary copy was lost but whose mirror
        // survived is still recognised as a database.
        var (primary, mirror) = await Superblock.ReadBothAsync(device, cancellationToken).ConfigureAwait(false);
        if (primary is not null || mirror is not null)
        {
            // The primary copy is preferred only for the message. If it is null, the check above
            // guarantees the mirror is not.
            var existing = primary ?? mirror!.Value;
            throw new StorageDeviceException(StorageFaultKind.Corrupt, device.Name,
                $"device already holds a database ({existing.DatabaseId:D}); creating over it would " +
                "leave its data on the pages while the new layout points at different ones");
        }

        // The identity, page size and map layout are fixed here and never rewritten. Every later
        // open takes them from this superblock.
        var recorder = await SuperblockRecorder.CreateAsync(device, new Superblock
        {
            DatabaseId = options.DatabaseId,
            PageSize = options.PageSize,
            Timeline = 1,
            MapLayout = options.MapLayout,
        }, cancellationToken).ConfigureAwait(false);

        // Geometry is read back from what the recorder holds, not from the options, so the
        // returned value describes the file as written.
        return new OpenedDatabase(GeometryOf(recorder.Current), recorder);
    }

    /// <summary>
    /// Opens an existing database from its device.
    /// </summary>
    public static async ValueTask<OpenedDatabase> OpenAsync(IStorageDevice device, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(device);
        // Opening takes no options. Page size, identity and map layout all come from the device,
        // so a caller cannot open at a size of its own choosing.
        var recorder = await SuperblockRecorder.OpenAsync(device, cancellationToken).ConfigureAwait(false);
        return new OpenedDatabase(GeometryOf(recorder.Current), recorder);
    }

    /// <summary>
    /// This is the one mapping from superblock to geometry, so create and open cannot disagree
    /// about what a database looks like.
    /// </summary>
    private static DatabaseGeometry GeometryOf(Superblock superblock) => new()
    {
        DatabaseId = superblock.DatabaseId,
        PageSize = superblock.PageSize,
        Timeline = superblock.Timeline,
        MapLayout = superblock.MapLayout,
    };
}
