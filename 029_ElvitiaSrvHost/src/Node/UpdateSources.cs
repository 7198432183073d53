/*
 * Finds out which release a node should run and opens its download, either through the lead's
 * control tunnel or from the platform's update service. The two sources differ only in the named
 * HTTP client and the path prefix. Both hand the request to UpdateHttp, which turns each expected
 * failure into a null result and a log line rather than an exception. A caller first asks
 * CurrentAsync what is on offer, then calls OpenAsync for that version and runtime identifier, and
 * disposes the UpdateDownload it gets back.
 */
using System.Net;
using System.Net.Http.Json;
using Elvitia.Srv.Abstractions.Control;
using Elvitia.Srv.Abstractions.Json;

namespace Elvitia.Srv.Host.Node;

/// <summary>
/// An open release download. Owns the stream, so the caller disposes this rather than the stream.
/// </summary>
public sealed record UpdateDownload(Stream Content, string? Hash) : IAsyncDisposable
{
    /// <summary>
    /// Disposal reaches only the content stream, so a caller that drops the record without
    /// disposing it leaves the streamed body open.
    /// </summary>
    public ValueTask DisposeAsync() => Content.DisposeAsync();
}

/// <summary>
/// Asks the lead's control tunnel what a node should run.
/// </summary>
public sealed class LeadUpdateSource : IUpdateSource
{
    private readonly IHttpClientFactory _factory;
    private readonly ILogger<LeadUpdateSource> _logger;

    public LeadUpdateSource(IHttpClientFactory factory, ILogger<LeadUpdateSource> logger)
    {
        _factory = factory;
        _logger = logger;
    }

    public Task<AvailableUpdate?> CurrentAsync(CancellationToken cancellationToken) =>
        UpdateHttp.CurrentAsync(_factory.CreateClient("lead"), "control/updates/current", _logger, cancellationToken);

    /// <summary>
    /// Each value is escaped into a single path segment, so a version containing a slash cannot
    /// point the request at a different route.
    /// </summary>
    public Task<UpdateDownload?> OpenAsync(string version, string runtimeIdentifier, CancellationToken cancellationToken) =>
        UpdateHttp.OpenAsync(
            _factory.CreateClient("lead"),
            $"control/updates/{Uri.EscapeDataString(version)}/{Uri.EscapeDataString(runtimeIdentifier)}",
            _logger, cancellationToken);
}

/// <summary>The platform's update service.</summary>
public sealed class ControlPlaneUpdateSource : IUpdateSource
{
    private readonly IHttpClientFactory _factory;
    private readonly ILogger<ControlPlaneUpdateSource> _logger;

    public ControlPlaneUpdateSource(IHttpClientFactory factory, ILogger<ControlPlaneUpdateSource> logger)
    {
        _factory = factory;
        _logger = logger;
    }

    public Task<AvailableUpdate?> CurrentAsync(CancellationToken cancellationToken)
    {
        // Without a configured base address there is nowhere to ask.
        var client = _factory.CreateClient("control-plane");
        // A null answer here looks to the prefetcher like no release on offer, so a node with no
        // configured base address never finds anything newer.
        return client.BaseAddress is null
            ? Task.FromResult<AvailableUpdate?>(null)
            : UpdateHttp.CurrentAsync(client, "api/v1/updates/current", _logger, cancellationToken);
    }

    public Task<UpdateDownload?> OpenAsync(string version, string runtimeIdentifier, CancellationToken cancellationToken)
    {
        var client = _factory.CreateClient("control-plane");
        return client.BaseAddress is null
            ? Task.FromResult<UpdateDownload?>(null)
            : UpdateHttp.OpenAsync(
                client,
                $"api/v1/updates/{Uri.EscapeDataString(version)}/{Uri.EscapeDataString(runtimeIdentifier)}",
                _logger, cancellationToken);
    }
}

internal static class UpdateHttp
{
    internal static async Task<AvailableUpdate?> CurrentAsync(
        HttpClient client, string path, ILogger logger, CancellationToken cancellationToken)
    {
        try
        {
            using var response = await client.GetAsync(path, cancellationToken).ConfigureAwait(false);
            // A 204 is how a source says nothing is on offer. It is a normal answer, so unlike
            // other statuses it is not logged.
            if (response.StatusCode == HttpStatusCode.NoContent)
            {
                return null;
            }
            if (!response.IsSuccessStatusCode)
            {
                logger.LogDebug("Asked for the current release and got {Status}.", (int)response.StatusCode);
                return null;
            }

            var offered = await response.Content
                .ReadFromJsonAsync(SrvJsonContext.Default.AvailableUpdate, cancellationToken)
                .ConfigureAwait(false);
            // A body of JSON null deserializes to null and is returned as no offer, before any
            // defaults are applied.
            return offered is null ? null : ControlDefaults.WithDefaults(offered);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            // TaskCanceledException covers both an HttpClient timeout and cancellation by the
            // caller's token, so either one ends as null rather than being thrown.
            logger.LogDebug("Could not ask for the current release: {Message}", ex.Message);
            return null;
        }
    }

    internal static async Task<UpdateDownload?> OpenAsync(
        HttpClient client, string path, ILogger logger, CancellationToken cancellationToken)
    {
        try
        {
            // Stream it. Buffering a release in memory works until it does not, and the swap the
            // bytes go into is going to need them on disk anyway.
            var response = await client
                .GetAsync(path, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                .ConfigureAwait(false);
            // Only the headers have been read at this point, so the status is known before any of
            // the body arrives.
            if (!response.IsSuccessStatusCode)
            {
                logger.LogWarning("Release download answered {Status} for {Path}.", (int)response.StatusCode, path);
                // No UpdateDownload will own this response, so it is disposed here.
                response.Dispose();
                return null;
            }

            // Only the first header value is used. Without the header the hash stays null, and
            // StageAsync then skips its hash check.
            string? hash = response.Headers.TryGetValues("X-Srv-Update-Hash", out var values)
                ? values.FirstOrDefault()
                : null;
            var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            return new UpdateDownload(stream, hash);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            logger.LogWarning("Could not download a release from {Path}: {Message}", path, ex.Message);
            return null;
        }
    }
}
