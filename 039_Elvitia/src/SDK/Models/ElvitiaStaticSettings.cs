using Elvitia.SDK.Interfaces.Authentication;
using Elvitia.SDK.Providers;
using Microsoft.Extensions.Configuration;

namespace Elvitia.SDK.Models;

/// <summary>
/// Process-wide SDK settings: where the Orc is, the app's secret key and the current client key.
/// </summary>
public static class ElvitiaStaticSettings
{
    /// <summary>The host's root service provider, for SDK pieces that resolve services late.</summary>
    public static IServiceProvider? Services { get; set; }

    public static string? AppId { get; set; }
    public static string? SecretKey { get; set; }
    public static string? ClientKey { get; set; }

    public static string OrcIpAddressOrDomain { get; set; } = "localhost";
    public static int OrcPort { get; set; } = 443;
    public static bool OrcUseSSL { get; set; } = true;

    /// <summary>The Orc's gRPC address built from the three settings above.</summary>
    public static string OrcUrl => $"{(OrcUseSSL ? "https" : "http")}://{OrcIpAddressOrDomain}:{OrcPort}";

    /// <summary>Hands out <see cref="ClientKey"/> as it is at the time of each call.</summary>
    public static IClientKeyProvider DefaultClientKeyProvider { get; } = new DefaultClientKeyProvider();

    /// <summary>
    /// Reads the <c>Elvitia</c> section (AppId, SecretKey, ClientKey, OrcIpAddressOrDomain, OrcPort,
    /// OrcUseSSL). Missing, blank or unparseable entries leave the current value.
    /// </summary>
    public static void LoadFromConfiguration(IConfiguration configuration)
    {
        var section = configuration.GetSection("Elvitia");
        if (!string.IsNullOrWhiteSpace(section["AppId"])) AppId = section["AppId"]!.Trim();
        if (!string.IsNullOrWhiteSpace(section["SecretKey"])) SecretKey = section["SecretKey"]!.Trim();
        if (!string.IsNullOrWhiteSpace(section["ClientKey"])) ClientKey = section["ClientKey"]!.Trim();
        if (!string.IsNullOrWhiteSpace(section["OrcIpAddressOrDomain"])) OrcIpAddressOrDomain = section["OrcIpAddressOrDomain"]!.Trim();
        if (int.TryParse(section["OrcPort"], out var port) && port > 0) OrcPort = port;
        if (bool.TryParse(section["OrcUseSSL"], out var ssl)) OrcUseSSL = ssl;
    }
}
