using AlnoVio.Sql.Syntax;

namespace AlnoVio.Sql.Ast;

/// <summary>DROP TABLE/COLLECTION or DROP INDEX.</summary>
public sealed record DropStatement(
    SourceSpan Span,
    ObjectKind Kind,
    ObjectName Name,
    ObjectName? On,
    bool IfExists) : Statement(Span);

/// <summary>An ALTER TABLE sub-action.</summary>
public abstract record AlterTableAction(SourceSpan Span) : SqlNode(Span);

/// <summary>ADD COLUMN definition list.</summary>
public sealed record AddColumnsAction(
    SourceSpan Span,
    IReadOnlyList<ColumnDefinition> Columns) : AlterTableAction(Span);

/// <summary>DROP COLUMN (possibly multiple).</summary>
public sealed record DropColumnsAction(
    SourceSpan Span,
    IReadOnlyList<NamePart> Columns) : AlterTableAction(Span);

/// <summary>DROP CONSTRAINT &lt;name&gt;.</summary>
public sealed record DropConstraintAction(
    SourceSpan Span,
    NamePart Name,
    bool IfExists) : AlterTableAction(Span);

/// <summary>ALTER TABLE/COLLECTION &lt;name&gt; &lt;action&gt;.</summary>
public sealed record AlterTableStatement(
    SourceSpan Span,
    ObjectName Name,
    bool IsCollection,
    AlterTableAction Action) : Statement(Span);

/// <summary>CREATE RESTORE POINT &lt;name&gt;.</summary>
public sealed record CreateRestorePointStatement(
    SourceSpan Span,
    Expression Name) : Statement(Span);

/// <summary>RESTORE TABLE|COLLECTION &lt;source&gt; AS OF ... with an optional target.</summary>
public sealed record RestoreTableStatement(
    SourceSpan Span,
    ObjectName Source,
    Expression AsOf,
    ObjectName? Target) : Statement(Span);
