using System.Buffers.Binary;
using AlnoVio.Buffers;
using AlnoVio.Paging;
using AlnoVio.Primitives;
using AlnoVio.Recovery;
using AlnoVio.Wal;

namespace AlnoVio.Indexing;

/// <summary>
/// A B+Tree over pages of one kind.
///
/// Every change goes through the page mutator, so it is logged before the page is written.
/// Writers are serialised through one gate; concurrent readers are fine.
/// </summary>
public sealed partial class BTree
{
    private readonly BufferPool _pool;
    private readonly PageMutator _mutator;
    private readonly IPageAllocator _allocator;
    private readonly ObjectId _objectId;

    // An insert that still does not fit after this many splits is a bug, not a full tree.
    private const int MaximumSplitAttempts = 64;

    private readonly Lock _writeGate = new Lock();

    public BTree(BufferPool pool, PageMutator mutator, IPageAllocator allocator,
        ObjectId objectId, PageId rootPageId)
    {
        _pool = pool ?? throw new ArgumentNullException(nameof(pool));
        _mutator = mutator ?? throw new ArgumentNullException(nameof(mutator));
        _allocator = allocator ?? throw new ArgumentNullException(nameof(allocator));
        _objectId = objectId;
        RootPageId = rootPageId;
    }

    public PageId RootPageId { get; private set; }

    public int Height
    {
        get
        {
            using var page = _pool.Fix(RootPageId, PageLatchMode.Read);
            // A leaf root has level 0, which gives a height of 1.
            return new BTreeNode(page.Bytes).Level + 1;
        }
    }

    /// <summary>Allocates and initialises a new, empty tree.</summary>
    public static BTree Create(BufferPool pool, PageMutator mutator, IPageAllocator allocator,
        ObjectId objectId, Xid writer = default)
    {
        ArgumentNullException.ThrowIfNull(pool);
        ArgumentNullException.ThrowIfNull(mutator);
        ArgumentNullException.ThrowIfNull(allocator);

        var rootPageId = allocator.Allocate();
        using (var page = pool.FixNew(rootPageId, objectId, PageType.BTreeLeaf))
        {
            BTreeNode.Initialise(page.Bytes, rootPageId, objectId, level: 0);
            var tree = new BTree(pool, mutator, allocator, objectId, rootPageId);
            // The new empty root is logged as a full image so it can be rebuilt on recovery.
            tree.Touch(page, writer);
            return tree;
        }
    }

    public bool TryGet(ReadOnlySpan<byte> key, out byte[] value)
    {
        var leaf = DescendToLeaf(key);
        while (true)
        {
            using var page = _pool.Fix(leaf, PageLatchMode.Read);
            var node = new BTreeNode(page.Bytes);

            int index = node.Search(key, out bool found);
            if (!found)
            {
                // A split after the descent may have moved the key's range to the right sibling.
                if (index >= node.Count && !node.RightSibling.IsNone)
                {
                    leaf = node.RightSibling;
                    continue;
                }

                // A miss returns an empty array, never null.
                value = [];
                return false;
            }

            // The value is copied because the span points into the buffered page, which is released on
            // return.
            value = node.ValueAt(index).ToArray();
            return true;
        }
    }

    /// <summary>
    /// The leaf <paramref name="key" /> descends to at the current root.
    /// </summary>
    public PageId LocateLeaf(ReadOnlySpan<byte> key) => DescendToLeaf(key);

    /// <summary>
    /// Inserts the entry, replacing an existing value for the same key.
    /// </summary>
    /// <remarks>
    /// <paramref name="leafHint" />, when not <see cref="PageId.None" />, is tried first as the
    /// destination leaf. A hint that is not a leaf, or on which the entry cannot be placed without a
    /// split, falls back to a descent from the root.
    /// </remarks>
    public bool Insert(ReadOnlySpan<byte> key, ReadOnlySpan<byte> value, Xid writer = default, PageId leafHint = default)
    {
        ValidateEntrySize(key, value);

        using var _ = _writeGate.EnterScope();

        if (!leafHint.IsNone)
        {
            // The hint may predate a split, so a key past the hinted leaf's last entry is not placed
            // there while the leaf has a right sibling.
            if (TryInsertOnLeaf(
                    leafHint,
                    key,
                    value,
                    writer,
                    out var stillHot,
                    trustLeaf: false))
            {
                return true;
            }

            // The hinted leaf could not take the entry.
            return InsertUnlocked(key, value, writer);
        }

        return InsertUnlocked(key, value, writer);
    }

    /// <summary>
    /// Inserts an ordered batch of entries, packing runs that land on the same leaf under one latch.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Consecutive keys that descend to the same leaf are applied together: a run of more than one
    /// entry is logged as one <see cref="WalRecordType.BTreeInsertBatch" /> record, a single entry as an
    /// ordinary insert. When nothing can be packed (the leaf is not the right one, a key already exists,
    /// or the entry needs a split) the entry goes through the ordinary single-entry path and the walk
    /// resumes from the leaf the key now lives in.
    /// </para>
    /// <para>
    /// Keys must be in ascending order so that a run over one leaf stays a contiguous range.
    /// </para>
    /// </remarks>
    /// <param name="keys">Ascending B+Tree keys, one per entry.</param>
    /// <param name="values">Entry values, one per key (pass <c>null</c> to store empty values).</param>
    /// <param name="writer">The transaction inserting the batch.</param>
    /// <param name="leafHints">Optional per-key leaf page IDs used to start a run without a descent;
    /// <c>null</c> means none are used.</param>
    /// <param name="pageImageBulk">
    /// When <c>true</c>, entries are placed directly on the leaf and the leaf is logged as a full page
    /// image rather than as a batch record.
    /// </param>
    /// <param name="keyLengths">Optional per-key lengths, for keys stored in longer buffers.</param>
    public void InsertMany(
        IReadOnlyList<byte[]> keys,
        IReadOnlyList<byte[]>? values = null,
        Xid writer = default,
        IReadOnlyList<PageId>? leafHints = null,
        bool pageImageBulk = false,
        IReadOnlyList<int>? keyLengths = null)
    {
        ArgumentNullException.ThrowIfNull(keys);
        if (keys.Count == 0) return;
        if (values is not null && values.Count != keys.Count)
            throw new ArgumentException($"{keys.Count} key(s) and {values.Count} value(s)", nameof(values));
        if (leafHints is not null && leafHints.Count != keys.Count)
            throw new ArgumentException($"{keys.Count} key(s) and {leafHints.Count} leaf hint(s)", nameof(leafHints));
        if (keyLengths is not null && keyLengths.Count != keys.Count)
            throw new ArgumentException($"{keys.Count} key(s) and {keyLengths.Count} key length(s)", nameof(keyLengths));

        // Every entry is checked before the gate is taken and before anything is written, so one
        // oversized entry rejects the whole batch with no change.
        for (int check = 0; check < keys.Count; check++)
        {
            ValidateEntrySize(
                KeySpan(keys, keyLengths, check),
                values is null ? ReadOnlySpan<byte>.Empty : values[check]);
        }

        // One shared empty array is used for every entry when no values are given.
        byte[] empty = [];
        var effectiveValues = values;

        using var _ = _writeGate.EnterScope();
        int index = 0;
        PageId reusableLeaf = default;
        bool reusableLeafStillHot = false;

        while (index < keys.Count)
        {
            var key = KeySpan(keys, keyLengths, index);
            var value = effectiveValues is null ? empty : effectiveValues[index];
            PageId target;

            // A hot leaf is reused without a descent. If the next key does not belong on it,
            // TryPackOntoLeaf returns zero and the key takes the single-entry path.
            if (reusableLeafStillHot)
            {
                target = reusableLeaf;
            }
            else
            {
                if (leafHints is not null && !leafHints[index].IsNone)
                {
                    target = leafHints[index];
                }
                else
                {
                    target = DescendToLeaf(key);
                }
            }

            int applied = TryPackOntoLeaf(
                target,
                keys,
                effectiveValues,
                empty,
                index,
                writer,
                pageImageBulk,
                keyLengths,
                out bool stillHot);
            if (applied > 0)
            {
                index += applied;
                reusableLeaf = target;
                reusableLeafStillHot = stillHot;
                continue;
            }

            // Nothing packed: the single-entry path places the entry, splitting if it must, and the
            // next run starts from the leaf the key now lives in.
            InsertUnlocked(key, value, writer);
            // The descent after the single-entry path finds the leaf the key now lives in, which
            // may have changed in a split. That leaf is marked hot so the next key is tried there
            // first.
            reusableLeaf = DescendToLeaf(key);
            reusableLeafStillHot = true;
            index++;
        }
    }

    private static ReadOnlySpan<byte> KeySpan(
        IReadOnlyList<byte[]> keys, IReadOnlyList<int>? keyLengths, int index) =>
        keyLengths is null ? keys[index] : keys[index].AsSpan(0, keyLengths[index]);

    /// <summary>
    /// Applies the ordered entries from <paramref name="start" /> onward to the given leaf under a single
    /// latch and reports how many were applied. Zero means the first entry could not be placed there
    /// (wrong leaf, existing key or no room) and the leaf is untouched. Packing stops at the first entry
    /// that reaches the right sibling's first key or does not fit.
    /// </summary>
    private int TryPackOntoLeaf(
        PageId leafPageId,
        IReadOnlyList<byte[]> keys,
        IReadOnlyList<byte[]>? values,
        byte[] empty,
        int start,
        Xid writer,
        bool pageImageBulk,
        IReadOnlyList<int>? keyLengths,
        out bool stillHot)
    {
        stillHot = true;
        using var page = _pool.Fix(leafPageId, PageLatchMode.Write);
        var node = new BTreeNode(page.Bytes);

        if (!node.IsLeaf)
        {
            stillHot = false;
            return 0;
        }

        // The right sibling's first key bounds what may land on this leaf.
        byte[]? rightBoundary = null;
        var rightSibling = node.RightSibling;
        if (!rightSibling.IsNone
            && _pool.TryFix(rightSibling, PageLatchMode.Read, out var siblingPage))
        {
            using (siblingPage)
            {
                var sibling = new BTreeNode(siblingPage.Bytes);
                if (sibling.IsLeaf && sibling.Count > 0) rightBoundary = sibling.KeyAt(0).ToArray();
            }
        }

        if (pageImageBulk)
        {
            // Entries go straight onto the page, which is then logged as a full image.
            int logged = 0;
            for (int candidate = start; candidate < keys.Count; candidate++)
            {
                var key = KeySpan(keys, keyLengths, candidate);
                var value = values is null ? empty : values[candidate];

                if (rightBoundary is not null
                    && key.SequenceCompareTo(rightBoundary) >= 0)
                {
                    // Once something has been placed, a key that belongs elsewhere ends the run;
                    // the caller handles that key next.
                    if (logged != 0) break;
                    stillHot = false;
                    return 0;
                }

                int insertIndex = node.Search(key, out bool found);
                // An existing key, a key before this leaf's first one, or a key past its end while a
                // right sibling's range is unknown does not belong in this run.
                if (found
                    || (insertIndex == 0 && node.Count > 0 && key.SequenceCompareTo(node.KeyAt(0)) < 0)
                    || (rightBoundary is null && !rightSibling.IsNone && insertIndex >= node.Count && logged > 0))
                {
                    if (logged != 0) break;
                    stillHot = false;
                    return 0;
                }

                if (!node.HasRoomFor(key.Length, value.Length)
                    || !node.TryInsertAt(insertIndex, key, value))
                {
                    if (logged != 0) break;
                    stillHot = false;
                    return 0;
                }

                logged++;
            }

            if (logged == 0)
            {
                stillHot = false;
                return 0;
            }

            // The whole run is logged as one page image after all its entries are placed.
            Touch(page, writer);
            // The leaf stays hot only if an eight-byte key with an empty value would still fit.
            stillHot = node.HasRoomFor(8, 0);
            return logged;
        }

        // Packing is tried on a copy of the page. The live leaf changes only when the logged
        // record is applied through the mutator, so returning zero at any point below leaves the
        // leaf untouched.
        var preImage = page.Bytes.ToArray();
        var image = new BTreeNode(preImage);
        int packed = 0;
        // The payload size is a running total: it starts at two bytes and each packed entry adds
        // four bytes plus its key and value. For example, two entries with 8-byte keys and 16-byte
        // values give 2 + 28 + 28 = 58 bytes.
        var end = 2;
        for (int candidate = start; candidate < keys.Count; candidate++)
        {
            var key = KeySpan(keys, keyLengths, candidate);
            var value = values is null ? empty : values[candidate];
            if (rightBoundary is not null
                && key.SequenceCompareTo(rightBoundary) >= 0)
            {
                if (packed != 0) break;
                stillHot = false;
                return 0;
            }

            int insertIndex = image.Search(key, out bool foundOnImage);
            // With a right sibling whose first key is unknown, a key past this leaf's end may belong
            // to the sibling; stop once something has been packed.
            if (rightBoundary is null && !rightSibling.IsNone && insertIndex >= image.Count && packed > 0)
            {
                break;
            }

            if (foundOnImage)
            {
                if (packed != 0) break;
                stillHot = false;
                return 0;
            }

            // Only the copy has changed so far, so returning zero here still leaves the live leaf
            // as it was, even after earlier entries were packed onto the copy.
            if (insertIndex == 0 && image.Count > 0 && key.SequenceCompareTo(image.KeyAt(0)) < 0)
            {
                stillHot = false;
                return 0;
            }

            if (!image.HasRoomFor(key.Length, value.Length))
            {
                if (packed != 0) break;
                stillHot = false;
                return 0;
            }

            var entryEnd = end + 4 + key.Length + value.Length;

            // The batch payload must stay within 65535 bytes. The entry that would cross that
            // limit is left for the next run rather than failing this one.
            if (entryEnd > UInt16.MaxValue)
                break;

            if (!image.TryInsertAt(insertIndex, key, value))
            {
                if (packed != 0) break;
                stillHot = false;
                return 0;
            }

            end = entryEnd;
            packed++;
        }

        if (packed == 0)
        {
            stillHot = false;
            return 0;
        }

        // A single entry is logged as an ordinary insert.
        if (packed == 1)
        {
            var key = KeySpan(keys, keyLengths, start);
            var value = (values is null ? empty : values[start]);
            // The position is searched again on the live page, because the index found on the copy
            // is not kept.
            int targetIndex = node.Search(key, out bool existing);
            if (existing || !node.HasRoomFor(key.Length, value.Length))
            {
                stillHot = false;
                return 0;
            }

            LogInsert(page, targetIndex, key, value, writer);
            stillHot = true;
            return 1;
        }

        IReadOnlyList<byte[]> aggregateValues;
        if (values is null)
        {
            // The array is sized start + packed so that positions start to start + packed - 1 line
            // up with the keys. For example, start 5 and packed 3 give an 8-slot array with slots
            // 5 to 7 holding the empty value and slots 0 to 4 left null.
            var emptyValues = new byte[start + packed][];
            for (int i = 0; i < packed; i++) emptyValues[start + i] = empty;
            aggregateValues = emptyValues;
        }
        else
        {
            aggregateValues = values;
        }

        // The payload is sized from the running total computed while packing, which counts exactly
        // the entries being logged.
        var payload = new byte[end];
        BTreeInsertBatchPayload.Write(payload, keys, aggregateValues, start, packed, keyLengths);

        if (_mutator.Mutate(page, WalRecordType.BTreeInsertBatch, writer, payload).IsInvalid)
            throw new InvalidOperationException(
                "the log refused a B+Tree insert batch; the entries were not applied");

        // The leaf counts as still hot only if it has room for an eight-byte key with an empty
        // value. Only then does the caller start the next run on it without a descent.
        stillHot = new BTreeNode(page.Bytes).HasRoomFor(8, 0);
        return packed;
    }

    /// <summary>
    /// Applies a single entry onto a known leaf; the caller holds the write gate. Returns
    /// <see langword="false"/> if the page is not the right leaf or the entry does not fit.
    /// </summary>
    private bool TryInsertOnLeaf(
        PageId leafPageId,
        ReadOnlySpan<byte> key,
        ReadOnlySpan<byte> value,
        Xid writer,
        out bool stillHot,
        bool trustLeaf = false)
    {
        stillHot = true;
        using var page = _pool.Fix(leafPageId, PageLatchMode.Write);
        var node = new BTreeNode(page.Bytes);

        if (!node.IsLeaf)
        {
            stillHot = false;
            return false;
        }

        int index = node.Search(key, out bool found);
        // A key past the last entry may belong to the right sibling unless the caller vouches for
        // this leaf.
        if (!found && index >= node.Count)
        {
            if (!node.RightSibling.IsNone && !trustLeaf)
            {
                stillHot = false;
                return false;
            }
        }
        // A key before the first entry belongs to a leaf further left.
        if (!found && index == 0 && node.Count > 0 && key.SequenceCompareTo(node.KeyAt(0)) < 0)
        {
            stillHot = false;
            return false;
        }

        if (found)
        {
            var existing = node.ValueAt(index);
            if (existing.Length == value.Length)
            {
                LogDelete(page, key, writer);
                var updatedNode = new BTreeNode(page.Bytes);
                int updateIndex = updatedNode.Search(key, out bool stillFound);
                if (!stillFound && updatedNode.HasRoomFor(key.Length, value.Length))
                {
                    LogInsert(page, updateIndex, key, value, writer);
                    return true;
                }
                stillHot = false;
                return false;
            }

            if (!node.HasRoomFor(key.Length, value.Length))
            {
                node.RemoveAt(index);
                if (!node.TryInsertAt(index, key, value))
                {
                    // The removal is logged so the page matches the log before the caller falls back.
                    Touch(page, writer);
                    stillHot = false;
                    return false;
                }
                Touch(page, writer);
                return true;
            }

            LogDelete(page, key, writer);
            var currentNode = new BTreeNode(page.Bytes);
            int restored = currentNode.Search(key, out bool foundAfterDelete);
            if (!foundAfterDelete && currentNode.HasRoomFor(key.Length, value.Length))
            {
                LogInsert(page, restored, key, value, writer);
                return true;
            }

            stillHot = false;
            return false;
        }

        if (node.HasRoomFor(key.Length, value.Length))
        {
            LogInsert(page, index, key, value, writer);
            return true;
        }

        stillHot = false;
        return false;
    }

    private void ValidateEntrySize(ReadOnlySpan<byte> key, ReadOnlySpan<byte> value)
    {
        if (key.IsEmpty)
            throw new ArgumentException("a B+Tree key may not be empty", nameof(key));

        // For example, a 8192-byte page gives a maximum of 8192 - 64 - 12 = 8116 and a third of
        // that is 2705. With the ten bytes of overhead counted, key plus value may then be at most
        // 2695 bytes.
        var maximum = _pool.PageSize - MaximumSplitAttempts - 12;

        // A third of a page leaves room for a split to land every entry somewhere even in the
        // worst case, where each half ends up one entry away from the other.
        if (key.Length + value.Length + 10 > maximum / 3)
            throw new ArgumentException(
                $"entry of {key.Length + value.Length} bytes is too large for a {_pool.PageSize}-byte node; " +
                "values this size need overflow pages", nameof(value));
    }

    private bool InsertUnlocked(ReadOnlySpan<byte> key, ReadOnlySpan<byte> value, Xid writer)
    {
        // Each attempt descends again, because a split or expansion changes which leaf the key
        // belongs to. The result is true when a new key was added and false when an existing value
        // was replaced.
        for (int attempt = 0; attempt < MaximumSplitAttempts; attempt++)
        {
            var path = DescendRecordingPath(key);
            var leafPageId = path[^1];

            bool mayNeedAnExpansion = false;
            using (var page = _pool.Fix(leafPageId, PageLatchMode.Write))
            {
                var node = new BTreeNode(page.Bytes);
                int index = node.Search(key, out bool exists);

                if (exists)
                {
                    // A value of the same length is replaced by a logged delete followed by a
                    // logged insert. A different length is edited directly on the page, and the
                    // whole page is then logged as an image.
                    if (node.ValueAt(index).Length == value.Length)
                    {
                        LogDelete(page, key, writer);
                        var updatedNode = new BTreeNode(page.Bytes);
                        int updateIndex = updatedNode.Search(key, out bool stillExists);
                        if (!stillExists && updatedNode.HasRoomFor(key.Length, value.Length))
                        {
                            LogInsert(page, updateIndex, key, value, writer);
                            return false;
                        }
                    }
                    else
                    {
                        node.RemoveAt(index);
                        if (node.TryInsertAt(index, key, value))
                        {
                            Touch(page, writer);
                            return false;
                        }

                        // The removal is logged, and a leaf left with fewer than two entries is
                        // expanded rather than split.
                        Touch(page, writer);
                        mayNeedAnExpansion = node.Count < 2;
                    }
                }
                else
                {
                    if (node.HasRoomFor(key.Length, value.Length))
                    {
                        LogInsert(page, index, key, value, writer);
                        return true;
                    }

                    // Dead bytes can make a page look full when compacting would make the entry fit,
                    // and that is much cheaper than a split.
                    node.Compact();
                    // The compacted page is logged as an image before the insert is retried on it.
                    Touch(page, writer);

                    index = node.Search(key, out exists);
                    if (!exists && node.HasRoomFor(key.Length, value.Length))
                    {
                        LogInsert(page, index, key, value, writer);
                        return true;
                    }

                    // A leaf with fewer than two entries cannot be split; it is expanded into a new
                    // right sibling instead.
                    mayNeedAnExpansion = !exists && node.Count < 2;
                }
            }

            // An expansion that succeeds places the entry itself. Otherwise the leaf is split and
            // the next attempt places the key.
            if (mayNeedAnExpansion && ExpandUndersizedLeaf(path, key, value, writer))
                return true;

            SplitLeaf(path, key, writer);
        }

        throw new InvalidOperationException(
            $"an entry still did not fit after {MaximumSplitAttempts} splits; the size guard above " +
            "should have made this impossible");
    }

    /// <summary>
    /// Makes room on a leaf holding fewer than two entries: the smaller of its entry and the new one
    /// stays, the larger moves to a new right sibling, and a separator is placed in the parent.
    /// </summary>
    private bool ExpandUndersizedLeaf(
        List<PageId> path,
        ReadOnlySpan<byte> key,
        ReadOnlySpan<byte> value,
        Xid writer)
    {
        var leafPageId = path[^1];

        byte[]? existingKey = null;
        byte[]? existingValue = null;
        PageId originalRightSibling = default;

        using (var page = _pool.Fix(leafPageId, PageLatchMode.Write))
        {
            var node = new BTreeNode(page.Bytes);
            if (node.Count >= 2) return false;

            originalRightSibling = node.RightSibling;

            // Compact before inspecting the survivor so dead bytes are not mistaken for an entry.
            node.Compact();

            if (node.Count == 0)
            {
                if (!node.TryInsertAt(0, key, value))
                    throw new InvalidOperationException(
                        "empty leaf could not accept an entry after compaction; entry may exceed page usable space");

                Touch(page, writer);
                return true;
            }

            // The resident entry is copied out because the latch is released before the right page
            // is allocated.
            existingKey = node.KeyAt(0).ToArray();
            existingValue = node.ValueAt(0).ToArray();

            if (key.SequenceCompareTo(existingKey) == 0)
            {
                // Same key as the resident entry: replace it in place.
                node.RemoveAt(0);
                node.Compact();

                if (!node.TryInsertAt(0, key, value))
                    throw new InvalidOperationException(
                        "could not re-insert replacement entry on undersized leaf");

                Touch(page, writer);
                return true;
            }

            if (node.HasRoomFor(key.Length, value.Length))
            {
                // Compaction made room after all.
                int index = node.Search(key, out _);
                LogInsert(page, index, key, value, writer);
                return true;
            }

            // Commit the compaction even though the right half still has to be allocated and written.
            Touch(page, writer);
        }

        // The new page is allocated with no latch held on the leaf.
        var rightCandidate = _allocator.Allocate();

        ReadOnlySpan<byte> leftKey, leftValue, rightKey, rightValue;

        if (key.SequenceCompareTo(existingKey!) < 0)
        {
            leftKey = key;
            leftValue = value;
            rightKey = existingKey;
            rightValue = existingValue!;
        }
        else
        {
            leftKey = existingKey!;
            leftValue = existingValue!;
            rightKey = key;
            rightValue = value;
        }

        using (var page = _pool.Fix(leafPageId, PageLatchMode.Write))
        {
            var node = new BTreeNode(page.Bytes);
            // The latch was released in between, so the entry count is checked again before the
            // leaf is rewritten.
            if (node.Count >= 2) return false;

            node.Compact();

            if (node.Count == 1 && !node.KeyAt(0).SequenceEqual(leftKey))
            {
                // The resident entry is the one moving right: replace it with the left entry.
                node.RemoveAt(0);
                node.Compact();

                if (!node.TryInsertAt(0, leftKey, leftValue))
                    throw new InvalidOperationException(
                        "could not place left half after undersized-leaf expand");
            }
            else if (node.Count == 0
                && !node.TryInsertAt(0, leftKey, leftValue))
            {
                throw new InvalidOperationException(
                    "could not place left half after undersized-leaf expand");
            }

            // The left leaf links to the new right leaf. The right leaf takes over the old
            // sibling, so the leaf chain stays in key order.
            node.RightSibling = rightCandidate;
            Touch(page, writer);
        }

        using (var page = _pool.FixNew(rightCandidate, _objectId, PageType.BTreeLeaf))
        {
            var right = BTreeNode.Initialise(page.Bytes, rightCandidate, _objectId, 0);
            right.RightSibling = originalRightSibling;

            if (!right.TryInsertAt(0, rightKey, rightValue))
                throw new InvalidOperationException(
                    "could not place right half after undersized-leaf expand");

            Touch(page, writer);
        }

        var separator = ShortestSeparator(leftKey, rightKey);
        PropagateSeparator(writer, path, depth: path.Count - 2,
            leftPageId: leafPageId, rightPageId: rightCandidate, separator: separator);

        return true;
    }

    public bool Delete(ReadOnlySpan<byte> key, Xid writer = default)
    {
        using var _ = _writeGate.EnterScope();

        var leafPageId = DescendToLeaf(key);
        using var page = _pool.Fix(leafPageId, PageLatchMode.Write);
        var node = new BTreeNode(page.Bytes);

        // The search only checks that the key exists; the logged record performs the delete.
        node.Search(key, out bool exists);
        if (!exists) return false;

        LogDelete(page, key, writer);
        return true;
    }

    /// <summary>
    /// Visits, in key order, every entry in <c>[from, toExclusive)</c>.
    /// </summary>
    /// <remarks>
    /// A struct visitor rather than a delegate: the scan yields one call per row for a whole
    /// table. Returning false from <see cref="IEntryVisitor.Visit" /> ends the walk.
    ///
    /// Keys and values are handed out as spans over the buffered page, valid only for the
    /// duration of the call - see <see cref="IEntryVisitor" />.
    /// </remarks>
    public void Visit<TVisitor>(byte[]? from, byte[]? to, ref TVisitor visitor)
        where TVisitor : struct, IEntryVisitor
        => Visit(from, to, ref visitor, out _);

    /// <summary>
    /// Visits a B+Tree range and reports the leaf page where the walk began.
    /// </summary>
    public void Visit<TVisitor>(
        byte[]? from,
        byte[]? to,
        ref TVisitor visitor,
        out PageId startLeaf)
        where TVisitor : struct, IEntryVisitor
    {
        // A null upper bound means no upper bound. A null lower bound becomes empty, which starts
        // at the leftmost leaf.
        Visit(from ?? [], to ?? [], stopAtUpperBound: to is not null, ref visitor,
            out startLeaf);
    }

    /// <summary>
    /// Visits a range whose upper bound applies only when <paramref name="stopAtUpperBound" /> is set,
    /// so an empty upper bound can still be a real boundary. An empty lower bound starts at the
    /// leftmost leaf.
    /// </summary>
    public void Visit<TVisitor>(
        ReadOnlySpan<byte> from,
        ReadOnlySpan<byte> toExclusive,
        bool stopAtUpperBound,
        ref TVisitor visitor,
        out PageId startLeaf)
        where TVisitor : struct, IEntryVisitor
    {
        startLeaf = from.IsEmpty
            ? DescendToLeftmostLeaf()
            : DescendToLeaf(from);

        var leaf = startLeaf;
        // Only the first leaf starts partway through, at the lower bound; later leaves start at
        // their first entry.
        bool firstLeaf = !from.IsEmpty;

        while (!leaf.IsNone)
        {
            using var page = _pool.Fix(leaf, PageLatchMode.Read);
            var node = new BTreeNode(page.Bytes);
            // The sibling is read while the latch is held, because the page may change once it is
            // released.
            var rightSibling = node.RightSibling;

            int start = firstLeaf ? node.Search(from, out _) : 0;
            firstLeaf = false;

            for (int i = start; i < node.Count; i++)
            {
                ReadOnlySpan<byte> key = node.KeyAt(i);
                if (stopAtUpperBound && key.SequenceCompareTo(toExclusive) >= 0) return;
                if (!visitor.Visit(key, node.ValueAt(i))) return;
            }

            leaf = rightSibling;
        }
    }

    /// <summary>
    /// Returns entries in <c>[from, to)</c> in key order.
    /// </summary>
    /// <remarks>
    /// A convenience over <see cref="Visit{TVisitor}(byte[], byte[], ref TVisitor)" />: pipeline
    /// work should visit, because this copies every key and value it yields. Each leaf's entries are
    /// copied out under its latch and yielded with no page held.
    /// </remarks>
    public IEnumerable<(byte[] Key, byte[] Value)> Scan(byte[]? from = null, byte[]? to = null)
    {
        var lowerBound = from ?? [];
        var leaf = lowerBound.Length != 0 ? DescendToLeaf(lowerBound) : DescendToLeftmostLeaf();

        while (!leaf.IsNone)
        {
            var collected = new List<(byte[], byte[])>();
            bool stop = false;
            PageId rightSibling;

            // The latch is released before entries are yielded, so a slow consumer holds no page.
            using (var page = _pool.Fix(leaf, PageLatchMode.Read))
            {
                var node = new BTreeNode(page.Bytes);
                rightSibling = node.RightSibling;

                int start = lowerBound.Length != 0 ? node.Search(lowerBound, out _) : 0;
                for (int i = start; i < node.Count; i++)
                {
                    var key = node.KeyAt(i);
                    if (to is not null && key.SequenceCompareTo(to) >= 0)
                    {
                        stop = true;
                        break;
                    }

                    collected.Add((key.ToArray(), node.ValueAt(i).ToArray()));
                }
            }

            foreach (var entry in collected)
                yield return entry;

            if (stop) yield break;

            // Later leaves start at their first entry.
            lowerBound = [];
            leaf = rightSibling;
        }
    }

    /// <summary>
    /// Returns entries in <c>[from, to)</c> in DESCENDING key order, copied out.
    ///
    /// <para>The walk descends to the leaf holding the upper bound, recording the path of inner
    /// nodes and child positions taken, and steps back one leaf at a time through
    /// <see cref="StepBack" />. Each leaf's entries are copied out under its latch and yielded with
    /// no page held.</para>
    /// </summary>
    public IEnumerable<(byte[] Key, byte[] Value)> ScanBackward(byte[]? from = null, byte[]? to = null)
    {
        var path = new List<(PageId Page, int Child)>();
        var leaf = Descend(to, path);
        var toBound = to;

        while (!leaf.IsNone)
        {
            var collected = new List<(byte[], byte[])>();
            bool stop = false;

            using (var page = _pool.Fix(leaf, PageLatchMode.Read))
            {
                var node = new BTreeNode(page.Bytes);
                // Search gives the position the bound would take, so one less is the last key
                // below it, which keeps the upper bound exclusive. For example, with keys [b, d,
                // f], to = e gives start 1 (d) and to = d gives start 0 (b). A bound below every
                // key gives -1 and nothing from this leaf.
                int start = toBound is null ? node.Count - 1 : node.Search(toBound, out _) - 1;

                for (int i = start; i >= 0; i--)
                {
                    var key = node.KeyAt(i);
                    if (from is not null && key.SequenceCompareTo(from) < 0)
                    {
                        stop = true;
                        break;
                    }

                    collected.Add((key.ToArray(), node.ValueAt(i).ToArray()));
                }
            }

            foreach (var entry in collected)
                yield return entry;

            if (stop) yield break;

            // Later leaves start at their last entry.
            toBound = null;
            leaf = StepBack(path);
        }
    }

    public IEnumerable<PageId> Pages()
    {
        var pending = new Queue<PageId>();
        pending.Enqueue(RootPageId);

        while (pending.Count > 0)
        {
            var pageId = pending.Dequeue();
            yield return pageId;

            // An ID is yielded before its page is checked, so an ID whose page does not exist is
            // still reported but not expanded.
            if (!_pool.PageExists(pageId)) continue;

            using var page = _pool.Fix(pageId, PageLatchMode.Read);
            var node = new BTreeNode(page.Bytes);
            if (node.IsLeaf) continue;

            for (int i = 0; i < node.Count; i++) pending.Enqueue(node.ChildAt(i));
            if (!node.RightmostChild.IsNone) pending.Enqueue(node.RightmostChild);
        }
    }


    public bool Validate(out string? failureReason)
    {
        var visited = new HashSet<uint>();
        return ValidateSubtree(RootPageId, null, null, visited, out failureReason);
    }

    private bool ValidateSubtree(
        PageId pageId,
        byte[]? lowerBound,
        byte[]? upperBound,
        HashSet<uint> visited,
        out string? failureReason)
    {
        // Page IDs are tracked across the whole walk, so a page reached along two paths is caught.
        if (!visited.Add(pageId.Value))
        {
            failureReason = $"page {pageId.Value} is reachable twice; the tree is not a tree";
            return false;
        }

        var children = new List<(PageId Child, byte[]? Lower, byte[]? Upper)>();

        using (var page = _pool.Fix(pageId, PageLatchMode.Read))
        {
            var node = new BTreeNode(page.Bytes);
            if (!node.Validate(out failureReason))
            {
                failureReason = $"page {pageId.Value}: {failureReason}";
                return false;
            }

            for (int i = 0; i < node.Count; i++)
            {
                var key = node.KeyAt(i);

                // A child's subtree must sit strictly between the separators around it. Checking
                // only the immediate parent is not enough: a key could drift below its parent's
                // minimum and still look ordered from inside one node.
                if (lowerBound is not null && key.SequenceCompareTo(lowerBound) < 0)
                {
                    failureReason = $"page {pageId.Value}: key {i} falls below the separator bounding this subtree";
                    return false;
                }

                if (upperBound is not null && key.SequenceCompareTo(upperBound) >= 0)
                {
                    failureReason = $"page {pageId.Value}: key {i} reaches the separator bounding this subtree";
                    return false;
                }
            }

            if (node.IsLeaf)
            {
                failureReason = null;
                return true;
            }

            if (node.Count == 0)
            {
                failureReason = $"page {pageId.Value}: an inner node must hold at least one separator";
                return false;
            }

            for (int i = 0; i < node.Count; i++)
            {
                // Child i is bounded by the separators on either side of it. The rightmost child
                // lies between the last separator and this node's own upper bound.
                var lower = i == 0 ? lowerBound : node.KeyAt(i - 1).ToArray();
                children.Add((node.ChildAt(i), lower, node.KeyAt(i).ToArray()));
            }
            children.Add((node.RightmostChild, node.KeyAt(node.Count - 1).ToArray(), upperBound));
        }

        // Children are checked after the parent's latch is released, so at most one page is
        // latched at a time.
        foreach (var (child, lower, upper) in children)
        {
            if (child.IsNone)
            {
                failureReason = $"page {pageId.Value} has a missing child pointer";
                return false;
            }

            if (!ValidateSubtree(child, lower, upper, visited, out failureReason))
                return false;
        }

        failureReason = null;
        return true;
    }

    // Reads only: descending takes each node's latch once and releases it before moving on, so a
    // reader holds at most one page at a time.
    private PageId DescendToLeaf(ReadOnlySpan<byte> key)
    {
        var pageId = RootPageId;

        while (true)
        {
            PageId next;
            PageRef page;

            page = _pool.Fix(pageId, PageLatchMode.Read);
            try
            {
                var node = new BTreeNode(page.Bytes);
                if (node.IsLeaf) return pageId;
                next = node.FindChild(key);
            }
            finally
            {
                page.Dispose();
            }

            pageId = next;
        }
    }

    /// <summary>
    /// Records every page visited while descending, down to and including the leaf.
    /// </summary>
    /// <remarks>
    /// The splitting path has to see all of these: a split at any depth can push a separator into
    /// any ancestor.
    /// </remarks>
    private List<PageId> DescendRecordingPath(ReadOnlySpan<byte> key)
    {
        var path = new List<PageId>();
        var pageId = RootPageId;

        while (true)
        {
            path.Add(pageId);

            PageId next;
            PageRef page;

            page = _pool.Fix(pageId, PageLatchMode.Read);
            try
            {
                var node = new BTreeNode(page.Bytes);
                if (node.IsLeaf) return path;
                next = node.FindChild(key);
            }
            finally
            {
                page.Dispose();
            }

            pageId = next;
        }
    }

    // Reads only, one latch at a time, as DescendToLeaf does.
    private PageId DescendToLeftmostLeaf()
    {
        var pageId = RootPageId;

        while (true)
        {
            PageId next;
            PageRef page;

            page = _pool.Fix(pageId, PageLatchMode.Read);
            try
            {
                var node = new BTreeNode(page.Bytes);
                if (node.IsLeaf) return pageId;
                next = node.Count > 0 ? node.ChildAt(0) : node.RightmostChild;
            }
            finally
            {
                page.Dispose();
            }

            pageId = next;
        }
    }

    /// <summary>
    /// Descends to the leaf where a backward scan ending at <paramref name="key" /> must start,
    /// recording each inner node and the child position taken, so <see cref="StepBack" /> can walk
    /// back from it. The child position is a <c>0..Count</c> index into the node, <c>Count</c>
    /// meaning its rightmost child. Nothing is latched between steps.
    ///
    /// <para>A <paramref name="key" /> of <c>null</c> starts at the tree's rightmost leaf.</para>
    /// </summary>
    private PageId Descend(byte[]? key, List<(PageId Page, int Child)> path)
    {
        var pageId = RootPageId;

        while (true)
        {
            PageId next;
            int child;

            using (var page = _pool.Fix(pageId, PageLatchMode.Read))
            {
                var node = new BTreeNode(page.Bytes);
                if (node.IsLeaf) return pageId;

                // A key equal to a separator takes the child to its right, matching the rule that
                // a separator routes keys at or above it rightwards. For example, with separators
                // [m, t], key t gives position 2 (= Count, the rightmost child), key p gives
                // position 1, and a null key gives Count.
                child = key is null ? node.Count : node.Search(key, out bool equal) + (equal ? 1 : 0);
                next = child >= node.Count ? node.RightmostChild : node.ChildAt(child);
            }

            path.Add((pageId, child));
            pageId = next;
        }
    }

    /// <summary>
    /// Moves a backward walk to the previous leaf: pops entries whose child position has reached
    /// zero (that node is exhausted), steps the deepest survivor to its next smaller child, then
    /// descends that child's rightmost spine recording further entries. Returns
    /// <see cref="PageId.None" /> once the walk has covered the whole tree.
    /// </summary>
    private PageId StepBack(List<(PageId Page, int Child)> path)
    {
        while (path.Count > 0 && path[^1].Child == 0) path.RemoveAt(path.Count - 1);
        if (path.Count == 0) return PageId.None;

        var (parent, child) = path[^1];
        // The recorded position moves one child left before that child is read, so a later
        // StepBack continues from it.
        path[^1] = (parent, child - 1);

        PageId pageId;
        using (var page = _pool.Fix(parent, PageLatchMode.Read))
        {
            var node = new BTreeNode(page.Bytes);
            pageId = node.ChildAt(child - 1);
        }

        while (true)
        {
            PageId next;
            int rightmost;

            using (var page = _pool.Fix(pageId, PageLatchMode.Read))
            {
                var node = new BTreeNode(page.Bytes);
                if (node.IsLeaf) return pageId;

                // Count marks the rightmost child in the same convention Descend uses, so StepBack
                // can later step left from it.
                rightmost = node.Count;
                next = node.RightmostChild;
            }

            path.Add((pageId, rightmost));
            pageId = next;
        }
    }

    private void SplitLeaf(List<PageId> path, ReadOnlySpan<byte> key, Xid writer)
    {
        var leafPageId = path[^1];

        var (rightPageId, separator) = SplitNode(leafPageId, key, writer);

        PropagateSeparator(writer, path, depth: path.Count - 2,
            leftPageId: leafPageId, rightPageId: rightPageId, separator: separator);
    }

    /// <summary>
    /// Makes <paramref name="separator" /> route keys at or above it to <paramref name="rightPageId" />
    /// under the parent at <paramref name="depth" />, splitting full ancestors on the way up and
    /// growing a new root once the path runs out.
    /// </summary>
    private void PropagateSeparator(
        Xid writer,
        List<PageId> path,
        int depth,
        PageId leftPageId,
        PageId rightPageId,
        byte[] separator)
    {
        var pointer = new byte[4];

        for (; depth >= 0; depth--)
        {
            var parentPageId = path[depth];

            bool placed = false;
            using (var page = _pool.Fix(parentPageId, PageLatchMode.Write))
            {
                var node = new BTreeNode(page.Bytes);

                int index = node.Search(separator, out bool exists);
                // The new entry's value is the left page, so keys below the separator keep going
                // to it.
                BinaryPrimitives.WriteUInt32LittleEndian(pointer, leftPageId.Value);

                if (node.TryInsertAt(index, separator, pointer))
                {
                    // The slot after the new separator used to route to the left page and must now
                    // route to the right one. For example, a parent [(m to A)] with rightmost
                    // child B, after B splits into B and C at t, becomes [(m to A), (t to B)] with
                    // rightmost child C.
                    RepointToRight(node, index + 1, leftPageId, rightPageId);
                    Touch(page, writer);
                    placed = true;
                }
            }

            if (placed) return;

            // The parent is full too: split it, place the separator, and carry the parent's own
            // split up to the next level.
            var (newNodePageId, newSeparator) = SplitNode(parentPageId, default, writer);
            InsertSeparatorInto(writer, parentPageId, newNodePageId, newSeparator, separator,
                leftPageId, rightPageId);

            // The parent's own split is carried up as the next separator to place, one level
            // higher.
            leftPageId = parentPageId;
            rightPageId = newNodePageId;
            separator = newSeparator;
        }

        GrowRoot(leftPageId, rightPageId, separator, writer);
    }

    private static void RepointToRight(BTreeNode parent, int index, PageId leftPageId, PageId rightPageId)
    {
        Span<byte> newPointer = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(newPointer, rightPageId.Value);

        // Only a slot that still names the left page is repointed; any other child is left alone.
        if (index < parent.Count)
        {
            if (parent.ChildAt(index) == leftPageId) parent.ReplaceValueAt(index, newPointer);
            return;
        }

        // A parent with no rightmost child also takes the right page as its rightmost child.
        if (parent.RightmostChild == leftPageId || parent.RightmostChild.IsNone)
            parent.RightmostChild = rightPageId;
    }

    // Moves the entries from the split point onward into a new right sibling. A key that sorts past
    // every entry of the rightmost leaf looks like an ascending insert, so the left leaf stays full and
    // only its last entry moves; otherwise the split is by size, so each half holds about half the bytes.
    private (PageId RightPageId, byte[] Separator) SplitNode(
        PageId pageId,
        ReadOnlySpan<byte> key,
        Xid writer)
    {
        var rightPageId = _allocator.Allocate();

        var moved = new List<(byte[] Key, byte[] Value)>();
        int level;
        bool leaf;
        PageId rightSibling;
        PageId rightmostChild;
        byte[] separator;

        using (var page = _pool.Fix(pageId, PageLatchMode.Write))
        {
            var node = new BTreeNode(page.Bytes);
            level = node.Level;
            leaf = node.IsLeaf;
            rightSibling = node.RightSibling;
            rightmostChild = node.RightmostChild;

            if (node.Count < 2)
            {
                // Compact before giving up on a node too small to split.
                node.Compact();
                Touch(page, writer);

                if (node.Count < 2)
                {
                    throw new InvalidOperationException(
                        "a node with fewer than two entries cannot be split; compact the leaf or use " +
                        "ExpandUndersizedLeaf before calling SplitNode");
                }
            }

            int split;
            // An insert past the last key of the rightmost leaf looks ascending. Only the last
            // entry moves, so a run of increasing keys leaves full leaves behind instead of
            // half-empty ones.
            if (leaf && rightSibling.IsNone
                && !key.IsEmpty
                && key.SequenceCompareTo(node.KeyAt(node.Count - 1)) > 0)
            {
                split = node.Count - 1;
            }
            else
            {
                int total = 0;
                for (int i = 0; i < node.Count; i++)
                {
                    total += node.KeyAt(i).Length + node.ValueAt(i).Length + 10;
                }

                // Both loops count ten bytes on top of each key and value, the same per-entry
                // overhead the size guard uses. The split starts at 1 and the loop stops before
                // the last entry, so each half keeps at least one entry. For example, four 30-byte
                // entries give a total of 120 and stop at a left size of 60, so split = 2.
                split = 1;
                int leftSize = 0;
                for (int i = 0; i < node.Count - 1; i++)
                {
                    leftSize += node.KeyAt(i).Length + node.ValueAt(i).Length + 10;
                    split = i + 1;
                    if (leftSize * 2 >= total) break;
                }
            }

            for (int i = split; i < node.Count; i++)
            {
                moved.Add((node.KeyAt(i).ToArray(), node.ValueAt(i).ToArray()));
            }

            // A leaf's separator only has to fall between the two halves, so it is shortened; an
            // inner node pushes its first moved key up as it is.
            separator = leaf
                ? ShortestSeparator(node.KeyAt(split - 1), moved[0].Key)
                : moved[0].Key;

            // Entries are removed from the end so that the indexes still to be removed do not
            // shift.
            for (int i = node.Count - 1; i >= split; i--) node.RemoveAt(i);
            node.Compact();
            // The left node now links to the new right node, which takes over the old right
            // sibling, so a sibling walk still passes every node in order.
            node.RightSibling = rightPageId;

            if (!leaf)
            {
                // The entry pushed up to the parent leaves its child behind as this node's
                // rightmost child.
                node.RightmostChild = new PageId(BinaryPrimitives.ReadUInt32LittleEndian(moved[0].Value));
            }

            Touch(page, writer);
        }

        using (var page = _pool.FixNew(rightPageId, _objectId, leaf ? PageType.BTreeLeaf : PageType.BTreeInner))
        {
            var node = BTreeNode.Initialise(page.Bytes, rightPageId, _objectId, level);
            node.RightSibling = rightSibling;

            // In an inner node the first moved entry went up as the separator, and its child
            // became the left node's rightmost child, so it is not copied again.
            int start = leaf ? 0 : 1;
            for (int i = start; i < moved.Count; i++)
            {
                node.TryInsertAt(i - start, moved[i].Key, moved[i].Value);
            }

            // The right inner node keeps the rightmost child the whole node had before the split.
            if (!leaf) node.RightmostChild = rightmostChild;
            Touch(page, writer);
        }

        return (rightPageId, separator);
    }

    /// <summary>
    /// The shortest prefix of <paramref name="right" /> that still sorts above <paramref name="left" />:
    /// up to and including the first byte where the two differ, or one byte past their shared length.
    /// </summary>
    private static byte[] ShortestSeparator(ReadOnlySpan<byte> left, ReadOnlySpan<byte> right)
    {
        // The shortest prefix of right that is above left. For example, "apple" and "apricot" give
        // "apr", and "a" and "abcd" give "ab". When right is no longer than the shared part, it is
        // returned whole.
        int shared = Math.Min(left.Length, right.Length);
        int common = 0;
        while (common < shared && left[common] == right[common]) common++;

        if (common < shared) return right.Slice(0, common + 1).ToArray();
        if (right.Length <= shared) return right.ToArray();

        return right.Slice(0, shared + 1).ToArray();
    }

    // Logged through the mutator, which applies the insert to the page.
    private void LogInsert(PageRef page, int index, ReadOnlySpan<byte> key, ReadOnlySpan<byte> value, Xid writer)
    {
        int size = BTreeInsertPayload.SizeFor(key.Length, value.Length);
        // Payloads of up to 256 bytes go on the stack and larger ones on the heap, which keeps
        // stack use bounded.
        Span<byte> payload = size <= 256 ? stackalloc byte[size] : new byte[size];
        BTreeInsertPayload.Write(payload, index, key, value);
        if (_mutator.Mutate(page, WalRecordType.BTreeInsert, writer, payload).IsInvalid)
            throw new InvalidOperationException(
                "the log refused a B+Tree insert; the entry was not applied and the tree would be short one");
    }

    // Logged through the mutator, which applies the delete to the page.
    private void LogDelete(PageRef page, ReadOnlySpan<byte> key, Xid writer)
    {
        int size = BTreeDeletePayload.SizeFor(key.Length);
        Span<byte> payload = size <= 256 ? stackalloc byte[size] : new byte[size];
        BTreeDeletePayload.Write(payload, key);
        if (_mutator.Mutate(page, WalRecordType.BTreeDelete, writer, payload).IsInvalid)
            throw new InvalidOperationException(
                "the log refused a B+Tree delete; the entry is still present and would outlive its row");
    }

    // Seals the page's checksum and logs its full image.
    private void Touch(PageRef page, Xid writer)
    {
        // The checksum is updated first so that the logged image carries it.
        page.Header.UpdateChecksum();
        _mutator.LogFullPageImage(page, writer);
    }
}
