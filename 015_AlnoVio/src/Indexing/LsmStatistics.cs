namespace AlnoVio.Indexing;

/// <summary>Never-reset counters of an <see cref="LsmPathIndex"/>.</summary>
public readonly record struct LsmStatistics(
    long EntriesWritten,
    long DocumentsIndexed,
    long BytesFlushed,
    long BytesCompacted,
    long Flushes,
    long Compactions,
    long MemtableKeysExamined);
