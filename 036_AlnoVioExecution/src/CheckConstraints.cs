using System.Collections.Concurrent;
using AlnoVio.Primitives;
using AlnoVio.Sql.Binding;
using AlnoVio.Sql.Catalog;
using AlnoVio.Values;

namespace AlnoVio.Execution;

/// <summary>
/// The table constraints: the bound check conditions of each table,
/// enforced with the same three-valued rule as <c>WHERE</c> – a row qualifies
/// unless the condition is definitely false.
/// </summary>
public sealed class CheckConstraints
{
    /// <summary>
    /// Keyed by table id value. Only tables with at least one check get an entry, because Add skips
    /// an empty list.
    /// </summary>
    private readonly ConcurrentDictionary<uint, IReadOnlyList<BoundCheck>> _byTable = new();

    /// <summary>
    /// Bind a constraint condition for the enforcement point: every name
    /// resolves against the table's own columns, in path-sorted position –
    /// the row being written is in member-storage order, not declaration
    /// order, and a reference must land on the right value.
    /// </summary>
    public static BoundExpression ToSlots(BoundExpression condition, CatalogTable table)
    {
        ArgumentNullException.ThrowIfNull(condition);
        ArgumentNullException.ThrowIfNull(table);

        // Names match regardless of case. If two columns differ only in case, the later index
        // overwrites the earlier one.
        Dictionary<string, int> slots = new(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < table.Columns.Count; i++)
        {
            slots[table.Columns[i].Name] = i;
        }

        // A reference whose name is not among the table's columns is left as it was.
        return new ColumnToSlotRewriter(slots).Visit(condition);
    }

    /// <summary>
    /// A migration installs a new table version in the same slot.
    /// </summary>
    public void Adopt(CatalogTable original, CatalogTable replacement)
    {
        ArgumentNullException.ThrowIfNull(original);
        ArgumentNullException.ThrowIfNull(replacement);

        // The replacement shares the original's list, and the original's entry stays. If the
        // original has no entry, the replacement's entry is not touched.
        if (_byTable.TryGetValue(original.Id.Value, out IReadOnlyList<BoundCheck>? checks))
        {
            _byTable[replacement.Id.Value] = checks;
        }
    }

    /// <summary>
    /// Attach the checks a table is created with.
    /// </summary>
    public void Add(CatalogTable table, IReadOnlyList<BoundCheck> checks)
    {
        ArgumentNullException.ThrowIfNull(table);
        ArgumentNullException.ThrowIfNull(checks);
        if (checks.Count > 0)
        {
            _byTable[table.Id.Value] = checks;
        }
    }

    /// <summary>
    /// Drop the checks of a table that is leaving.
    /// </summary>
    public void Forget(CatalogTable table)
    {
        ArgumentNullException.ThrowIfNull(table);
        _byTable.TryRemove(table.Id.Value, out _);
    }

    public IReadOnlyList<BoundCheck> For(CatalogTable table)
    {
        ArgumentNullException.ThrowIfNull(table);
        // A missing entry reads as an empty list, so Enforce returns before building a row.
        return _byTable.TryGetValue(table.Id.Value, out IReadOnlyList<BoundCheck>? checks) ? checks : Array.Empty<BoundCheck>();
    }

    /// <summary>
    /// Enforce every check of <paramref name="table"/> against the row the
    /// given members form. The members are the leaves of the row about to be
    /// written; a column not among them is read as undefined.
    /// </summary>
    public void Enforce(CatalogTable table, IReadOnlyList<KeyValuePair<PathId, ElvitiaValue>> members, ExpressionEvaluator evaluator)
    {
        ArgumentNullException.ThrowIfNull(table);
        ArgumentNullException.ThrowIfNull(members);
        ArgumentNullException.ThrowIfNull(evaluator);

        IReadOnlyList<BoundCheck> checks = For(table);
        if (checks.Count == 0)
        {
            return;
        }

        Row row = RowOf(table, members);
        foreach (BoundCheck check in checks)
        {
            // Only a definitely false result rejects, so null or unknown passes. Checks run in
            // list order, and the first violation throws without evaluating the rest.
            if (ExpressionEvaluator.IsFalse(evaluator.Evaluate(check.Condition, row)))
            {
                throw new ElvitiaQueryException($"check constraint '{check.Name}' on '{table.QualifiedName}' is violated by this row");
            }
        }
    }

    private static Row RowOf(CatalogTable table, IReadOnlyList<KeyValuePair<PathId, ElvitiaValue>> members)
    {
        // Slot i holds column i, the same position ToSlots gives a name. For example, three
        // columns make a three-value row.
        ElvitiaValue[] values = new ElvitiaValue[table.Columns.Count];
        for (int i = 0; i < values.Length; i++)
        {
            // A column with no member of its path stays Undefined, not null.
            values[i] = ElvitiaValue.Undefined;
            // This is a linear scan per column, columns times members in all. If a path appears
            // twice, the first member wins.
            foreach (KeyValuePair<PathId, ElvitiaValue> member in members)
            {
                if (member.Key == table.Columns[i].Path)
                {
                    values[i] = member.Value;
                    break;
                }
            }
        }

        return new Row(values);
    }

    /// <summary>
    /// Replaces each column reference the slot map knows with a reference to
    /// its slot in the row.
    /// </summary>
    private sealed class ColumnToSlotRewriter : BoundTreeRewriter
    {
        private readonly Dictionary<string, int> _slots;

        public ColumnToSlotRewriter(Dictionary<string, int> slots)
        {
            _slots = slots;
        }

        public override BoundExpression Visit(BoundExpression expression)
        {
            // Anything else is visited normally, so column references nested inside other
            // expressions are rewritten too.
            if (expression is BoundColumn column && _slots.TryGetValue(column.Column.Name, out int slot))
            {
                return new BoundSlotReference(column.Span, column.Type, slot);
            }

            return base.Visit(expression);
        }
    }
}
