using System.Threading;
using System.Threading.Tasks;
using Brabevex.Shared.Dto;

namespace Brabevex.Shared.Security
{
    /// <summary>
    /// Seam for publishing/fetching a SIGNED ToolResponse to the hosted
    /// object store.
    /// </summary>
    public interface IHostedToolDistribution
    {
        /// <summary>
        /// Reports whether hosted distribution is configured; the interface states no result for
        /// PublishAsync or FetchAsync when this is false, so callers should check it first.
        /// </summary>
        bool IsConfigured { get; }

        /// <summary>PUT the serialized SIGNED response under its id.</summary>
        Task<HostedDistributionResult> PublishAsync(
            string artifactId, ToolResponse signed, CancellationToken ct = default);

        /// <summary>GET a previously published SIGNED response by id.</summary>
        Task<HostedDistributionResult> FetchAsync(
            string artifactId, CancellationToken ct = default);
    }
}
