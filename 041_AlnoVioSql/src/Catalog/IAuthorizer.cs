namespace AlnoVio.Sql.Catalog;

/// <summary>
/// The authorization capability the binder consults at bind time.
/// </summary>
public interface IAuthorizer
{
    /// <summary>
    /// Gets the authorizer's current permissions version.
    /// </summary>
    long PermissionsVersion { get; }

    /// <summary>
    /// Checks the required privileges for a principal. Returns the required
    /// privileges the principal does not hold; an empty list means the statement is allowed.
    /// </summary>
    IReadOnlyList<AccessDenial> Check(string principal, IReadOnlyList<RequiredPrivilege> required);
}
