namespace AlnoVio.Storage;

/// <summary>What a storage device can promise.</summary>
[Flags]
public enum StorageCapabilities
{
    /// <summary>
    /// Each capability is its own bit, so a device's promises combine with OR.
    /// </summary>
    None = 0,
    SynchronousIo = 1 << 0,
    DurableFlush = 1 << 1,
    PowerSafeFlush = 1 << 2,
    Preallocate = 1 << 3,
    Truncate = 1 << 4,
    ScatterGather = 1 << 5,
    ConcurrentWriters = 1 << 6,
    StableAfterFlush = 1 << 7,
}
