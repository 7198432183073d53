using System.Buffers.Binary;

namespace AlnoVio.Indexing;

/// <summary>
/// Packs keys and fixed-size payloads into one block's worth of bytes, prefix-compressed against the key before
/// each and restart-pointed every <see cref="LsmBlock.RestartInterval"/> entries.
///
/// The block is the page's bytes, header through tail, and <see cref="Finish"/> writes into this buffer rather
/// than returning one.
///
/// Keys must arrive in ascending order and this does not sort them — a run's writer reads a sorted memtable
/// and a compactor reads sorted runs, so the order is right by construction, and the writer throws if an
/// entry goes in out of order rather than writing a block a reader would answer from wrongly.
/// </summary>
public ref struct LsmBlockWriter
{
    private readonly Span<byte> _block;
    private readonly int _payloadSize;

    /// <summary>The most recently added key, against which the next entry's prefix is compressed and its order checked.</summary>
    private readonly byte[] _previous;

    /// <summary>Where the next entry begins; the header at the front and the restart array at the back are reserved.</summary>
    private int _end;

    private int _previousLength;
    private int _count;
    private int _restarts;

    /// <param name="block">The page's full contents — this writer takes <see cref="Span{T}.Length"/> as the capacity.</param>
    /// <param name="payloadSize">The fixed payload size, which the header commits to.</param>
    public LsmBlockWriter(Span<byte> block, int payloadSize)
    {
        // A zero payload size is refused here, not just a negative one.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(payloadSize);
        if(block.Length <= LsmBlock.HeaderSize)
            throw new ArgumentException($"a block of {block.Length} bytes cannot hold a {LsmBlock.HeaderSize}-byte header", nameof(block));

        _block = block;
        _payloadSize = payloadSize;

        // Sized to the block, which bounds any key the block can hold.
        _previous = new byte[block.Length];
        // Entries start right after the header; the header itself is written only by Finish.
        _end = LsmBlock.HeaderSize;
    }

    public readonly int Count => _count;

    /// <summary>The bytes the header, the entries and the restart array are using.</summary>
    public readonly int UsedBytes => _end + (_restarts * 2);

    /// <summary>
    /// Adds an entry, or reports that it did not fit.
    ///
    /// <c>false</c> means this block is full and the entry belongs on the next one — the caller's signal to start
    /// that block. An entry that no block could ever hold throws instead, so a caller does not loop starting
    /// blocks that will refuse it.
    /// </summary>
    public bool TryAdd(ReadOnlySpan<byte> key, ReadOnlySpan<byte> payload)
    {
        if(payload.Length != _payloadSize)
            throw new ArgumentException($"this block's payloads are {_payloadSize} bytes and this one is {payload.Length}", nameof(payload));
        // Only the first entry skips the check; an equal key is refused too, so a block never
        // holds a duplicate.
        if(_count > 0 && key.SequenceCompareTo(_previous.AsSpan(0, _previousLength)) <= 0)
            throw new ArgumentException(
                "keys must arrive in ascending order and this one does not; a run is built from a sorted memtable or a merge, so arriving out of order means the source was not sorted",
                nameof(key));

        // Restart points fall on entries 0, 16, 32 and so on, which is what LsmBlock's index /
        // RestartInterval arithmetic relies on.
        var restart = _count % LsmBlock.RestartInterval == 0;

        // A restart entry stores its key whole, so the reader can seek to it without decoding the entries before it.
        // Sharing against the previous key would save a handful of bytes per interval and cost a decode on every seek
        // that lands inside the interval.
        var shared = restart ? 0 : CommonPrefix(_previous.AsSpan(0, _previousLength), key);
        var unshared = key.Length - shared;

        // Example: 3 shared and 5 unshared bytes with a 9-byte payload take 1 + 1 + 5 + 9 = 16
        // bytes.
        var entrySize = LsmBlock.VarintSize(shared) + LsmBlock.VarintSize(unshared) + unshared + _payloadSize;
        var restartsAfter = _restarts + (restart ? 1 : 0);
        var arrayAfter = restartsAfter * 2;

        // An entry too big for an empty block, stored whole with its restart point, fits on no block at all, so this
        // throws rather than have the caller start a block it will refuse and loop. Otherwise the entry fits when it
        // and the restart array, grown by any restart point it adds, stay within the block.
        var worstCaseEntry = LsmBlock.HeaderSize + LsmBlock.VarintSize(0) + LsmBlock.VarintSize(key.Length) + key.Length + _payloadSize;
        // The extra two bytes are the restart slot a lone entry on an empty block would need.
        if(worstCaseEntry + sizeof(ushort) > _block.Length)
            throw new ArgumentException(
                $"an entry with a {key.Length}-byte key fits in no block of {_block.Length} bytes, so no number of new blocks would take it",
                nameof(key));

        // Nothing has been written or counted yet, so a refused entry leaves the writer as it was
        // and can go whole onto the next block.
        if(_end + entrySize + arrayAfter > _block.Length) return false;

        if(restart)
        {
            // The new restart point goes at the front of the restart array, which grows from the block's tail toward the entries.
            ++_restarts;
            // With _restarts already incremented, the first restart point lands in the block's
            // last two bytes, matching LsmBlock.RestartAt(block, 0).
            BinaryPrimitives.WriteUInt16LittleEndian(_block[LsmBlock.RestartArrayStart(_block.Length, _restarts)..], (ushort)_end);
        }

        _end += LsmBlock.WriteVarint(_block[_end..], shared);
        _end += LsmBlock.WriteVarint(_block[_end..], unshared);
        key[shared..].CopyTo(_block[_end..]);
        _end += unshared;
        payload.CopyTo(_block[_end..]);
        _end += _payloadSize;

        // The fit check above keeps every accepted key shorter than the block, so it fits in
        // _previous.
        key.CopyTo(_previous);
        _previousLength = key.Length;
        ++_count;
        return true;
    }

    /// <summary>
    /// Writes the header, which commits the entries added so far.
    /// </summary>
    public void Finish()
        => LsmBlock.WriteHeader(_block, _count, _restarts, _payloadSize, _end);

    /// <summary>
    /// The last key added — the block's fence key.
    /// </summary>
    public readonly ReadOnlySpan<byte> LastKey => _previous.AsSpan(0, _previousLength);

    private static int CommonPrefix(ReadOnlySpan<byte> left, ReadOnlySpan<byte> right)
    {
        // Example: "apple" and "apply" share 4 bytes.
        var limit = Math.Min(left.Length, right.Length);
        var shared = 0;
        while(shared < limit && left[shared] == right[shared])
            ++shared;
        return shared;
    }
}
