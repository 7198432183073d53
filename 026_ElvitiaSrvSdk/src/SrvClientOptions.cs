using System;

namespace Elvitia.Srv.Sdk;

/// <summary>
/// Connection and authentication options for the Surrogate API client.
/// </summary>
public sealed record SrvClientOptions
{
    /// <summary>Gets the Surrogate instance's base address.</summary>
    public required Uri BaseAddress { get; init; }

    /// <summary>Gets the bearer token, or <see langword="null"/> for an unauthenticated request.</summary>
    public string? Token { get; init; }

    /// <summary>Gets the per-request timeout; defaults to 30 seconds.</summary>
    public TimeSpan Timeout { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>Gets the timeout for uploads; defaults to 10 minutes.</summary>
    public TimeSpan UploadTimeout { get; init; } = TimeSpan.FromMinutes(10);
}
