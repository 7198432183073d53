namespace Elvitia.Srv.Abstractions.Control;

/// <summary>
/// Headers sent with an update payload.
/// </summary>
public static class UpdateHeaders
{
    /// <summary>The header carrying the payload's SHA-256.</summary>
    public const string Hash = "X-Srv-Update-Hash";
}
