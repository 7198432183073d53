using Elvitia.SDK.Extensions;
using Elvitia.SDK.Interfaces.Authentication;
using Elvitia.SDK.Web.Providers;
using Elvitia.SDK.Web.Services;
using Microsoft.Extensions.DependencyInjection;

namespace Elvitia.SDK.Web.Extensions;

public static class ElvitiaWebServiceCollectionExtensions
{
    /// <summary>Client keys come from the request's sign-in cookie; this replaces an earlier provider.</summary>
    public static IServiceCollection AddElvitiaCookieKeyProvider(this IServiceCollection services)
    {
        services.AddHttpContextAccessor();
        services.AddSingleton<IClientKeyProvider, CookieClientKeyProvider>();
        return services;
    }

    /// <summary>The sign-in cookie service, the Orc client factories and authentication.</summary>
    public static IServiceCollection AddElvitiaForWeb(this IServiceCollection services)
    {
        services.AddHttpContextAccessor();
        services.AddScoped<AuthService>();
        services.AddElvitiaClients();
        services.AddAuthentication();
        return services;
    }
}
