using AlnoVio.Sql.Syntax;

namespace AlnoVio.Sql.Ast;

/// <summary>An IS NULL or IS NOT NULL test.</summary>
public sealed record IsNullExpression(
    SourceSpan Span,
    Expression Operand,
    bool IsNegated) : Expression(Span);
