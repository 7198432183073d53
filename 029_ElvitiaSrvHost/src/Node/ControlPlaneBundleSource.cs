using Microsoft.Extensions.Logging;

namespace Elvitia.Srv.Host.Node;

/// <summary>
/// Fetches bundles from the control plane. Kept for the direct topology, where a node is pointed
/// at the control plane instead of a lead - a middle node never uses this.
/// </summary>
public sealed class ControlPlaneBundleSource : IBundleSource
{
    private readonly IHttpClientFactory _factory;
    private readonly ILogger<ControlPlaneBundleSource> _logger;

    public ControlPlaneBundleSource(IHttpClientFactory factory, ILogger<ControlPlaneBundleSource> logger)
    {
        _factory = factory;
        _logger = logger;
    }

    public async Task<Stream?> OpenAsync(string bundleId, CancellationToken cancellationToken)
    {
        var client = _factory.CreateClient("control-plane");
        // With no base address on the control-plane client there is nowhere to fetch from, so this
        // returns null instead of throwing.
        if (client.BaseAddress is null) return null;

        try
        {
            // ResponseHeadersRead returns once the headers arrive, so the bundle body streams to
            // the caller rather than being buffered in memory.
            var response = await client
                .GetAsync($"api/v1/bundles/{bundleId}/content", HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                .ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("Control plane answered {Status} for bundle {BundleId}.", (int)response.StatusCode, bundleId);
                // No stream leaves on failure, so the response is released here.
                response.Dispose();
                return null;
            }

            // The caller extracts and disposes this.
            return await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Network errors, timeouts and cancellation all come back as null rather than as
            // exceptions.
            _logger.LogWarning("Could not fetch bundle {BundleId} from the control plane: {Message}", bundleId, ex.Message);
            return null;
        }
    }
}
