using System.Threading;
using System.Threading.Tasks;
using Brabevex.Shared.Dto;

namespace Brabevex.Shared.Security;

/// <summary>
/// The hosted backend used where hosted mode is off (the default). Every operation
/// returns the stable "not configured" soft result, clearly distinct from a hosted
/// success, so nothing appears to work against a server that does not exist.
/// </summary>
public sealed class NotConfiguredHostedToolDistribution : IHostedToolDistribution
{
    /// <summary>The process-wide not-configured backend.</summary>
    public static NotConfiguredHostedToolDistribution Instance { get; } = new();

    /// <inheritdoc/>
    public bool IsConfigured => false;

    /// <inheritdoc/>
    public Task<HostedDistributionResult> PublishAsync(
        string artifactId, ToolResponse signed, CancellationToken ct = default)
    {
        // Arguments are checked before the soft result, so a caller bug still throws here just as
        // it would against a configured backend, instead of hiding behind "not configured".
        ArgumentException.ThrowIfNullOrEmpty(artifactId);
        ArgumentNullException.ThrowIfNull(signed);
        return Task.FromResult(HostedDistributionResult.NotConfigured("publish"));
    }

    /// <inheritdoc/>
    public Task<HostedDistributionResult> FetchAsync(string artifactId, CancellationToken ct = default)
    {
        // Same argument rule as publish: an empty id throws even though no fetch can happen.
        ArgumentException.ThrowIfNullOrEmpty(artifactId);
        return Task.FromResult(HostedDistributionResult.NotConfigured("fetch"));
    }
}
