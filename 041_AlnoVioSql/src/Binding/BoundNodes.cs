using System.Collections.Immutable;
using System.Threading;
using AlnoVio.Sql.Ast;
using AlnoVio.Sql.Syntax;
using AlnoVio.Sql.Types;

namespace AlnoVio.Sql.Binding;

/// <summary>
/// A bound FROM item.
/// </summary>
public abstract record BoundFromItem(IReadOnlyList<BoundSource> Sources);

public sealed record BoundFromSource(BoundSource Source) : BoundFromItem([Source]);

/// <summary>
/// Sources lists the left side's sources, then the right side's, so a left with two sources and a
/// right with one gives three, the right at index 2.
/// </summary>
public sealed record BoundJoin(
    JoinKind Kind,
    BoundFromItem Left,
    BoundFromItem Right,
    BoundExpression Condition,
    bool IsApply = false) : BoundFromItem(Left.Sources.Concat(Right.Sources).ToArray());

public readonly record struct BoundSortKey(int OutputOrdinal, BoundExpression Value, bool Descending);

public readonly record struct BoundOutputColumn(string Name, BoundExpression Value);

/// <summary>
/// A bound command.
/// </summary>
public abstract record BoundCommand(SourceSpan Span);

public abstract record BoundQuery(SourceSpan Span, IReadOnlyList<BoundOutputColumn> Outputs) : BoundCommand(Span)
{
    /// <summary>
    /// Stays 0 until RecordSubqueries runs, so HasNoSubqueries is false both when subqueries exist
    /// and when nothing was recorded.
    /// </summary>
    private int _subqueries;

    private string[]? _names;
    private SqlType[]? _types;

    /// <summary>
    /// Copies the query without the cached output names and types, which are rebuilt from the
    /// copy's own Outputs on first access.
    /// </summary>
    protected BoundQuery(BoundQuery original) : base(original)
    {
        Outputs = original.Outputs;
        _subqueries = Volatile.Read(in original._subqueries);
    }

    /// <summary>
    /// Whether the bound tree has been recorded as containing no subqueries.
    /// </summary>
    public bool HasNoSubqueries => Volatile.Read(in _subqueries) == 1;

    /// <summary>
    /// Records whether the bound tree contains subqueries, stored one-based so the 0 default
    /// means "not yet recorded".
    /// </summary>
    public void RecordSubqueries(bool any) => Volatile.Write(ref _subqueries, any ? 2 : 1);

    /// <summary>
    /// The declared output column names, resolved once and cached; the array is never written
    /// after construction.
    /// </summary>
    public string[] OutputNames
    {
        get
        {
            if (_names != null)
            {
                return _names;
            }

            var names = new string[Outputs.Count];
            for (int i = 0; i < names.Length; i++)
            {
                names[i] = Outputs[i].Name;
            }

            // Threads racing here may each build their own array and the last assignment is kept;
            // every copy is filled from the same Outputs, so callers see equal contents.
            return _names = names;
        }
    }

    /// <summary>
    /// The resolved type of each output column, in output order, resolved once and cached;
    /// the array is never written after construction.
    /// </summary>
    public SqlType[] OutputTypes
    {
        get
        {
            if (_types != null)
            {
                return _types;
            }

            var types = new SqlType[Outputs.Count];
            for (int i = 0; i < types.Length; i++)
            {
                // Each type is read from Value.Type once, on first access, and then kept.
                types[i] = Outputs[i].Value.Type;
            }

            return _types = types;
        }
    }
}
