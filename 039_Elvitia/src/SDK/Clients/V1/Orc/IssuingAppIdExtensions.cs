using Elvitia.Protos.V1;

namespace Elvitia.SDK.Clients.V1.Orc;

/// <summary>
/// The app a client key was issued through, as the Orc reports it; an Orc that reports none
/// leaves the field unset.
/// </summary>
public static class IssuingAppIdExtensions
{
    public static bool ReportsIssuingAppId(this GetAuthenticatedUserResponse response) => response.HasIssuingAppId;

    public static string? GetIssuingAppId(this GetAuthenticatedUserResponse response) =>
        response.HasIssuingAppId ? response.IssuingAppId : null;
}
