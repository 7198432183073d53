namespace Elvitia.Srv.Abstractions.Admin;

/// <summary>
/// A CLI/bot bearer token. Only the <see cref="Hash"/> is persisted; the plaintext secret is
/// returned once at creation and never stored (a creation flow returns it to the caller exactly
/// once — the store deliberately carries no plaintext).
/// </summary>
public sealed record ApiToken
{
    public required string Id { get; init; }
    public required string Name { get; init; }

    /// <summary>Short displayable fragment (e.g. "ws_ab12") so tokens can be identified in lists.</summary>
    public required string Prefix { get; init; }

    /// <summary>One-way hash of the secret; the secret itself is never stored.</summary>
    public required string Hash { get; init; }

    public required string OwnerUserId { get; init; }

    /// <summary>Role this token acts as; a CLI token typically maps to the Operator role.</summary>
    public required string RoleId { get; init; }

    /// <summary>Null for a cluster-wide token.</summary>
    public string? SiteId { get; init; }

    /// <summary>
    /// Defaults to Automation when the creator does not set a kind.
    /// </summary>
    public TokenKind Kind { get; init; } = TokenKind.Automation;

    public DateTimeOffset CreatedUtc { get; init; }

    /// <summary>Null means the token never expires (still revocable).</summary>
    public DateTimeOffset? ExpiresUtc { get; init; }

    public DateTimeOffset? LastUsedUtc { get; init; }

    /// <summary>
    /// Revocation takes effect regardless of ExpiresUtc, including for tokens that never expire.
    /// </summary>
    public bool Revoked { get; init; }

    /// <summary>True if the token has not been revoked and has not expired relative to <paramref name="now"/>.</summary>
    public bool IsUsable(DateTimeOffset now) =>
        !Revoked && (ExpiresUtc is null || ExpiresUtc > now);
}
