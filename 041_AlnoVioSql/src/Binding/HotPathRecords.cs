/*
 * Defines the bound-tree records for SELECT queries, set operations and assignments. BoundSelect
 * and BoundSetOperation both pass their span and output columns to the BoundQuery base, so either
 * side of a set operation can be a SELECT or another set operation. On BoundSelect, only
 * PlanningFacts and Placement can be set after construction, so later stages can attach results to
 * an existing node.
 */
using System.Collections.Generic;
using AlnoVio.Primitives;
using AlnoVio.Sql.Ast;
using AlnoVio.Sql.Syntax;

namespace AlnoVio.Sql.Binding;

public sealed record BoundSelect(
    SourceSpan Span,
    IReadOnlyList<BoundSource> Sources,
    IReadOnlyList<BoundOutputColumn> Outputs,
    IReadOnlyList<BoundExpression> JoinConditions,
    BoundExpression Where,
    IReadOnlyList<BoundExpression> GroupBy,
    BoundExpression Having,
    bool IsDistinct,
    BoundExpression Top,
    BoundFromItem From = null,
    IReadOnlyList<BoundSortKey> OrderBy = null,
    BoundExpression Offset = null,
    BoundExpression Fetch = null) : BoundQuery(Span, Outputs)
{
    /// <summary>
    /// Declaring these properties explicitly, each initialized from its parameter, stops the
    /// compiler from generating its own; they stay init-only, so changing a clause takes a
    /// with-expression.
    /// </summary>
    public IReadOnlyList<BoundSource> Sources { get; init; } = Sources;
    public IReadOnlyList<BoundExpression> JoinConditions { get; init; } = JoinConditions;
    public BoundExpression Where { get; init; } = Where;
    public IReadOnlyList<BoundExpression> GroupBy { get; init; } = GroupBy;
    public BoundExpression Having { get; init; } = Having;
    public bool IsDistinct { get; init; } = IsDistinct;
    public BoundExpression Top { get; init; } = Top;
    public BoundFromItem From { get; init; } = From;
    public IReadOnlyList<BoundSortKey> OrderBy { get; init; } = OrderBy;
    public BoundExpression Offset { get; init; } = Offset;
    public BoundExpression Fetch { get; init; } = Fetch;
    /// <summary>
    /// Settable rather than init, so it can be filled in on a node that already exists; it stays
    /// null until then.
    /// </summary>
    public QueryPlanningFacts PlanningFacts { get; set; }
    public object Placement { get; set; }
}

public sealed record QueryPlanningFacts(
    IReadOnlyList<BoundSortKey> OrderBy,
    HashSet<int> DocumentSources,
    Dictionary<int, HashSet<string>> ReadColumns);

public sealed record BoundSetOperation(
    SourceSpan Span,
    IReadOnlyList<BoundOutputColumn> Outputs,
    SetOperator Operator,
    BoundQuery Left,
    BoundQuery Right,
    bool IsAll) : BoundQuery(Span, Outputs)
{
    public SetOperator Operator { get; init; } = Operator;
    public BoundQuery Left { get; init; } = Left;
    public BoundQuery Right { get; init; } = Right;
    public bool IsAll { get; init; } = IsAll;
}

public sealed record BoundAssignment(SourceSpan Span, PathId Path, string Name, BoundExpression Value);
