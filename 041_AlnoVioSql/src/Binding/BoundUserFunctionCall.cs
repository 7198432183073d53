namespace AlnoVio.Sql.Binding;

/// <summary>Invocation of a user-defined function, with the function's body
/// — already bound — inlined.</summary>
public sealed record BoundUserFunctionCall(
    Syntax.SourceSpan Span,
    Types.SqlType Type,
    Catalog.CatalogFunction Function,
    IReadOnlyList<BoundExpression> Arguments,
    IReadOnlyList<BoundRoutineOp> Body) : BoundExpression(Span, Type);
