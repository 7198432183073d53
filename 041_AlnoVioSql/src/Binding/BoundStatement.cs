using AlnoVio.Security;
using AlnoVio.Sql.Catalog;
using AlnoVio.Sql.Syntax;

namespace AlnoVio.Sql.Binding;

/// <summary>
/// Binder output: a typed command + required privileges + permissions version + diagnostics.
/// </summary>
public sealed record BoundStatement(
    BoundCommand Command,
    IReadOnlyList<RequiredPrivilege> RequiredPrivileges,
    long PermissionsVersion,
    IReadOnlyList<SqlDiagnostic> Diagnostics,
    IReadOnlyList<BoundSortKey>? OrderBy = null)
{
    /// <summary>
    /// Any diagnostic, whatever its kind, makes the statement invalid; only an empty list counts as
    /// valid.
    /// </summary>
    public bool IsValid => Diagnostics.Count == 0;
    /// <summary>
    /// Null whenever Command is not a BoundSelect, which covers insert, update and delete.
    /// </summary>
    public BoundSelect? Select => Command as BoundSelect;

    /// <summary>
    /// Physical plan attached to this statement, if any.
    /// Typed as <c>object?</c> to avoid a static dependency from the binding layer on the
    /// planning layer; consumers narrow it.
    /// </summary>
    public object? PhysicalPlan { get; set; }

    /// <summary>
    /// Optional caller-supplied access token.
    /// </summary>
    public AccessToken? AccessToken { get; set; }
}
