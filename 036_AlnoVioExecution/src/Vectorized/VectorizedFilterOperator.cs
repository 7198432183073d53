using System.Collections.Immutable;
using AlnoVio.Primitives;
using AlnoVio.Sql.Ast;
using AlnoVio.Sql.Binding;
using AlnoVio.Values;

namespace AlnoVio.Execution.Vectorized;

/// <summary>
/// The batch-at-a-time side of execution: a <b>scan → [filter] → [group]</b> pipeline
/// that carries <b>N rows per call</b> instead of one.
///
/// <para>The claim is in the loops. The row operators do their work one row at a time,
/// through virtual dispatch at every level — an operator, an expression node, and a little
/// arithmetic at the bottom — so that <i>per row</i> cost is mostly the dispatch. Here a
/// column arrives as a <em>span</em>, the expression interpreter runs over the span, and
/// the projection copies one value per row per needed column. Everything hot is a loop a
/// primitive type can be in and the JIT can index.</para>
///
/// <para>Two operators, because they are two loops. The <i>filter</i> is a selection: it
/// touches only the predicate's columns, so it does not copy a row it will drop. The
/// <i>group</i> inverts that: it evaluates the key and the aggregate arguments for
/// <em>every surviving row of a batch at once</em>, column by column, and then each row is
/// a pass down a handful of contiguous arrays.</para>
///
/// <para>The input stays rows. Reconstructing a <see cref="Row"/> for each survivor is what
/// keeps the batch interpretation identical to the row one and exactly one: two copies of
/// the expression evaluator, and a number that depended on which had run, would depend on
/// the optimiser rather than on the data.</para>
/// </summary>
public sealed class VectorizedFilterOperator : QueryOperator
{
    private readonly QueryOperator _input;
    private readonly BoundExpression? _predicate;
    private readonly BatchEvaluator _evaluator;
    private readonly int _width;

    // When present, the operator emits ONLY these columns — the projection's own outputs,
    // already bound against this operator's output schema. When absent it emits every
    // input column, which is what a `SELECT *` over this pipeline needs.
    private readonly IReadOnlyList<BoundExpression>? _projection;

    // Set for a filter-with-aggregate: the operator then emits ONE row — the aggregates'
    // results — shaped like the row Filter followed by Aggregate would have produced.
    private readonly IReadOnlyList<BoundAggregate>? _aggregates;
    private Aggregator[]? _accumulators;
    private readonly PathDictionary? _paths;
    private Row? _representative;

    // Set for a filter-with-group: the key expressions, and one accumulator set per distinct
    // key, kept in first-seen order.
    private readonly IReadOnlyList<BoundExpression>? _keys;
    private readonly Dictionary<RowKey, (Row Representative, Aggregator[] Accumulators)> _groups = new();
    private readonly List<RowKey> _groupOrder = new();

    // Groups keyed by a single Int64 key: the lookup is on the long itself, with no RowKey
    // built per row. Should a non-Int64 key show up, these groups are moved over to the
    // RowKey-keyed maps and the general path takes over.
    private readonly Dictionary<long, (Row Representative, Aggregator[] Accumulators)> _intGroups = new();
    private readonly List<long> _intGroupOrder = new();

    // Buffers, kept between calls. Sized once: the sink contract holds either way.
    private RowBatch? _batch;
    private Rid[]? _rids;

    // The columns a projection writes, rented per batch like the others.
    private ElvitiaValue[][]? _projected;

    // The argument and key columns a grouping evaluates, kept between calls and rebound:
    // this operator is re-run (a reusable fragment), and the grouped loop must not be the
    // one that allocates.
    private ElvitiaValue[][]? _arguments;
    private ElvitiaValue[][]? _keyColumns;
    private ElvitiaValue[]? _scratchKey;

    private readonly QueryOperator[] _inputs;

    public VectorizedFilterOperator(QueryOperator input, BoundExpression? predicate, int width, PathDictionary? paths, ExpressionEvaluator? scalars,
        IReadOnlyList<BoundExpression>? projection = null, IReadOnlyList<BoundAggregate>? aggregates = null, IReadOnlyList<BoundExpression>? keys = null)
    {
        ArgumentNullException.ThrowIfNull(input);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);

        _input = input;
        _predicate = predicate;
        _width = width;
        _projection = projection;
        _aggregates = aggregates;
        _keys = keys;
        _paths = paths;
        _evaluator = new BatchEvaluator(paths, scalars);
        _inputs = [input];

        // A scalar aggregation's accumulators, one per aggregate.
        _accumulators = keys is null && aggregates is not null
            ? aggregates.Select(Aggregator.Create).ToArray()
            : null;
    }

    /// <summary>Rows the scan beneath it has actually fetched.</summary>
    public long RowsRead { get; private set; }

    /// <summary>Rows handed on — the survivors, or the aggregated rows when it aggregates.</summary>
    public long RowsMaterialised { get; private set; }

    /// <summary>Expression nodes evaluated, over batches — directly comparable with
    /// <c>ExecutionObserver.NodesEvaluated</c>, which is how the two paths are compared.</summary>
    public long NodesEvaluated => _evaluator.NodesEvaluated;

    /// <summary>True when this operator emits the projection's columns rather than every
    /// input column.</summary>
    public bool Projects => _projection is not null;

    /// <summary>How many columns this operator emits per row when it does not aggregate —
    /// the projection's columns when it projects, otherwise its input's width.</summary>
    public int OutputWidth => _projection?.Count ?? _width;

    /// <summary>True when this pipeline collapses its input into aggregates: it reads every
    /// row and emits the representative row's columns followed by each aggregate's result.</summary>
    public bool Aggregates => _aggregates is not null;

    /// <summary>True when it collapses into <em>groups</em>: one row per key value. As with
    /// <see cref="Aggregates"/>, the rows the filter passed are never materialised:
    /// <see cref="RowsMaterialised"/> is the number of groups, not the number of survivors.</summary>
    public bool Groups => _keys is not null;

    public override IReadOnlyList<QueryOperator> Inputs => _inputs;

    // All per-run state is reset at the top of Execute, so the operator can be re-run.
    public override bool Reusable => true;

    public override void Rebind(in PlanBinding binding)
    {
        // No other parameter-dependent state lives on this operator. _groups clears at
        // the top of Execute; NodesEvaluated would otherwise be stale across reruns.
        _evaluator.Scalars = binding.Evaluator;
        // Counters restart on each binding, so the figures reported after a run cover that run
        // only.
        _evaluator.NodesEvaluated = 0;
        RowsRead = 0;
        RowsMaterialised = 0;
    }

    /// <summary>A copy of this operator that <em>aggregates</em> its survivors rather than
    /// passing them on — the shape <c>SELECT count(*) … WHERE p</c> is: a filter with one
    /// aggregate above it. Counting the survivors here is what lets the aggregation above
    /// not see them at all, so no materialised row is paid for.</summary>
    public VectorizedFilterOperator WithAggregates(IReadOnlyList<BoundAggregate> aggregates, IReadOnlyList<BoundExpression>? keys = null)
    {
        ArgumentNullException.ThrowIfNull(aggregates);

        // A pipeline that both projects and aggregates has nothing it can emit: the
        // projection reads the aggregate's output slots, which are not columns of the batch
        // the pipeline reads from.
        if (Projects)
        {
            throw new InvalidOperationException("a filter cannot both project and aggregate: the projection reads the aggregate's output slots, which are not columns of the batch");
        }

        // The copy starts with empty groups, accumulators and buffers of its own. Only the input,
        // predicate, width and evaluator bindings are carried over.
        return new VectorizedFilterOperator(_input, _predicate, _width, _paths, _evaluator.Scalars, projection: null, aggregates, keys);
    }

    /// <summary>A copy of this operator that evaluates its projection instead of passing
    /// every input column through — the form in which a projection over a batched filter
    /// stays batched. <c>projection</c> is bound against THIS operator's output schema,
    /// which is its input's; an operator that <see cref="Projects"/> already is refused.</summary>
    public VectorizedFilterOperator WithProjection(IReadOnlyList<BoundExpression> projection)
    {
        ArgumentNullException.ThrowIfNull(projection);

        if (Aggregates)
        {
            throw new InvalidOperationException("a filter cannot both project and aggregate: the projection reads the aggregate's output slots, which are not columns of the batch");
        }

        // A second projection reads the first one's outputs, which are not columns of the batch.
        if (Projects)
        {
            throw new InvalidOperationException("a filter cannot project twice: the new projection reads the existing projection's outputs, which are not columns of the batch");
        }

        return new VectorizedFilterOperator(_input, _predicate, _width, _paths, _evaluator.Scalars, projection, aggregates: null, keys: null);
    }

    public override bool Execute(RowSink sink)
    {
        ArgumentNullException.ThrowIfNull(sink);

        _batch ??= new RowBatch(_width);
        _rids ??= new Rid[2048];

        // The operator is reusable, so every run starts from empty groups and a fresh
        // representative row.
        _groups.Clear();
        _groupOrder.Clear();
        _intGroups.Clear();
        _intGroupOrder.Clear();
        _representative = null;

        if (_keys is null && _aggregates is not null)
        {
            // A distinct aggregate's seen-set must start each run empty, like the rest.
            _accumulators = _aggregates.Select(Aggregator.Create).ToArray();
        }

        // A previous run that stopped early (its sink returned false mid-drain) leaves rows in the
        // batch, so it is emptied before anything is added.
        _batch.Reset();

        bool produced;

        // The scan's own pipeline: it FILLS the batch, and the predicate then keeps every
        // row it rejected out of a `Row` entirely.
        if (_input is HeapScanOperator scan && scan.Table.Columns.Count == _width)
        {
            produced = scan.ProduceBatches(_batch, _rids, () =>
            {
                // Mirrored from the scan before each drain, so the count is current while the sink
                // runs; the assignment after the call picks up the final total.
                RowsRead = scan.RowsRead;
                if (!Drain(_batch, _rids, sink))
                {
                    return false;
                }

                _batch.Reset();
                return true;
            });
            RowsRead = scan.RowsRead;
        }
        // An index-range probe fills batches the same way: a lookup, a run of survivors.
        else if (_input is IndexRangeSeekOperator range && range.Table.Columns.Count == _width)
        {
            produced = range.ProduceBatches(_batch, _rids, () =>
            {
                RowsRead = range.RowsRead;
                if (!Drain(_batch, _rids, sink))
                {
                    return false;
                }

                _batch.Reset();
                return true;
            });
            RowsRead = range.RowsRead;
        }
        else
        {
            // Anything else is offered rows and batches them anyway: the filter's columns
            // are still only its predicate's, so a SELECT * over a join loses nothing but
            // the per-row virtual dispatch.
            var stopped = false;
            produced = _input.Execute(row =>
            {
                RowsRead++;
                // Add returns false when the batch is full, and the row has not been added. The
                // full batch is drained, emptied, and the row is added again at position 0.
                if (!_batch.Add(row.Values))
                {
                    if (!Drain(_batch, _rids, sink))
                    {
                        // Recorded so that the closing drain below does not run after the consumer
                        // has asked to stop.
                        stopped = true;
                        return false;
                    }

                    _batch.Reset();
                    _batch.Add(row.Values);
                }

                // This comes after the retry, so Count - 1 is the slot the row actually landed in.
                // That is position 0 of a fresh batch when the old one was full.
                _rids[_batch.Count - 1] = row.Rid;
                return true;
            });

            if (stopped)
            {
                return false;
            }
        }

        // Once the input ends, the batch still holds a partial run that no callback drained, and
        // this drains it. An empty batch drains as true.
        if (!produced || !Drain(_batch, _rids, sink))
        {
            return false;
        }

        if (_keys is not null)
        {
            // Only one map ever holds groups. Before a spill, _groups is empty. After a spill, the
            // long-keyed maps are cleared, and the Int64 path refuses to run again while _groups
            // has entries. With no groups at all, EmitGroups emits nothing.
            return _intGroups.Count <= 0 && _intGroupOrder.Count <= 0 ? EmitGroups(sink) : EmitIntGroups(sink);
        }

        return _accumulators is null || EmitAggregates(sink);
    }

    /// <summary>Filters one batch, and folds its survivors into the aggregates or hands
    /// them on — the same two things whatever fed it, which is why the scan's path and the
    /// generic one need not be two bodies.</summary>
    private bool Drain(RowBatch batch, Rid[] rids, RowSink sink)
    {
        if (batch.Count == 0)
        {
            return true;
        }

        if (_predicate is not null)
        {
            // Filter only narrows batch.Live. Rejected positions keep their values in the columns
            // and are skipped because every later read goes through Live.
            _evaluator.Filter(_predicate, batch);
        }

        if (_keys is not null)
        {
            AccumulateGroups(batch);
            return true;
        }

        if (_accumulators is not null)
        {
            Accumulate(batch);
            return true;
        }

        var projected = Project(batch);
        var width = OutputWidth;

        try
        {
            foreach (var position in batch.Live)
            {
                // A fresh array for every row, because the sink may keep the row it is handed.
                var values = new ElvitiaValue[width];
                for (var column = 0; column < width; column++)
                {
                    // Without a projection, output column i is input column i. With one, it is the
                    // i-th projected column at the same position.
                    values[column] = projected is null ? batch.Column(column)[position] : projected[column][position];
                }

                // Counted as it is handed on, like every other operator here.
                RowsMaterialised++;
                if (!sink(new Row(values) { Rid = rids[position] }))
                {
                    return false;
                }
            }
        }
        finally
        {
            // Runs even when the sink stops the run or throws, so rented columns always go back to
            // the evaluator.
            Release(projected);
        }

        return true;
    }

    /// <summary>Folds one batch's survivors into the accumulators: one column of every
    /// aggregate's argument, evaluated column-at-a-time and then read down. Unselected
    /// positions are never looked at, and a position is read only through a live index, so
    /// a column's leftover values past the batch's count cannot be counted.</summary>
    private void Accumulate(RowBatch batch)
    {
        var arguments = Arguments(batch);

        try
        {
            foreach (var position in batch.Live)
            {
                // The first survivor's columns become the row the aggregates are emitted
                // against, as the row-mode aggregation emits its first input row.
                if (_representative is null)
                {
                    var values = new ElvitiaValue[_width];
                    for (var column = 0; column < _width; column++)
                    {
                        values[column] = batch.Column(column)[position];
                    }

                    _representative = new Row(values);
                }

                // arguments[i] and _accumulators[i] were both built from _aggregates in the same
                // order, so index i pairs an aggregate with its own argument.
                for (var i = 0; i < _accumulators!.Length; i++)
                {
                    _accumulators[i].Accumulate(arguments[i][position]);
                }
            }
        }
        finally
        {
            Release(arguments);
        }
    }

    /// <summary>Each aggregate's argument, over the rows that survived, one column per
    /// aggregate.</summary>
    private ElvitiaValue[][] Arguments(RowBatch batch)
    {
        // Rented, kept, and rebound: this operator is re-run — a reusable cached fragment.
        // The evaluator's own columns are rented per batch and returned in the same call
        // (Release below), so a re-run rents the same shapes again.
        var arguments = _arguments ??= new ElvitiaValue[_aggregates!.Count][];

        for (var i = 0; i < _aggregates!.Count; i++)
        {
            arguments[i] = _evaluator.Rent(batch.Count);
            // The span, not the rented array's length, bounds the evaluation to this batch's rows.
            _evaluator.Evaluate(_aggregates[i].Argument, batch, arguments[i].AsSpan(0, batch.Count));
        }

        return arguments;
    }

    /// <summary>
    /// The filter-with-group pass: each key, then each aggregate's argument, over the rows
    /// that survived — one column per expression, evaluated column-at-a-time exactly as
    /// <see cref="Accumulate"/> evaluates one aggregate's arguments — and then each live
    /// position is one row: its key column slice is the group key, a dictionary lookup
    /// finds the group, and each aggregate's accumulator is handed that row's value.
    /// </summary>
    private void AccumulateGroups(RowBatch batch)
    {
        // Keys, then arguments — each its own column of the batch. The key columns are
        // rented and kept between calls like the arguments.
        var keyColumns = _keyColumns ??= new ElvitiaValue[_keys!.Count][];
        for (var k = 0; k < _keys!.Count; k++)
        {
            keyColumns[k] = _evaluator.Rent(batch.Count);
            _evaluator.Evaluate(_keys[k], batch, keyColumns[k].AsSpan(0, batch.Count));
        }

        // When this is true, no argument column is evaluated and arguments stays null.
        // AccumulateInto relies on that pairing.
        var countOnly = IsCountStarOnly(_aggregates!);
        var arguments = countOnly ? null : Arguments(batch);

        // A single Int64 key is grouped by the long itself, without a RowKey.
        if (_keys.Count == 1 && TryAccumulateInt64Groups(batch, keyColumns[0], arguments, countOnly))
        {
            // The fast path returns before the try below, so its rented columns are released here
            // instead of in the finally.
            if (arguments is not null)
            {
                Release(arguments);
            }

            Release(keyColumns);
            return;
        }

        // The scratch array is reused for every row and every batch. A RowKey over it serves only
        // as a lookup probe. A stored copy is made on insert, because the scratch is overwritten
        // by the next row.
        var scratch = _scratchKey ??= new ElvitiaValue[_keys.Count];

        try
        {
            foreach (var position in batch.Live)
            {
                for (var k = 0; k < _keys.Count; k++)
                {
                    scratch[k] = keyColumns[k][position];
                }

                // The lookup copies the scratch only when making a new group: a key seen
                // before is returned without touching the allocator, which is the whole
                // point of keeping the keys in columns.
                var key = new RowKey(scratch);
                if (!_groups.TryGetValue(key, out var group))
                {
                    var stored = new ElvitiaValue[_keys.Count];
                    // The key must be copied here. Storing the scratch itself would let the next
                    // row's key rewrite a key already in the dictionary.
                    scratch.AsSpan().CopyTo(stored);

                    var values = new ElvitiaValue[_width];
                    for (var column = 0; column < _width; column++)
                    {
                        values[column] = batch.Column(column)[position];
                    }

                    // The group's representative row is its first survivor, and each new group
                    // gets fresh accumulators, one per aggregate in order.
                    group = (new Row(values), _aggregates!.Select(Aggregator.Create).ToArray());
                    // The charge is one row plus 64 per aggregate for each new group. With 3
                    // aggregates it is RowCost(_width) + 192. A key seen before costs nothing.
                    Budget?.Reserve(MemoryBudget.RowCost(_width) + (64 * _aggregates!.Count));
                    var storedKey = new RowKey(stored);
                    _groups.Add(storedKey, group);
                    _groupOrder.Add(storedKey);
                }

                AccumulateInto(group.Accumulators, arguments, position, countOnly);
            }
        }
        finally
        {
            if (arguments is not null)
            {
                Release(arguments);
            }

            Release(keyColumns);
        }
    }

    private bool TryAccumulateInt64Groups(RowBatch batch, ElvitiaValue[] keyColumn, ElvitiaValue[][]? arguments, bool countOnly)
    {
        // Once any group is keyed by RowKey, every later batch takes the general path, because the
        // Int64 path never runs again in this run.
        if (_groups.Count > 0)
        {
            // Can't mix: groups already keyed by RowKey stay on that path, or one key
            // could end up with two groups.
            return false;
        }

        // Check the whole batch first: a single non-Int64 key moves every group made so far
        // over to the general path, before this batch touches any of them.
        var live = batch.Live;

        // The check covers every live position before any accumulator is touched. Keys 3 and 7
        // from one batch, followed by a batch with a non-Int64 key, move groups 3 and 7 over in
        // that order, and the second batch then runs entirely on the general path.
        var i = 0;
        for (; i < live.Length; i++)
        {
            var position = live[i];
            if (keyColumn[position].TypeCode != ElvitiaTypeCode.Int64)
            {
                SpillIntGroups();
                return false;
            }
        }

        live = batch.Live;
        for (i = 0; i < live.Length; i++)
        {
            var position = live[i];
            var key = keyColumn[position].AsInt64;
            if (!_intGroups.TryGetValue(key, out var group))
            {
                var values = new ElvitiaValue[_width];
                for (var column = 0; column < _width; column++)
                {
                    values[column] = batch.Column(column)[position];
                }

                group = (new Row(values), _aggregates!.Select(Aggregator.Create).ToArray());
                Budget?.Reserve(MemoryBudget.RowCost(_width) + (64 * _aggregates!.Count));
                _intGroups.Add(key, group);
                _intGroupOrder.Add(key);
            }

            AccumulateInto(group.Accumulators, arguments, position, countOnly);
        }

        return true;
    }

    /// <summary>Moves the long-keyed groups into the RowKey-keyed maps, in first-seen order,
    /// ahead of a fall-back to the general path of <see cref="AccumulateGroups"/>.</summary>
    private void SpillIntGroups()
    {
        if (_intGroups.Count == 0)
        {
            return;
        }

        foreach (var intKey in _intGroupOrder)
        {
            var group = _intGroups[intKey];
            // The key is rebuilt from the same long the column held, so the spilled group keeps
            // the key value it was created under.
            var boxedKey = new RowKey([ElvitiaValue.FromInt64(intKey)]);
            _groups.Add(boxedKey, group);
            _groupOrder.Add(boxedKey);
        }

        // Both long-keyed maps are emptied, so EmitIntGroups is never chosen after a spill.
        _intGroups.Clear();
        _intGroupOrder.Clear();
    }

    /// <summary>Folds one row into its group's aggregates. A position's argument is read
    /// through its live index, so a column's leftover values past the batch's count, or an
    /// unselected position, is never counted.</summary>
    private static void AccumulateInto(Aggregator[] accumulators, ElvitiaValue[][]? arguments, int position, bool countOnly)
    {
        // When every aggregate is a plain count, no argument was evaluated: each
        // accumulator is handed a non-null value instead.
        if (countOnly)
        {
            for (var i = 0; i < accumulators.Length; i++)
            {
                // A count of a never-null literal counts every row whatever the value is, so any
                // non-null value works. No argument column is read.
                accumulators[i].Accumulate(ElvitiaValue.FromInt64(1));
            }

            return;
        }

        for (var i = 0; i < accumulators.Length; i++)
        {
            accumulators[i].Accumulate(arguments![i][position]);
        }
    }

    /// <summary>Emits the long-keyed groups, in first-seen order, in the same shape as
    /// <see cref="EmitGroups"/>: the representative row's columns, then each aggregate's
    /// result.</summary>
    private bool EmitIntGroups(RowSink sink)
    {
        foreach (var intKey in _intGroupOrder)
        {
            var group = _intGroups[intKey];
            var values = new ElvitiaValue[_width + group.Accumulators.Length];
            group.Representative.Values.AsSpan().CopyTo(values);
            for (var i = 0; i < group.Accumulators.Length; i++)
            {
                values[_width + i] = group.Accumulators[i].Result;
            }

            RowsMaterialised++;
            if (!sink(new Row(values)))
            {
                return false;
            }
        }

        return true;
    }

    private static bool IsCountStarOnly(IReadOnlyList<BoundAggregate> aggregates)
    {
        // With no aggregates there is nothing to count, so this returns false.
        if (aggregates is null || aggregates.Count == 0)
        {
            return false;
        }

        // Applies when every aggregate is a non-DISTINCT count whose argument is a literal
        // that is never null — every row then counts, whatever its columns hold.
        for (var i = 0; i < aggregates.Count; i++)
        {
            var aggregate = aggregates[i];
            if (aggregate.Function != BuiltInFunction.Count || aggregate.IsDistinct)
            {
                return false;
            }

            // A count whose literal is null counts no rows, so that case is excluded and takes the
            // path that evaluates the argument.
            if (aggregate.Argument is BoundLiteral literal && !literal.Value.IsNullLike)
            {
                continue;
            }

            return false;
        }

        return true;
    }

    /// <summary>Emits one row per group, in first-seen order: the representative row's
    /// columns, then one result per aggregate, without materialising one row per input.</summary>
    private bool EmitGroups(RowSink sink)
    {
        foreach (var key in _groupOrder)
        {
            var group = _groups[key];
            var values = new ElvitiaValue[_width + group.Accumulators.Length];
            group.Representative.Values.AsSpan().CopyTo(values);

            for (var i = 0; i < group.Accumulators.Length; i++)
            {
                values[_width + i] = group.Accumulators[i].Result;
            }

            RowsMaterialised++;
            if (!sink(new Row(values)))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>Emits the single collapsed row: the first survivor's columns, then each
    /// aggregate's result. The shape of that row follows the row-path aggregator's own
    /// rule — it emits the first input row, extended with the aggregates.</summary>
    private bool EmitAggregates(RowSink sink)
    {
        // An empty input has no first row; the aggregate shape is then one row of padding,
        // exactly as scalar aggregation over no rows still produces one row.
        var row = _representative ?? Row.Padding(_width);

        var values = new ElvitiaValue[_width + _accumulators!.Length];
        row.Values.AsSpan().CopyTo(values);

        for (var i = 0; i < _accumulators.Length; i++)
        {
            values[_width + i] = _accumulators[i].Result;
        }

        RowsMaterialised++;
        return sink(new Row(values));
    }

    /// <summary>Evaluates each projected column over the batch's rows. Only the columns the
    /// projection names are built, so a <c>SELECT region</c> over a ten-column table
    /// rebuilds one column, not ten.</summary>
    private ElvitiaValue[][]? Project(RowBatch batch)
    {
        if (_projection is null)
        {
            return null;
        }

        // Rented, kept, and rebound, as the aggregate arguments are: this runs once per batch.
        var projected = _projected ??= new ElvitiaValue[_projection.Count][];

        for (var i = 0; i < _projection.Count; i++)
        {
            projected[i] = _evaluator.Rent(batch.Count);
            _evaluator.Evaluate(_projection[i], batch, projected[i].AsSpan(0, batch.Count));
        }

        return projected;
    }

    /// <summary>Hands each rented column back to the evaluator it came from — the same
    /// evaluator that rented it, which is what its buffer pool keys on.</summary>
    private void Release(ElvitiaValue[][]? columns)
    {
        if (columns is null)
        {
            return;
        }

        // In reverse, the way a stack is unwound: the evaluator's pool is keyed by shape,
        // so the order is for seeing it, not a correctness need.
        for (var i = columns.Length - 1; i >= 0; i--)
        {
            _evaluator.Return(columns[i]);
        }
    }

    public override string Describe(BoundPrinter printer)
    {
        ArgumentNullException.ThrowIfNull(printer);

        if (Aggregates)
        {
            var kind = Groups ? "group" : "aggregate";
            return _predicate is not null
                ? "Vectorized filter " + printer.Print(_predicate) + " and " + kind
                : "Vectorized " + kind;
        }

        var filtered = _predicate is null ? string.Empty : " " + printer.Print(_predicate);
        return Projects ? $"Vectorized filter{filtered} and project" : $"Vectorized filter{filtered}";
    }
}
