namespace AlnoVio.Sql.Ast;

using AlnoVio.Sql.Syntax;

/// <summary>
/// Represents a JSON path/coercion operation such as <c>doc -&gt; 'items' -&gt; 0</c> or <c>doc #&gt;&gt; '{items,0}'</c>.
/// </summary>
/// <param name="Source">The JSON document expression.</param>
/// <param name="Path">The path expression.</param>
/// <param name="Mode">The access or coercion mode.</param>
public sealed record JsonAccessExpression(SourceSpan Span, Expression Source, Expression Path, JsonAccessMode Mode)
    : Expression(Span);
