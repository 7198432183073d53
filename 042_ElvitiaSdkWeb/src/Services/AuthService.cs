using Microsoft.AspNetCore.Http;

namespace Elvitia.SDK.Web.Services;

/// <summary>
/// Keeps a browser's sign-in in cookies: the Orc client key, its expiry and the user's names.
/// </summary>
public class AuthService
{
    public const string ClientKeyCookie = "clientKey";
    public const string KeyExpirationCookie = "keyExpiration";
    public const string UserIdCookie = "userId";
    public const string UserNameCookie = "userName";
    public const string UserRoleCookie = "userRole";
    public const string AccountIdCookie = "accountId";
    public const string AccountNameCookie = "accountName";

    private static readonly string[] AllCookies =
        [ClientKeyCookie, KeyExpirationCookie, UserIdCookie, UserNameCookie, UserRoleCookie, AccountIdCookie, AccountNameCookie];

    private readonly IHttpContextAccessor _accessor;

    public AuthService(IHttpContextAccessor accessor)
    {
        _accessor = accessor;
    }

    /// <summary>
    /// Null until SetClientKeyAsync runs on this instance, so cookies set before that end with the
    /// browser session.
    /// </summary>
    private DateTimeOffset? _expires;

    /// <summary>Stores the key; the other cookies set afterwards expire with it.</summary>
    public Task SetClientKeyAsync(string clientKey, DateTime keyExpiration)
    {
        // A time of unspecified kind is taken as UTC, not local.
        _expires = new DateTimeOffset(DateTime.SpecifyKind(keyExpiration, keyExpiration.Kind == DateTimeKind.Unspecified ? DateTimeKind.Utc : keyExpiration.Kind));
        // _expires is set first so that this cookie and every later one carry the key's expiry.
        Set(ClientKeyCookie, clientKey);
        // Stored as UTC in round-trip format.
        Set(KeyExpirationCookie, _expires.Value.UtcDateTime.ToString("O"));
        return Task.CompletedTask;
    }

    public Task SetUserIdAsync(string userId) => Set(UserIdCookie, userId);
    public Task SetUserNameAsync(string userName) => Set(UserNameCookie, userName);
    public Task SetUserRoleAsync(string userRole) => Set(UserRoleCookie, userRole);
    public Task SetAccountIdAsync(string accountId) => Set(AccountIdCookie, accountId);
    public Task SetAccountNameAsync(string accountName) => Set(AccountNameCookie, accountName);

    /// <summary>Removes every sign-in cookie.</summary>
    public Task LogoutAsync()
    {
        var response = _accessor.HttpContext?.Response;
        if (response is not null)
        {
            foreach (var name in AllCookies)
                response.Cookies.Delete(name);
        }
        return Task.CompletedTask;
    }

    private Task Set(string name, string? value)
    {
        // Outside a request, LogoutAsync does nothing, but setting a cookie throws.
        var response = _accessor.HttpContext?.Response
            ?? throw new InvalidOperationException("Sign-in cookies can only be set while answering a request.");
        // A null value is written as an empty cookie.
        response.Cookies.Append(name, value ?? string.Empty, new CookieOptions
        {
            HttpOnly = true,
            SameSite = SameSiteMode.Lax,
            Expires = _expires,
        });
        return Task.CompletedTask;
    }
}
