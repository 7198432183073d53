using AlnoVio.Primitives;
using AlnoVio.Sql.Types;
using AlnoVio.Values;

namespace AlnoVio.Execution;

/// <summary>
/// Result of a SELECT / INSERT RETURNING etc. Wire shape: columns + rows + optional affected count
/// for non-query statements.
///
/// <para>The SCALAR result shape (single column, single row) is materialised LAZILY. The
/// <see cref="Row"/> wrapper for a single cell is only built when a consumer actually reaches for
/// <see cref="GetEnumerator"/>, <see cref="Rows"/> or the row indexer.</para>
/// </summary>
public sealed record QueryResult : IReadOnlyList<Row>, IReadOnlyCollection<Row>
{
    public QueryResult(
        IReadOnlyList<string> Columns,
        IReadOnlyList<Row> Rows,
        long RowsAffected = 0,
        IReadOnlyList<SqlType>? ColumnTypes = null)
    {
        ArgumentNullException.ThrowIfNull(Columns);
        ArgumentNullException.ThrowIfNull(Rows);
        this.Columns = Columns;
        this.RowsAffected = RowsAffected;
        this.ColumnTypes = ColumnTypes ?? NoColumnTypes;

        // Representation choice — zero or one row is kept in _single; longer lists are stored
        // exactly as the caller hands them. The cell-backed scalar shape is never used here; it
        // only kicks in through the internal factories below.
        if (Rows.Count <= 1)
        {
            _single = Rows.Count == 0 ? null : Rows[0];
            _many   = null;
        }
        else
        {
            _single = null;
            // The list reference is kept, so later changes to it show through this result.
            _many   = Rows;
        }
    }

    /// <summary>
    /// Internal constructor that takes the representation directly: either a single row, a list
    /// of rows, or neither (empty result).
    /// </summary>
    internal QueryResult(IReadOnlyList<string> Columns, Row single, IReadOnlyList<Row>? many, long RowsAffected,
                         IReadOnlyList<SqlType>? ColumnTypes)
    {
        // No null checks here: internal callers choose the shape themselves.
        this.Columns     = Columns;
        this.RowsAffected = RowsAffected;
        this.ColumnTypes  = ColumnTypes ?? NoColumnTypes;
        _single          = single;
        _many            = many;
    }

    /// <summary>
    /// SCALAR-FAST factory — wraps a (ElvitiaValue, Rid) directly into the pooled cell-backed QueryResult.
    /// The same per-thread instance is reused by every call on this thread, so a result that must
    /// outlive the next execution has to go through <see cref="DetachIfPooled"/> first.
    /// </summary>
    internal static QueryResult FromCell(IReadOnlyList<string> columns, ElvitiaValue cell, Rid rid,
                                         IReadOnlyList<SqlType>? columnTypes = null)
    {
        // Per-thread singleton cell-backed QueryResult. Reused by every FromCell call on this thread.
        QueryResult? existing = _tlsCell;
        if (existing is null)
        {
            existing = new QueryResult(columns, cell, rid, columnTypes);
            _tlsCell = existing;
        }
        else
        {
            // Retargeting mutates the instance handed out by the previous call on this thread, so
            // anyone still holding it sees the new columns and cell.
            existing.RetargetCell(columns, cell, rid, columnTypes);
        }
        return existing;
    }

    /// <summary>
    /// Empty-result factory — returns the pooled per-thread empty QueryResult, retargeted to the
    /// given columns. Same reuse rules as <see cref="FromCell"/>.
    /// </summary>
    internal static QueryResult Empty(IReadOnlyList<string> columns, IReadOnlyList<SqlType>? columnTypes = null)
    {
        QueryResult? existing = _tlsEmpty;
        if (existing is null)
        {
            // A null single with a null list is the empty shape: Count is 0 and enumeration yields
            // nothing.
            existing = new QueryResult(columns, null!, null, 0L, columnTypes);
            _tlsEmpty = existing;
        }
        else
        {
            existing.RetargetEmpty(columns, columnTypes);
        }
        return existing;
    }

    private QueryResult(IReadOnlyList<string> columns, ElvitiaValue cell, Rid rid, IReadOnlyList<SqlType>? columnTypes)
    {
        Columns      = columns;
        RowsAffected = 0L;
        ColumnTypes  = columnTypes ?? NoColumnTypes;
        _cell        = cell;
        _cellRid     = rid;
        _hasCell     = true;
    }

    /// <summary>
    /// Returns an independent snapshot when this instance is one of the pooled per-thread nodes
    /// (from <see cref="FromCell"/> or <see cref="Empty"/>). Calling on a result that is not pooled
    /// returns the same instance unchanged.
    /// </summary>
    internal QueryResult DetachIfPooled()
    {
        // The check reads only this thread's [ThreadStatic] slots, so a shell pooled on another
        // thread is returned unchanged; detach on the producing thread.
        if (!ReferenceEquals(this, _tlsCell) && !ReferenceEquals(this, _tlsEmpty)) return this;
        if (_hasCell)
            return new QueryResult(Columns, (IReadOnlyList<Row>)[Row.Single(_cell, _cellRid)], 0, ColumnTypes);
        if (_single is not null)
            return new QueryResult(Columns, _single, null, RowsAffected, ColumnTypes);
        if (_many is not null) return new QueryResult(Columns, null!, _many, RowsAffected, ColumnTypes);
        // Empty shape — create a brand-new instance so we never hold a wild reference.
        return new QueryResult(Columns, null!, null, RowsAffected, ColumnTypes);
    }

    private static readonly IReadOnlyList<SqlType> NoColumnTypes = Array.Empty<SqlType>();

    public IReadOnlyList<string> Columns
    {
        get => _columns;
        init => _columns = value;
    }
    /// <summary>
    /// For zero or one row, Rows is this instance, so on a pooled shell it follows later retargets
    /// too.
    /// </summary>
    public IReadOnlyList<Row> Rows => _many ?? this;

    // Record printer: Rows is written as the list only when one is held, since otherwise it is
    // this instance and printing it would re-enter ToString.
    private bool PrintMembers(System.Text.StringBuilder builder)
    {
        builder.Append("Columns = ").Append(Columns);
        builder.Append(", Rows = ").Append(_many is not null ? _many.ToString() : GetType().Name);
        builder.Append(", RowsAffected = ").Append(RowsAffected);
        builder.Append(", ColumnTypes = ").Append(ColumnTypes);
        builder.Append(", Count = ").Append(Count);
        return true;
    }
    public long RowsAffected
    {
        get => _rowsAffected;
        init => _rowsAffected = value;
    }

    /// <summary>
    /// Physical column types aligned with <see cref="Columns"/>.
    ///
    /// <para>Empty array (the default) means "no column types were supplied".</para>
    /// </summary>
    public IReadOnlyList<SqlType> ColumnTypes
    {
        get => _columnTypes;
        init => _columnTypes = value;
    }

    public int Count
    {
        get
        {
            IReadOnlyList<Row>? m = _many;
            // A list of 3 rows gives 3; a cell or a single row gives 1; the empty shape gives 0.
            return m is not null ? m.Count : (_hasCell || _single is not null ? 1 : 0);
        }
    }
    Row IReadOnlyList<Row>.this[int index]
    {
        get
        {
            IReadOnlyList<Row>? m = _many;
            if (m is not null) return m[index];
            if (index != 0) throw new ArgumentOutOfRangeException(nameof(index));
            // The wrapper is built once and cached until the next retarget.
            if (_hasCell) return _lazyCellRow ?? (_lazyCellRow = Row.Single(_cell, _cellRid));
            return _single ?? throw new ArgumentOutOfRangeException(nameof(index));
        }
    }

    /// <summary>
    /// Single cell access by [row, column]. On the cell-backed shape, cell [0, 0] is returned
    /// directly without building the <see cref="Row"/>.
    /// </summary>
    public ElvitiaValue this[int row, int column]
    {
        get
        {
            // Fast path for the scalar shape: no Row is allocated for cell [0, 0].
            if (_hasCell && row == 0 && column == 0) return _cell;
            // When Rows is this instance, any row other than 0 throws ArgumentOutOfRangeException
            // from the explicit indexer.
            return Rows[row][column];
        }
    }

    public IEnumerator<Row> GetEnumerator()
    {
        IReadOnlyList<Row>? m = _many;
        return m is not null ? m.GetEnumerator() : EnumerateSingle();
    }

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

    private IEnumerator<Row> EnumerateSingle()
    {
        // As an iterator, the row is only built when MoveNext runs, not when GetEnumerator is
        // called.
        if (_hasCell) yield return _lazyCellRow ?? (_lazyCellRow = Row.Single(_cell, _cellRid));
        else if (_single is not null) yield return _single;
    }

    // Cell-backed shape — the same shape FromCell pools. The row wrapper is built lazily into
    // _lazyCellRow only when a public consumer needs it.
    private Row?           _single;
    private IReadOnlyList<Row>? _many;
    private ElvitiaValue     _cell;
    private Rid            _cellRid;
    private bool           _hasCell;
    private Row?           _lazyCellRow;
    // ONE QueryResult shell per thread for each pooled shape — mutated per call by FromCell/Empty
    // instead of being newly allocated every execution.
    [ThreadStatic] private static QueryResult? _tlsCell;
    [ThreadStatic] private static QueryResult? _tlsEmpty;

    // Backing fields for Columns, RowsAffected and ColumnTypes, so the pooled shells can be
    // retargeted in place.
    private IReadOnlyList<string> _columns = Array.Empty<string>();
    private long _rowsAffected;
    private IReadOnlyList<SqlType> _columnTypes = NoColumnTypes;

    private void RetargetCell(IReadOnlyList<string> columns, ElvitiaValue cell, Rid rid,
                              IReadOnlyList<SqlType>? columnTypes)
    {
        _columns      = columns;
        // Pooled shapes always report zero rows affected.
        _rowsAffected = 0L;
        _columnTypes = columnTypes ?? NoColumnTypes;
        _single       = null;
        _many         = null;
        _cell         = cell;
        _cellRid      = rid;
        _hasCell      = true;
        // Without this reset the indexer and enumerator would keep returning the previous call's
        // cached row.
        _lazyCellRow  = null;
    }

    private void RetargetEmpty(IReadOnlyList<string> columns, IReadOnlyList<SqlType>? columnTypes)
    {
        _columns      = columns;
        _rowsAffected = 0L;
        _columnTypes = columnTypes ?? NoColumnTypes;
        _single       = null;
        _many         = null;
        // Clearing cell and rid keeps the empty shell from holding the previous call's value.
        _cell         = default;
        _cellRid      = default;
        _hasCell      = false;
        _lazyCellRow  = null;
    }
}
