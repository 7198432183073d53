using AlnoVio.Execution.Optimization;
using AlnoVio.Heap;
using AlnoVio.Indexing;
using AlnoVio.Primitives;
using AlnoVio.Records;
using AlnoVio.Security;
using AlnoVio.Sql.Binding;
using AlnoVio.Sql.Catalog;
using AlnoVio.Transactions;
using AlnoVio.Values;

namespace AlnoVio.Execution;

/// <summary>
/// An index-lookup equijoin (ADR 0051): hash join's flip side. Where hash join builds a table over
/// the whole inner side and probes it with the outer side, this reads ONLY the members a path
/// index says can match the outer row's keys — so the join's work scales with the matches instead
/// of with the collection's size (ADR 0051 §2). The planner picks it when it would be cheaper than
/// hash join on estimated cost, or when an index hint (<c>USE INDEX</c>) asks for it.
/// </summary>
/// <remarks>
/// Semantics mirror <see cref="HashJoinOperator"/>: an equijoin whose resolved conjuncts are all
/// simple equalities (ADR 0040), an outer row whose key is null or undefined never matches
/// (JavaScript/SQL equality ≢ CLR equality), and output preserves every visible outer-side column
/// and every member matched — duplicate member documents are duplicate result rows, exactly like a
/// hash-join probe against a duplicate-keyed build side.
/// <para>
/// The inner side is not a child operator: it is the bound collection, reached through its heap
/// and a path index whose paths cover the inner key slots positionally — the same shape as
/// <see cref="IndexSeekOperator"/>'s equality seek, with the key supplied per outer row instead of
/// once per query. Each matched member is access-checked, snapshot-filtered and materialised with
/// the same in-place source-column machinery as a seek: the document value is read only when the
/// join's own tree mentions it (at that depth), and scalar index keys are stitched in for the
/// members they can be — so an unfiltered lookup join skips the per-member document decode too,
/// with identical values. Row order: outer rows in their own order; for one outer row, matches in
/// index key order (RID-ascending within equal keys, the index's guarantee).
/// </para>
/// <para>
/// Cancellation is checked once per outer row — never per value, per ADR 0035 §4.7.
/// </para>
/// </remarks>
public sealed class IndexLookupJoinOperator : QueryOperator
{
    private readonly QueryOperator _outer;
    private readonly HeapFile _lookupHeap;
    private readonly CatalogTable _lookupTable;
    private readonly PathIndex _lookupIndex;
    private readonly IReadOnlyList<int> _outerKeySlots;   // combined-row slot per index key, index order
    private readonly ElvitiaValue[] _key;                   // reused key buffer, _outerKeySlots.Count long
    private readonly IReadOnlyList<EquijoinKeys.Pair> _keys; // canonical outer=inner pairs, for DESCRIBE — never consulted per row
    private readonly bool _lookupIsRight;
    private readonly CommitLog _commitLog;
    private readonly bool _materialiseDocument;
    private readonly bool[]? _columnMask;
    private ElvitiaTransaction _transaction;
    private AccessToken _token;

    /// <summary>Members read from the heap while materialising matched rows.</summary>
    public long MembersRead;

    private readonly QueryOperator[] _inputs;

    /// <param name="materialiseDocument">
    /// As on <see cref="IndexRangeSeekOperator"/>: when false, the document column comes out undefined
    /// unless the join's own tree dereferences it at <paramref name="lookupTable"/>'s depth.
    /// </param>
    public IndexLookupJoinOperator(
        QueryOperator outer, HeapFile lookupHeap, CatalogTable lookupTable, PathIndex lookupIndex,
        IReadOnlyList<int> outerKeySlots, IReadOnlyList<EquijoinKeys.Pair> keys, bool lookupIsRight,
        ElvitiaTransaction transaction, CommitLog commitLog, AccessToken token,
        bool materialiseDocument = true, bool[]? columnMask = null)
    {
        _outer = outer;
        _lookupHeap = lookupHeap;
        _lookupTable = lookupTable;
        _lookupIndex = lookupIndex;
        _outerKeySlots = outerKeySlots;
        _keys = keys;
        _lookupIsRight = lookupIsRight;
        _commitLog = commitLog;
        _materialiseDocument = materialiseDocument;
        _columnMask = columnMask;
        // _key holds one cell per index path, in index path order. TryFillKey overwrites every
        // cell before any lookup runs, so a value left over from an earlier outer row is never
        // looked up.
        _key = new ElvitiaValue[outerKeySlots.Count];
        _transaction = transaction;
        _token = token;
        _inputs = [_outer];
    }

    /// <summary>
    /// Outer rows consumed. Reset at the start of every <see cref="Execute"/>; feeds ANALYZE.
    /// </summary>
    public long OuterRows { get; private set; }

    /// <summary>Index candidates looked up across the whole drain — the operator's actual work.</summary>
    public long CandidatesConsidered { get; private set; }

    /// <summary>Rows produced.</summary>
    public long RowsMaterialised { get; private set; }

    /// <summary>True when the lookup table is the bound query's right input (its columns sit after the outer's).</summary>
    public bool LookupIsRight => _lookupIsRight;

    /// <summary>
    /// Swaps in the new execution's transaction and token. The heap, index and key slots stay as
    /// built. Execute zeroes OuterRows, CandidatesConsidered and RowsMaterialised again, so after a
    /// drain they describe that drain alone.
    /// </summary>
    public override void Rebind(in PlanBinding binding)
    {
        _transaction = binding.Transaction;
        _token = binding.Token;
        OuterRows = 0;
        CandidatesConsidered = 0;
        RowsMaterialised = 0;
    }

    public override IReadOnlyList<QueryOperator> Inputs => _inputs;

    public override bool Execute(RowSink sink)
    {
        ArgumentNullException.ThrowIfNull(sink);
        OuterRows = 0;
        CandidatesConsidered = 0;
        RowsMaterialised = 0;
        IReadOnlyList<CatalogColumn> columns = _lookupTable.Columns;
        RecordSchema schema = _lookupHeap.Schema;

        // The outer child drives the loop. A true from the callback asks for the next outer row,
        // and a false from EmitMatches stops the outer drain as well.
        return _outer.Execute(outerRow =>
        {
            // With no interrupt attached, the join runs without cancellation checks.
            Interrupt?.ThrowIfRequested();
            OuterRows++;

            if (!TryFillKey(outerRow))
            {
                return true;   // a key slot the outer row does not have, or a null/undefined key — no match, by the hash join's rules
            }

            return EmitMatches(outerRow, sink, columns, schema);
        });
    }

    /// <summary>
    /// Reads the outer row's join-key values into <see cref="_key"/>. Returns false — skip this row —
    /// when a key slot is out of range or the value is null or undefined: SQL/JavaScript equality
    /// never matches null/undefined, the same rule hash join applies to both sides of its equality.
    /// </summary>
    private bool TryFillKey(Row outerRow)
    {
        // Slot i feeds _key[i], lining up with the index's i-th path. An early false can leave
        // later cells holding a previous row's values, which is harmless because no lookup follows
        // a false.
        for (int i = 0; i < _outerKeySlots.Count; i++)
        {
            int slot = _outerKeySlots[i];

            // The unsigned compare also rejects a negative slot in the same test.
            if ((uint)slot >= (uint)outerRow.Length)
            {
                return false;   // a shrinking outer row leaves later key slots out of range — no key, no match
            }

            ElvitiaValue value = outerRow[slot];

            if (value.IsNullLike || value.IsUndefined)
            {
                return false;
            }

            _key[i] = value;
        }

        return true;
    }

    /// <summary>
    /// Looks the index up for the current key and emits one combined row per visible, access-checked
    /// candidate. Duplicate index entries for the same RID cannot happen — the index deduplicates
    /// (ADR 0050 §6) — so emit needs no inner dedupe pass.
    /// </summary>
    /// <returns>false once the sink stopped pulling; true to keep going.</returns>
    private bool EmitMatches(Row outerRow, RowSink sink, IReadOnlyList<CatalogColumn> columns, RecordSchema schema)
    {
        // Snapshot the candidate RIDs into a stack buffer first, rather than enumerating the index
        // while emitting: emitting may re-enter the engine (the sink is arbitrary code — a FOREACH
        // body, a fused pipeline that could itself touch this collection), and an index enumerator
        // left live across that is a hazard for no reason. A single equality key almost never
        // matches more than a handful; a key with more candidates than the buffer holds degrades to
        // the enumerator rather than to a heap allocation on the common path.
        Span<Rid> candidates = stackalloc Rid[8];
        // A negative count means the 8-slot buffer could not hold every candidate. The key is then
        // looked up again through the enumerator, and nothing in the buffer is used.
        int count = _lookupIndex.CopyCandidates(_key, candidates);

        if (count < 0)
        {
            foreach (Rid rid in _lookupIndex.Candidates(_key))
            {
                if (!Emit(outerRow, rid, sink, columns, schema))
                {
                    return false;
                }
            }

            return true;
        }

        // Only the first count entries were written; the rest of the buffer is never read.
        for (int i = 0; i < count; i++)
        {
            if (!Emit(outerRow, candidates[i], sink, columns, schema))
            {
                return false;
            }
        }

        return true;
    }

    private bool Emit(Row outerRow, Rid rid, RowSink sink, IReadOnlyList<CatalogColumn> columns, RecordSchema schema)
    {
        // Counted before the visibility check, so stale or invisible candidates still show up as
        // work.
        CandidatesConsidered++;

        bool continueSink = true;
        // Read afresh from the transaction for each candidate, since TryVisitVisible takes it by
        // ref.
        Snapshot snapshot = _transaction.Snapshot;

        // A vanished RID (stale index entry) or a not-visible member is skipped; an access denial
        // propagates from TryVisitVisible — the same contract IndexSeekOperator has.
        if (!_lookupHeap.TryVisitVisible(ref _token, rid, ref snapshot, _commitLog, record =>
        {
            ElvitiaValue[] values = SeekRow.Build(record, schema, _lookupTable, _lookupHeap, _materialiseDocument, _columnMask, ref MembersRead);
            Row member = new(values) { Rid = rid };

            // Pipeline order per ADR 0051 §5.3: the lookup row joins the outer in the join's own
            // left/right orientation, whichever side it was optimised in. RID travels with the
            // lookup table's half, as on every other row-holding operator.
            Row combined = _lookupIsRight ? Row.Concat(outerRow, member) : Row.Concat(member, outerRow);

            // Counted before the sink runs, so a row the sink refuses still counts as produced.
            RowsMaterialised++;
            continueSink = sink(combined);
        }))
        {
            // A false from TryVisitVisible means the member was skipped, not that the sink
            // stopped, so matching for this outer row continues.
            return true;
        }

        // Reached only when the member was visited; continueSink then holds the sink's answer.
        return continueSink;
    }

    public override string Describe(BoundPrinter printer)
    {
        ArgumentNullException.ThrowIfNull(printer);
        // Pairs print by slot number: pairs (2,0) and (5,1) read "on #2=#0, #5=#1".
        string side = _lookupIsRight ? "lookup right" : "lookup left";
        IEnumerable<string> conjuncts = _keys.Select(pair => $"#{pair.LeftSlot}=#{pair.RightSlot}");
        return $"IndexLookupJoin ({side}) on {string.Join(", ", conjuncts)}";
    }
}
