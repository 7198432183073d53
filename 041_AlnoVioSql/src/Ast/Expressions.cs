using AlnoVio.Sql.Syntax;
using AlnoVio.Values;

namespace AlnoVio.Sql.Ast;

/// <summary>An expression node.</summary>
public abstract record Expression(SourceSpan Span) : SqlNode(Span);

/// <summary>A literal constant.</summary>
public sealed record LiteralExpression(SourceSpan Span, ElvitiaValue Value) : Expression(Span);

/// <summary>A query parameter.</summary>
public sealed record ParameterExpression(SourceSpan Span, string Name) : Expression(Span);

/// <summary>A possibly qualified column reference.</summary>
public sealed record ColumnReference(SourceSpan Span, ObjectName Name) : Expression(Span);

/// <summary>* or qualifier.*.</summary>
public sealed record StarExpression(SourceSpan Span, ObjectName? Qualifier) : Expression(Span);

/// <summary>A unary operator.</summary>
public sealed record UnaryExpression(
    SourceSpan Span, UnaryOperator Operator, Expression Operand) : Expression(Span);
