using Elvitia.Srv.Abstractions.Admin;

namespace Elvitia.Srv.Data;

/// <summary>Users, roles, role assignments and API tokens.</summary>
public interface IAccessStore
{
    Task<IReadOnlyList<AdminUser>> ListUsersAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes the store's own user id; FindUserByFenvinorIdAsync looks users up by the Fenvinor user
    /// id instead.
    /// </summary>
    Task<AdminUser?> GetUserAsync(string id, CancellationToken cancellationToken = default);
    Task<AdminUser?> FindUserByFenvinorIdAsync(string fenvinorUserId, CancellationToken cancellationToken = default);
    Task<AdminUser> UpsertUserAsync(AdminUser user, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<Role>> ListRolesAsync(CancellationToken cancellationToken = default);
    Task<Role?> GetRoleAsync(string id, CancellationToken cancellationToken = default);

    Task<RoleAssignment> GrantAsync(RoleAssignment assignment, CancellationToken cancellationToken = default);
    Task<bool> RevokeAsync(string assignmentId, CancellationToken cancellationToken = default);
    Task<Principal?> ResolvePrincipalAsync(string principalId, PrincipalKind kind, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<ApiToken>> ListTokensAsync(string? ownerUserId = null, CancellationToken cancellationToken = default);
    Task<ApiToken> CreateTokenAsync(ApiToken token, CancellationToken cancellationToken = default);
    /// <summary>
    /// Looked up by hash, not by the presented token value.
    /// </summary>
    Task<ApiToken?> FindTokenByHashAsync(string hash, CancellationToken cancellationToken = default);
    Task<bool> RevokeTokenAsync(string tokenId, CancellationToken cancellationToken = default);
    /// <summary>
    /// The time of use is passed in by the caller rather than read by the store.
    /// </summary>
    Task TouchTokenAsync(string tokenId, DateTimeOffset usedUtc, CancellationToken cancellationToken = default);

    /// <summary>True while no user has claimed the install.</summary>
    Task<bool> IsUnclaimedAsync(CancellationToken cancellationToken = default);
}
