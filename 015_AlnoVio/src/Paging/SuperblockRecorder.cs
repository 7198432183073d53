using AlnoVio.Primitives;
using AlnoVio.Storage;

namespace AlnoVio.Paging;

/// <summary>
/// The single writer of the superblock (<c>docs/storage-format.md</c> §3.3, §9.2):
/// holds the current image and publishes a new generation — checksummed, flushed —
/// on every change.
/// </summary>
/// <remarks>
/// Thread-safe: every update runs under one lock.
/// </remarks>
public sealed class SuperblockRecorder
{
    private readonly IStorageDevice _device;
    private readonly Lock _gate = new();
    /// <summary>
    /// This is replaced only after a write and flush succeed. If the write throws, _current and
    /// Writes keep their previous values.
    /// </summary>
    private Superblock _current;

    /// <summary>How many superblock generations this recorder has written.</summary>
    public long Writes { get; private set; }

    public SuperblockRecorder(IStorageDevice device, Superblock current)
    {
        ArgumentNullException.ThrowIfNull(device);
        _device = device;
        _current = current;
    }

    /// <summary>The most recently read or written superblock image.</summary>
    public Superblock Current { get { lock (_gate) return _current; } }

    /// <summary>Reads the current superblock. Run before recovery: <c>lastCheckpointLsn</c> is the redo bound.</summary>
    public static async ValueTask<SuperblockRecorder> OpenAsync(
        IStorageDevice device, CancellationToken cancellationToken = default)
    {
        // This throws StorageDeviceException when neither copy is valid.
        var current = await Superblock.ReadAsync(device, cancellationToken).ConfigureAwait(false);
        return new SuperblockRecorder(device, current);
    }

    /// <summary>
    /// Writes the first superblock on a brand-new volume.
    /// </summary>
    public static async ValueTask<SuperblockRecorder> CreateAsync(
        IStorageDevice device, Superblock initial, CancellationToken cancellationToken = default)
    {
        // The generation in initial is replaced. On a device with no readable copy, the result is
        // generation 1 at copy A.
        var current = await Superblock.WriteAsync(device, initial, cancellationToken).ConfigureAwait(false);
        return new SuperblockRecorder(device, current);
    }

    /// <summary>
    /// Publishes a new catalog root.
    /// </summary>
    public void RecordCatalogRoot(PageId root)
        => Update(current => current with { CatalogRoot = root });

    /// <summary>
    /// Publishes a new first page of the path-index manifest chain.
    /// </summary>
    public void RecordPathIndexManifest(PageId root)
        => Update(current => current with { PathIndexManifest = root });

    /// <summary>
    /// Publishes the redo bound <paramref name="redoLsn"/>.
    /// </summary>
    public void Record(Lsn redoLsn)
        => Update(current => current with { LastCheckpointLsn = redoLsn });

    private void Update(Func<Superblock, Superblock> change)
    {
        lock (_gate)
        {
            // The change is applied to _current inside the lock, so concurrent updates each see
            // the previous update's result and none is lost. Holding the lock across the device
            // write also keeps the read-both-then-write in WriteAsync from interleaving with
            // another update from this recorder. The calling thread blocks until the flush
            // completes.
            _current = Superblock.WriteAsync(_device, change(_current)).AsTask().GetAwaiter().GetResult();
            Writes++;
        }
    }
}
