namespace AlnoVio.Indexing;

/// <summary>One sorted, immutable run of an LSM index, in memory or persisted to pages.</summary>
public interface ILsmRun
{
    int Level { get; }
    long Sequence { get; }
    BloomFilter Filter { get; }
    int Count { get; }
    ReadOnlySpan<byte> FirstKey { get; }
    ReadOnlySpan<byte> LastKey { get; }
    long SizeInBytes { get; }
    bool TryGet(ReadOnlySpan<byte> key, out PathIndexEntry entry);
    IEnumerable<(byte[] Key, PathIndexEntry Entry)> Scan(byte[] from, byte[] to);
    IEnumerable<(byte[] Key, PathIndexEntry Entry)> ScanAll();
    bool Overlaps(ILsmRun other);
}
