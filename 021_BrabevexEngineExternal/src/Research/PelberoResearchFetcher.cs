using System.Net;
using System.Net.Http.Headers;
using Brabevex.Engine.External.Pelbero;
using Brabevex.Engine.Research;

namespace Brabevex.Engine.External.Research;

/// <summary>
/// <see cref="IResearchFetcher"/> over the Pelbero service: a fetch GETs
/// <see cref="ResearchFetch.PelberoUrl"/> with the bearer token (the call's key, else
/// <c>BRABEVEX_PELBERO_TOKEN</c>); a skim goes through <see cref="PelberoRemote"/>.
/// A missing token, a transport failure or an error status is a failed fetch, never an
/// unauthenticated request.
/// </summary>
public sealed class PelberoResearchFetcher : IResearchFetcher, IDisposable
{
    private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(30);
    /// <summary>
    /// The client's own timeout is off; each call sets its deadline through a linked token, so the
    /// per-call timeout is the only one that applies.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = Timeout.InfiniteTimeSpan };

    public async Task<FetchOutcome> FetchAsync(
        ResearchFetch rf,
        string? apiKey = null,
        TimeSpan? timeout = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(rf);
        // No URL means the source is not researched from the web; that is reported as not found,
        // not as a failure.
        if (string.IsNullOrEmpty(rf.PelberoUrl))
            return new FetchOutcome.Err(new FetchError.NotFound(rf.Source, rf.Topic));
        // Only a null key falls back to the environment; an empty key is treated as missing and
        // the fetch fails.
        var token = apiKey ?? Environment.GetEnvironmentVariable("BRABEVEX_PELBERO_TOKEN");
        if (string.IsNullOrEmpty(token))
            return Failed(rf, "no Pelbero token (set BRABEVEX_PELBERO_TOKEN)");

        // Either the caller or the deadline (30 seconds when none is given) can cancel; the
        // deadline also covers reading the body.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeout ?? DefaultTimeout);
        using var request = new HttpRequestMessage(HttpMethod.Get, rf.PelberoUrl);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        try
        {
            using var response = await _http.SendAsync(request, cts.Token).ConfigureAwait(false);
            // 404 is not-found rather than a failure, as is a success body that is a not-found
            // envelope.
            if (response.StatusCode == HttpStatusCode.NotFound)
                return new FetchOutcome.Err(new FetchError.NotFound(rf.Source, rf.Topic));
            if (!response.IsSuccessStatusCode)
                return Failed(rf, $"HTTP {(int)response.StatusCode} {response.StatusCode}");
            var body = await response.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);
            if (ResearchEnvelope.IsNotFoundEnvelope(body))
                return new FetchOutcome.Err(new FetchError.NotFound(rf.Source, rf.Topic));
            return new FetchOutcome.Ok(new FetchResult(body, rf.Source, rf.Topic, rf.PelberoUrl));
        }
        catch (HttpRequestException ex)
        {
            return Failed(rf, ex.Message);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Reached only when the caller's token is not cancelled, so the deadline fired; the
            // caller's own cancellation propagates.
            return Failed(rf, "timed out");
        }
    }

    /// <summary>The page's markdown as Pelbero skims it; null when the skim fails or is empty.</summary>
    public async Task<string?> SkimUrlAsync(string url, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(url);
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(DefaultTimeout);
        try
        {
            // A remote is made per skim over the shared client.
            using var remote = new PelberoRemote(new PelberoRemoteOptions { Endpoint = PelberoUrl.Endpoint }, _http);
            var body = await remote.SkimAsync(url, cts.Token).ConfigureAwait(false);
            var markdown = ResearchEnvelope.ExtractSkimMarkdown(body);
            return markdown.Length == 0 ? null : markdown;
        }
        catch (PelberoAuthException) { return null; }
        catch (HttpRequestException) { return null; }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { return null; }
    }

    private static FetchOutcome Failed(ResearchFetch rf, string reason) =>
        new FetchOutcome.Err(new FetchError.Failed(rf.Source, rf.Topic, reason));

    public void Dispose() => _http.Dispose();
}
