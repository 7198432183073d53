using Elvitia.SDK.Extensions;
using Elvitia.SDK.Models;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Zaltaria.Sso;

public static class SsoServiceCollectionExtensions
{
    /// <summary>
    /// Registers Elvitia Orc clients + ZALTARIA desktop SSO services. ORC host and ports come
    /// from configuration (not SDK parameters).
    /// </summary>
    public static IServiceCollection AddZaltariaElvitiaSso(
        this IServiceCollection services,
        IConfiguration config)
    {
        // Config is loaded into the static settings before AddElvitia so the SDK sees them.
        ElvitiaStaticSettings.LoadFromConfiguration(config);
        services.AddElvitia(config["Elvitia:SecretKey"]);
        // Runs after the SDK setup so these keys override its Orc host, port and SSL values; blank
        // or unparseable entries leave them as they were.
        ApplyOrcFromConfig(config);
        // Singletons: one session shared by the sign-in service and the client factory, which must
        // see the same store.
        services.AddSingleton<ElvitiaSessionStore>();
        services.AddSingleton<ElvitiaSsoService>();
        services.AddSingleton<ZaltariaDesktopClientFactory>();
        return services;
    }

    private static void ApplyOrcFromConfig(IConfiguration config)
    {
        if (!string.IsNullOrWhiteSpace(config["Elvitia:OrcIpAddressOrDomain"]))
            ElvitiaStaticSettings.OrcIpAddressOrDomain = config["Elvitia:OrcIpAddressOrDomain"]!;
        if (int.TryParse(config["Elvitia:OrcPort"], out var port))
            ElvitiaStaticSettings.OrcPort = port;
        if (bool.TryParse(config["Elvitia:OrcUseSSL"], out var ssl))
            ElvitiaStaticSettings.OrcUseSSL = ssl;
    }
}
