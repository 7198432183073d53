using AlnoVio.Heap;
using AlnoVio.Indexing;
using AlnoVio.Primitives;
using AlnoVio.Security;
using AlnoVio.Sql.Catalog;
using AlnoVio.Transactions;
using AlnoVio.Values;

namespace AlnoVio.Execution;

public sealed partial class TableIndexes
{
    /// <summary>
    /// The single-row insert: checks the row's key on every unique index (the
    /// <paramref name="replacing"/> version is skipped), then writes the heap slot and files the
    /// row into every maintained index and the automatic index. A violation throws before the heap
    /// sees the row. The unique lookups hand their encoded key and the leaf they reached to the
    /// filing, so a unique index is not searched twice.
    /// </summary>
    public void EnsureUniqueAndInsert(in AccessToken token,
        HeapFile heap, ElvitiaTransaction transaction, CommitLog commitLog,
        IReadOnlyList<KeyValuePair<PathId, ElvitiaValue>> members, ReadOnlySpan<byte> record,
        Rid replacing = default)
    {
        ArgumentNullException.ThrowIfNull(heap);
        ArgumentNullException.ThrowIfNull(transaction);
        ArgumentNullException.ThrowIfNull(commitLog);
        ArgumentNullException.ThrowIfNull(members);

        // One snapshot of the maintained set serves the whole row, as in the batch path.
        TableIndex[] maintained = _maintained;
        ElvitiaValue[][] keys = RentInsertKeys(maintained);
        byte[][] prefixes = RentUniquePrefixes(maintained.Length);
        int[] prefixLengths = RentUniquePrefixLengths(maintained.Length);
        var leafHints = new PageId[maintained.Length];
        for (int i = 0; i < maintained.Length; i++)
            keys[i] = maintained[i].Index.KeyOf(members);

        Span<Rid> found = stackalloc Rid[8];
        foreach (TableIndex entry in _seekable)
        {
            (CatalogIndex definition, PathIndex index) = entry;
            if (!index.IsUnique) continue;
            int slot = Array.FindIndex(maintained, candidate => ReferenceEquals(candidate.Index, index));
            var key = slot >= 0 ? keys[slot] : index.KeyOf(members);
            if (KeyHasUndefined(key)) continue;
            if (slot >= 0)
            {
                ReadOnlySpan<byte> prefix = EncodeUniquePrefix(prefixes, prefixLengths, slot, key, index);
                DemandKey(in token, heap, transaction, commitLog, definition, index, key, found, replacing,
                    prefix, out leafHints[slot]);
            }
            else
            {
                DemandKey(in token, heap, transaction, commitLog, definition, index, key, found, replacing,
                    out _);
            }
        }

        Rid rid = heap.Insert(in token, transaction, record);
        for (int i = 0; i < maintained.Length; i++)
        {
            PathIndex index = maintained[i].Index;
            // A zero length marks an index whose key was not encoded above; Insert encodes it.
            ReadOnlySpan<byte> prefix = prefixLengths[i] > 0 ? prefixes[i].AsSpan(0, prefixLengths[i]) : default;
            IReadOnlyList<PathId>? coveringPaths = index.CoveringPaths;
            ElvitiaValue[]? covering = null;
            if (coveringPaths is not null && coveringPaths.Count > 0)
            {
                covering = new ElvitiaValue[coveringPaths.Count];
                index.FillCovering(members, covering);
            }

            index.Insert(keys[i], rid, transaction.WriteXid, covering, leafHints[i], prefix);
        }

        IndexAutomaticOrCatchUp(rid, members, transaction.WriteXid);
    }
}
