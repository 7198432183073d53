namespace AlnoVio.Sql.Ast;

using AlnoVio.Sql.Syntax;

/// <summary>
/// Represents a binary expression such as <c>a + b</c> or <c>x AND y</c>.
/// </summary>
/// <param name="Operator">The operator that combines the two operands.</param>
/// <param name="Left">The left-hand operand.</param>
/// <param name="Right">The right-hand operand.</param>
public sealed record BinaryExpression(SourceSpan Span, BinaryOperator Operator, Expression Left, Expression Right)
    : Expression(Span);
