using AlnoVio.Sql.Syntax;

namespace AlnoVio.Sql.Ast;

/// <summary>A NEXT VALUE FOR sequence expression.</summary>
public sealed record NextValueForExpression(
    SourceSpan Span,
    ObjectName Sequence) : Expression(Span);
