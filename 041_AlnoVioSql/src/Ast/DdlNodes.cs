using AlnoVio.Sql.Ast;
using AlnoVio.Sql.Syntax;

namespace AlnoVio.Sql.Ast;

/// <summary>
/// One option inside a <c>WITH (...)</c> clause of CREATE INDEX,
/// CREATE TRIGGER, etc. Keys may be compound: <c>BUILD EXPAND ON</c>
/// parses as key tokens ["BUILD", "EXPAND"] + value <c>Identifier("ON")</c>.
/// </summary>
public sealed record SqlOption(
    SourceSpan Span,
    IReadOnlyList<string> Name,
    Expression? Value,
    IReadOnlyList<SqlOption>? Nested) : SqlNode(Span)
{
    /// <summary>Canonical key: the name tokens joined with single spaces.</summary>
    public string Key => string.Join(' ', Name);
}

public abstract record TableElement(SourceSpan Span) : SqlNode(Span);

/// <summary>
/// IsNullable is nullable so that "not stated" stays distinct from an explicit NULL or NOT NULL.
/// IdentitySeed and IdentityIncrement default to 1 even when IsIdentity is false.
/// </summary>
public sealed record ColumnDefinition(
    SourceSpan Span,
    NamePart Name,
    DataTypeReference Type,
    bool? IsNullable,
    Expression? ComputedAs,
    bool IsPersisted,
    Expression? Default,
    bool IsPrimaryKey,
    bool IsUnique,
    NamePart? Collation,
    Expression? Check = null,
    ForeignKeyReference? References = null,
    bool IsIdentity = false,
    long IdentitySeed = 1,
    long IdentityIncrement = 1) : TableElement(Span);

/// <summary>
/// A column declared as <c>DOCUMENT</c> (no type) — declares a nested-
/// document envelope column on a <c>CREATE TABLE</c>.
/// </summary>
public sealed record DocumentColumnDefinition(
    SourceSpan Span,
    NamePart Name) : TableElement(Span);

/// <summary>
/// Record equality compares Columns by reference, so two references with equal but separate column
/// lists are unequal. OnDelete defaults to NoAction.
/// </summary>
public sealed record ForeignKeyReference(
    SourceSpan Span,
    ObjectName Object,
    IReadOnlyList<NamePart> Columns,
    ReferentialAction OnDelete = ReferentialAction.NoAction) : SqlNode(Span);
