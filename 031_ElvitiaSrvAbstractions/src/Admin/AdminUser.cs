namespace Elvitia.Srv.Abstractions.Admin;

/// <summary>
/// One admin-console user. Local by default; <see cref="FenvinorUserId"/> is the opaque external
/// identity link populated when / if this user is paired with a Fenvinor account.
/// </summary>
public sealed record AdminUser
{
    public required string Id { get; init; }

    /// <summary>FenviNor user identity (opaque nanoid). These adapters treat it as external data.</summary>
    public required string FenvinorUserId { get; init; }

    /// <summary>Owning FenviNor account identity, when known from the external identity system.</summary>
    public string? FenvinorAccountId { get; init; }

    public required string Email { get; init; }

    public string DisplayName { get; init; } = string.Empty;

    /// <summary>
    /// Defaults to true, so a record built without setting it counts as active.
    /// </summary>
    public bool IsActive { get; init; } = true;

    /// <summary>
    /// Not required; if never set it stays at default(DateTimeOffset), not the real creation time.
    /// </summary>
    public DateTimeOffset CreatedUtc { get; init; }

    public DateTimeOffset? LastSeenUtc { get; init; }
}
