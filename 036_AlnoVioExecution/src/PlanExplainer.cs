/*
 * Turns a chosen plan into explanation lines. The operator tree is walked depth first, then notes
 * are gathered from every expression of the bound statement, including those in set-operation
 * branches, derived tables and subqueries, and finally the diagnostics' rejections are copied. The
 * notes and the rejections each come under their own heading, after a blank line, and each section
 * is left out when it is empty.
 */
using System.Text;
using AlnoVio.Sql.Ast;
using AlnoVio.Sql.Binding;

namespace AlnoVio.Execution;

/// <summary>Explains a chosen plan: the operator tree, notes about the query that the operators do not show, and the access paths
/// that were not taken.</summary>
public static class PlanExplainer
{
    public static IReadOnlyList<string> Explain(QueryOperator plan, BoundPrinter printer, BoundStatement statement, PlanDiagnostics? diagnostics = null)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(printer);
        ArgumentNullException.ThrowIfNull(statement);
        var lines = new List<string>();
        // Starting at depth 0 gives the root line no indent and no arrow.
        Walk(plan, printer, lines, 0);
        var notes = Notes(statement, printer);
        if (notes.Count > 0)
        {
            lines.Add(string.Empty);
            lines.Add("Notes");
            lines.AddRange(notes.Select(note => "  " + note));
        }
        if (diagnostics is { Rejections.Count: > 0 }){
            lines.Add(string.Empty);
            lines.Add("Access paths not taken");
            lines.AddRange(diagnostics.Rejections.Select(rejection => "  " + rejection));
        }
        return lines;
    }

    private static void Walk(QueryOperator plan, BoundPrinter printer, List<string> lines, int depth)
    {
        // Each level adds two spaces before the arrow, so a grandchild of the root prints as four
        // spaces, then "-> " and its description.
        lines.Add(new StringBuilder().Append(' ', depth * 2).Append(depth == 0 ? string.Empty : "-> ").Append(plan.Describe(printer)).ToString());
        foreach (var input in plan.Inputs) Walk(input, printer, lines, depth + 1);
    }

    /// <summary>Notes derived from the bound tree, each reported once: implicit conversions over data read from rows, and
    /// computed JSON paths.</summary>
    private static List<string> Notes(BoundStatement statement, BoundPrinter printer)
    {
        var notes = new List<string>();
        // Ordinal comparison keeps notes that differ only in case or culture apart. The set
        // reports a note once even when the same text arises from several nodes or routes.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var expression in Expressions(statement.Command))
        foreach (var node in BoundTree.DescendantsAndSelf(expression))
        {
            var note = Note(node, printer);
            if (note != null && seen.Add(note)) notes.Add(note);
        }
        return notes;
    }

    /// <summary>
    /// A conversion is noted only when its operand reads a column or a JSON member; converting a
    /// literal or parameter yields nothing. A JSON access with no pinned path gets the
    /// computed-path note.
    /// </summary>
    private static string? Note(BoundExpression node, BoundPrinter printer) =>
        node is BoundConversion { IsImplicit: true } conversion && ReadsData(conversion.Operand)
            ? $"implicit conversion to {conversion.Type} of {printer.Print(conversion.Operand)} — " +
              $"no index on the operand can serve a predicate that converts it"
            : node is BoundJsonAccess { PinnedPath: null } access
                ? $"computed path on {printer.Print(access.Source)} — legal, and not indexable, " +
                  $"because which member it names is not known until the row is read"
                : null;

    /// <summary>
    /// True when any node beneath, or the expression itself, is a column or JSON access. For
    /// example, col + 1 reads data, but 1 + 2 does not.
    /// </summary>
    private static bool ReadsData(BoundExpression expression) =>
        BoundTree.DescendantsAndSelf(expression).Any(node => node is BoundColumn or BoundJsonAccess);

    private static IEnumerable<BoundExpression> Expressions(BoundCommand command)
    {
        // A null command matches no typed case and falls to default, so an insert with no query or
        // an update with no row source contributes nothing.
        switch (command)
        {
            case BoundSetOperation set:
                var both = new List<BoundExpression>();
                both.AddRange(Expressions(set.Left));
                both.AddRange(Expressions(set.Right));
                return both;
            case BoundSelect select:
                var output = new List<BoundExpression>();
                output.AddRange(select.Outputs.Select(o => o.Value));
                output.AddRange(select.JoinConditions);
                output.AddRange(select.GroupBy ?? Array.Empty<BoundExpression>());
                // A missing WHERE or HAVING adds nothing; a present one is wrapped in a
                // one-element collection.
                output.AddRange(select.Where == null ? Array.Empty<BoundExpression>() : [select.Where]);
                output.AddRange(select.Having == null ? Array.Empty<BoundExpression>() : [select.Having]);
                // Nested adds only the expressions inside derived tables and subqueries, so the
                // direct expressions listed above are not repeated by it.
                output.AddRange(Nested(select));
                return output;
            case BoundInsert insert:
                var values = new List<BoundExpression>();
                values.AddRange(insert.Rows.SelectMany(row => row));
                values.AddRange(Expressions(insert.Query));
                return values;
            case BoundUpdate update:
                var each = new List<BoundExpression>();
                each.AddRange(update.Assignments.Select(a => a.Value));
                each.AddRange(Expressions(update.Rows));
                return each;
            case BoundDelete delete:
                return Expressions(delete.Rows);
            default:
                return Array.Empty<BoundExpression>();
        }
    }

    /// <summary>The expressions inside derived tables and subqueries, so that their notes are reported too.</summary>
    private static IEnumerable<BoundExpression> Nested(BoundSelect select)
    {
        // A derived table's whole command is explained recursively, so its own set operations,
        // joins and subqueries are included.
        foreach (var source in select.Sources)
            if (source.Query != null)
                foreach (var expression in Expressions(source.Query))
                    yield return expression;
        foreach (var expression in Direct(select))
        foreach (var subquery in BoundTree.DescendantsAndSelf(expression).OfType<BoundSubquery>())
        foreach (var nested in Expressions(subquery.Query))
            yield return nested;
    }

    /// <summary>
    /// GROUP BY is left out here, so subqueries are looked for only in outputs, join conditions,
    /// WHERE and HAVING.
    /// </summary>
    private static IEnumerable<BoundExpression> Direct(BoundSelect select)
    {
        foreach (var output in select.Outputs) yield return output.Value;
        foreach (var condition in select.JoinConditions) yield return condition;
        if (select.Where != null) yield return select.Where;
        if (select.Having != null) yield return select.Having;
    }
}
