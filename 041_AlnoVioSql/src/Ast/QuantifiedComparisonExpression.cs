using AlnoVio.Sql.Syntax;

namespace AlnoVio.Sql.Ast;

/// <summary>
/// A comparison against a quantified subquery, for example expression = ANY (subquery).
/// </summary>
public sealed record QuantifiedComparisonExpression(
    SourceSpan Span,
    Expression Operand,
    BinaryOperator Operator,
    Quantifier Quantifier,
    QueryExpression Subquery) : Expression(Span);
