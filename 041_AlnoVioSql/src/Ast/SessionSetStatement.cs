using AlnoVio.Sql.Syntax;

namespace AlnoVio.Sql.Ast;

/// <summary>
/// SESSION SET &lt;name&gt; ON|OFF — switches a named session setting on or off.
/// </summary>
public sealed record SessionSetStatement(
    SourceSpan Span,
    string Name,
    bool IsOn
) : Statement(Span);
