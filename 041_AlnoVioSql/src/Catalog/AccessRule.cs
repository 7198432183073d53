using System;
using AlnoVio.Primitives;
using AlnoVio.Sql.Syntax;

namespace AlnoVio.Sql.Catalog;

/// <summary>One rule as it is stored and as it is shown.</summary>
/// <remarks>
/// The privilege is held as <see cref="PrivilegeFlags" /> rather than as the keyword, so that asking whether a rule holds any one of several privileges is a mask test.
/// </remarks>
public readonly record struct AccessRule(
    string Principal,
    SecurityScope Scope,
    string Target,
    PrivilegeFlags Privileges,
    bool IsDeny);

/// <summary>
/// What a statement needs <em>on</em> one object: the object, the privileges it must carry, and where to blame a shortfall.
/// </summary>
/// <remarks>
/// <see cref="ThroughView" /> marks a requirement that is reached through a view.
/// </remarks>
public readonly record struct RequiredPrivilege(CatalogObject Object, PrivilegeFlags Privileges, SourceSpan Span = default, bool ThroughView = false);
