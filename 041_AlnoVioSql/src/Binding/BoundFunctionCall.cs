namespace AlnoVio.Sql.Binding;

/// <summary>Invocation of a built-in function.</summary>
public sealed record BoundFunctionCall(
    Syntax.SourceSpan Span,
    Types.SqlType Type,
    BuiltInFunction Function,
    IReadOnlyList<BoundExpression> Arguments,
    bool IsDistinct) : BoundExpression(Span, Type);
