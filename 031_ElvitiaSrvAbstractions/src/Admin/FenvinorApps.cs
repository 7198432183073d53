namespace Elvitia.Srv.Abstractions.Admin;

/// <summary>Well-known app ids.</summary>
public static class FenvinorApps
{
    /// <summary>The app id of this service.</summary>
    public const string Srv = "app-000000000000-xxxxx";
}
