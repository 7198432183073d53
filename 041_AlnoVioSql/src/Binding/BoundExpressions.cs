using AlnoVio.Sql.Ast;
using AlnoVio.Sql.Catalog;
using AlnoVio.Sql.Syntax;
using AlnoVio.Sql.Types;
using AlnoVio.Values;

namespace AlnoVio.Sql.Binding;

/// <summary>Literal — already a normalized <see cref="ElvitiaValue"/>.</summary>
public sealed record BoundLiteral(SourceSpan Span, SqlType Type, ElvitiaValue Value)
    : BoundExpression(Span, Type);

/// <summary>Named parameter.</summary>
public sealed record BoundParameter(SourceSpan Span, SqlType Type, string Name)
    : BoundExpression(Span, Type);

/// <summary>Column reference resolved against a bound input.</summary>
public sealed record BoundColumn(
    SourceSpan Span,
    SqlType Type,
    int SourceIndex,
    CatalogColumn Column)
    : BoundExpression(Span, Type);

/// <summary>
/// Bound JSON path access. <see cref="PinnedPath"/> is set when the path is known up front.
/// </summary>
public sealed record BoundJsonAccess(
    SourceSpan Span,
    SqlType Type,
    BoundExpression Source,
    BoundExpression Path,
    JsonAccessMode Mode,
    AlnoVio.Primitives.PathId? PinnedPath)
    : BoundExpression(Span, Type);

/// <summary>Bound JSON-aware predicate operator.</summary>
public sealed record BoundJsonPredicate(
    SourceSpan Span,
    SqlType Type,
    JsonPredicate Predicate,
    BoundExpression Left,
    BoundExpression? Right)
    : BoundExpression(Span, Type);

/// <summary>Bound binary expression.</summary>
public sealed record BoundBinary(
    SourceSpan Span,
    SqlType Type,
    BinaryOperator Operator,
    BoundExpression Left,
    BoundExpression Right)
    : BoundExpression(Span, Type);
