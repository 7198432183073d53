using Elvitia.Srv.Abstractions.Admin;

namespace Elvitia.Srv.Abstractions.Api;

/// <summary>
/// A request to mint a management token. The raw token is returned once in the response and never
/// stored, so the caller must keep it — losing it means revoking and minting a new one.
/// </summary>
public sealed record CreateTokenRequest
{
    /// <summary>Gets the name that distinguishes this token in the dashboard.</summary>
    public required string Name { get; init; }

    /// <summary>Gets the role — permission and scope preset — the token carries.</summary>
    public required string RoleId { get; init; }

    /// <summary>Gets the site the token is tied to, or <c>null</c> to follow the role's scope.</summary>
    public string SiteId { get; init; }

    /// <summary>Gets how access is granted.</summary>
    public TokenKind Kind { get; init; }

    /// <summary>Gets when the token stops authenticating, or <c>null</c> for no expiry.</summary>
    public System.DateTimeOffset? ExpiresUtc { get; init; }
}
