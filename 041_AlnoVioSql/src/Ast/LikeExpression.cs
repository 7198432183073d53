using AlnoVio.Sql.Syntax;

namespace AlnoVio.Sql.Ast;

/// <summary>A LIKE pattern-match expression.</summary>
public sealed record LikeExpression(
    SourceSpan Span,
    Expression Operand,
    Expression Pattern,
    Expression? Escape,
    bool IsNegated) : Expression(Span);
