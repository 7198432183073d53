using AlnoVio.Sql.Ast;
using AlnoVio.Sql.Binding;
using AlnoVio.Values;

namespace AlnoVio.Execution.Vectorized;

/// <summary>
/// A nested-loop join, batched over one axis and not the other.
///
/// <para>The inner pipeline is materialised <em>once</em>, in order, into a list of
/// batches — that is what <see cref="Buffer"/> does, and what lets the join obey
/// <c>RowSink</c>'s contract: the inner scan is sink-to-sink, so it cannot be pulled row
/// by row.</para>
///
/// <para>Each <em>outer</em> row is then one <see cref="RowBatch.Fill"/> per outer column
/// per inner batch: the outer's columns go into the batch's <em>leading</em> columns with
/// one value each, the condition then runs over whole columns, and what survives is copied
/// out once. So the rows a row-at-a-time evaluation would have built and then thrown away —
/// the dominant case — are never a <see cref="Row"/>. Only the survivors are, and they are
/// given the rid the row path gives them: the outer row's.</para>
///
/// <para>The inner rows are <em>shared</em> across every outer row: survivors are copied out
/// of the buffered batch, so nothing downstream writes into it.</para>
/// </summary>
public sealed class VectorizedJoinOperator : QueryOperator
{
    private readonly QueryOperator _left;
    private readonly QueryOperator _right;
    private readonly BoundExpression? _condition;
    private readonly int _leftWidth;
    private readonly int _rightWidth;
    private readonly JoinKind _kind;
    private readonly BatchEvaluator _evaluator;
    private readonly QueryOperator[] _inputs;

    public VectorizedJoinOperator(QueryOperator left, QueryOperator right, BoundExpression? condition, int leftWidth, int rightWidth,
        JoinKind kind, PathDictionary? paths, ExpressionEvaluator? scalars)
    {
        ArgumentNullException.ThrowIfNull(left);
        ArgumentNullException.ThrowIfNull(right);

        _left = left;
        _right = right;
        _condition = condition;
        _leftWidth = leftWidth;
        _rightWidth = rightWidth;
        _kind = kind;
        _evaluator = new BatchEvaluator(paths, scalars);
        _inputs = [left, right];
    }

    /// <summary>Concatenations the condition saw — outer rows times inner rows. A nested
    /// loop is <em>quadratic</em>, and this is the operator that pays it, because it tests
    /// every pair and only then discards.</summary>
    public long PairsConsidered { get; private set; }

    /// <summary>Rows this operator handed on — the survivors, and the unmatched outer rows
    /// under a left join. Distinct from pairs: a join that keeps the outer's row <em>and</em>
    /// its match counts the match here.</summary>
    public long RowsMaterialised { get; private set; }

    /// <summary>Rows the inner input produced, in the batches the outer rows are matched
    /// against.</summary>
    public long RowsBuffered { get; private set; }

    public override IReadOnlyList<QueryOperator> Inputs => _inputs;

    public override bool Execute(RowSink sink)
    {
        ArgumentNullException.ThrowIfNull(sink);

        // Batches as wide as the joined row: the combined columns, which is where the
        // condition reads them. The outer's columns are filled across a whole batch at a
        // time with `Fill`.
        var output = _leftWidth + _rightWidth;
        // The inner input runs once per Execute, before the first outer row, and the buffer is
        // reused for every outer row.
        var buffer = Buffer(output);
        var padding = Row.Padding(_rightWidth);

        return _left.Execute(outer =>
        {
            var matched = false;

            foreach (var batch in buffer)
            {
                if (!Probe(batch, outer, sink, ref matched))
                {
                    return false;
                }
            }

            // A LEFT join's outer row always appears: matched or not, with the inner side
            // padded. One fresh row, built from the outer and the padding, because the
            // consumer may store the row it is given.
            if (_kind != JoinKind.Left || matched)
            {
                return true;
            }

            RowsMaterialised++;
            return sink(Row.Concat(outer, padding));
        });
    }

    /// <summary>The inner input, materialised once and in order. Nothing is re-scanned per
    /// outer row, and the outer scan is never restarted. Counted against the memory budget.</summary>
    private List<RowBatch> Buffer(int width)
    {
        var batches = new List<RowBatch>();
        var current = new RowBatch(width);

        _right.Execute(row =>
        {
            // AddAt writes the inner row starting at column _leftWidth and leaves the leading
            // columns for the outer row. With a left width of 2 and a right width of 3, inner
            // values sit in columns 2 to 4 of a 5-wide batch.
            if (!current.AddAt(row.Values, _leftWidth))
            {
                batches.Add(current);
                current = new RowBatch(width);
                current.AddAt(row.Values, _leftWidth);
            }

            RowsBuffered++;
            return true;
        });

        // The last batch is added even when partial or empty; Probe skips an empty one. With no
        // inner rows, a left join emits every outer row padded.
        batches.Add(current);
        // The charge is for the full joined width, outer columns included. For example, 1000 inner
        // rows with a width of 5 reserve 1000 × RowCost(5).
        Budget?.Reserve(RowsBuffered * MemoryBudget.RowCost(width));
        return batches;
    }

    /// <summary>Pairs one outer row with one batch of inner rows and keeps what the condition
    /// admits. Every surviving position is a <em>match</em>, so <paramref name="matched"/> is
    /// set once any position survives.</summary>
    private bool Probe(RowBatch batch, Row outer, RowSink sink, ref bool matched)
    {
        if (batch.Count == 0)
        {
            return true;
        }

        Interrupt?.ThrowIfRequested();

        // The buffered inner rows are shared, so the outer values go in beside them rather
        // than over them: the condition binds by column position, like every tree here.
        for (var column = 0; column < _leftWidth; column++)
        {
            // This overwrites the previous outer row's values in the shared batch. The inner
            // columns from _leftWidth onward are never written here.
            batch.Fill(column, outer.Values[column]);
        }

        // The previous outer row's filter narrowed Live on this same batch, so the selection is
        // restored before the condition runs again.
        batch.SelectAll();
        // Every pair is counted before the condition rejects any of them.
        PairsConsidered += batch.Count;

        if (_condition is not null)
        {
            _evaluator.Filter(_condition, batch);
        }

        matched = matched || batch.Live.Length > 0;

        foreach (var position in batch.Live)
        {
            // Every surviving row is copied out at full joined width, so the shared batch can be
            // refilled for the next outer row.
            var values = new ElvitiaValue[batch.Width];
            for (var column = 0; column < batch.Width; column++)
            {
                values[column] = batch.Column(column)[position];
            }

            RowsMaterialised++;
            if (!sink(new Row(values) { Rid = outer.Rid }))
            {
                return false;
            }
        }

        return true;
    }

    public override string Describe(BoundPrinter printer)
    {
        ArgumentNullException.ThrowIfNull(printer);

        var kind = _kind == JoinKind.Left ? "LeftJoin" : "Join";
        return _condition is not null
            ? $"Vectorized {kind} on {printer.Print(_condition)}"
            : $"Vectorized {kind} (no condition: cross product)";
    }
}
