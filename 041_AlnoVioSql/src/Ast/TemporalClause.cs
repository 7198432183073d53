using AlnoVio.Sql.Syntax;

namespace AlnoVio.Sql.Ast;

/// <summary>
/// SQL:2011 temporal table query clause attached to a <see cref="TableReference"/>.
/// </summary>
public sealed record TemporalClause(
    SourceSpan Span,
    TemporalKind Kind,
    Expression Start,
    Expression? End) : SqlNode(Span);
