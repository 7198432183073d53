namespace AlnoVio.Heap;

/// <summary>What <see cref="HeapFile.Probe"/> finds at a row id for a snapshot.</summary>
public enum VersionPresence
{
    Missing,
    Visible,
    Dead,
    InFlight,
    Invisible,
    /// <summary>Removed outright rather than versioned; never returned by <see cref="HeapFile.Probe"/>.</summary>
    HardDelete,
}
