namespace AlnoVio.Sql.Ast;

using AlnoVio.Sql.Syntax;

/// <summary>
/// Represents a binary JSON predicate such as <c>doc ? 'category'</c>, <c>doc ?| array['a','b']</c>,
/// or <c>doc @&gt; json '{"status":"open"}'</c>.
/// </summary>
/// <param name="Predicate">The predicate operator.</param>
/// <param name="Left">The JSON or set-oriented left operand.</param>
/// <param name="Right">The JSON or set-oriented right operand.</param>
public sealed record JsonPredicateExpression(SourceSpan Span, JsonPredicate Predicate, Expression Left, Expression Right)
    : Expression(Span);
