using System.Buffers.Binary;
using System.Numerics;

namespace Elvitia.Srv.Core.Analytics;

/// <summary>
/// A high-resolution latency distribution with log-linear bucketing, after HdrHistogram.
/// <para>
/// Capacity does not use a counter's average because an average hides exactly the tail latency
/// that determines when a capacity limit is hit: a node whose requests usually take 20 ms and
/// some of which take 4 s is the node that needs to be scaled before its users feel it.
/// </para>
/// <para>
/// Sub-buckets are kept at 3 bits, 8 per power of two, which gives under 12.5 % bucket width
/// in a fixed array of 256 counts, and histograms merge by adding their counts.
/// </para>
/// </summary>
public sealed class LatencyHistogram
{
    /// <summary>The number of bits resolved within each power of two.</summary>
    public const int SubBucketBits = 3;

    private const int SubBucketCount = 1 << SubBucketBits;

    /// <summary>
    /// The number of buckets: the first <see cref="SubBucketCount"/> hold exact small values, and
    /// each power of two above that is split into <see cref="SubBucketCount"/>.
    /// </summary>
    public const int BucketCount = 256;

    private readonly long[] _counts = new long[BucketCount];

    /// <summary>Gets the number of observations recorded.</summary>
    public long Count { get; private set; }

    /// <summary>Gets the largest observation, in microseconds.</summary>
    public long Max { get; private set; }

    /// <summary>Gets the sum of observations, in microseconds.</summary>
    public long Sum { get; private set; }

    /// <summary>
    /// Records an observation.
    /// </summary>
    /// <param name="micros">The latency in microseconds; negative values are ignored.</param>
    public void Record(long micros)
    {
        if (micros < 0)
        {
            return;
        }

        _counts[BucketFor(micros)]++;
        Count++;
        Sum += micros;

        if (micros > Max)
        {
            Max = micros;
        }
    }

    /// <summary>Adds every observation from <paramref name="other"/> to this histogram.</summary>
    public void Merge(LatencyHistogram other)
    {
        ArgumentNullException.ThrowIfNull(other);

        for (int i = 0; i < BucketCount; i++)
        {
            _counts[i] += other._counts[i];
        }

        Count += other.Count;
        Sum += other.Sum;
        // Count and Sum add, but Max cannot, so the larger one is kept.
        Max = Math.Max(Max, other.Max);
    }

    /// <summary>
    /// Gets the latency, in microseconds, at or below which the given fraction of observations fall.
    /// </summary>
    /// <param name="quantile">A value from 0 to 1.</param>
    /// <returns>The latency, or 0 when nothing was recorded.</returns>
    public long Quantile(double quantile)
    {
        if (Count == 0)
        {
            return 0;
        }

        quantile = Math.Clamp(quantile, 0d, 1d);
        // The rank is 1-based: a median over 7 observations is ceil(3.5) = 4, the fourth smallest.
        long rank = (long)Math.Ceiling(quantile * Count);
        // A quantile of 0 yields rank 0, which is raised to 1 so the smallest observation's bucket
        // is returned.
        if (rank <= 0)
        {
            rank = 1;
        }

        long seen = 0;
        for (int i = 0; i < BucketCount; i++)
        {
            seen += _counts[i];
            // Max is 0 only when every observation was 0. With a bucket bound of 1023 and a Max of
            // 1000, the answer is 1000.
            if (seen >= rank)
            {
                // The bucket's upper bound overestimates by up to its width, so it is capped at
                // the tracked maximum.
                return Math.Min(BucketUpperBound(i), Max == 0 ? BucketUpperBound(i) : Max);
            }
        }

        // Reached only when the bucket counts add up to less than Count, as they can in a blob
        // read by FromBytes.
        return Max;
    }

    /// <summary>Gets the arithmetic mean, in microseconds, or 0 when nothing was recorded.</summary>
    public long Mean => Count == 0 ? 0 : Sum / Count;

    /// <summary>
    /// Serializes the histogram sparsely: only occupied buckets are written, each as its index
    /// and count.
    /// </summary>
    /// <returns>The serialized form.</returns>
    public byte[] ToBytes()
    {
        int occupied = 0;
        for (int i = 0; i < BucketCount; i++)
        {
            if (_counts[i] != 0)
            {
                occupied++;
            }
        }

        // The header takes 28 bytes: 4 for the occupied count and 8 each for Count, Sum and Max.
        // Each occupied bucket adds 10 bytes, 2 for its index and 8 for its count, so three
        // occupied buckets make 58 bytes.
        byte[] payload = new byte[28 + occupied * 10];
        Span<byte> span = payload.AsSpan();

        BinaryPrimitives.WriteInt32LittleEndian(span, occupied);
        BinaryPrimitives.WriteInt64LittleEndian(span[4..], Count);
        BinaryPrimitives.WriteInt64LittleEndian(span[12..], Sum);
        BinaryPrimitives.WriteInt64LittleEndian(span[20..], Max);

        int offset = 28;
        for (int i = 0; i < BucketCount; i++)
        {
            if (_counts[i] == 0)
            {
                continue;
            }

            BinaryPrimitives.WriteUInt16LittleEndian(span[offset..], (ushort)i);
            BinaryPrimitives.WriteInt64LittleEndian(span[(offset + 2)..], _counts[i]);
            offset += 10;
        }

        return payload;
    }

    /// <summary>Reconstructs a histogram from <see cref="ToBytes"/> output.</summary>
    public static LatencyHistogram FromBytes(ReadOnlySpan<byte> bytes)
    {
        LatencyHistogram histogram = new();
        if (bytes.IsEmpty)
        {
            // An empty blob reads as an empty histogram rather than an error.
            return histogram;
        }

        if (bytes.Length < 28)
        {
            throw new InvalidDataException("Latency histogram blob is truncated.");
        }

        int occupied = BinaryPrimitives.ReadInt32LittleEndian(bytes);
        histogram.Count = BinaryPrimitives.ReadInt64LittleEndian(bytes[4..]);
        histogram.Sum = BinaryPrimitives.ReadInt64LittleEndian(bytes[12..]);
        histogram.Max = BinaryPrimitives.ReadInt64LittleEndian(bytes[20..]);

        if (occupied < 0 || bytes.Length < 28 + occupied * 10)
        {
            throw new InvalidDataException("Latency histogram blob is truncated.");
        }

        int offset = 28;
        for (int i = 0; i < occupied; i++)
        {
            ushort index = BinaryPrimitives.ReadUInt16LittleEndian(bytes[offset..]);
            long value = BinaryPrimitives.ReadInt64LittleEndian(bytes[(offset + 2)..]);
            offset += 10;

            if (index >= BucketCount)
            {
                throw new InvalidDataException($"Latency histogram bucket index {index} is out of range.");
            }

            // Count, Sum and Max are taken from the header as stored, not recomputed from these
            // counts. A repeated index keeps its last count.
            histogram._counts[index] = value;
        }

        return histogram;
    }

    // Values below the sub-bucket count map directly so a 1 us and a 7 us request are not
    // conflated. Larger values take the position of their highest set bit as the power of two
    // and the three bits beneath it as the sub-bucket.
    internal static int BucketFor(long micros)
    {
        if (micros < SubBucketCount)
        {
            return (int)micros;
        }

        // Here micros is at least 8, so magnitude is at least 3. For 1000 (binary 1111101000),
        // magnitude is 9 and the three bits below the top give sub = 7. The bucket is (9 - 3 + 1)
        // * 8 + 7 = 63.
        int magnitude = 63 - BitOperations.LeadingZeroCount((ulong)micros);
        int sub = (int)((micros >> (magnitude - SubBucketBits)) & (SubBucketCount - 1));
        // The + 1 skips the first 8 buckets, which hold the exact values 0 to 7, so magnitude 3
        // (values 8 to 15) starts at bucket 8.
        int bucket = ((magnitude - SubBucketBits + 1) * SubBucketCount) + sub;

        // Values past the last bucket are clamped into it rather than throwing.
        return Math.Min(bucket, BucketCount - 1);
    }

    internal static long BucketUpperBound(int bucket)
    {
        if (bucket < SubBucketCount)
        {
            return bucket;
        }

        int magnitude = (bucket / SubBucketCount) - 1;
        int sub = bucket % SubBucketCount;
        int shift = magnitude + SubBucketBits;

        // This is the inverse of BucketFor, with shift again the top bit position. Bucket 63 gives
        // (8 + 7 + 1) << 6 - 1 = 1023, so it spans 960 to 1023. The last bucket, 255, ends at 2^34
        // - 1 microseconds, about 4.8 hours, and larger values are clamped into it.
        return ((long)(SubBucketCount + sub + 1) << (shift - SubBucketBits)) - 1;
    }
}
