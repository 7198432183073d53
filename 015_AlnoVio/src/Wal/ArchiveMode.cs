namespace AlnoVio.Wal;

/// <summary>Whether finished WAL segments are archived before they are recycled.</summary>
public enum ArchiveMode
{
    None,
    Archive,
}
