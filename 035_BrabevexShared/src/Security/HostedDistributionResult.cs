using System;
using Brabevex.Shared.Dto;

namespace Brabevex.Shared.Security;

/// <summary>
/// Outcome of a hosted tool-distribution operation, kept distinct so an unconfigured
/// hosted backend can never be confused with a network success.
/// </summary>
/// <param name="Ok">True only when the hosted call succeeded end to end.</param>
/// <param name="Response">The verified signed artifact on success; null on a soft outcome.</param>
/// <param name="Status">
/// Machine outcome: "ok", "not_configured", "unsupported", "not_found", "denied",
/// "unavailable", "bad_signature", or "bad_artifact".
/// </param>
/// <param name="Reason">An operator-facing detail behind a soft outcome; null on success.</param>
public sealed record HostedDistributionResult(
    bool Ok,
    ToolResponse? Response,
    string Status,
    string? Reason)
{
    /// <summary>The stable "hosted mode is not on for this deployment" result.</summary>
    public static HostedDistributionResult NotConfigured(string operation) =>
        new(Ok: false, Response: null, Status: "not_configured",
            Reason: "hosted tool distribution is not configured; cannot " + operation);

    /// <summary>The hosted distribution service does not expose this operation over HTTP.</summary>
    public static HostedDistributionResult Unsupported(string detail) =>
        new(Ok: false, Response: null, Status: "unsupported", Reason: detail);

    /// <summary>A verified hosted success transporting a signed tool artifact.</summary>
    public static HostedDistributionResult Success(ToolResponse response) =>
        new(Ok: true, Response: response ?? throw new ArgumentNullException(nameof(response)),
            Status: "ok", Reason: null);
}
