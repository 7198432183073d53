using System.IO.Hashing;

namespace AlnoVio.Indexing;

/// <summary>
/// A blocked Bloom filter: each key hashes to one 64-byte block, and its k bits are confined to
/// that block, so a probe is a single cache-line read. Built once when a run is created and then
/// immutable: cheap to share, and its bytes are exactly what is persisted with the run.
/// </summary>
/// <remarks>
/// Double hashing (h1 + i·h2) derives the k probes from a single XxHash3 value, which is all a
/// Bloom filter needs. At ten bits per key the false-positive rate is about 1 %.
/// </remarks>
public sealed class BloomFilter
{
    private const int BlockBytes = 64;
    private const int BlockBits = BlockBytes * 8;

    private readonly byte[] _bits;
    private readonly int _blockCount;
    private readonly int _hashCount;

    private BloomFilter(byte[] bits, int blockCount, int hashCount)
    {
        _bits = bits;
        _blockCount = blockCount;
        _hashCount = hashCount;
    }

    /// <summary>The size of the filter in bytes, exactly what is persisted.</summary>
    public int SizeInBytes => _bits.Length;

    /// <summary>Builds a filter over <paramref name="keys"/>, sizing it for <paramref name="bitsPerKey"/> bits each.</summary>
    public static BloomFilter Build(IReadOnlyList<byte[]> keys, int bitsPerKey = 10)
    {
        ArgumentNullException.ThrowIfNull(keys);

        // This takes the ceiling of keys times bitsPerKey over 512 bits, with at least one block.
        // For example, 1000 keys at 10 bits give 10000 bits, which is 20 blocks (1280 bytes), and
        // an empty key list still gets one block.
        var blockCount = Math.Max(1, (Math.Max(1, keys.Count) * bitsPerKey + BlockBits - 1) / BlockBits);
        var filter = new BloomFilter(new byte[blockCount * BlockBytes], blockCount, HashCountFor(bitsPerKey));
        foreach (var key in keys) filter.Add(key);
        return filter;
    }

    /// <summary>Reconstitutes a filter from its persisted words.</summary>
    public static BloomFilter FromBytes(byte[] bits, int hashCount)
    {
        ArgumentNullException.ThrowIfNull(bits);
        // The hash count cannot be recovered from the bytes, so it must be the value persisted
        // with them. The block count comes from the length alone.
        return new BloomFilter(bits, Math.Max(1, bits.Length / BlockBytes), hashCount);
    }

    /// <summary>The filter words, for persisting after <see cref="Build"/>.</summary>
    public ReadOnlySpan<byte> Bits => _bits;

    /// <summary>The number of hash functions in use, needed to rebuild with <see cref="FromBytes"/>.</summary>
    public int HashCount => _hashCount;

    private void Add(ReadOnlySpan<byte> key)
    {
        var (block, h1, h2) = Locate(key);
        for (var i = 0; i < _hashCount; i++)
        {
            // Wrapping uint arithmetic is harmless because 2^32 is a multiple of 512, and because
            // h2 is odd the first 512 probes land on distinct bits, so up to 8 hashes never repeat
            // a bit.
            var bit = (int)((h1 + (uint)i * h2) % BlockBits);
            _bits[block * BlockBytes + (bit >> 3)] |= (byte)(1 << (bit & 7));
        }
    }

    /// <summary>⟨false⟩ only when the key is certainly absent; ⟨true⟩ means it *might* be present.</summary>
    public bool MightContain(ReadOnlySpan<byte> key)
    {
        var (block, h1, h2) = Locate(key);
        for (var i = 0; i < _hashCount; i++)
        {
            var bit = (int)((h1 + (uint)i * h2) % BlockBits);
            if ((_bits[block * BlockBytes + (bit >> 3)] & (1 << (bit & 7))) == 0) return false;
        }
        return true;
    }

    private (int Block, uint H1, uint H2) Locate(ReadOnlySpan<byte> key)
    {
        // Build and every later probe must derive identical positions, so changing the hash
        // invalidates persisted filters.
        var hash = XxHash3.HashToUInt64(key);
        // The high half selects the block and the low half seeds the positions, so the two are
        // derived from the same 64 bits without correlating badly.
        return ((int)((hash >> 32) % (uint)_blockCount), (uint)hash, (uint)(hash >> 32) | 1);
    }

    /// <summary>
    /// This rounds bitsPerKey times ln 2 and caps the result at 8, so 10 bits per key gives 7
    /// probes.
    /// </summary>
    private static int HashCountFor(int bitsPerKey) => Math.Clamp((int)Math.Round(bitsPerKey * 0.693), 1, 8);
}
