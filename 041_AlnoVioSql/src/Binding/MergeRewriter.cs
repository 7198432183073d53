using AlnoVio.Sql.Ast;
using AlnoVio.Sql.Catalog;
using AlnoVio.Sql.Syntax;
using AlnoVio.Values;

namespace AlnoVio.Sql.Binding;

/// <summary>
/// What a MERGE means once its meaning is several things applied to one set of modified
/// data: the NOT MATCHED BY SOURCE action against the target, the WHEN MATCHED actions,
/// then an insert-select of the source rows that have no match in the target.
/// </summary>
/// <remarks>
/// <para>
/// The insert arm's condition is <c>NOT EXISTS</c> of the target under the MERGE's own ON
/// rather than a complement of the matched set: with a NOT MATCHED BY SOURCE arm present, a
/// source row can simultaneously have no target match and be matched-and-updated, and
/// the complement form would insert that row as well as update it. The NOT EXISTS form
/// is false for exactly those rows. A target row is matched precisely when some source
/// row joins it under the MERGE's own ON, which is also how classification works.
/// </para>
/// </remarks>
public static class MergeRewriter
{
    /// <summary>
    /// Rewrites the merge into the statements that carry its meaning — the NOT MATCHED BY
    /// SOURCE action, per-clause UPDATEs and DELETEs, then the insert — or returns null with
    /// <paramref name="refusal"/> describing why the parts cannot be computed all at once.
    /// </summary>
    public static IReadOnlyList<Statement>? Rewrite(MergeStatement merge, out string? refusal)
    {
        // A DELETE among the WHEN MATCHED clauses next to an INSERT is refused here; such a merge
        // goes through TryPlanClassifying instead.
        ArgumentNullException.ThrowIfNull(merge);
        if (!TryClassifyClauses(merge, out var matched, out var insert, out var unmatchedBySource, out refusal))
            return null;
        if (NeedsClassification(matched, insert))
        {
            refusal = "WHEN MATCHED THEN DELETE beside WHEN NOT MATCHED THEN INSERT needs classification";
            return null;
        }

        // Capacity only: at most one NOT MATCHED BY SOURCE statement, two matched statements and
        // one insert.
        var output = new List<Statement>(3 + matched.Count);
        // Negated means NOT EXISTS a source row joining under ON, so this reaches only target rows
        // with no source match. The clause's AND stays outside that subquery, because it filters
        // target rows.
        if (unmatchedBySource is not null)
            output.Add(unmatchedBySource.Action is MergeActionKind.Delete
                ? Delete(merge, unmatchedBySource, negated: true, filter: unmatchedBySource.AndPredicate)
                : Update(merge, unmatchedBySource, negated: true, filter: unmatchedBySource.AndPredicate));

        // A later UPDATE or DELETE must not also apply to a row an earlier clause has
        // already claimed. The first matching clause wins; each later clause is guarded
        // by the negation of every claim before it.
        Expression? claimed = null;
        foreach (var clause in matched)
        {
            // Worked example: clauses "AND p" then "AND q" get filters p and "q AND NOT p". If the
            // first has no AND, the second gets "q AND NOT TRUE" and touches no row.
            var signed = FirstWins(clause.AndPredicate, claimed);
            // A matched DELETE keeps the target row when some source row joins it. The first-wins
            // filter is evaluated inside that subquery, so it may name source columns.
            output.Add(clause.Action is MergeActionKind.Delete
                ? Delete(merge, clause, negated: false, filter: signed)
                : Update(merge, clause, negated: null, filter: signed));
            // An unconditional clause claims every matched row, so a missing AND counts as TRUE
            // rather than being dropped, which Or would do with a null.
            claimed = Or(claimed, clause.AndPredicate ?? True(clause.Span));
        }

        // The insert comes last so its NOT EXISTS sees the target after the earlier updates and
        // deletes.
        if (insert is not null) output.Add(Insert(merge, insert));
        return output;
    }

    private static bool TryClassifyClauses(MergeStatement merge,
        out List<MergeClause> matched, out MergeClause? insert, out MergeClause? unmatchedBySource,
        out string? refusal)
    {
        // Every out value is set before the loop because each early return leaves them as they
        // are.
        matched = [];
        insert = null;
        unmatchedBySource = null;
        refusal = null;
        foreach (var clause in merge.Clauses)
        {
            switch (clause)
            {
                case { Match: MergeMatch.Matched, Action: MergeActionKind.Update or MergeActionKind.Delete }:
                    matched.Add(clause);
                    break;
                case { Match: MergeMatch.NotMatchedByTarget, Action: MergeActionKind.Insert }:
                    if (insert is not null) { refusal = "a merge takes at most one WHEN NOT MATCHED THEN INSERT"; return false; }
                    insert = clause;
                    break;
                case { Match: MergeMatch.NotMatchedBySource, Action: MergeActionKind.Update or MergeActionKind.Delete }:
                    if (unmatchedBySource is not null)
                    {
                        refusal = "a merge takes at most one WHEN NOT MATCHED BY SOURCE"; return false;
                    }
                    unmatchedBySource = clause;
                    break;
                // This covers, for example, WHEN MATCHED THEN INSERT or WHEN NOT MATCHED THEN
                // DELETE.
                default:
                    refusal = $"WHEN {clause.Match} THEN {clause.Action} is not a supported merge clause shape"; return false;
            }
        }

        // Matched clauses keep their written order, and the first-wins guarding depends on that
        // order.
        if (matched.Count > 2)
        {
            refusal = "a merge takes at most two WHEN MATCHED clauses"; return false;
        }
        if (matched.Count == 2)
        {
            if (matched[0].Action == matched[1].Action)
            {
                refusal = "two WHEN MATCHED clauses must be one UPDATE and one DELETE, not two of the same action"; return false;
            }
            // A single unconditional clause would claim every row and shut out the other one, so
            // at least one of the pair must carry a condition.
            if (matched[0].AndPredicate is null && matched[1].AndPredicate is null)
            {
                refusal = "two WHEN MATCHED clauses need AND conditions so each row is claimed by at most one; "
                          + "unconditional pairs leave the second clause unreachable"; return false;
            }
        }
        return true;
    }

    // A WHEN MATCHED UPDATE keeps the target inner-joined with the source so the clause's
    // references to source columns stay valid in the rewritten statement; any other UPDATE
    // is filtered by the EXISTS test alone.
    private static UpdateStatement Update(MergeStatement merge, MergeClause clause, bool? negated, Expression? filter)
    {
        // Only the NOT MATCHED BY SOURCE arm passes a non-null negated, and it has no source row
        // to join.
        if (negated is not null)
        {
            return new(
                clause.Span, merge.Target, merge.TargetAlias, clause.Assignments,
                From: null,
                Where: And(Matching(merge, negated.Value), filter));
        }
        // The target comes first in the join, so the statement's own target stays the left side
        // and source columns resolve for both the assignments and the filter.
        var joined = new JoinTableReference(merge.Span, JoinKind.Inner, Target(merge), merge.Source, merge.Condition);
        return new(
            clause.Span, merge.Target, merge.TargetAlias, clause.Assignments,
            From: [joined],
            Where: filter);
    }

    private static DeleteStatement Delete(MergeStatement merge, MergeClause clause, bool negated, Expression? filter)
        => new(clause.Span, merge.Target, merge.TargetAlias, From: null,
            Where: negated ? And(Matching(merge, negated), filter) : Matching(merge, negated, filter));

    /// <summary>
    /// SELECT 1 FROM source WHERE ON [AND filter] is correlated to the outer target row only
    /// through ON.
    /// </summary>
    private static ExistsExpression Matching(MergeStatement merge, bool negated, Expression? filter = null)
        => new(merge.Span,
            new SelectQuery(merge.Span, [new SelectElement(merge.Span, new LiteralExpression(merge.Span, ElvitiaValue.FromInt64(1)), Alias: null)],
                IsDistinct: false, Top: null, [merge.Source], And(merge.Condition, filter), GroupBy: null, Having: null),
            IsNegated: negated);

    /// <summary>
    /// INSERT INTO [t] (cols) SELECT vals FROM [s] WHERE NOT EXISTS (SELECT 1 FROM [t] WHERE on) — i.e. the WHEN NOT
    /// MATCHED-BY-TARGET arm, evaluated against the target as the earlier statements left it.
    /// </summary>
    private static InsertStatement Insert(MergeStatement merge, MergeClause clause)
    {
        // Correlated to the outer source row through ON, and false for every source row that still
        // has a target match.
        var targetExists = new SelectQuery(merge.Span,
            [new SelectElement(merge.Span, new LiteralExpression(merge.Span, ElvitiaValue.FromInt64(1)), Alias: null)],
            IsDistinct: false, Top: null, [Target(merge)], merge.Condition, GroupBy: null, Having: null);
        // The insert clause's own AND stays outside the NOT EXISTS, because it filters source
        // rows.
        Expression noMatch = And(new ExistsExpression(merge.Span, targetExists, IsNegated: true), clause.AndPredicate);
        var query = new SelectQuery(merge.Span,
            new List<SelectElement>(from value in clause.Values select new SelectElement(merge.Span, value, Alias: null)),
            IsDistinct: false, Top: null, [merge.Source], noMatch, GroupBy: null, Having: null);
        return new(clause.Span, merge.Target, clause.Columns, new QueryInsertSource(merge.Span, query));
    }

    private static NamedTableReference Target(MergeStatement merge) => new(merge.Span, merge.Target, merge.TargetAlias, Temporal: null);

    /// <summary>
    /// True when a MERGE has the shape the classifying interpretation serves:
    /// WHEN MATCHED THEN DELETE beside WHEN NOT MATCHED THEN INSERT, and nothing else the
    /// structural rewrite could not say. These two clauses bind together — a source row
    /// failing the insert's condition might be residue of the row that failed the delete's,
    /// in which case the delete removed it and the rewriting's insert would add it back,
    /// while the rewriting's delete on its own would remove a row whose replacement no
    /// clause was entitled to supply.
    /// </summary>
    public static bool NeedsClassification(MergeStatement merge)
    {
        ArgumentNullException.ThrowIfNull(merge);
        return TryClassifyClauses(merge, out var matched, out var insert, out _, out _)
            && NeedsClassification(matched, insert);
    }

    /// <summary>
    /// A DELETE in either matched position counts.
    /// </summary>
    private static bool NeedsClassification(IReadOnlyList<MergeClause> matched, MergeClause? insert)
        => insert is not null && matched.Any(c => c.Action == MergeActionKind.Delete);

    /// <summary>
    /// What the classifying interpretation runs for a MERGE that passed the guard and
    /// the analysis: <paramref name="prefix"/> strictly before the classifying reads,
    /// <paramref name="matchedActions"/> inside the same transaction but strictly after,
    /// <paramref name="insert"/> strictly after those. The guard is what makes all three
    /// one interleaving rather than convenient orderings.
    /// </summary>
    public static bool TryPlanClassifying(MergeStatement merge, out IReadOnlyList<Statement> prefix,
        out IReadOnlyList<Statement> matchedActions, out InsertStatement insert, out string? refusal)
    {
        ArgumentNullException.ThrowIfNull(merge);
        refusal = null;
        prefix = Array.Empty<Statement>();
        matchedActions = Array.Empty<Statement>();
        // Insert stays null whenever this returns false, so callers read the outs only after
        // success.
        insert = null!;
        if (!TryClassifyClauses(merge, out var matched, out var insertClause, out var unmatchedBySource, out refusal))
            return false;
        if (!matched.Any(c => c.Action == MergeActionKind.Delete) || insertClause is null)
        {
            refusal = "classification requires both WHEN MATCHED THEN DELETE and WHEN NOT MATCHED THEN INSERT";
            return false;
        }

        // At most one statement can precede the classifying reads.
        var earlier = new List<Statement>(1);
        if (unmatchedBySource is not null)
            earlier.Add(unmatchedBySource.Action is MergeActionKind.Delete
                ? Delete(merge, unmatchedBySource, negated: true, filter: unmatchedBySource.AndPredicate)
                : Update(merge, unmatchedBySource, negated: true, filter: unmatchedBySource.AndPredicate));

        // Matched statements are guarded here exactly as in Rewrite, so both paths give the same
        // matched statements.
        Expression? claimed = null;
        var later = new List<Statement>(matched.Count);
        foreach (var clause in matched)
        {
            var signed = FirstWins(clause.AndPredicate, claimed);
            later.Add(clause.Action is MergeActionKind.Delete
                ? Delete(merge, clause, negated: false, filter: signed)
                : Update(merge, clause, negated: null, filter: signed));
            claimed = Or(claimed, clause.AndPredicate ?? True(clause.Span));
        }

        prefix = earlier;
        matchedActions = later;
        insert = Insert(merge, insertClause);
        return true;
    }

    private static Expression? FirstWins(Expression? clauseAnd, Expression? alreadyClaimed)
        => alreadyClaimed is null ? clauseAnd
            : And(clauseAnd, new UnaryExpression(alreadyClaimed.Span, UnaryOperator.Not, alreadyClaimed));

    private static Expression? And(Expression? left, Expression? right)
        => left is null ? right : right is null ? left : new BinaryExpression(left.Span.To(right.Span), BinaryOperator.And, left, right);

    private static Expression? Or(Expression? left, Expression? right)
        => left is null ? right : right is null ? left : new BinaryExpression(left.Span.To(right.Span), BinaryOperator.Or, left, right);

    private static Expression True(AlnoVio.Sql.Syntax.SourceSpan span) => new LiteralExpression(span, ElvitiaValue.FromBoolean(true));
}
