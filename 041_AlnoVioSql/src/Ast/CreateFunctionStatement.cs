namespace AlnoVio.Sql.Ast;

/// <summary>CREATE FUNCTION schema.name(@a T, ...) RETURNS T AS BEGIN ... END — a scalar or table-valued T-SQL function.</summary>
public sealed record CreateFunctionStatement(
    Syntax.SourceSpan Span,
    ObjectName Name,
    IReadOnlyList<RoutineParameter> Parameters,
    DataTypeReference ReturnType,
    IReadOnlyList<Statement> Body,
    QueryExpression? TableBody = null,
    string? ReturnTableVariable = null,
    IReadOnlyList<TableVariableColumn>? ReturnTableColumns = null) : Statement(Span)
{
    /// <summary>True for an inline or multi-statement table-valued function.</summary>
    public bool IsTableValued => TableBody != null || ReturnTableColumns != null;

    /// <summary>True for an inline TABLE function: RETURNS TABLE AS RETURN (query).</summary>
    public bool IsInlineTableValued => TableBody != null;

    /// <summary>True for RETURNS @t TABLE (...) AS BEGIN ... END.</summary>
    public bool IsMultiStatementTableValued => ReturnTableColumns != null;
}
