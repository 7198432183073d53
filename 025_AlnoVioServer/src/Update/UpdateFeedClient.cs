using System.Net;
using System.Net.Http;

namespace AlnoVio.Server.Update;

/// <summary>
/// HTTPS client for the release feed. Every request URL is validated before it
/// is fetched (https only, the release host only, release asset paths only) and
/// again after every redirect. The number of hops is capped. Automatic redirects
/// are disabled, so the redirect to storage is followed manually and validated
/// again. Every body size is capped BEFORE it is buffered or written.
/// `--insecure` is the only way to talk plain HTTP, and only to loopback test feeds.
/// </summary>
public sealed class UpdateFeedClient : IDisposable
{
    /// <summary>A manifest is a small JSON file; anything bigger is abuse.</summary>
    public const long MaxManifestBytes = 1 * 1024 * 1024;
    /// <summary>A package is bounded too, so a misbehaving feed cannot fill the disk.</summary>
    public const long MaxPackageBytes = 512L * 1024 * 1024;

    private readonly HttpClient http;
    private readonly bool loopbackTestOverride;
    private readonly long maxManifestBytes;
    private readonly long maxPackageBytes;

    /// <param name="handler">injected transport; tests only. It must not follow redirects, because the client owns redirect validation.</param>
    /// <param name="maxManifestBytes">cap override (tests only); never raised past the production cap.</param>
    /// <param name="maxPackageBytes">cap override (tests only); never raised past the production cap.</param>
    public UpdateFeedClient(TimeSpan timeout, bool loopbackTestOverride = false, HttpMessageHandler? handler = null,
        long maxManifestBytes = MaxManifestBytes, long maxPackageBytes = MaxPackageBytes)
    {
        // Tests can only lower a cap, never raise it. Passing 2 MiB still leaves the production 1
        // MiB (1,048,576 bytes) for manifests.
        this.maxManifestBytes = Math.Min(maxManifestBytes, MaxManifestBytes);
        this.maxPackageBytes = Math.Min(maxPackageBytes, MaxPackageBytes);
        // Redirects stay off so each 3xx comes back to GetValidatedAsync and is checked there.
        // Cookies are off so no state carries between hops.
        handler ??= new SocketsHttpHandler { AllowAutoRedirect = false, UseCookies = false, UseProxy = true };
        // A handler that followed redirects on its own would fetch the target before Demand saw
        // it. Only these two handler types can be checked here.
        if (handler is SocketsHttpHandler { AllowAutoRedirect: true }
            || handler is HttpClientHandler { AllowAutoRedirect: true })
            throw new ArgumentException("the update handler must not follow redirects on its own", nameof(handler));
        http = new HttpClient(handler) { Timeout = timeout };
        this.loopbackTestOverride = loopbackTestOverride;
    }

    /// <summary>True when running with --insecure (loopback test feed).</summary>
    public bool Insecure => loopbackTestOverride;

    /// <summary>Fetch and parse the release manifest.</summary>
    public async Task<ReleaseManifest> GetManifestAsync(string manifestUrl, CancellationToken cancellationToken = default)
    {
        using var response = await GetValidatedAsync(manifestUrl, "update feed", cancellationToken).ConfigureAwait(false);
        using var buffer = new MemoryStream();
        await CopyCappedAsync(response, buffer, maxManifestBytes, "update feed", cancellationToken).ConfigureAwait(false);
        return ReleaseManifest.Parse(buffer.ToArray());
    }

    /// <summary>Stream the URL to a new file, so the package is never buffered whole in memory.</summary>
    public async Task DownloadAsync(string url, string destinationPath, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationPath);
        using var response = await GetValidatedAsync(url, "package url", cancellationToken).ConfigureAwait(false);
        // CreateNew throws if the file already exists, so an existing file is never overwritten.
        await using var output = new FileStream(destinationPath, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        await CopyCappedAsync(response, output, maxPackageBytes, "package", cancellationToken).ConfigureAwait(false);
    }

    private static async Task CopyCappedAsync(HttpResponseMessage response, Stream output, long cap, string what, CancellationToken cancellationToken)
    {
        // A declared oversize body is refused before any byte is read. A missing length falls
        // through to the running count below.
        if (response.Content.Headers.ContentLength is { } declared && declared > cap)
            throw new InvalidOperationException($"{what} is {declared} bytes; the limit is {cap}");
        await using var input = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        var chunk = new byte[81920];
        long total = 0;
        int read;
        while ((read = await input.ReadAsync(chunk, cancellationToken).ConfigureAwait(false)) > 0)
        {
            total += read;
            // The check comes before the write, so no more than cap bytes ever reach output. A
            // body of exactly cap bytes is accepted.
            if (total > cap)
                throw new InvalidOperationException($"{what} is over the {cap}-byte limit; refusing");
            await output.WriteAsync(chunk.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// One lookup: validate, fetch with redirects OFF, and on a redirect
    /// re-validate the target and fetch that, a bounded number of hops.
    /// A failure throws an <see cref="InvalidOperationException"/>.
    /// </summary>
    private async Task<HttpResponseMessage> GetValidatedAsync(string? url, string what, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(url);
        var uri = UpdateSource.Demand(url, loopbackTestOverride, what);
        int hop = 0;
        while (true)
        {
            // Only the headers are read here, so nothing is buffered before the size cap applies.
            var response = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
            int code = (int)response.StatusCode;
            // A 3xx without a Location header is not followed. It fails below as a non-200 answer.
            if (code is >= 300 and < 400 && response.Headers.Location is { } location)
            {
                // Each hop's response is released before the next request.
                response.Dispose();
                // The first request is not counted. With MaxRedirects 5, five redirects are
                // followed and the sixth throws, so there are at most six requests.
                if (hop >= UpdateSource.MaxRedirects)
                    throw new InvalidOperationException($"{what}: more than {UpdateSource.MaxRedirects} redirects");
                // A relative Location is resolved against the current hop's URI, not the original
                // URL, and then validated like any other.
                var next = location.IsAbsoluteUri ? location : new Uri(uri, location);
                UpdateSource.Demand(next, loopbackTestOverride, what + " redirect");
                uri = next;
                hop++;
                continue;
            }
            // Only 200 is accepted. 204, 206 and the rest all throw.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                response.Dispose();
                throw new InvalidOperationException($"{what} '{uri.GetLeftPart(UriPartial.Path)}' answered {code}");
            }
            return response;
        }
    }

    public void Dispose() => http.Dispose();
}
