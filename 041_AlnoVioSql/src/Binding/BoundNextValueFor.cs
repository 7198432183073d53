namespace AlnoVio.Sql.Binding;

/// <summary>NEXT VALUE FOR sequence expression.</summary>
public sealed record BoundNextValueFor(
    Syntax.SourceSpan Span,
    Types.SqlType Type,
    string Key) : BoundExpression(Span, Type);
