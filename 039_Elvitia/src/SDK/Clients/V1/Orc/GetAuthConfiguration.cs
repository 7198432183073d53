using Elvitia.SDK.Models;

namespace Elvitia.SDK.Clients.V1.Orc;

/// <summary>Where the Orc's API is, from the static settings.</summary>
public static class GetAuthConfiguration
{
    public static string OrcApiBaseUrl => ElvitiaStaticSettings.OrcUrl;
}
