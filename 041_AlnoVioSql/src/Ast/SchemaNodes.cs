using System.Collections.Generic;
using AlnoVio.Sql.Syntax;

namespace AlnoVio.Sql.Ast;

/// <summary>CREATE SCHEMA name.</summary>
public sealed record CreateSchemaStatement(SourceSpan Span, NamePart Name, bool IfNotExists) : Statement(Span);

/// <summary>
/// GRANT/REVOKE. Privileges and TargetKind may be null.
/// </summary>
public sealed record PermissionStatement(
    SourceSpan Span,
    PermissionAction Action,
    IReadOnlyList<Privilege>? Privileges,
    ObjectKind? TargetKind,
    ObjectName Target,
    IReadOnlyList<NamePart> Principals) : Statement(Span);
