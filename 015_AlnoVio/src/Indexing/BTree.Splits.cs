using System.Buffers.Binary;
using AlnoVio.Buffers;
using AlnoVio.Paging;
using AlnoVio.Primitives;

namespace AlnoVio.Indexing;

public sealed partial class BTree
{
    /// <summary>
    /// Places a child's separator after its parent has itself split into
    /// <paramref name="parentPageId"/> (left) and <paramref name="newNodePageId"/> (right) at
    /// <paramref name="newSeparator"/>: the half whose key range holds the split child takes it.
    /// </summary>
    private void InsertSeparatorInto(
        Xid writer,
        PageId parentPageId,
        PageId newNodePageId,
        byte[] newSeparator,
        byte[] separator,
        PageId leftPageId,
        PageId rightPageId)
    {
        // Keys below the parent's separator stay on its left half, so the split child, whose
        // range the child separator falls in, sits on the same side as that separator.
        var target = separator.AsSpan().SequenceCompareTo(newSeparator) < 0 ? parentPageId : newNodePageId;

        Span<byte> pointer = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(pointer, leftPageId.Value);

        using var page = _pool.Fix(target, PageLatchMode.Write);
        var node = new BTreeNode(page.Bytes);
        int index = node.Search(separator, out _);
        if (!node.TryInsertAt(index, separator, pointer))
        {
            node.Compact();
            index = node.Search(separator, out _);
            if (!node.TryInsertAt(index, separator, pointer))
                throw new InvalidOperationException(
                    $"a separator did not fit on half of split node {target.Value}; the split left it too full");
        }

        RepointToRight(node, index + 1, leftPageId, rightPageId);
        Touch(page, writer);
    }

    /// <summary>
    /// Grows the tree by one level: a new root over the old root's two halves, routing keys
    /// below <paramref name="separator"/> left.
    /// </summary>
    private void GrowRoot(PageId leftPageId, PageId rightPageId, byte[] separator, Xid writer)
    {
        int level;
        using (var left = _pool.Fix(leftPageId, PageLatchMode.Read))
        {
            level = new BTreeNode(left.Bytes).Level + 1;
        }

        var rootPageId = _allocator.Allocate();
        using (var page = _pool.FixNew(rootPageId, _objectId, PageType.BTreeInner))
        {
            var root = BTreeNode.Initialise(page.Bytes, rootPageId, _objectId, level);

            Span<byte> pointer = stackalloc byte[4];
            BinaryPrimitives.WriteUInt32LittleEndian(pointer, leftPageId.Value);
            root.TryInsertAt(0, separator, pointer);
            root.RightmostChild = rightPageId;

            // Logged as a full image, as every new node is.
            Touch(page, writer);
        }

        RootPageId = rootPageId;
    }
}
