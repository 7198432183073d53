/*
 * Computes window functions in full before emitting anything. Execute first buffers every child
 * row, then fills one answer column per window and finally emits each input row in its original
 * order, widened with one extra value per window. For each window, Fill builds a permutation of
 * row indices, splits it into partitions by the PARTITION BY keys, sorts each partition by ORDER
 * BY, and hands the partition to either the ranking path or an aggregate path. The aggregate path
 * uses either an explicit frame resolved per row, the whole partition, or a running total over
 * peer groups. All of these helpers work on positions in that shared permutation and write results
 * at original row indices.
 */
using AlnoVio.Sql.Ast;
using AlnoVio.Sql.Binding;
using AlnoVio.Values;

namespace AlnoVio.Execution;

/// <summary>
/// Evaluates window functions by buffering, partitioning, sorting, and computing each window over its partition.
/// </summary>
public sealed class WindowOperator(
    QueryOperator child,
    IReadOnlyList<BoundWindowFunction> windows,
    int inputWidth,
    ExpressionEvaluator evaluator) : QueryOperator
{
    /// <summary>
    /// The child is kept in a one-element array so Inputs can return it without allocating on each
    /// call.
    /// </summary>
    private readonly QueryOperator[] _inputs = [child];

    /// <summary>
    /// The number of input rows buffered by the last execution.
    /// </summary>
    public long RowsBuffered { get; private set; }

    /// <inheritdoc/>
    public override IReadOnlyList<QueryOperator> Inputs => _inputs;

    /// <inheritdoc/>
    public override bool Execute(RowSink sink)
    {
        ArgumentNullException.ThrowIfNull(sink);
        // Reset first so that an early stop by the child does not leave the count from a previous
        // run.
        RowsBuffered = 0;
        var rows = new List<Row>();
        // Every output row is wider than its input row by one slot per window. Memory is therefore
        // reserved at that final width for each buffered row, if a budget is attached.
        if (!child.Execute(row => { Budget?.Reserve(MemoryBudget.RowCost(inputWidth + windows.Count)); rows.Add(row); return true; }))
        {
            // The child stopped early. Nothing has been emitted yet, so the stop is passed on
            // unchanged.
            return false;
        }

        RowsBuffered = rows.Count;
        if (rows.Count == 0)
        {
            // An empty input produces no rows and still counts as success.
            return true;
        }

        // The layout is answers[window][original row index]. Because of this, the answers line up
        // with the buffered rows no matter how each window reordered them.
        var answers = new ElvitiaValue[windows.Count][];
        for (var windowIndex = 0; windowIndex < windows.Count; windowIndex++)
        {
            answers[windowIndex] = new ElvitiaValue[rows.Count];
            Fill(windows[windowIndex], rows, answers[windowIndex]);
        }

        for (var rowIndex = 0; rowIndex < rows.Count; rowIndex++)
        {
            var values = new ElvitiaValue[inputWidth + windows.Count];
            // Only the first inputWidth values are copied. A shorter row leaves the rest of its
            // input slots at their default value.
            rows[rowIndex].Values.AsSpan(0, Math.Min(inputWidth, rows[rowIndex].Length)).CopyTo(values);
            for (var windowIndex = 0; windowIndex < windows.Count; windowIndex++)
            {
                values[inputWidth + windowIndex] = answers[windowIndex][rowIndex];
            }

            // The row id of the source row is carried onto the widened row.
            if (!sink(new Row(values) { Rid = rows[rowIndex].Rid }))
            {
                return false;
            }
        }

        return true;
    }

    private void Fill(BoundWindowFunction window, List<Row> rows, ElvitiaValue[] answers)
    {
        // order starts as the identity permutation. It is rebuilt for every window, so each window
        // partitions and sorts independently of the others.
        var order = new int[rows.Count];
        for (var index = 0; index < order.Length; index++)
        {
            order[index] = index;
        }

        foreach (var partition in Partition(window, rows, order))
        {
            Sort(window, rows, order, partition.Start, partition.End);
            Compute(window, rows, order, partition.Start, partition.End, answers);
        }
    }

    private List<(int Start, int End)> Partition(BoundWindowFunction window, List<Row> rows, int[] order)
    {
        // With no PARTITION BY, the whole input is one partition covering positions 0 to
        // rows.Count.
        if (window.PartitionBy.Count == 0)
        {
            return [(0, rows.Count)];
        }

        // Partition keys are evaluated once per row up front, so the sort comparator only compares
        // stored values.
        var keys = new ElvitiaValue[rows.Count][];
        for (var rowIndex = 0; rowIndex < rows.Count; rowIndex++)
        {
            keys[rowIndex] = new ElvitiaValue[window.PartitionBy.Count];
            for (var keyIndex = 0; keyIndex < window.PartitionBy.Count; keyIndex++)
            {
                keys[rowIndex][keyIndex] = evaluator.Evaluate(window.PartitionBy[keyIndex], rows[rowIndex]);
            }
        }

        // Sorting the permutation by key places rows with equal keys next to each other. Each
        // partition is then a contiguous run of positions.
        Array.Sort(order, (left, right) => CompareKeys(keys[left], keys[right]));
        var ranges = new List<(int Start, int End)>();
        var start = 0;
        // The loop runs one step past the end so that the final run is closed. Example: keys [B,
        // A, B] sort to order [1, 0, 2], which gives ranges (0,1) and (1,3).
        for (var position = 1; position <= order.Length; position++)
        {
            if (position >= order.Length || CompareKeys(keys[order[start]], keys[order[position]]) != 0)
            {
                ranges.Add((start, position));
                start = position;
            }
        }

        return ranges;
    }

    private void Sort(BoundWindowFunction window, List<Row> rows, int[] order, int start, int end)
    {
        // Without ORDER BY, or with fewer than two rows, the partition keeps the order it got from
        // partitioning.
        if (window.OrderBy.Count == 0 || end - start < 2)
        {
            return;
        }

        // Ties under ORDER BY are broken by each entry's index within the slice. Peers therefore
        // keep their relative order from the partition step. The sorted indices are written back
        // into the same span of order.
        order[start..end].Select((position, index) => (position, index))
                .OrderBy(item => item, Comparer<(int, int)>.Create((left, right) =>
                {
                    var comparison = CompareOrder(window, rows[left.Item1], rows[right.Item1]);
                    return comparison == 0 ? left.Item2.CompareTo(right.Item2) : comparison;
                }))
                .Select(item => item.position)
                .ToArray()
                .CopyTo(order.AsSpan(start, end - start));
    }

    /// <summary>
    /// Compares row by row on each ORDER BY key in turn and negates the result for descending keys.
    /// The key expressions are evaluated again on every call.
    /// </summary>
    private int CompareOrder(BoundWindowFunction window, Row left, Row right)
    {
        foreach (var sort in window.OrderBy)
        {
            var key1 = evaluator.Evaluate(sort.Value, left);
            var key2 = evaluator.Evaluate(sort.Value, right);
            var comparison = key1.CompareTo(key2);
            if (comparison != 0)
            {
                return sort.Direction == SortDirection.Descending ? -comparison : comparison;
            }
        }

        return 0;
    }

    private void Compute(BoundWindowFunction window, List<Row> rows, int[] order, int start, int end, ElvitiaValue[] answers)
    {
        // Ranking functions depend only on partition order and peer groups, so they never read the
        // argument or the frame.
        if (window.Function is BuiltInFunction.RowNumber or BuiltInFunction.Rank or BuiltInFunction.DenseRank)
        {
            Rank(window, rows, order, start, end, answers);
            return;
        }

        var argument = window.Argument;

        // With an explicit frame, every row gets a fresh aggregator over its own resolved range.
        // The cost grows with the partition size times the frame size.
        if (window.Frame is { } frame)
        {
            for (var position = start; position < end; position++)
            {
                var (frameStart, frameEnd) = ResolveFrame(frame, window, rows, order, start, end, position);
                var frameAggregator = Aggregator.Create(new BoundAggregate(window.Span, window.Type, window.Function, argument, false));
                for (var inner = frameStart; inner < frameEnd; inner++)
                {
                    frameAggregator.Accumulate(evaluator.Evaluate(argument, rows[order[inner]]));
                }

                answers[order[position]] = frameAggregator.Result;
            }
            return;
        }

        // With no frame and no ORDER BY, one aggregate over the whole partition is given to every
        // row in it.
        if (window.OrderBy.Count == 0)
        {
            var total = Aggregator.Create(new BoundAggregate(window.Span, window.Type, window.Function, argument, false));
            for (var position = start; position < end; position++)
            {
                var value = evaluator.Evaluate(argument, rows[order[position]]);
                total.Accumulate(value);
            }

            var value1 = total.Result;
            for (var position = start; position < end; position++)
            {
                answers[order[position]] = value1;
            }
            return;
        }

        // With ORDER BY and no explicit frame, the running aggregate covers everything up to and
        // including the current row's peers. Example: keys [1, 2, 2, 3] with SUM of [a, b, c, d]
        // give a, a+b+c, a+b+c, a+b+c+d.
        var running = Aggregator.Create(new BoundAggregate(window.Span, window.Type, window.Function, argument, false));
        var startOfPeers = start;
        for (var position = start; position < end; position++)
        {
            var value2 = evaluator.Evaluate(argument, rows[order[position]]);
            running.Accumulate(value2);
            // A peer run ends at the partition end or where the next row differs on ORDER BY. Only
            // at that point is the running result written to the whole run.
            var endsPeerRun = position + 1 >= end || CompareOrder(window, rows[order[position]], rows[order[position + 1]]) != 0;
            if (endsPeerRun)
            {
                var value = running.Result;
                for (var peer = startOfPeers; peer <= position; peer++)
                {
                    answers[order[peer]] = value;
                }

                startOfPeers = position + 1;
            }
        }
    }

    private (int Start, int End) ResolveFrame(BoundWindowFrame frame, BoundWindowFunction window, List<Row> rows, int[] order, int partitionStart, int partitionEnd, int current)
    {
        // RANGE frames with a PRECEDING or FOLLOWING offset are measured in key values. All other
        // frames are measured in row positions.
        var rangeBounds = frame.Mode == WindowFrameMode.Range
            && (frame.Start.Kind is WindowFrameBoundKind.Preceding or WindowFrameBoundKind.Following
                || frame.End.Kind is WindowFrameBoundKind.Preceding or WindowFrameBoundKind.Following);
        if (rangeBounds)
        {
            return ResolveRangeValueFrame(frame, window, rows, order, partitionStart, partitionEnd, current);
        }

        var start = BoundIndexRows(frame.Start, rows, order, partitionStart, partitionEnd, current, isStart: true);
        var end = BoundIndexRows(frame.End, rows, order, partitionStart, partitionEnd, current, isStart: false);

        // Under RANGE, CURRENT ROW as the end bound is pushed forward over every peer of the
        // current row.
        if (frame.Mode == WindowFrameMode.Range && frame.End.Kind == WindowFrameBoundKind.CurrentRow)
        {
            for (; end < partitionEnd && CompareOrder(window, rows[order[current]], rows[order[end]]) == 0; end++)
            {
            }
        }

        // Under RANGE, CURRENT ROW as the start bound is pulled back to the first peer of the
        // current row.
        if (frame.Mode == WindowFrameMode.Range && frame.Start.Kind == WindowFrameBoundKind.CurrentRow)
        {
            for (; start > partitionStart && CompareOrder(window, rows[order[current]], rows[order[start - 1]]) == 0; start--)
            {
            }
        }

        // Offsets may point outside the partition, so both bounds are clamped to it. An inverted
        // range becomes the empty frame (partitionStart, partitionStart).
        start = Math.Max(start, partitionStart);
        end = Math.Min(end, partitionEnd);
        return start > end ? (partitionStart, partitionStart) : (start, end);
    }

    private (int Start, int End) ResolveRangeValueFrame(BoundWindowFrame frame, BoundWindowFunction window, List<Row> rows, int[] order, int partitionStart, int partitionEnd, int current)
    {
        if (window.OrderBy.Count == 0)
        {
            throw new InvalidOperationException("RANGE with an offset needs ORDER BY");
        }

        // Only the first ORDER BY key is used to measure value offsets.
        var sort = window.OrderBy[0];
        var currentKey = evaluator.Evaluate(sort.Value, rows[order[current]]);
        // A null current key cannot be offset, so the frame is empty.
        if (currentKey.IsNullLike
            && (frame.Start.Kind is WindowFrameBoundKind.Preceding or WindowFrameBoundKind.Following
                || frame.End.Kind is WindowFrameBoundKind.Preceding or WindowFrameBoundKind.Following))
        {
            return (partitionStart, partitionStart);
        }

        var descending = sort.Direction == SortDirection.Descending;
        // Example, ascending key 10: 5 PRECEDING gives 5 and 5 FOLLOWING gives 15. With a
        // descending key the directions flip, so 5 PRECEDING gives 15.
        ElvitiaValue? startValue = RangeBoundValue(frame.Start, currentKey, descending, isStart: true, rows[order[current]]);
        ElvitiaValue? endValue = RangeBoundValue(frame.End, currentKey, descending, isStart: false, rows[order[current]]);
        // Keeps startValue no greater than endValue in ascending order, and no smaller in descending order.
        if (startValue.HasValue && endValue.HasValue && (descending ? -CompareKeys(startValue.Value, endValue.Value) : CompareKeys(startValue.Value, endValue.Value)) > 0)
        {
            (startValue, endValue) = (endValue, startValue);
        }

        // An unbounded side keeps the partition edge as its limit.
        var start = partitionStart;
        var end = partitionEnd;
        if (startValue.HasValue)
        {
            // Scans forward for the first non-null key at or beyond startValue in sort direction.
            // If none is found, start stays at partitionEnd and the frame is empty. Null keys are
            // never included.
            start = partitionEnd;
            for (var position = partitionStart; position < partitionEnd; position++)
            {
                var key = evaluator.Evaluate(sort.Value, rows[order[position]]);
                if (!key.IsNullLike && (descending ? CompareKeys(key, startValue.Value) <= 0 : CompareKeys(key, startValue.Value) >= 0))
                {
                    start = position;
                    break;
                }
            }
        }

        if (endValue.HasValue)
        {
            end = partitionStart;
            // Scans backward for the last non-null key within endValue. end is exclusive, so it is
            // set one past that position.
            for (var position = partitionEnd - 1; position >= partitionStart; position--)
            {
                var key = evaluator.Evaluate(sort.Value, rows[order[position]]);
                if (!key.IsNullLike && (descending ? CompareKeys(key, endValue.Value) >= 0 : CompareKeys(key, endValue.Value) <= 0))
                {
                    end = position + 1;
                    break;
                }
            }
        }

        return start > end ? (partitionStart, partitionStart) : (start, end);
    }

    /// <summary>
    /// Returns null for an unbounded bound, which means no value limit on that side.
    /// </summary>
    private ElvitiaValue? RangeBoundValue(BoundWindowFrameBound bound, ElvitiaValue currentKey, bool descending, bool isStart, Row currentRow)
    {
        switch (bound.Kind)
        {
            case WindowFrameBoundKind.UnboundedPreceding:
            case WindowFrameBoundKind.UnboundedFollowing:
                return null;
            case WindowFrameBoundKind.CurrentRow:
                return currentKey;
            case WindowFrameBoundKind.Preceding:
            {
                var delta = OffsetAsNumber(bound.Offset!, currentRow);
                return descending ? AddToKey(currentKey, delta) : AddToKey(currentKey, -delta);
            }
            case WindowFrameBoundKind.Following:
            {
                var delta = OffsetAsNumber(bound.Offset!, currentRow);
                return descending ? AddToKey(currentKey, -delta) : AddToKey(currentKey, delta);
            }
            default:
                throw new InvalidOperationException($"unknown frame bound {bound.Kind}");
        }
    }

    /// <summary>
    /// The long offset is added in the key's own numeric type. Null keys pass through unchanged,
    /// and non-numeric keys throw.
    /// </summary>
    private static ElvitiaValue AddToKey(ElvitiaValue key, long delta)
    {
        if (key.IsNullLike)
        {
            return key;
        }

        return key.TypeCode switch
        {
            ElvitiaTypeCode.Int64 => ElvitiaValue.FromInt64(key.AsInt64 + delta),
            ElvitiaTypeCode.Decimal => ElvitiaValue.FromDecimal(key.AsDecimal + delta),
            ElvitiaTypeCode.Double => ElvitiaValue.FromDouble(key.AsDouble + delta),
            _ => throw new InvalidOperationException($"RANGE offsets require a numeric ORDER BY key, not {key.TypeCode}"),
        };
    }

    private static int CompareKeys(ElvitiaValue left, ElvitiaValue right) => left.CompareTo(right);

    /// <summary>
    /// Returns positions in order, with the end bound exclusive. Example, current 5 with ROWS
    /// BETWEEN 2 PRECEDING AND 1 FOLLOWING: start 3, end 7, so positions 3 to 6. Results may fall
    /// outside the partition, and ResolveFrame clamps them.
    /// </summary>
    private int BoundIndexRows(BoundWindowFrameBound bound, List<Row> rows, int[] order, int partitionStart, int partitionEnd, int current, bool isStart)
    {
        switch (bound.Kind)
        {
            case WindowFrameBoundKind.UnboundedPreceding:
                return partitionStart;
            case WindowFrameBoundKind.UnboundedFollowing:
                return partitionEnd;
            case WindowFrameBoundKind.CurrentRow:
                return isStart ? current : current + 1;
            case WindowFrameBoundKind.Preceding:
                return isStart
                    ? current - (int)OffsetAsNumber(bound.Offset!, rows[order[current]])
                    : current - (int)OffsetAsNumber(bound.Offset!, rows[order[current]]) + 1;
            case WindowFrameBoundKind.Following:
                return isStart
                    ? current + (int)OffsetAsNumber(bound.Offset!, rows[order[current]])
                    : current + (int)OffsetAsNumber(bound.Offset!, rows[order[current]]) + 1;
            default:
                throw new InvalidOperationException($"unknown frame bound {bound.Kind}");
        }
    }

    private long OffsetAsNumber(BoundExpression offset, Row row)
    {
        if (offset is null)
        {
            throw new InvalidOperationException("a PRECEDING/FOLLOWING bound needs an offset");
        }

        var value = evaluator.Evaluate(offset, row);
        if (value.IsNullLike ||
            value.TypeCode is not (ElvitiaTypeCode.Int64 or ElvitiaTypeCode.Double or ElvitiaTypeCode.Decimal))
        {
            throw new InvalidOperationException("a frame offset must be a non-null number");
        }

        // Decimal and double offsets are truncated toward zero when cast to long, so 2.7 becomes
        // 2.
        var offsetValue = value.TypeCode switch
        {
            ElvitiaTypeCode.Int64 => value.AsInt64,
            ElvitiaTypeCode.Decimal => (long)value.AsDecimal,
            _ => (long)value.AsDouble,
        };

        if (offsetValue < 0)
        {
            throw new InvalidOperationException("a frame offset cannot be negative");
        }

        return offsetValue;
    }

    /// <summary>
    /// Example with ORDER BY keys [10, 10, 20]: ROW_NUMBER gives 1, 2, 3; RANK gives 1, 1, 3;
    /// DENSE_RANK gives 1, 1, 2.
    /// </summary>
    private void Rank(BoundWindowFunction window, List<Row> rows, int[] order, int start, int end, ElvitiaValue[] answers)
    {
        var rank = 1L;
        var dense = 1L;
        for (var position = start; position < end; position++)
        {
            var rowNumber = position - start + 1;
            answers[order[position]] = ElvitiaValue.FromInt64(window.Function switch
            {
                BuiltInFunction.RowNumber => rowNumber,
                BuiltInFunction.Rank => rank,
                _ => dense,
            });
            // When the next row is not a peer, RANK jumps to that next row's number and DENSE_RANK
            // advances by one.
            if (position + 1 < end && CompareOrder(window, rows[order[position]], rows[order[position + 1]]) != 0)
            {
                rank = rowNumber + 1;
                dense++;
            }
        }
    }

    /// <summary>
    /// Compares element by element. Both arrays hold one entry per PARTITION BY expression, so they
    /// always have the same length.
    /// </summary>
    private static int CompareKeys(ElvitiaValue[] left, ElvitiaValue[] right)
    {
        for (var index = 0; index < left.Length; index++)
        {
            var comparison = left[index].CompareTo(right[index]);
            if (comparison != 0)
            {
                return comparison;
            }
        }

        return 0;
    }

    /// <inheritdoc/>
    public override string Describe(BoundPrinter printer)
    {
        ArgumentNullException.ThrowIfNull(printer);
        // The description lists the function of each window, in slot order.
        return "Window " + string.Join(", ", windows.Select(window => window.Function.ToString()));
    }
}
