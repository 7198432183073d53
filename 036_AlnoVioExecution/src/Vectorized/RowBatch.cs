using AlnoVio.Values;

namespace AlnoVio.Execution.Vectorized;

/// <summary>
/// A batch of up to <see cref="Capacity"/> rows stored <b>by column</b>, not by
/// row — the shape that lets <see cref="BatchEvaluator"/> run a predicate as a
/// tight loop over one contiguous column at a time instead of re-walking the
/// whole expression tree for every row (req-vectorized-execution;
/// docs/architecture/row-batches.md).
///
/// <para>Under a row-oriented executor, evaluating <c>a &gt; 3 AND b = 'x'</c>
/// walks the tree once per row and re-dispatches on each node's type;
/// under this one, it evaluates as two comparison loops and one connective loop.
/// The row work the old per-row loop did is the same work — it is just no longer
/// interleaved with per-row dispatch.</para>
/// </summary>
public sealed class RowBatch
{
    /// <summary>
    /// The fixed number of row slots per batch — small enough that the
    /// per-batch columns stay in cache while giving the evaluator a
    /// vector-shaped working set.
    /// </summary>
    public const int Capacity = 2048;

    /// <summary>
    /// _columns[c][r] is column c of row slot r. Slots at or above Count may hold values from
    /// before the last Reset.
    /// </summary>
    private readonly ElvitiaValue[][] _columns;
    private readonly int[] _selection;
    private int _selected;

    public RowBatch(int width)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);

        Width = width;
        _columns = new ElvitiaValue[width][];
        _selection = new int[Capacity];
        // Every column gets its full Capacity up front, so a batch holds width × 2048 slots
        // whatever it later contains.
        for (var column = 0; column < width; column++)
        {
            _columns[column] = new ElvitiaValue[Capacity];
        }
    }

    public int Width { get; }

    /// <summary>How many rows have been appended since the last <see cref="Reset"/> — live or not.</summary>
    public int Count { get; private set; }

    /// <summary>
    /// The rows still live for the query's predicates — the <b>selection
    /// vector</b>. Filtering rewrites this instead of copying rows around the
    /// batch. Positions are ascending, so iterating it reads every column in order.
    /// </summary>
    public ReadOnlySpan<int> Live => _selection.AsSpan(0, _selected);

    /// <summary>The values of one column for every row appended so far.</summary>
    public Span<ElvitiaValue> Column(int index) => _columns[index].AsSpan(0, Count);

    /// <summary>
    /// Appends one row and selects it. Returns <c>false</c> when the batch is
    /// full — the caller hands the batch to the evaluator, resets, and continues
    /// with the same source, so no row is ever dropped at a batch boundary.
    /// </summary>
    public bool Add(ReadOnlySpan<ElvitiaValue> values)
    {
        if (Count >= Capacity)
        {
            return false;
        }

        // values must hold at least Width entries; extra entries are ignored.
        for (var column = 0; column < Width; column++)
        {
            _columns[column][Count] = values[column];
        }

        // The new row's position is Count before the increment, so selection entries stay
        // ascending.
        _selection[_selected++] = Count;
        Count++;
        return true;
    }

    /// <summary>
    /// Claims the next row slot <i>without</i> writing it — the path a
    /// dictionary-encoded block takes (req-vectorized-execution).
    ///
    /// <para>The values-shaped <see cref="Add"/> forces the block reader to
    /// decode every row before the batch has asked whether the row is still
    /// wanted. With this, only the columns the filter reads go through
    /// <see cref="Set"/> ahead of the decision.</para>
    /// </summary>
    /// <param name="row">The claimed slot; meaningful only when the return value is <c>true</c>.</param>
    public bool TryOpenRow(out int row)
    {
        if (Count >= Capacity)
        {
            row = -1;
            return false;
        }

        // Count is not advanced. Calling this again before CommitRow returns the same slot, so a
        // row the filter rejects is simply overwritten by the next one.
        row = Count;
        return true;
    }

    /// <summary>
    /// Writes one cell of an open row. <paramref name="row"/> must be the slot
    /// <see cref="TryOpenRow"/> handed out and not yet committed by
    /// <see cref="CommitRow"/>.
    /// </summary>
    public void Set(int column, int row, ElvitiaValue value) => _columns[column][row] = value;

    /// <summary>
    /// Selects the open row — the moment the filter decided it survives.
    /// Splitting this from <see cref="TryOpenRow"/> is what lets a dictionary
    /// page read only the filter's columns ahead of the decision and defer the
    /// rest of the row to the survivors.
    /// </summary>
    public void CommitRow(int row)
    {
        // Only the slot most recently opened can be committed, so rows are committed one at a time
        // and in order.
        if (row != Count)
        {
            throw new InvalidOperationException($"CommitRow expected open row {Count}, got {row}");
        }

        _selection[_selected++] = row;
        Count = row + 1;
    }

    /// <summary>
    /// Appends one row whose values fill only columns <c>[offset, offset + values.Length)</c>
    /// — the shared-batch path, where a scan writes its own columns into this
    /// batch behind columns another scan already filled, so a predicate or
    /// projection resolved against one layout can read every column of every row
    /// it is evaluated over (req-predicate-pushdown).
    /// </summary>
    public bool AddAt(ReadOnlySpan<ElvitiaValue> values, int offset)
    {
        if (Count >= Capacity)
        {
            return false;
        }

        // Columns outside the range are not written for this row and keep what the slot already
        // held. offset + values.Length must not exceed Width.
        for (var index = 0; index < values.Length; index++)
        {
            _columns[offset + index][Count] = values[index];
        }

        _selection[_selected++] = Count;
        Count++;
        return true;
    }

    /// <summary>
    /// Fills a whole column with one value for every row appended so far
    /// (req-predicate-pushdown).
    /// </summary>
    public void Fill(int column, ElvitiaValue value) => _columns[column].AsSpan(0, Count).Fill(value);

    /// <summary>
    /// Selects every row appended since the last <see cref="Reset"/>. A row must
    /// already have been <i>appended</i> for it to be selected; this is not a way
    /// to select rows that were never written.
    /// </summary>
    public void SelectAll()
    {
        // Rebuilds the selection as 0 to Count - 1, discarding any earlier filtering.
        for (var index = 0; index < Count; index++)
        {
            _selection[index] = index;
        }

        _selected = Count;
    }

    public void Select(ReadOnlySpan<int> live)
    {
        // Copied, so the caller may reuse its span afterwards. Positions are taken as given: they
        // must be ascending and below Count for Live's order and Column's range to hold. More than
        // Capacity entries makes CopyTo throw.
        live.CopyTo(_selection);
        _selected = live.Length;
    }

    public void Reset()
    {
        // Column arrays are not cleared, so old values stay referenced until overwritten. Column
        // hides them by exposing only the first Count slots.
        Count = 0;
        _selected = 0;
    }
}
