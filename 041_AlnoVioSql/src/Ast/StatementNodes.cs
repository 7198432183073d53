using AlnoVio.Sql.Syntax;

namespace AlnoVio.Sql.Ast;

/// <summary>A CREATE INDEX key column.</summary>
public sealed record IndexColumn(SourceSpan Span, NamePart Name, SortDirection Direction) : SqlNode(Span);

/// <summary>A table-level constraint element.</summary>
public sealed record TableConstraint(SourceSpan Span, NamePart? Name, ConstraintKind Kind,
    IReadOnlyList<IndexColumn> Columns, Expression? Condition = null, ForeignKeyReference? References = null) : TableElement(Span);

/// <summary>CREATE [COLLECTION] TABLE.</summary>
public sealed record CreateTableStatement(SourceSpan Span, ObjectName Name, bool IsCollection,
    IReadOnlyList<TableElement> Elements, IReadOnlyList<SqlOption> Options) : Statement(Span);

/// <summary>CREATE VIEW.</summary>
public sealed record CreateViewStatement(SourceSpan Span, ObjectName Name,
    IReadOnlyList<NamePart>? Columns, QueryExpression Query) : Statement(Span);

/// <summary>A CREATE PROCEDURE parameter.</summary>
public sealed record RoutineParameter(SourceSpan Span, string Name, DataTypeReference Type, Expression? Default) : SqlNode(Span);

/// <summary>A column of a declared table variable.</summary>
public sealed record TableVariableColumn(SourceSpan Span, NamePart Name, DataTypeReference Type) : SqlNode(Span);
