/*
 * Turns a parsed SQL tree back into one line of text by walking it recursively and appending
 * tokens to a single StringBuilder. The static Write entry creates a fresh writer, and WriteNode
 * dispatches on the node's runtime type to the statement, query, table-reference, expression and
 * definition writers, which call one another down the tree. Output goes through a small set of
 * emitters (Token, Open, CallOpen, Close, Comma, Dot) that share the _needsSpace flag, which
 * decides whether a space comes before the next token. Writers that append to the builder directly
 * set that flag themselves. Node kinds that have no branch throw NotSupportedException naming the
 * type.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace AlnoVio.Sql.Ast;

/// <summary>
/// Renders an AST back to canonical SQL text.
/// </summary>
/// <remarks>
/// The output is canonical rather than byte-identical to the input: keywords are
/// upper-cased, whitespace is a single space, and only punctuation needed to preserve
/// the original tree is emitted. The invariant this writer must hold is round-trip
/// stability — re-parsing its output yields an equal tree.
/// </remarks>
public sealed class SqlWriter
{
    /// <summary>
    /// Holds the output of one Write call. Each call builds a new writer, so nothing carries over
    /// between renderings.
    /// </summary>
    private readonly StringBuilder _builder = new();
    /// <summary>
    /// True when the last output was a token, comma or closing parenthesis, so the next Token is
    /// preceded by one space. It is false at the start and right after an opening parenthesis or a
    /// dot, which is what lets "dbo.t" and "f(x)" come out with no inner spaces.
    /// </summary>
    private bool _needsSpace;

    /// <summary>Renders <paramref name="node"/> as a single-line canonical SQL string.</summary>
    public static string Write(SqlNode node)
    {
        // A null node throws ArgumentNullException before any writer is created.
        ArgumentNullException.ThrowIfNull(node);
        SqlWriter writer = new();
        writer.WriteNode(node);
        // The builder now holds the whole rendering with no leading space, because _needsSpace
        // starts false.
        return writer._builder.ToString();
    }

    private void WriteNode(SqlNode node)
    {
        // The first matching case wins. Any node kind without a case throws NotSupportedException
        // naming the runtime type.
        switch (node)
        {
            case SqlScript script: WriteScript(script); break;
            case Statement statement: WriteStatement(statement); break;
            case QueryExpression query: WriteQuery(query); break;
            case Expression expression: WriteExpression(expression); break;
            case TableReference reference: WriteTableReference(reference); break;
            case ObjectName name: WriteName(name); break;
            case DataTypeReference type: WriteDataType(type); break;
            case OrderByItem order: WriteOrderByItem(order); break;
            case SelectElement element: WriteSelectElement(element); break;
            case TemporalClause temporal: WriteTemporal(temporal); break;
            default: throw new NotSupportedException("no rendering for " + node.GetType().Name);
        }
    }

    private void WriteScript(SqlScript script)
    {
        for (int i = 0; i < script.Statements.Count; i++)
        {
            if (i > 0)
            {
                // The separator attaches straight to the previous statement and a space is
                // requested, so two statements render as "SELECT 1; SELECT 2", with nothing after
                // the last one.
                _builder.Append(';');
                _needsSpace = true;
            }

            WriteStatement(script.Statements[i]);
        }
    }

    private void WriteStatement(Statement statement)
    {
        switch (statement)
        {
            case ExplainStatement explain:
                // EXPLAIN prefixes the wrapped statement, which is rendered recursively, so nested
                // EXPLAIN nodes simply stack.
                Token("EXPLAIN");
                WriteStatement(explain.Statement);
                break;

            case WithStatement with:
                Token("WITH");
                if (with.IsRecursive)
                {
                    Token("RECURSIVE");
                }

                // CTEs are comma-separated. Each one renders as "name (c1, c2) AS (query)", and
                // the column list is dropped when it is empty.
                for (int i = 0; i < with.Ctes.Count; i++)
                {
                    if (i > 0)
                    {
                        Comma();
                    }

                    CommonTableExpression cte = with.Ctes[i];
                    WriteNamePart(cte.Name);
                    if (cte.Columns.Count > 0)
                    {
                        Open();
                        WriteSeparated(cte.Columns, WriteNamePart);
                        Close();
                    }

                    // The CTE body always sits in its own parentheses, added by Open/Close here
                    // rather than by a node in the tree.
                    Token("AS");
                    Open();
                    WriteQuery(cte.Body);
                    Close();
                }

                // The statement governed by the CTEs follows the last CTE after just a space.
                WriteStatement(with.Body);
                break;

            case SelectStatement select:
                WriteQuery(select.Query);
                // ORDER BY is written only for a non-null, non-empty list.
                if (select.OrderBy is { Count: > 0 })
                {
                    Token("ORDER");
                    Token("BY");
                    WriteSeparated(select.OrderBy, WriteOrderByItem);
                }

                // FETCH NEXT sits inside the OFFSET branch, so it is emitted only together with
                // OFFSET, as in "OFFSET 10 ROWS FETCH NEXT 5 ROWS ONLY".
                if (select.Offset is not null)
                {
                    Token("OFFSET");
                    WriteExpression(select.Offset);
                    Token("ROWS");
                    if (select.Fetch is not null)
                    {
                        Token("FETCH");
                        Token("NEXT");
                        WriteExpression(select.Fetch);
                        Token("ROWS");
                        Token("ONLY");
                    }
                }

                break;

            case InsertStatement insert:
                Token("INSERT");
                Token("INTO");
                WriteName(insert.Target);
                // A null column list writes no parentheses at all. A non-null list is
                // parenthesized exactly as given.
                if (insert.Columns is not null)
                {
                    Open();
                    WriteSeparated(insert.Columns, WriteNamePart);
                    Close();
                }

                WriteInsertSource(insert.Source);
                // A null Returning leaves the clause out. An empty list stands for all columns and
                // renders as "RETURNING *". Otherwise each name is written as a NamePart.
                if (insert.Returning is not null)
                {
                    Token("RETURNING");
                    if (insert.Returning.Count == 0)
                    {
                        Token("*");
                    }
                    else
                    {
                        WriteSeparated(insert.Returning, WriteNamePart);
                    }
                }

                break;

            case UpdateStatement update:
                Token("UPDATE");
                WriteName(update.Target);
                WriteAlias(update.Alias);
                Token("SET");
                // Each assignment renders as "target = value", and assignments are separated by
                // commas.
                WriteSeparated(update.Assignments, assignment =>
                {
                    WriteExpression(assignment.Target);
                    Token("=");
                    WriteExpression(assignment.Value);
                });
                // The optional FROM lists extra table references after the SET list, and WHERE
                // follows it.
                if (update.From is not null)
                {
                    Token("FROM");
                    WriteSeparated(update.From, WriteTableReference);
                }

                if (update.Where is not null)
                {
                    Token("WHERE");
                    WriteExpression(update.Where);
                }

                if (update.Returning is not null)
                {
                    Token("RETURNING");
                    if (update.Returning.Count == 0)
                    {
                        Token("*");
                    }
                    else
                    {
                        WriteSeparated(update.Returning, WriteNamePart);
                    }
                }

                break;

            case DeleteStatement delete:
                Token("DELETE");
                Token("FROM");
                WriteName(delete.Target);
                WriteAlias(delete.Alias);
                // A second, optional FROM list of table references follows the target and its
                // alias.
                if (delete.From is not null)
                {
                    Token("FROM");
                    WriteSeparated(delete.From, WriteTableReference);
                }

                if (delete.Where is not null)
                {
                    Token("WHERE");
                    WriteExpression(delete.Where);
                }

                break;

            case BeginTransactionStatement begin:
                Token("BEGIN");
                Token("TRANSACTION");
                // The transaction name is optional. Without one, only the two keywords are
                // written.
                WriteOptionalName(begin.Name);
                break;

            case CommitStatement commit:
                Token("COMMIT");
                Token("TRANSACTION");
                WriteOptionalName(commit.Name);
                break;

            case RollbackStatement rollback:
                Token("ROLLBACK");
                Token("TRANSACTION");
                // Only a rollback to a savepoint carries a name, as in "ROLLBACK TRANSACTION TO
                // SAVEPOINT s".
                if (rollback.Savepoint is { } savepointName)
                {
                    Token("TO");
                    Token("SAVEPOINT");
                    WriteNamePart(savepointName);
                }

                break;

            case SavepointStatement savepoint:
                Token("SAVEPOINT");
                WriteNamePart(savepoint.Name);
                break;

            case SessionSetStatement set:
                Token("SET");
                // The setting name goes out verbatim as one token, followed by ON or OFF from the
                // flag.
                Token(set.Name);
                Token(set.IsOn ? "ON" : "OFF");
                break;

            case MergeStatement merge:
                WriteMerge(merge);
                break;

            default:
                // Every statement kind not matched above is handed to WriteDefinition, which
                // throws for kinds it does not know either.
                WriteDefinition(statement);
                break;
        }
    }

    /// <summary>
    /// Renders MERGE in order: the target, its optional alias, the USING source, the ON condition,
    /// then each WHEN clause in list order.
    /// </summary>
    private void WriteMerge(MergeStatement merge)
    {
        Token("MERGE");
        Token("INTO");
        WriteName(merge.Target);
        // The target alias is written bare, with no AS, unlike WriteAlias.
        WriteOptionalName(merge.TargetAlias);
        Token("USING");
        WriteTableReference(merge.Source);
        Token("ON");
        WriteExpression(merge.Condition);
        foreach (MergeClause clause in merge.Clauses)
        {
            Token("WHEN");
            // The match kinds map to "MATCHED", "NOT MATCHED" and "NOT MATCHED BY SOURCE", so
            // NotMatchedByTarget takes the short form.
            switch (clause.Match)
            {
                case MergeMatch.Matched:
                    Token("MATCHED");
                    break;
                case MergeMatch.NotMatchedByTarget:
                    Token("NOT");
                    Token("MATCHED");
                    break;
                case MergeMatch.NotMatchedBySource:
                    Token("NOT");
                    Token("MATCHED");
                    Token("BY");
                    Token("SOURCE");
                    break;
            }

            // This is an optional extra filter on the clause, as in "WHEN MATCHED AND x > 0 THEN
            // DELETE".
            if (clause.AndPredicate is not null)
            {
                Token("AND");
                WriteExpression(clause.AndPredicate);
            }

            Token("THEN");
            switch (clause.Action)
            {
                case MergeActionKind.Delete:
                    Token("DELETE");
                    break;
                case MergeActionKind.Update:
                    Token("UPDATE");
                    Token("SET");
                    WriteSeparated(clause.Assignments, assignment =>
                    {
                        WriteExpression(assignment.Target);
                        Token("=");
                        WriteExpression(assignment.Value);
                    });
                    break;
                case MergeActionKind.Insert:
                    Token("INSERT");
                    // The insert column list is left out when it is empty, but the VALUES list is
                    // always parenthesized.
                    if (clause.Columns.Count > 0)
                    {
                        Open();
                        WriteSeparated(clause.Columns, WriteNamePart);
                        Close();
                    }

                    Token("VALUES");
                    Open();
                    WriteSeparated(clause.Values, WriteExpression);
                    Close();
                    break;
            }
        }
    }

    private void WriteInsertSource(InsertSource source)
    {
        switch (source)
        {
            case ValuesInsertSource values:
                Token("VALUES");
                // Each row goes in its own parentheses and rows are comma-separated, so two rows
                // of two values become "VALUES (1, 2), (3, 4)". Any source kind other than these
                // two throws.
                WriteSeparated(values.Rows, row =>
                {
                    Open();
                    WriteSeparated(row, WriteExpression);
                    Close();
                });
                break;
            case QueryInsertSource query:
                WriteQuery(query.Query);
                break;
            default:
                throw new NotSupportedException("no rendering for " + source.GetType().Name);
        }
    }

    private void WriteQuery(QueryExpression query)
    {
        switch (query)
        {
            // Query parentheses come only from ParenthesizedQuery nodes. A set operation adds none
            // of its own, so grouping in chained operations depends on the tree carrying such
            // nodes.
            case ParenthesizedQuery parenthesized:
                Open();
                WriteQuery(parenthesized.Inner);
                Close();
                break;
            case SetOperationQuery operation:
                WriteQuery(operation.Left);
                // The operator keyword is the enum member's name upper-cased, so the member names
                // must spell the SQL keywords. ALL follows when set, as in "UNION ALL".
                Token(operation.Operator.ToString().ToUpperInvariant());
                if (operation.IsAll)
                {
                    Token("ALL");
                }

                WriteQuery(operation.Right);
                break;
            case SelectQuery select:
                WriteSelectQuery(select);
                break;
            default:
                throw new NotSupportedException("no rendering for " + query.GetType().Name);
        }
    }

    private void WriteSelectQuery(SelectQuery select)
    {
        // Clauses come out in fixed order: SELECT, DISTINCT, TOP, the select list, FROM, WHERE,
        // GROUP BY, HAVING. Each optional clause is skipped when it is null.
        Token("SELECT");
        if (select.IsDistinct)
        {
            Token("DISTINCT");
        }

        if (select.Top is not null)
        {
            Token("TOP");
            WriteExpression(select.Top);
        }

        // The select list is written unconditionally, and an empty list writes nothing between
        // SELECT and the next clause.
        WriteSeparated(select.Elements, WriteSelectElement);
        if (select.From is not null)
        {
            Token("FROM");
            WriteSeparated(select.From, WriteTableReference);
        }

        if (select.Where is not null)
        {
            Token("WHERE");
            WriteExpression(select.Where);
        }

        if (select.GroupBy is not null)
        {
            Token("GROUP");
            Token("BY");
            WriteSeparated(select.GroupBy, WriteExpression);
        }

        if (select.Having is not null)
        {
            Token("HAVING");
            WriteExpression(select.Having);
        }
    }

    private void WriteSelectElement(SelectElement element)
    {
        WriteExpression(element.Value);
        // An alias is always written with an explicit AS.
        if (element.Alias is { } alias)
        {
            Token("AS");
            WriteNamePart(alias);
        }
    }

    private void WriteOrderByItem(OrderByItem item)
    {
        WriteExpression(item.Value);
        // The direction is always written, so an ascending sort gets an explicit ASC.
        Token(item.Direction == SortDirection.Descending ? "DESC" : "ASC");
    }

    private void WriteTableReference(TableReference reference)
    {
        switch (reference)
        {
            case NamedTableReference named:
                WriteName(named.Name);
                // The temporal clause sits between the table name and its alias, as in "t FOR
                // SYSTEM_TIME ALL AS x".
                if (named.Temporal is { } namedTemporal)
                {
                    WriteTemporal(namedTemporal);
                }

                WriteAlias(named.Alias);
                break;
            case DerivedTableReference derived:
                Open();
                WriteQuery(derived.Query);
                // A derived table may carry its own ORDER BY and OFFSET/FETCH. These go inside its
                // parentheses, before Close, with the same FETCH-inside-OFFSET nesting as a
                // statement.
                if (derived.OrderBy is { Count: > 0 })
                {
                    Token("ORDER");
                    Token("BY");
                    WriteSeparated(derived.OrderBy, WriteOrderByItem);
                }

                if (derived.Offset is not null)
                {
                    Token("OFFSET");
                    WriteExpression(derived.Offset);
                    Token("ROWS");
                    if (derived.Fetch is not null)
                    {
                        Token("FETCH");
                        Token("NEXT");
                        WriteExpression(derived.Fetch);
                        Token("ROWS");
                        Token("ONLY");
                    }
                }

                Close();
                // The alias and then the optional column-alias list follow the closing
                // parenthesis: "(SELECT ...) AS d (a, b)".
                WriteAlias(derived.Alias);
                WriteColumnAliases(derived.ColumnAliases);
                break;
            case FunctionTableReference function:
                WriteExpression(function.Call);
                // Alias placement depends on the WITH list. Without one, the result is "f(x) AS t
                // (c)". With one, the column aliases come right after the call and the alias
                // follows the WITH parentheses: "f(x) (c) WITH (a INT '$.a') AS t".
                if (function.With is null)
                {
                    WriteAlias(function.Alias);
                }

                WriteColumnAliases(function.ColumnAliases);
                if (function.With is { } columns)
                {
                    Token("WITH");
                    Open();
                    for (int i = 0; i < columns.Count; i++)
                    {
                        if (i > 0)
                        {
                            Comma();
                        }

                        // Each WITH column is written as name and type, plus its path when
                        // present.
                        WriteNamePart(columns[i].Name);
                        WriteDataType(columns[i].Type);
                        if (columns[i].Path is { } path)
                        {
                            // The path is wrapped as a string value and passed through
                            // FormatLiteral, so it comes out single-quoted with any embedded quote
                            // doubled.
                            Token(FormatLiteral(Values.ElvitiaValue.FromString(path)));
                        }
                    }

                    Close();
                    WriteAlias(function.Alias);
                }

                break;
            case PivotTableReference pivot:
                // PIVOT and UNPIVOT follow their source reference. The whole argument sits in one
                // pair of parentheses, with the IN list in a nested pair, and the alias comes
                // after both.
                WriteTableReference(pivot.Source);
                Token("PIVOT");
                Open();
                WriteExpression(pivot.Aggregate);
                Token("FOR");
                WriteName(pivot.PivotColumn);
                Token("IN");
                Open();
                // Only each pivot value's expression is rendered.
                WriteSeparated(pivot.Values, value => WriteExpression(value.Value));
                Close();
                Close();
                WriteAlias(pivot.Alias);
                break;
            case UnpivotTableReference unpivot:
                WriteTableReference(unpivot.Source);
                Token("UNPIVOT");
                Open();
                WriteNamePart(unpivot.ValueColumn);
                Token("FOR");
                WriteNamePart(unpivot.NameColumn);
                Token("IN");
                Open();
                WriteSeparated(unpivot.Columns, WriteNamePart);
                Close();
                Close();
                WriteAlias(unpivot.Alias);
                break;
            case ParenthesizedTableReference parenthesized:
                Open();
                WriteTableReference(parenthesized.Inner);
                Close();
                break;
            case ApplyTableReference apply:
                WriteTableReference(apply.Left);
                // This writes "CROSS APPLY" or "OUTER APPLY" between the two sides.
                Token(apply.IsOuter ? "OUTER" : "CROSS");
                Token("APPLY");
                WriteTableReference(apply.Right);
                break;
            case JoinTableReference join:
                WriteTableReference(join.Left);
                // Outer joins always gain the OUTER keyword, so Left becomes "LEFT OUTER JOIN".
                // Any kind not listed is written as CROSS.
                switch (join.Kind)
                {
                    case JoinKind.Inner:
                        Token("INNER");
                        break;
                    case JoinKind.Left:
                        Token("LEFT");
                        Token("OUTER");
                        break;
                    case JoinKind.Right:
                        Token("RIGHT");
                        Token("OUTER");
                        break;
                    case JoinKind.Full:
                        Token("FULL");
                        Token("OUTER");
                        break;
                    default:
                        Token("CROSS");
                        break;
                }

                Token("JOIN");
                WriteTableReference(join.Right);
                // The ON condition is written only when present.
                if (join.Condition is not null)
                {
                    Token("ON");
                    WriteExpression(join.Condition);
                }

                break;
            default:
                throw new NotSupportedException("no rendering for " + reference.GetType().Name);
        }
    }

    private void WriteTemporal(TemporalClause temporal)
    {
        Token("FOR");
        Token("SYSTEM_TIME");
        // Start and End are read with the null-forgiving operator, so the kinds that use them
        // expect them to be set. Any kind not listed renders as "CONTAINED IN (start, end)".
        switch (temporal.Kind)
        {
            case TemporalKind.All:
                Token("ALL");
                break;
            case TemporalKind.AsOf:
                Token("AS");
                Token("OF");
                WriteExpression(temporal.Start!);
                break;
            case TemporalKind.FromTo:
                Token("FROM");
                WriteExpression(temporal.Start!);
                Token("TO");
                WriteExpression(temporal.End!);
                break;
            case TemporalKind.Between:
                Token("BETWEEN");
                WriteExpression(temporal.Start!);
                Token("AND");
                WriteExpression(temporal.End!);
                break;
            default:
                Token("CONTAINED");
                Token("IN");
                Open();
                WriteExpression(temporal.Start!);
                Comma();
                WriteExpression(temporal.End!);
                Close();
                break;
        }
    }

    private void WriteExpression(Expression expression)
    {
        switch (expression)
        {
            case LiteralExpression literal:
                // Literals go through FormatLiteral so that the text reads back with the same
                // value type.
                Token(FormatLiteral(literal.Value));
                break;
            case ParameterExpression parameter:
                Token(parameter.Name);
                break;
            case ColumnReference column:
                WriteName(column.Name);
                break;
            // A qualified star renders as "t.*", because Dot leaves no space on either side.
            case StarExpression star:
                if (star.Qualifier is not null)
                {
                    WriteName(star.Qualifier);
                    Dot();
                }

                Token("*");
                break;
            // Expression parentheses come only from ParenthesizedExpression nodes. Unary and
            // binary operators add none, so precedence in the output relies on the tree holding
            // those nodes where they are needed.
            case ParenthesizedExpression parenthesized:
                Open();
                WriteExpression(parenthesized.Inner);
                Close();
                break;
            case UnaryExpression unary:
                // Any unary operator other than the three listed is written as NOT. The operand
                // follows after a space, as in "- x" or "NOT x".
                Token(unary.Operator switch
                {
                    UnaryOperator.Negate => "-",
                    UnaryOperator.Identity => "+",
                    UnaryOperator.BitwiseNot => "~",
                    _ => "NOT"
                });
                WriteExpression(unary.Operand);
                break;
            case BinaryExpression binary:
                WriteExpression(binary.Left);
                // Operands and operator are plain tokens separated by spaces, as in "a + b".
                Token(FormatBinaryOperator(binary.Operator));
                WriteExpression(binary.Right);
                break;
            case JsonAccessExpression access:
                WriteExpression(access.Source);
                // Scalar mode uses "->>", and any other mode uses "->".
                Token(access.Mode == JsonAccessMode.Scalar ? "->>" : "->");
                WriteExpression(access.Path);
                break;
            case JsonPredicateExpression predicate:
                WriteExpression(predicate.Left);
                // PathExists maps to "@?", Contains to "@>", and anything else to "<@".
                Token(predicate.Predicate switch
                {
                    JsonPredicate.PathExists => "@?",
                    JsonPredicate.Contains => "@>",
                    _ => "<@",
                });
                WriteExpression(predicate.Right);
                break;
            case FunctionCallExpression call:
                WriteName(call.Name);
                // CallOpen attaches the parenthesis straight to the name, which gives
                // "COUNT(DISTINCT x)" and not "COUNT (DISTINCT x)".
                CallOpen();
                if (call.IsDistinct)
                {
                    Token("DISTINCT");
                }

                WriteSeparated(call.Arguments, WriteExpression);
                Close();
                break;
            case CastExpression cast:
                // This renders as "CAST(x AS INT)" or, when IsTry is set, "TRY_CAST(x AS INT)".
                Token(cast.IsTry ? "TRY_CAST" : "CAST");
                CallOpen();
                WriteExpression(cast.Operand);
                Token("AS");
                WriteDataType(cast.TargetType);
                Close();
                break;
            case CaseExpression @case:
                Token("CASE");
                // A simple CASE writes its operand right after CASE. A searched CASE has none and
                // goes straight to its WHEN arms.
                if (@case.Operand is not null)
                {
                    WriteExpression(@case.Operand);
                }

                foreach (CaseArm arm in @case.Arms)
                {
                    Token("WHEN");
                    WriteExpression(arm.When);
                    Token("THEN");
                    WriteExpression(arm.Then);
                }

                if (@case.Else is not null)
                {
                    Token("ELSE");
                    WriteExpression(@case.Else);
                }

                Token("END");
                break;
            case BetweenExpression between:
                WriteExpression(between.Operand);
                // NOT goes between the operand and the keyword, as in "x NOT BETWEEN a AND b". IN
                // and LIKE follow the same pattern.
                WriteNegation(between.IsNegated);
                Token("BETWEEN");
                WriteExpression(between.Lower);
                Token("AND");
                WriteExpression(between.Upper);
                break;
            case InExpression @in:
                WriteExpression(@in.Operand);
                WriteNegation(@in.IsNegated);
                Token("IN");
                Open();
                // A subquery takes precedence over the value list when both are set.
                if (@in.Subquery is not null)
                {
                    WriteQuery(@in.Subquery);
                }
                else
                {
                    WriteSeparated(@in.Values, WriteExpression);
                }

                Close();
                break;
            case LikeExpression like:
                WriteExpression(like.Operand);
                WriteNegation(like.IsNegated);
                Token("LIKE");
                WriteExpression(like.Pattern);
                if (like.Escape is not null)
                {
                    Token("ESCAPE");
                    WriteExpression(like.Escape);
                }

                break;
            case IsNullExpression isNull:
                WriteExpression(isNull.Operand);
                Token("IS");
                // For IS NULL the NOT comes after IS, giving "x IS NOT NULL".
                WriteNegation(isNull.IsNegated);
                Token("NULL");
                break;
            case ExistsExpression exists:
                // For EXISTS the NOT comes first, giving "NOT EXISTS (SELECT ...)".
                WriteNegation(exists.IsNegated);
                Token("EXISTS");
                Open();
                WriteQuery(exists.Subquery);
                Close();
                break;
            case QuantifiedComparisonExpression quantified:
                WriteExpression(quantified.Operand);
                Token(FormatBinaryOperator(quantified.Operator));
                // Any quantifier other than All is written as ANY, as in "x > ALL (SELECT ...)".
                Token(quantified.Quantifier == Quantifier.All ? "ALL" : "ANY");
                Open();
                WriteQuery(quantified.Subquery);
                Close();
                break;
            case ScalarSubqueryExpression subquery:
                Open();
                WriteQuery(subquery.Query);
                Close();
                break;
            case CollateExpression collate:
                WriteExpression(collate.Operand);
                Token("COLLATE");
                // The collation is a NamePart, so bracket delimiting is preserved.
                WriteNamePart(collate.Collation);
                break;
            default:
                throw new NotSupportedException("no rendering for " + expression.GetType().Name);
        }
    }

    /// <summary>
    /// Writes NOT only when the flag is set. Each caller decides where NOT belongs in its syntax.
    /// </summary>
    private void WriteNegation(bool isNegated)
    {
        if (isNegated)
        {
            Token("NOT");
        }
    }

    /// <summary>
    /// Any operator not listed, which leaves Or, is written as "OR".
    /// </summary>
    private static string FormatBinaryOperator(BinaryOperator op) => op switch
    {
        BinaryOperator.Add => "+",
        BinaryOperator.Subtract => "-",
        BinaryOperator.Multiply => "*",
        BinaryOperator.Divide => "/",
        BinaryOperator.Modulo => "%",
        BinaryOperator.BitwiseAnd => "&",
        BinaryOperator.BitwiseOr => "|",
        BinaryOperator.BitwiseXor => "^",
        BinaryOperator.Equal => "=",
        BinaryOperator.NotEqual => "<>",
        BinaryOperator.Less => "<",
        BinaryOperator.LessOrEqual => "<=",
        BinaryOperator.Greater => ">",
        BinaryOperator.GreaterOrEqual => ">=",
        BinaryOperator.And => "AND",
        _ => "OR"
    };

    /// <summary>Renders a value as a literal that re-parses to an equal value.</summary>
    private static string FormatLiteral(Values.ElvitiaValue value) => value.TypeCode switch
    {
        Values.ElvitiaTypeCode.Null => "NULL",
        Values.ElvitiaTypeCode.Undefined => "NULL",
        Values.ElvitiaTypeCode.Boolean => value.AsBoolean ? "TRUE" : "FALSE",
        Values.ElvitiaTypeCode.Int64 => value.AsInt64.ToString(CultureInfo.InvariantCulture),
        Values.ElvitiaTypeCode.Decimal => FormatDecimal(value.AsDecimal),
        Values.ElvitiaTypeCode.Double => FormatDouble(value.AsDouble),
        Values.ElvitiaTypeCode.Utf8 => QuoteString(value.AsString),
        Values.ElvitiaTypeCode.Binary => "0x" + Convert.ToHexString(value.AsBinary),
        _ => throw new NotSupportedException($"{value.TypeCode} has no literal form")
    };

    /// <summary>
    /// Decimals always carry a dot so they read back as decimals rather than integers. For example,
    /// 5m renders "5" and becomes "5.0", while 1.50m stays "1.50" and keeps its scale.
    /// </summary>
    private static string FormatDecimal(decimal value)
    {
        string text = value.ToString(CultureInfo.InvariantCulture);
        return text.Contains('.', StringComparison.Ordinal) ? text : text + ".0";
    }

    private static string FormatDouble(double value)
    {
        // An integral rendering with neither a dot nor an exponent gets "E0" appended
        // so that it reads back as a float rather than an integer.
        string text = value.ToString("R", CultureInfo.InvariantCulture);
        // With round-trip formatting, 3.0 renders "3" and becomes "3E0", 0.5 stays "0.5", and 1e20
        // renders "1E+20" and is left as is.
        bool hasExponent = text.Contains('E', StringComparison.Ordinal);
        bool hasDot = text.Contains('.', StringComparison.Ordinal);
        return hasDot || hasExponent ? text : text + "E0";
    }

    /// <summary>
    /// The value is wrapped in single quotes with embedded quotes doubled, so it's becomes 'it''s'.
    /// </summary>
    private static string QuoteString(string value) =>
        "'" + value.Replace("'", "''", StringComparison.Ordinal) + "'";

    private void WriteName(ObjectName name)
    {
        // Parts are joined by Dot with no spaces, so the parts dbo and t give "dbo.t".
        for (int i = 0; i < name.Parts.Count; i++)
        {
            if (i > 0)
            {
                Dot();
            }

            WriteNamePart(name.Parts[i]);
        }
    }

    /// <summary>
    /// Delimited parts are bracketed with any "]" doubled, so a]b becomes "[a]]b]". Undelimited
    /// parts go out verbatim.
    /// </summary>
    private void WriteNamePart(NamePart part) =>
        Token(part.IsDelimited ? "[" + part.Value.Replace("]", "]]", StringComparison.Ordinal) + "]" : part.Value);

    private void WriteOptionalName(NamePart? part)
    {
        // Writes the name bare, with no AS. A null part writes nothing.
        if (part is { } name)
        {
            WriteNamePart(name);
        }
    }

    private void WriteAlias(NamePart? alias)
    {
        // A null alias writes nothing. Otherwise the result is "AS name".
        if (alias is { } name)
        {
            Token("AS");
            WriteNamePart(name);
        }
    }

    private void WriteColumnAliases(IReadOnlyList<NamePart>? columns)
    {
        // A null list means no column aliases. An empty non-null list still renders as "()".
        if (columns is null)
        {
            return;
        }

        Open();
        WriteSeparated(columns, WriteNamePart);
        Close();
    }

    private void WriteDataType(DataTypeReference type)
    {
        WriteName(type.Name);
        // A type with no arguments has no parentheses. Arguments use CallOpen, so the type reads
        // "DECIMAL(10, 2)", and -1 is written as MAX, giving "VARCHAR(MAX)".
        if (type.Arguments.Count == 0)
        {
            return;
        }

        CallOpen();
        WriteSeparated(type.Arguments, argument =>
            Token(argument == -1
                ? "MAX"
                : argument.ToString(CultureInfo.InvariantCulture)));
        Close();
    }

    /// <summary>Writes a comma-separated list.</summary>
    private void WriteSeparated<T>(IReadOnlyList<T> items, Action<T> write)
    {
        // A comma goes before every item except the first. An empty list writes nothing, so
        // callers that need an empty pair of parentheses add it themselves.
        for (int i = 0; i < items.Count; i++)
        {
            if (i > 0)
            {
                Comma();
            }

            write(items[i]);
        }
    }

    private void Token(string text)
    {
        // This is the core emitter: it prepends one space if the previous output asked for one,
        // then asks for a space before whatever comes next.
        if (_needsSpace)
        {
            _builder.Append(' ');
        }

        _builder.Append(text);
        _needsSpace = true;
    }

    private void Open()
    {
        // The opening parenthesis follows a space, as in "IN (", and leaves no space before the
        // first item inside.
        Token("(");
        _needsSpace = false;
    }

    private void CallOpen()
    {
        // Unlike Open, this attaches directly to the preceding text with no space, which suits
        // function calls and type arguments.
        _builder.Append('(');
        _needsSpace = false;
    }

    private void Close()
    {
        // The closing parenthesis attaches to the last item with no space before it, then requests
        // a space before the next token.
        _builder.Append(')');
        _needsSpace = true;
    }

    private void Comma()
    {
        // The comma attaches to the previous item and the next item follows after a space, giving
        // "a, b".
        _builder.Append(',');
        _needsSpace = true;
    }

    private void Dot()
    {
        // The dot has no space on either side, so name parts and a star join directly.
        _builder.Append('.');
        _needsSpace = false;
    }

    /// <summary>
    /// This is the second half of statement dispatch, covering definition, procedural, index,
    /// restore and permission statements. Anything still unmatched throws.
    /// </summary>
    private void WriteDefinition(Statement statement)
    {
        switch (statement)
        {
            case CreateTableStatement table:
                Token("CREATE");
                // IsCollection swaps the TABLE keyword for COLLECTION. The element list is always
                // parenthesized, and options follow when present.
                Token(table.IsCollection ? "COLLECTION" : "TABLE");
                WriteName(table.Name);
                Open();
                WriteSeparated(table.Elements, WriteTableElement);
                Close();
                WriteOptions(table.Options);
                break;

            case CreateViewStatement view:
                Token("CREATE");
                Token("VIEW");
                WriteName(view.Name);
                // Optional column aliases sit between the view name and AS.
                WriteColumnAliases(view.Columns);
                Token("AS");
                WriteQuery(view.Query);
                break;

            case CreateFunctionStatement function:
                Token("CREATE");
                Token("FUNCTION");
                WriteName(function.Name);
                Open();
                WriteSeparated(function.Parameters, WriteRoutineParameter);
                Close();
                Token("RETURNS");
                // There are three return shapes. An inline table-valued function gives "RETURNS
                // TABLE AS RETURN (query)", a multi-statement one gives "RETURNS var TABLE (cols)
                // AS body", and a scalar one gives "RETURNS type AS body". Each branch reads its
                // members with the null-forgiving operator and expects them to be set.
                if (function.IsInlineTableValued)
                {
                    Token("TABLE");
                    Token("AS");
                    Token("RETURN");
                    Open();
                    WriteQuery(function.TableBody!);
                    Close();
                }
                else if (function.IsMultiStatementTableValued)
                {
                    // The return-table variable is appended verbatim under the same spacing rule
                    // Token uses, and it is not bracket-quoted the way a NamePart would be.
                    if (_needsSpace)
                    {
                        _builder.Append(' ');
                    }

                    _builder.Append(function.ReturnTableVariable!);
                    _needsSpace = true;
                    Token("TABLE");
                    Open();
                    WriteSeparated(function.ReturnTableColumns!, column =>
                    {
                        WriteNamePart(column.Name);
                        WriteDataType(column.Type);
                    });
                    Close();
                    Token("AS");
                    // Multi-statement functions pass false, so any single statement may stand
                    // bare.
                    WriteRoutineBody(function.Body, false);
                }
                else
                {
                    WriteDataType(function.ReturnType!);
                    Token("AS");
                    // Scalar functions pass true, so a one-statement body stands bare only if it
                    // is a RETURN with a value. Anything else is wrapped in BEGIN...END.
                    WriteRoutineBody(function.Body, true);
                }

                break;

            case CreateProcedureStatement procedure:
                Token("CREATE");
                Token("PROCEDURE");
                WriteName(procedure.Name);
                // Procedure parameters follow the name without parentheses and are
                // comma-separated.
                if (procedure.Parameters.Count > 0)
                {
                    WriteSeparated(procedure.Parameters, WriteRoutineParameter);
                }

                Token("AS");
                WriteRoutineBody(procedure.Body, false);
                break;

            case DeclareStatement declare:
                Token("DECLARE");
                // Several variables share one DECLARE and are comma-separated, each as "name type"
                // with an optional default.
                WriteSeparated(declare.Variables, WriteRoutineParameter);
                break;

            case AssignmentStatement assignment:
                Token("SET");
                if (_needsSpace)
                {
                    _builder.Append(' ');
                }

                // The assignment target is appended verbatim, not as a NamePart, and "= value"
                // follows.
                _builder.Append(assignment.Target);
                _needsSpace = true;
                Token("=");
                WriteExpression(assignment.Value);
                break;

            case ReturnStatement ret:
                Token("RETURN");
                // RETURN may stand alone. A value, when present, follows it.
                if (ret.Value is { } value)
                {
                    WriteExpression(value);
                }

                break;

            case IfStatement @if:
                Token("IF");
                WriteExpression(@if.Condition);
                // Each arm is written bare when it holds one statement and as a BEGIN...END block
                // otherwise. ELSE is written only when an else branch exists.
                WriteControlArm(@if.Then);
                if (@if.Else is { } elseBranch)
                {
                    Token("ELSE");
                    WriteControlArm(elseBranch);
                }

                break;

            case WhileStatement @while:
                Token("WHILE");
                WriteExpression(@while.Condition);
                WriteControlArm(@while.Body);
                break;

            case BreakStatement:
                Token("BREAK");
                break;

            case ContinueStatement:
                Token("CONTINUE");
                break;

            case ExecuteStatement execute:
                Token("EXECUTE");
                WriteName(execute.Name);
                if (execute.Arguments.Count > 0)
                {
                    // Named arguments render as "name = value", with the name appended verbatim.
                    // Positional arguments render as the bare value.
                    WriteSeparated(execute.Arguments, argument =>
                    {
                        if (argument.Name is { } argumentName)
                        {
                            if (_needsSpace)
                            {
                                _builder.Append(' ');
                            }

                            _builder.Append(argumentName);
                            _needsSpace = true;
                            Token("=");
                        }

                        WriteExpression(argument.Value);
                    });
                }

                break;

            case ExecuteDynamicStatement execute:
                Token("EXECUTE");
                // The dynamic form wraps the SQL expression in parentheses: "EXECUTE (expr)".
                Open();
                WriteExpression(execute.Sql);
                Close();
                break;

            case CreateIndexStatement index:
                Token("CREATE");
                if (index.IsUnique)
                {
                    Token("UNIQUE");
                }

                Token("INDEX");
                // The index name is a single NamePart, while the target is a possibly qualified
                // ObjectName followed by the parenthesized column list.
                WriteNamePart(index.Name);
                Token("ON");
                WriteName(index.Target);
                Open();
                WriteSeparated(index.Columns, WriteIndexColumn);
                Close();
                WriteOptions(index.Options);
                break;

            case CreateRestorePointStatement restorePoint:
                Token("CREATE");
                Token("RESTORE");
                Token("POINT");
                // The restore point name is an expression, not a NamePart, so a literal name comes
                // out quoted.
                WriteExpression(restorePoint.Name);
                break;

            case RestoreTableStatement restore:
                Token("RESTORE");
                Token("TABLE");
                WriteName(restore.Source);
                Token("AS");
                Token("OF");
                // This gives "RESTORE TABLE src AS OF expr TO target".
                WriteExpression(restore.AsOf);
                Token("TO");
                WriteName(restore.Target);
                break;

            case AlterTableStatement alter:
                Token("ALTER");
                Token(alter.IsCollection ? "COLLECTION" : "TABLE");
                WriteName(alter.Name);
                switch (alter.Action)
                {
                    case AddColumnsAction add:
                        Token("ADD");
                        WriteSeparated(add.Columns, WriteTableElement);
                        break;
                    case DropConstraintAction drop:
                        Token("DROP");
                        Token("CONSTRAINT");
                        if (drop.IfExists)
                        {
                            Token("IF");
                            Token("EXISTS");
                        }

                        WriteNamePart(drop.Name);
                        break;
                    default:
                        // Any action other than adding columns or dropping a constraint is cast to
                        // DropColumnsAction, so an action of another type throws
                        // InvalidCastException here.
                        var drops = (DropColumnsAction)alter.Action;
                        Token("DROP");
                        Token("COLUMN");
                        // Dropped columns are comma-separated after a single "DROP COLUMN".
                        WriteSeparated(drops.Columns, WriteNamePart);
                        break;
                }

                break;

            case DropStatement drop:
                Token("DROP");
                // The object kind is the enum member's name upper-cased. IF EXISTS and an optional
                // ON target follow.
                Token(drop.Kind.ToString().ToUpperInvariant());
                if (drop.IfExists)
                {
                    Token("IF");
                    Token("EXISTS");
                }

                WriteName(drop.Name);
                if (drop.On is not null)
                {
                    Token("ON");
                    WriteName(drop.On);
                }

                break;

            case PermissionStatement permission:
                WritePermission(permission);
                break;

            default:
                throw new NotSupportedException("no rendering for " + statement.GetType().Name);
        }
    }

    private void WriteRoutineParameter(RoutineParameter parameter)
    {
        if (_needsSpace)
        {
            _builder.Append(' ');
        }

        // The parameter name is appended verbatim under Token's spacing rule, followed by its type
        // and an optional "= default".
        _builder.Append(parameter.Name);
        _needsSpace = true;
        WriteDataType(parameter.Type);
        if (parameter.Default is { } defaultValue)
        {
            Token("=");
            WriteExpression(defaultValue);
        }
    }

    /// <summary>Writes a routine body: a single statement bare (when a bare return is
    /// preferred, only a RETURN with a value), otherwise a BEGIN...END block.</summary>
    private void WriteRoutineBody(IReadOnlyList<Statement> body, bool preferBareReturn)
    {
        // A scalar body consisting only of a RETURN with a value is written bare. A body that is a
        // single SET, or that has zero or several statements, falls through to BEGIN...END.
        if (body.Count == 1 &&
            (!preferBareReturn || body[0] is ReturnStatement { Value: not null }))
        {
            WriteStatement(body[0]);
            return;
        }

        WriteBeginEnd(body);
    }

    /// <summary>Writes an IF/WHILE arm: a single statement bare, several as a block.</summary>
    private void WriteControlArm(IReadOnlyList<Statement> statements)
    {
        if (statements.Count == 1)
        {
            // An empty list also reaches WriteBeginEnd and renders as "BEGIN END".
            WriteStatement(statements[0]);
            return;
        }

        WriteBeginEnd(statements);
    }

    private void WriteBeginEnd(IReadOnlyList<Statement> statements)
    {
        Token("BEGIN");
        // Statements inside the block are separated by "; " with nothing after the last, giving
        // "BEGIN s1; s2 END".
        for (int i = 0; i < statements.Count; i++)
        {
            if (i > 0)
            {
                _builder.Append(';');
                _needsSpace = true;
            }

            WriteStatement(statements[i]);
        }

        Token("END");
    }

    private void WritePermission(PermissionStatement permission)
    {
        // The action keyword and each privilege are their enum member names upper-cased, and the
        // privileges are comma-separated.
        Token(permission.Action.ToString().ToUpperInvariant());
        WriteSeparated(permission.Privileges, privilege => Token(privilege.ToString().ToUpperInvariant()));
        if (permission.Target is not null)
        {
            Token("ON");
            if (permission.TargetKind is { } targetKind)
            {
                Token(targetKind.ToString().ToUpperInvariant());
                // The target kind is joined to the name by "::" with no spaces, as in "ON
                // SCHEMA::s", because the flag is cleared before WriteName.
                _builder.Append(':', 2);
                _needsSpace = false;
            }

            WriteName(permission.Target);
        }

        // A revoke takes FROM before its principals, and every other action takes TO.
        Token(permission.Action == PermissionAction.Revoke ? "FROM" : "TO");
        WriteSeparated(permission.Principals, WriteNamePart);
    }

    private void WriteTableElement(TableElement element)
    {
        switch (element)
        {
            case DocumentColumnDefinition document:
                // A document column has only a name, with no type or column options.
                Token("DOCUMENT");
                WriteNamePart(document.Name);
                break;
            case ColumnDefinition column:
                WriteColumnDefinition(column);
                break;
            case TableConstraint constraint:
                if (constraint.Name is { } name)
                {
                    Token("CONSTRAINT");
                    WriteNamePart(name);
                }

                // Check and foreign-key constraints are handled first. Any other kind is written
                // as PRIMARY KEY or UNIQUE, with KEY only after PRIMARY.
                if (constraint.Kind == ConstraintKind.Check)
                {
                    Token("CHECK");
                    Open();
                    WriteExpression(constraint.Condition!);
                    Close();
                }
                else if (constraint.Kind == ConstraintKind.ForeignKey)
                {
                    Token("FOREIGN");
                    Token("KEY");
                    Open();
                    WriteSeparated(constraint.Columns, WriteIndexColumn);
                    Close();
                    // References is read with the null-forgiving operator, so a foreign-key
                    // constraint expects it to be set.
                    WriteReferences(constraint.References!);
                }
                else
                {
                    Token(constraint.Kind == ConstraintKind.PrimaryKey ? "PRIMARY" : "UNIQUE");
                    if (constraint.Kind == ConstraintKind.PrimaryKey)
                    {
                        Token("KEY");
                    }

                    Open();
                    WriteSeparated(constraint.Columns, WriteIndexColumn);
                    Close();
                }

                break;
            default:
                throw new NotSupportedException("no rendering for " + element.GetType().Name);
        }
    }

    private void WriteColumnDefinition(ColumnDefinition column)
    {
        WriteNamePart(column.Name);
        if (column.Type is not null)
        {
            WriteDataType(column.Type);
        }

        // Nullability has three states: null writes nothing, true writes NULL, and false writes
        // NOT NULL.
        if (column.IsNullable is { } isNullable)
        {
            if (!isNullable)
            {
                Token("NOT");
            }

            Token("NULL");
        }

        if (column.ComputedAs is not null)
        {
            Token("AS");
            WriteExpression(column.ComputedAs);
            // PERSISTED is written only as part of a computed column.
            if (column.IsPersisted)
            {
                Token("PERSISTED");
            }
        }

        if (column.Default is not null)
        {
            Token("DEFAULT");
            WriteExpression(column.Default);
        }

        if (column.IsIdentity)
        {
            Token("IDENTITY");
            // The canonical seed/increment are both 1; only a non-default pair needs
            // the (seed, increment) suffix.
            if (column.IdentitySeed != 1 || column.IdentityIncrement != 1)
            {
                Token("(");
                Token(column.IdentitySeed.ToString(CultureInfo.InvariantCulture));
                Token(",");
                Token(column.IdentityIncrement.ToString(CultureInfo.InvariantCulture));
                Token(")");
            }
        }

        // The column-level constraints that follow are emitted in a fixed order: PRIMARY KEY,
        // UNIQUE, COLLATE, CHECK, REFERENCES.
        if (column.IsPrimaryKey)
        {
            Token("PRIMARY");
            Token("KEY");
        }

        if (column.IsUnique)
        {
            Token("UNIQUE");
        }

        if (column.Collation is { } collation)
        {
            Token("COLLATE");
            WriteNamePart(collation);
        }

        if (column.Check is not null)
        {
            Token("CHECK");
            Open();
            WriteExpression(column.Check);
            Close();
        }

        if (column.References is { } references)
        {
            WriteReferences(references);
        }
    }

    private void WriteReferences(ForeignKeyReference references)
    {
        Token("REFERENCES");
        WriteName(references.Object);
        // The referenced column list is omitted when empty, leaving just "REFERENCES t".
        if (references.Columns.Count > 0)
        {
            Open();
            WriteSeparated(references.Columns, WriteNamePart);
            Close();
        }

        // NoAction is left implicit. Cascade and SetNull get their own wording, and any other
        // action is written as SET DEFAULT.
        if (references.OnDelete == ReferentialAction.NoAction)
        {
            return;
        }

        Token("ON");
        Token("DELETE");
        switch (references.OnDelete)
        {
            case ReferentialAction.Cascade:
                Token("CASCADE");
                break;
            case ReferentialAction.SetNull:
                Token("SET");
                Token("NULL");
                break;
            default:
                Token("SET");
                Token("DEFAULT");
                break;
        }
    }

    private void WriteIndexColumn(IndexColumn column)
    {
        WriteNamePart(column.Name);
        // The sort direction is always explicit, ASC or DESC.
        Token(column.Direction == SortDirection.Descending ? "DESC" : "ASC");
    }

    private void WriteOptions(IReadOnlyList<SqlOption>? options)
    {
        // A null option list skips the clause, and a non-null list writes "WITH (...)".
        if (options is null)
        {
            return;
        }

        Token("WITH");
        WriteOptionList(options);
    }

    private void WriteOptionList(IReadOnlyList<SqlOption> options)
    {
        Open();
        WriteSeparated(options, WriteOption);
        Close();
    }

    private void WriteOption(SqlOption option)
    {
        // An option name can be several words, each written as its own token. A nested list
        // recurses into parentheses, a value follows "=", and an option with neither is just its
        // name.
        foreach (string part in option.Name)
        {
            Token(part);
        }

        if (option.Nested is not null)
        {
            Token("=");
            WriteOptionList(option.Nested);
        }
        else if (option.Value is not null)
        {
            Token("=");
            WriteExpression(option.Value);
        }
    }
}
