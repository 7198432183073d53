namespace AlnoVio.Wal;

/// <summary>What a commit waits for before it returns.</summary>
public enum DurabilityLevel
{
    /// <summary>No flush: nothing is promised across a crash.</summary>
    None,
    /// <summary>Flushed on every tick of the log barrier, no interval.</summary>
    Fast,
    /// <summary>Group commit: the commit waits for its records to be flushed.</summary>
    Batch,
    /// <summary>Every commit is flushed and the log drained on every tick.</summary>
    Full,
}
