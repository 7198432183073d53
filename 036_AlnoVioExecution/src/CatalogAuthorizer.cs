using AlnoVio.Sql.Catalog;
using AlnoVio.Sql.Syntax;

namespace AlnoVio.Execution;

/// <summary>
/// The database's <see cref="IAuthorizer"/>: the GRANT/REVOKE/DENY rules the catalog holds, checked
/// by a <see cref="RuleAuthorizer"/> rebuilt whenever the catalog's permissions version moves. The
/// owner principal is unrestricted.
/// </summary>
public sealed class CatalogAuthorizer : IAuthorizer
{
    private readonly SqlCatalog _catalog;
    private readonly string _owner;
    private RuleAuthorizer? _rules;

    public CatalogAuthorizer(SqlCatalog catalog, string owner)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        ArgumentException.ThrowIfNullOrWhiteSpace(owner);
        _catalog = catalog;
        _owner = owner;
    }

    /// <inheritdoc />
    public long PermissionsVersion => _catalog.PermissionsVersion;

    /// <inheritdoc />
    public IReadOnlyList<AccessDenial> Check(string principal, IReadOnlyList<RequiredPrivilege> required)
    {
        ArgumentNullException.ThrowIfNull(principal);
        ArgumentNullException.ThrowIfNull(required);
        return IsOwner(principal) ? Array.Empty<AccessDenial>() : Current().Check(principal, required);
    }

    /// <summary>Whether <paramref name="principal"/> may change permissions: the owner, or a principal
    /// holding GRANT on the whole database that no database-wide DENY withdraws.</summary>
    public bool MayGrant(string principal)
    {
        ArgumentNullException.ThrowIfNull(principal);
        if (IsOwner(principal)) return true;
        var allowed = PrivilegeFlags.None;
        var denied = PrivilegeFlags.None;
        foreach (var rule in _catalog.Permissions)
        {
            if (rule.Scope is not (SecurityScope.Server or SecurityScope.Database)
                || !SqlKeywords.AsciiIgnoreCaseComparer.Instance.Equals(rule.Principal, principal))
                continue;
            if (rule.IsDeny) denied |= rule.Privileges;
            else allowed |= rule.Privileges;
        }
        return ((allowed & ~denied) & PrivilegeFlags.Grant) != 0;
    }

    private bool IsOwner(string principal) =>
        SqlKeywords.AsciiIgnoreCaseComparer.Instance.Equals(principal, _owner);

    private RuleAuthorizer Current()
    {
        var rules = _rules;
        long version = _catalog.PermissionsVersion;
        if (rules is not null && rules.PermissionsVersion == version) return rules;
        rules = new RuleAuthorizer(version);
        foreach (var rule in _catalog.Permissions) rules.Add(rule);
        _rules = rules;
        return rules;
    }
}
