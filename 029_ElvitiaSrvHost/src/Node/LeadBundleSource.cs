using Microsoft.Extensions.Logging;

namespace Elvitia.Srv.Host.Node;

/// <summary>
/// Fetches bundles from the lead, which is where they are stored and where deploys upload to.
/// </summary>
/// <remarks>
/// A middle node registers with the lead rather than with the control plane, so it asks the lead
/// for the packages.
/// </remarks>
public sealed class LeadBundleSource : IBundleSource
{
    private readonly IHttpClientFactory _factory;
    private readonly ILogger<LeadBundleSource> _logger;

    public LeadBundleSource(IHttpClientFactory factory, ILogger<LeadBundleSource> logger)
    {
        _factory = factory;
        _logger = logger;
    }

    public async Task<Stream?> OpenAsync(string bundleId, CancellationToken cancellationToken)
    {
        // The request path below is relative to this client's base address.
        var client = _factory.CreateClient("lead");
        try
        {
            // Completing on headers lets the bundle stream straight to the caller, who extracts
            // and disposes it.
            var response = await client
                .GetAsync($"control/bundles/{bundleId}", HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                .ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("Lead answered {Status} for bundle {BundleId}.", (int)response.StatusCode, bundleId);
                // No stream leaves on failure, so the response is released here.
                response.Dispose();
                return null;
            }

            return await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Timeouts, cancellation and network errors surface as null, the same as a non-success
            // status.
            _logger.LogWarning("Could not fetch bundle {BundleId} from the lead: {Message}", bundleId, ex.Message);
            return null;
        }
    }
}
