using AlnoVio.Sql.Syntax;

namespace AlnoVio.Sql.Ast;

/// <summary>
/// Root type for every SQL syntax tree node.
/// Carries the <see cref="SourceSpan"/> the parser captured for diagnostics.
/// </summary>
public abstract record SqlNode(SourceSpan Span);
