using AlnoVio.Sql.Syntax;
using AlnoVio.Sql.Types;

namespace AlnoVio.Sql.Binding;

/// <summary>
/// Post-analyzer expression. Every node carries a non-null resolved <see cref="Type"/>.
/// </summary>
public abstract record BoundExpression(SourceSpan Span, SqlType Type);
