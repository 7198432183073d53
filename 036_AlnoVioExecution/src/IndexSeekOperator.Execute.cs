using AlnoVio.Indexing;
using AlnoVio.Primitives;
using AlnoVio.Transactions;
using AlnoVio.Values;

namespace AlnoVio.Execution;

public sealed partial class IndexSeekOperator
{
    /// <summary>
    /// Walks the index entries whose key equals the sought values and yields each visible record.
    /// The key is evaluated afresh from <c>keyExpressions</c> on every run, so a reused plan seeks
    /// the values of the statement it now serves; a NULL key value matches nothing.
    /// </summary>
    public override bool Execute(RowSink sink)
    {
        ArgumentNullException.ThrowIfNull(sink);
        Executions++;
        for (var i = 0; i < keyExpressions.Count; i++)
        {
            var value = _evaluator.Evaluate(keyExpressions[i], Row.Empty);
            if (value.IsNullLike) return true;
            _sought[i] = value;
        }

        EnsureMaps();
        // A projection the index entries carry whole is answered without reading the heap record.
        if (_coverMap is not null || _keyMap is not null)
        {
            return ExecuteFromEntries(sink, projectionSlots!);
        }

        var count = index.CollectCandidates(_sought, out var rids, out _);
        CandidatesConsidered += count;
        if (count == 0) return true;

        _activeSink = sink;
        _activeSchema = heap.Schema;
        _visitProjected ??= VisitProjected;
        try
        {
            var snapshot = _transaction.Snapshot;
            return heap.VisitVisible(in _token, rids.AsSpan(0, count), in snapshot, commitLog, _visitProjected);
        }
        finally
        {
            _activeSink = null;
            _activeSchema = null;
        }
    }

    /// <summary>
    /// The projected cells from the index entries: a key slot reads the sought value, a covering
    /// slot the entry's covering cell. An entry whose cell cannot be read is built from the heap.
    /// </summary>
    private bool ExecuteFromEntries(RowSink sink, int[] slots)
    {
        var count = index.CollectCandidates(_sought, out var rids, out var coverings);
        for (var candidate = 0; candidate < count; candidate++)
        {
            CandidatesConsidered++;
            _transaction.Interrupt.ThrowIfRequested();
            var rid = rids[candidate];
            var snapshot = _transaction.Snapshot;
            if (!heap.IsVisibleAt(in _token, rid, in snapshot, commitLog)) continue;

            var values = new ElvitiaValue[slots.Length];
            var complete = true;
            for (var s = 0; s < slots.Length && complete; s++)
            {
                if (_keyMap is not null)
                {
                    values[s] = _sought[_keyMap[s]];
                    continue;
                }

                var (fromKey, at) = _coverMap![s];
                if (fromKey) values[s] = _sought[at];
                else complete = CoveringCodec.TryReadAt(coverings[candidate], at, out values[s]);
            }

            if (!complete)
            {
                snapshot = _transaction.Snapshot;
                var schema = heap.Schema;
                if (!heap.TryVisitVisible(in _token, rid, in snapshot, commitLog, record =>
                        values = SeekRow.BuildProjected(slots, record, schema, table, heap, materialiseDocument, ref MembersRead)))
                {
                    continue;
                }
            }

            RowsRead++;
            if (_emitCell)
            {
                _emittedCell = values[0];
                _emittedRid = rid;
                _hasEmittedCell = true;
                return false;
            }

            if (!sink(new Row(values) { Rid = rid })) return false;
        }

        return true;
    }
}
