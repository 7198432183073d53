namespace AlnoVio.Sql.Binding;

/// <summary>IDENTITY(seed, increment) call.</summary>
public sealed record BoundIdentity(
    Syntax.SourceSpan Span,
    Types.SqlType Type,
    string Key,
    long Seed,
    long Increment) : BoundExpression(Span, Type);
