namespace AlnoVio.Sql.Binding;

/// <summary>Invocation of a user-defined external function, with its
/// arguments — no body inlining.</summary>
public sealed record BoundExternalFunctionCall(
    Syntax.SourceSpan Span,
    Types.SqlType Type,
    Catalog.CatalogFunction Function,
    IReadOnlyList<BoundExpression> Arguments) : BoundExpression(Span, Type);
