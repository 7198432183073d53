using AlnoVio.Execution.Vectorized;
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
/// A one-sided range read over a populated single-path index. The planner lowers a top-level range
/// predicate on the key path to this operator: it enumerates the order index between the resolved
/// bound values, maps each RID, access-checks, snapshot-filters, materialises the document, and — as
/// everywhere — lets the filter above it do the precise re-check (ADR 0027 §2.2). Because
/// <see cref="PathIndex.CandidatesInRange"/> walks the tree in key order, a leaf's ScanDirection
/// becomes a literal query-level ORDER BY: Descending yields key-descending order with nothing above
/// the seek (ADR 0027 §7).
/// </summary>
/// <remarks>
/// Cancellation is checked once per candidate RID (every 64th candidate on the covering path),
/// never per cell (ADR 0035 §4.7).
/// </remarks>
public sealed class IndexRangeSeekOperator : QueryOperator
{
    private readonly HeapFile _heap;
    private readonly CatalogTable _table;
    private readonly PathIndex _index;
    private readonly ElvitiaValue? _bounds;            // a constant bound; null if unbounded below / supplied by an expression
    private readonly bool _lowInclusive;
    private readonly ElvitiaValue? _highBounds;
    private readonly bool _highInclusive;
    private readonly BoundExpression? _lowExpression;   // a rewritten correlated bound, resolved per re-execution
    private readonly BoundExpression? _highExpression;
    private readonly CommitLog _commitLog;
    private readonly bool _reversed;
    private readonly bool _materialiseDocument;
    private readonly bool[]? _columnMask;
    private readonly int[]? _projectionSlots;            // ADR 0030 §9.3: non-null ⇒ build only these slots
    private ElvitiaTransaction _transaction;
    private AccessToken _token;
    private ExpressionEvaluator _evaluator;

    /// <summary>Members read from the heap while materialising rows.</summary>
    public long MembersRead;

    public IndexRangeSeekOperator(HeapFile heap, CatalogTable table, PathIndex index,
        ElvitiaValue? low, bool lowInclusive, ElvitiaValue? high, bool highInclusive,
        BoundExpression? lowExpression, BoundExpression? highExpression, ExpressionEvaluator evaluator,
        ElvitiaTransaction transaction, CommitLog commitLog, AccessToken token,
        bool reversed = false, bool materialiseDocument = true, bool[]? columnMask = null,
        int[]? projectionSlots = null)
    {
        _heap = heap;
        _table = table;
        _index = index;
        _bounds = low;
        _lowInclusive = lowInclusive;
        _highBounds = high;
        _highInclusive = highInclusive;
        // A non-null expression takes over its side of the range in TryBounds, replacing the
        // constant for that execution only.
        _lowExpression = lowExpression;
        _highExpression = highExpression;
        _commitLog = commitLog;
        _reversed = reversed;
        _materialiseDocument = materialiseDocument;
        _columnMask = columnMask;
        _projectionSlots = projectionSlots;
        _transaction = transaction;
        _token = token;
        _evaluator = evaluator;
    }

    /// <summary>Carries no per-execution state the drain cannot shed (ADR 0034 §3.15): a reused seek from a prepared sub-plan resets its run counters and runs against the new <see cref="PlanBinding"/>.</summary>
    public override bool Reusable => true;

    /// <summary>
    /// Executions is zeroed here but never in Execute, so it counts every execution since the last
    /// Rebind.
    /// </summary>
    public override void Rebind(in PlanBinding binding)
    {
        _transaction = binding.Transaction;
        _token = binding.Token;
        _evaluator = binding.Evaluator;
        // A reused seek from a prepared sub-plan (ADR 0034 §3.15) resets its run counters here.
        CandidatesConsidered = 0;
        RowsRead = 0;
        MembersRead = 0;
        Executions = 0;
    }

    /// <summary>
    /// Resolves the effective low and high bounds for this execution, evaluating a correlated
    /// bound against the current (empty — a subquery plan carries no host column) row.
    /// Returns false when a correlated bound is NULL: a comparison against NULL is never true
    /// (ADR 0011 §6.2), so the seek produces nothing. This is what makes rewriting a correlated
    /// range predicate into a seek safe — the seek's bound carries the same NULL → empty rule the
    /// predicate's comparison did.
    /// </summary>
    private bool TryBounds(out ElvitiaValue? lowNow, out ElvitiaValue? highNow)
    {
        // Start from the constant bounds; each side that has an expression is overwritten below.
        lowNow = _bounds;
        highNow = _highBounds;
        if (_lowExpression is not null)
        {
            ElvitiaValue evaluated = _evaluator.Evaluate(_lowExpression, Row.Empty);
            // Either side going NULL empties the whole range, even when the other side is a
            // constant.
            if (evaluated.IsNullLike)
            {
                return false;
            }

            lowNow = evaluated;
        }

        if (_highExpression is not null)
        {
            ElvitiaValue evaluated = _evaluator.Evaluate(_highExpression, Row.Empty);
            if (evaluated.IsNullLike)
            {
                return false;
            }

            highNow = evaluated;
        }

        return true;
    }

    /// <summary>True when this leaf enumerates its range in descending key order (a planner index scan direction).</summary>
    public bool Reversed => _reversed;

    /// <summary>ADR 0042 §3.2 leaf seam: the bound table lets a statistics-absence residual lower the seek's own needs to a cover plan.</summary>
    public CatalogTable Table => _table;

    /// <summary>True when this leaf is a columnar index-only scan.</summary>
    public bool Projects => _projectionSlots is not null;

    public int[]? ProjectionSlots => _projectionSlots;

    /// <summary>
    /// Builds a new seek that carries the current transaction, token and evaluator. This instance
    /// is left as it was, and the new one starts with zeroed counters.
    /// </summary>
    public IndexRangeSeekOperator WithProjection(int[] slots)
    {
        ArgumentNullException.ThrowIfNull(slots);
        return new IndexRangeSeekOperator(_heap, _table, _index, _bounds, _lowInclusive, _highBounds,
            _highInclusive, _lowExpression, _highExpression, _evaluator, _transaction, _commitLog,
            _token, _reversed, _materialiseDocument, _columnMask, slots);
    }

    /// <summary>
    /// Candidates RID-mapped so far across every execution of this seek. Reset by
    /// <see cref="Rebind"/>; feeds <see cref="OperatorStats.CandidatesConsidered"/> for a query seek
    /// and the prepared plan's per-slot seek stats (ADR 0034 §5).
    /// </summary>
    public long CandidatesConsidered { get; private set; }

    /// <summary>
    /// Rows materialised and delivered so far across every execution. Reset by
    /// <see cref="Rebind"/>; feeds <see cref="OperatorStats.RowsMaterialised"/>.
    /// </summary>
    public long RowsRead { get; private set; }

    /// <summary>
    /// Executions run so far — one per <see cref="Execute"/> call. A top-level seek drains once, but
    /// a seek under a correlated subquery or a lateral re-runs once per outer row (ADR 0034 §5.5);
    /// ANALYZE sizes its sampling off this.
    /// </summary>
    public long Executions { get; private set; }

    public override bool Execute(RowSink sink)
    {
        ArgumentNullException.ThrowIfNull(sink);
        // Executions accumulates across executions (ADR 0034 §5.5) — a correlated subquery or a
        // lateral re-executes this whole drain.
        Executions++;
        // Executions is bumped before the bounds are resolved, so an execution that a NULL bound
        // empties still counts.
        if (!TryBounds(out ElvitiaValue? lowNow, out ElvitiaValue? highNow))
        {
            return true;   // a NULL correlated bound matches nothing — produce no rows
        }

        int[]? slots = _projectionSlots;
        // A projection the index cannot fully serve falls through to the heap path below, which
        // still builds only the projected slots.
        if (slots is not null && TryMapCoveringProjection(slots, out (bool Keys, int Index)[] coverMap))
        {
            return ExecuteCoveringOrdered(sink, lowNow, highNow, slots, coverMap);
        }

        RecordSchema schema = _heap.Schema;

        using IEnumerator<Rid> rids = _index.CandidatesInRange(lowNow, _lowInclusive, highNow, _highInclusive, _reversed).GetEnumerator();
        while (rids.MoveNext())
        {
            Rid rid = rids.Current;
            // Counted before the cancellation check and the visibility test, so skipped candidates
            // are counted too.
            CandidatesConsidered++;
            _transaction.Interrupt.ThrowIfRequested();

            // A vanished RID (stale index entry) or a not-visible member is skipped; an access denial
            // propagates from TryVisitVisible.
            bool keepGoing = true;
            Snapshot snapshot = _transaction.Snapshot;
            // Returns false only when the sink was actually called and asked to stop. A skipped
            // RID leaves keepGoing true and the scan continues.
            if (_heap.TryVisitVisible(ref _token, rid, ref snapshot, _commitLog, record =>
            {
                ElvitiaValue[] values = slots is not null
                    ? SeekRow.BuildProjected(slots, record, schema, _table, _heap, _materialiseDocument, ref MembersRead)
                    : SeekRow.Build(record, schema, _table, _heap, _materialiseDocument, _columnMask, ref MembersRead);
                RowsRead++;
                keepGoing = sink(new Row(values) { Rid = rid });
            }) && !keepGoing)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Maps each projected slot to a source: (true, k) is the index's k-th key path, and (false, c)
    /// is its c-th covering cell. Key paths are searched first, so a path that is both comes from
    /// the key. One unmatched slot fails the whole map, and so does an empty slot list.
    /// </summary>
    private bool TryMapCoveringProjection(int[] slots, out (bool Keys, int Index)[] map)
    {
        map = new (bool Keys, int Index)[slots.Length];
        IReadOnlyList<PathId>? coveringPaths = _index.CoveringPaths;
        for (int s = 0; s < slots.Length; s++)
        {
            PathId path = _table.Columns[slots[s]].Path;
            bool found = false;
            for (int k = 0; k < _index.Paths.Count; k++)
            {
                if (_index.Paths[k] == path)
                {
                    map[s] = (true, k);
                    found = true;
                    break;
                }
            }

            if (!found)
            {
                if (coveringPaths is null)
                {
                    return false;
                }

                for (int c = 0; c < coveringPaths.Count; c++)
                {
                    if (coveringPaths[c] == path)
                    {
                        map[s] = (false, c);
                        found = true;
                        break;
                    }
                }

                if (!found)
                {
                    return false;
                }
            }
        }

        return slots.Length > 0;
    }

    private bool ExecuteCoveringOrdered(RowSink sink, ElvitiaValue? lowNow, ElvitiaValue? highNow,
        int[] slots, (bool Keys, int Index)[] coverMap)
    {
        // Only a single-path index has its key decoded in place. With several paths, every
        // key-sourced slot is built from the heap record.
        bool single = _index.Paths.Count == 1;
        Snapshot snapshot;
        // When only the row count matters, every visible member is sent as the same row of default
        // values, one per slot. Neither keys nor covering cells are decoded.
        if (QueryOperator.DrainCountOnly)
        {
            int n = _index.CollectRangeRids(lowNow, _lowInclusive, highNow, _highInclusive, _reversed,
                out Rid[] rids);
            CandidatesConsidered += n;
            Row coveringCountRow = new(new ElvitiaValue[slots.Length]);
            snapshot = _transaction.Snapshot;
            // When the heap reports every collected RID visible in one bulk check, the per-RID
            // test below is skipped and n rows go out.
            if (_heap.AreAllCandidatesAllVisible(ref _token, rids.AsSpan(0, n), ref snapshot))
            {
                RowsRead = n;
                for (int i = 0; i < n; i++)
                {
                    // (i & 255) == 0 checks cancellation at i = 0, 256, 512 and so on; the per-RID
                    // loop below checks every 64th instead.
                    if ((i & 255) == 0)
                    {
                        _transaction.Interrupt.ThrowIfRequested();
                    }

                    if (!sink(coveringCountRow))
                    {
                        return false;
                    }
                }

                return true;
            }

            for (int i = 0; i < n; i++)
            {
                if ((i & 63) == 0)
                {
                    _transaction.Interrupt.ThrowIfRequested();
                }

                // Read afresh per candidate, as on the other paths, since IsVisibleAt takes it by
                // ref.
                snapshot = _transaction.Snapshot;
                if (!_heap.IsVisibleAt(ref _token, rids[i], ref snapshot, _commitLog))
                {
                    continue;
                }

                RowsRead++;
                if (!sink(coveringCountRow))
                {
                    return false;
                }
            }

            return true;
        }

        RecordSchema schema = _heap.Schema;
        string? strKey = null;
        int consumed = 0;
        long longKey = 0;
        foreach ((byte[] key, Rid rid, byte[] cells) in _index.EntriesInRange(
            lowNow, _lowInclusive, highNow, _highInclusive, _reversed))
        {
            CandidatesConsidered++;
            // Fires at the 64th, 128th and later candidates. The counter accumulates across
            // executions since Rebind, so a later execution's first check may come early.
            if ((CandidatesConsidered & 63) == 0)
            {
                _transaction.Interrupt.ThrowIfRequested();
            }

            snapshot = _transaction.Snapshot;
            // Only visibility is checked here; the record is read only when some slot cannot be
            // served from the entry.
            if (!_heap.IsVisibleAt(ref _token, rid, ref snapshot, _commitLog))
            {
                continue;
            }

            ElvitiaValue[] values = new ElvitiaValue[slots.Length];
            // keyValue is decoded at most once per entry and reused for every slot mapped to the
            // key.
            ElvitiaValue keyValue = default;
            bool haveKey = false;
            bool needBackBuild = false;
            for (int s = 0; s < coverMap.Length; s++)
            {
                (bool fromKeys, int index) = coverMap[s];
                if (fromKeys)
                {
                    if (!haveKey)
                    {
                        // Only a leading UTF-8 string or Int64 key decodes in place. Any other
                        // key, or a failed decode, sends the whole row to the heap build.
                        if (single && index == 0
                            && KeyEncoder.TryDecodeLeadingUtf8(key, out strKey, out consumed))
                        {
                            keyValue = ElvitiaValue.FromTrustedString(strKey!);
                            haveKey = true;
                        }
                        else if (single && index == 0
                            && KeyEncoder.TryDecodeLeadingInt64(key, out longKey, out consumed))
                        {
                            keyValue = ElvitiaValue.FromInt64(longKey);
                            haveKey = true;
                        }
                        else
                        {
                            needBackBuild = true;
                            break;
                        }
                    }

                    values[s] = keyValue;
                }
                else if (!CoveringCodec.TryReadAt(cells, index, out values[s]))
                {
                    // An unreadable covering cell also abandons the in-place row, and the heap
                    // build replaces any slots already filled.
                    needBackBuild = true;
                    break;
                }
            }

            if (needBackBuild)
            {
                // The back-build visits the record under a fresh snapshot. If the record has
                // vanished since the visibility check, the entry yields no row.
                snapshot = _transaction.Snapshot;
                if (!_heap.TryVisitVisible(ref _token, rid, ref snapshot, _commitLog, record =>
                {
                    values = SeekRow.BuildProjected(slots, record, schema, _table, _heap,
                        _materialiseDocument, ref MembersRead);
                }))
                {
                    continue;
                }
            }

            RowsRead++;
            // The RID travels with the row whether it was built in place or from the heap.
            Row row = new Row(values) { Rid = rid };
            if (!sink(row))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// ADR 0035 §4.6 — fills a batch directly from the access-checked, snapshot-filtered members of
    /// one range, without materialising a row per member first: the projection comes out of the heap
    /// record straight into a reserved batch slot (<see cref="SeekRow.FillBatchRow"/>) and the slot
    /// is committed only once the record came back — a vanished RID (a stale index entry) abandons a
    /// reservation nothing filled. <paramref name="batch"/>'s width is the table's arity (the vector
    /// path projects nothing, ADR 0035 §4.4). <paramref name="rids"/> receives each kept member's RID
    /// at its batch slot, so a consumer downstream of the batch region (the terminating aggregate, an
    /// emitting projection) can map columns back to documents. Cancellation is checked once per
    /// candidate RID; <paramref name="onFull"/> is the caller's flush callback, through which the
    /// flushed batches flow.
    /// </summary>
    /// <returns>
    /// False — only when <paramref name="onFull"/> returned false — once the filling stopped, with
    /// the not-yet-flushed rows still in <paramref name="batch"/>; true once the range's last member
    /// has been filled (flushing whatever the batch still holds is the caller's business). Throws
    /// when <paramref name="onFull"/> returns true without freeing a row slot (ADR 0035 §5.1), or
    /// when the operator carries a projection (ADR 0044 §2.2: a projected seek never fills a
    /// full-arity batch — it is built row at a time for the keys-only carry shape only).
    /// </returns>
    public bool ProduceBatches(RowBatch batch, Rid[] rids, Func<bool> onFull)
    {
        ArgumentNullException.ThrowIfNull(batch);
        ArgumentNullException.ThrowIfNull(rids);
        ArgumentNullException.ThrowIfNull(onFull);
        // The projection and width checks run before Executions is counted, so a rejected call
        // leaves the counters untouched.
        if (_projectionSlots is not null)
        {
            throw new InvalidOperationException("a projected range seek cannot fill a full-width batch; residual filters must sit above an unprojected seek");
        }

        if (batch.Width != _table.Columns.Count)
        {
            throw new ArgumentException($"batch width {batch.Width} does not match table width {_table.Columns.Count}", nameof(batch));
        }

        Executions++;
        if (!TryBounds(out ElvitiaValue? lowNow, out ElvitiaValue? highNow))
        {
            return true;   // a NULL correlated bound matches nothing — fill nothing
        }

        RecordSchema schema = _heap.Schema;
        bool stopped = false;

        using IEnumerator<Rid> rids2 = _index.CandidatesInRange(lowNow, _lowInclusive, highNow, _highInclusive, _reversed).GetEnumerator();
        // stopped is set inside the visitor, so the loop sees it only before the next MoveNext.
        while (!stopped && rids2.MoveNext())
        {
            Rid rid = rids2.Current;
            _transaction.Interrupt.ThrowIfRequested();
            CandidatesConsidered++;

            Snapshot snapshot = _transaction.Snapshot;
            // The result is ignored: a vanished or invisible RID simply fills no slot and the scan
            // moves on.
            _heap.TryVisitVisible(ref _token, rid, ref snapshot, _commitLog, record =>
            {
                if (!batch.TryOpenRow(out int slot))
                {
                    // The batch is full — hand it off, then open the next row. onFull must hand the
                    // batch OFF and free its row slots (never flush it in place — a sink that
                    // re-enters an operator sharing the batch would clobber the region being
                    // written, ADR 0035 §5.1).
                    if (!onFull())
                    {
                        stopped = true;
                        return;   // abandon the current member: its reservation is never committed
                    }

                    // After a true from onFull, the batch must have room; a second failed open
                    // throws instead of retrying.
                    if (!batch.TryOpenRow(out slot))
                    {
                        throw new InvalidOperationException("batch flusher returned true without freeing a row slot");
                    }
                }

                SeekRow.FillBatchRow(batch, slot, record, schema, _table, _heap,
                    _materialiseDocument, _columnMask, ref MembersRead);
                // The row is committed only once FillBatchRow is done, and its RID goes in at the
                // same slot, so rids[slot] always matches batch row slot.
                batch.CommitRow(slot);
                rids[slot] = rid;
                RowsRead++;
            });
        }

        return !stopped;
    }

    public override string Describe(BoundPrinter printer)
    {
        // Only constant bounds print; a side driven by an expression shows nothing. A constant low
        // inclusive and high exclusive read as ">= low and < high". With neither bound, the
        // parentheses are empty.
        string low = _bounds is { } low0 ? $"{(_lowInclusive ? ">=" : ">")} {low0}" : string.Empty;
        string high = _highBounds is { } high0 ? $"{(_highInclusive ? "<=" : "<")} {high0}" : string.Empty;
        string range = string.Join(" and ", new[] { low, high }.Where(t => t.Length > 0));
        string direction = _reversed ? " backwards" : string.Empty;
        string description = $"Index range seek {_table.QualifiedName} on ({range}){direction}";
        int[]? slots = _projectionSlots;
        return slots is null ? description : description + "; Project slots [" + string.Join(", ", slots) + "]";
    }
}
