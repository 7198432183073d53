/*
 * Renders a bound expression tree as a one-line, SQL-like string for display. Print makes a
 * StringBuilder and hands it to Write, which switches on the node type and recurses into operands;
 * WriteList joins argument lists and WriteSubquery reduces subquery bodies to an ellipsis. Column
 * references print through a map from source index to alias. Parameters named `@_p` plus an
 * ordinal print as the lifted value at that ordinal, when a lifted list was given. Both inputs are
 * fixed at construction, so one printer can serve many Print calls.
 */
using System.Globalization;
using System.Text;
using AlnoVio.Sql.Ast;
using AlnoVio.Values;

namespace AlnoVio.Sql.Binding;

public sealed class BoundPrinter
{
    /// <summary>
    /// Keyed by source index; Alias falls back to `s` plus the index for any key not present. Never
    /// null once the constructor has run.
    /// </summary>
    private readonly IReadOnlyDictionary<int, string> _aliases;
    private readonly IReadOnlyList<ElvitiaValue>? _lifted;

    public BoundPrinter(
        IReadOnlyDictionary<int, string>? aliases = null,
        IReadOnlyList<ElvitiaValue>? lifted = null)
    {
        // An empty dictionary in place of null lets Alias call TryGetValue without a null check.
        _aliases = aliases ?? new Dictionary<int, string>();
        _lifted = lifted;
    }

    // AP5.2: with the lifted values supplied, a minted `@_pN` prints as the
    // value it will be executed with — so routing explains read exactly what
    // was submitted. `@_` never appears in source text, so a parameter so
    // named can only be one the binder minted; any other parameter prints by
    // its own name.
    private ElvitiaValue? LiftedValue(string name)
    {
        if (_lifted == null || !name.StartsWith("@_p", StringComparison.Ordinal))
        {
            return null;
        }

        // Example: `@_p3` leaves the span "3", which parses to 3; with four lifted values it
        // returns _lifted[3], and with three it returns null. NumberStyles.None rejects signs and
        // whitespace, so an ordinal is never negative. A bare `@_p`, `@_p-1` or a number too large
        // for int fails to parse and prints by name.
        return int.TryParse(name.AsSpan("@_p".Length), NumberStyles.None,
                CultureInfo.InvariantCulture, out var ordinal) && ordinal < _lifted.Count
            ? _lifted[ordinal]
            : null;
    }

    public string Print(BoundExpression expression)
    {
        // Throws before any builder is allocated, so a null tree never produces partial output.
        ArgumentNullException.ThrowIfNull(expression);
        var builder = new StringBuilder();
        Write(builder, expression);
        return builder.ToString();
    }

    private void Write(StringBuilder builder, BoundExpression expression)
    {
        switch (expression)
        {
            case BoundLiteral literal:
                builder.Append(Literal(literal.Value));
                break;
            case BoundColumn column:
                // Example: source index 2 with no alias entry and column `Price` prints as
                // `s2.Price`.
                builder.Append(Alias(column.SourceIndex)).Append('.').Append(column.Column.Name);
                break;
            // AP3.3: a pinned slot has no source of its own to name — it is a
            // position in the source row threaded through the lint's templates.
            case BoundSlotReference slot:
                builder.Append('#').Append(slot.Slot);
                break;
            case BoundParameter parameter:
                // AP5.2: a minted parameter whose value routing knows prints as
                // that value. Inlining loses nothing — the per-execution
                // (planShapeId, valueSignature) cache keeps binding runtime
                // enforcement — and the answer is what was asked: the literals
                // in the text cannot belong to any other query shape.
                ElvitiaValue? lifted = LiftedValue(parameter.Name);
                // Null covers three cases: no lifted list, a name that is not minted, or an
                // ordinal past the end. Each falls back to the parameter's own name.
                if (lifted != null)
                {
                    builder.Append(Literal(lifted.Value));
                }
                else
                {
                    builder.Append(parameter.Name);
                }
                break;
            case BoundIdentity identity:
                builder.Append("IDENTITY(").Append(identity.Key).Append(')');
                break;
            case BoundNextValueFor next:
                builder.Append("NEXT VALUE FOR ").Append(next.Key);
                break;
            case BoundConversion conversion:
                // The implicit form puts the target type first; only the explicit branch consults
                // IsTry to choose between TRY_CAST and CAST.
                if (conversion.IsImplicit)
                {
                    builder.Append("CONVERT_IMPLICIT(").Append(conversion.Type).Append(", ");
                    Write(builder, conversion.Operand);
                    builder.Append(')');
                }
                else
                {
                    builder.Append(conversion.IsTry ? "TRY_CAST(" : "CAST(");
                    Write(builder, conversion.Operand);
                    builder.Append(" AS ").Append(conversion.Type).Append(')');
                }
                break;
            case BoundBinary binary:
                // Every binary node is wrapped in its own parentheses, so nesting reads
                // unambiguously without precedence rules; a AND (b OR c) prints as `(s0.a AND
                // (s0.b OR s0.c))`.
                builder.Append('(');
                Write(builder, binary.Left);
                builder.Append(' ').Append(Operator(binary.Operator)).Append(' ');
                Write(builder, binary.Right);
                builder.Append(')');
                break;
            case BoundUnary unary:
                // NOT is a word and needs a trailing space; the symbolic operators attach
                // directly, so negation prints as `-s0.x`. The operand follows with no added
                // parentheses.
                builder.Append(unary.Operator == UnaryOperator.Not ? "NOT " : Unary(unary.Operator));
                Write(builder, unary.Operand);
                break;
            case BoundIsNull isNull:
                Write(builder, isNull.Operand);
                builder.Append(isNull.IsNegated ? " IS NOT NULL" : " IS NULL");
                break;
            case BoundIn inList:
                Write(builder, inList.Operand);
                builder.Append(inList.IsNegated ? " NOT IN (" : " IN (");
                WriteList(builder, inList.Values);
                builder.Append(')');
                break;
            case BoundLike like:
                Write(builder, like.Operand);
                builder.Append(like.IsNegated ? " NOT LIKE " : " LIKE ");
                Write(builder, like.Pattern);
                break;
            case BoundCase searchedCase:
                builder.Append("CASE");
                foreach (var arm in searchedCase.Arms)
                {
                    builder.Append(" WHEN ");
                    Write(builder, arm.When);
                    builder.Append(" THEN ");
                    Write(builder, arm.Then);
                }
                if (searchedCase.Else != null)
                {
                    builder.Append(" ELSE ");
                    Write(builder, searchedCase.Else);
                }
                builder.Append(" END");
                break;
            case BoundJsonAccess access:
                Write(builder, access.Source);
                // Scalar mode prints `->>` and any other mode prints `->`.
                builder.Append(access.Mode == JsonAccessMode.Scalar ? "->>" : "->");
                Write(builder, access.Path);
                // A null PinnedPath adds an inline SQL comment after the path, so the output flags
                // that this access has no pinned path.
                if (access.PinnedPath == null)
                {
                    builder.Append(" /* computed path: not indexable */");
                }
                break;
            case BoundJsonPredicate predicate:
                Write(builder, predicate.Left);
                // PathExists and Contains get their own operators; every other predicate value
                // prints as the contained-by operator `<@`.
                builder.Append(predicate.Predicate switch
                {
                    JsonPredicate.PathExists => " @? ",
                    JsonPredicate.Contains => " @> ",
                    _ => " <@ ",
                });
                Write(builder, predicate.Right);
                break;
            case BoundFunctionCall call:
                // The enum member's name is upper-cased with the invariant culture, so a member
                // named `Upper` prints as `UPPER(` whatever the current culture.
                builder.Append(call.Function.ToString().ToUpperInvariant()).Append('(');
                WriteList(builder, call.Arguments);
                builder.Append(')');
                break;
            case BoundUserFunctionCall userCall:
                builder.Append(userCall.Function.QualifiedName).Append('(');
                WriteList(builder, userCall.Arguments);
                builder.Append(')');
                break;
            case BoundExternalFunctionCall externalCall:
                builder.Append(externalCall.Function.QualifiedName).Append('(');
                WriteList(builder, externalCall.Arguments);
                builder.Append(')');
                break;
            case BoundAggregate aggregate:
                builder.Append(aggregate.Function.ToString().ToUpperInvariant()).Append('(');
                // DISTINCT goes inside the parentheses, ahead of the single argument, e.g.
                // `COUNT(DISTINCT s0.id)`.
                if (aggregate.IsDistinct)
                {
                    builder.Append("DISTINCT ");
                }
                Write(builder, aggregate.Argument);
                builder.Append(')');
                break;
            case BoundSubquery subquery:
                WriteSubquery(builder, subquery);
                break;
            default:
                // Unknown node types print their runtime type name rather than throwing, so
                // printing never fails on a new node form.
                builder.Append(expression.GetType().Name);
                break;
        }
    }

    // A correlated subquery's body is not expanded here — the bound statement
    // stays reachable on the node for callers that want it; the printer's job
    // is to show an expression tree, and the body is a plan, not an expression.
    private void WriteSubquery(StringBuilder builder, BoundSubquery subquery)
    {
        // Only Exists and In get named forms. In prints its operand first and relies on In
        // subqueries carrying one; every other kind prints as a bare `(…)`.
        switch (subquery.Kind)
        {
            case SubqueryKind.Exists:
                builder.Append(subquery.IsNegated ? "NOT EXISTS (…)" : "EXISTS (…)");
                break;
            case SubqueryKind.In:
                Write(builder, subquery.Operand!);
                builder.Append(subquery.IsNegated ? " NOT IN (…)" : " IN (…)");
                break;
            default:
                builder.Append("(…)");
                break;
        }
    }

    private void WriteList(StringBuilder builder, IReadOnlyList<BoundExpression> expressions)
    {
        // Separators go only between items, so an empty list adds nothing and a zero-argument call
        // prints as `NAME()`.
        for (var index = 0; index < expressions.Count; index++)
        {
            if (index > 0)
            {
                builder.Append(", ");
            }
            Write(builder, expressions[index]);
        }
    }

    // Matches the unlabelled source alias `independent_queries` printed.
    private string Alias(int sourceIndex) =>
        _aliases.TryGetValue(sourceIndex, out var alias) ? alias : $"s{sourceIndex}";

    /// <summary>
    /// Null and Undefined type codes print as keywords, Utf8 values are wrapped in single quotes,
    /// and every other type uses the value's own ToString.
    /// </summary>
    private static string Literal(ElvitiaValue value)
    {
        if (value.TypeCode == ElvitiaTypeCode.Null)
        {
            return "NULL";
        }
        if (value.TypeCode == ElvitiaTypeCode.Undefined)
        {
            return "UNDEFINED";
        }
        return value.TypeCode == ElvitiaTypeCode.Utf8
            ? "'" + value.AsString + "'"
            : value.ToString();
    }

    /// <summary>
    /// Operators without a symbol in this table fall back to their enum member name.
    /// </summary>
    private static string Operator(BinaryOperator op) => op switch
    {
        BinaryOperator.Equal => "=",
        BinaryOperator.NotEqual => "<>",
        BinaryOperator.Less => "<",
        BinaryOperator.LessOrEqual => "<=",
        BinaryOperator.Greater => ">",
        BinaryOperator.GreaterOrEqual => ">=",
        BinaryOperator.And => "AND",
        BinaryOperator.Or => "OR",
        BinaryOperator.Add => "+",
        BinaryOperator.Subtract => "-",
        BinaryOperator.Multiply => "*",
        BinaryOperator.Divide => "/",
        BinaryOperator.Modulo => "%",
        BinaryOperator.BitwiseAnd => "&",
        BinaryOperator.BitwiseOr => "|",
        BinaryOperator.BitwiseXor => "^",
        _ => op.ToString(),
    };

    private static string Unary(UnaryOperator op) => op switch
    {
        UnaryOperator.Negate => "-",
        UnaryOperator.Identity => "+",
        _ => "~",
    };
}
