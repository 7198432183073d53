namespace Elvitia.Srv.Abstractions.Config;

/// <summary>
/// A temporary ACME HTTP-01 answer, published while a certificate is being issued or renewed; the
/// node serves the key authorization at the ACME challenge path until it expires.
/// </summary>
public sealed record AcmeHttpChallenge
{
    /// <summary>Gets the ACME token from the challenge path.</summary>
    public required string Token { get; init; }

    /// <summary>Gets the response body that proves control of the account key.</summary>
    public required string KeyAuthorization { get; init; }

    /// <summary>Gets when the answer is withdrawn.</summary>
    public required System.DateTimeOffset ExpiresUtc { get; init; }
}
