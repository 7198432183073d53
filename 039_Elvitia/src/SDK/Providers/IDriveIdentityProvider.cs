using Elvitia.SDK.Interfaces.Authentication;

namespace Elvitia.SDK.Providers;

/// <summary>
/// Provides the authenticated user's identity for Drive operations.
/// </summary>
public interface IDriveIdentityProvider : IClientKeyProvider
{
    /// <summary>
    /// Identity of the current user, used to scope Drive file storage for that account.
    /// </summary>
    int GetUserRole();
    string GetAccountId();
    string GetUserId();
    string GetUserName();
}
