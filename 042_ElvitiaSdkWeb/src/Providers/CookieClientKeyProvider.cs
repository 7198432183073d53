using Elvitia.SDK.Interfaces.Authentication;
using Elvitia.SDK.Web.Services;
using Microsoft.AspNetCore.Http;

namespace Elvitia.SDK.Web.Providers;

/// <summary>The client key of the browser behind the current request (its <c>clientKey</c> cookie).</summary>
public sealed class CookieClientKeyProvider(IHttpContextAccessor accessor) : IClientKeyProvider
{
    public string? GetClientKey()
    {
        var key = accessor.HttpContext?.Request.Cookies[AuthService.ClientKeyCookie];
        return string.IsNullOrWhiteSpace(key) ? null : key;
    }
}
