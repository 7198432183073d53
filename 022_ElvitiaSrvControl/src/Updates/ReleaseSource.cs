using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;
using Elvitia.Srv.Abstractions;

namespace Elvitia.Srv.Control.Updates;

/// <summary>
/// Reads the releases the control plane can distribute, and downloads their
/// assets, from the FenbeTix server that holds them.
///
/// The wire shapes FenbeTix serves are private to this class. When no
/// repository is configured this answers nothing rather than guessing a
/// repository to ask.
/// </summary>
public sealed class ReleaseSource
{
    // The Git server serializes DTOs with JsonSerializerDefaults.Web, so its
    // members are camelCase on the wire and unmatched ones are tolerated.
    private static readonly JsonSerializerOptions Wire = new(JsonSerializerDefaults.Web);

    private readonly UpdateOptions _options;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<ReleaseSource> _logger;

    public ReleaseSource(UpdateOptions options, IHttpClientFactory httpClientFactory, ILogger<ReleaseSource> logger)
    {
        _options = options;
        _httpClientFactory = httpClientFactory;
        _logger = logger;
    }

    /// <summary>
    /// The newest version the node may run, across stamped releases and the
    /// public version file, or <c>null</c> when neither offers one — no
    /// repository configured, or the server unreachable.
    /// </summary>
    public async Task<AvailableRelease?> LatestAsync(CancellationToken cancellationToken)
    {
        // When no repository is configured, no request is made at all.
        if (!_options.IsConfigured) return null;

        var releases = await FetchAsync(cancellationToken).ConfigureAwait(false);

        AvailableRelease? newest = null;
        // A failed listing yields null. It is treated as empty so the public version file can
        // still answer.
        foreach (var release in releases ?? [])
        {
            // Only version stamps, and never a release that lacks the node archive.
            if (release.Prerelease && !_options.IncludePrereleases) continue;

            if (!LooksLikeStamp(release.Version))
            {
                _logger.LogDebug(
                    "Ignoring release '{Tag}': not a version stamp, so it cannot be ordered.",
                    release.Version);
                continue;
            }

            if (!HasNodeArchive(release))
            {
                _logger.LogWarning(
                    "Ignoring release {Tag}: it has no {Asset}, so advertising it would 404 every node.",
                    release.Version, _options.AssetNameFor("win-x64"));
                continue;
            }

            // IsNewer is strict, so among equal versions the first one listed wins.
            if (newest is null || SrvVersion.IsNewer(release.Version, newest.Version)) newest = release;
        }

        // The public version file is read even when a stamped release was found, because it may
        // name a newer version. It bypasses the prerelease and node-archive checks above, since
        // its asset list is assumed rather than read.
        var fromPublicFile = await LatestPublicAsync(cancellationToken).ConfigureAwait(false);
        if (fromPublicFile is not null)
        {
            // Strictly newer is required, so on equal versions the stamped release from the list
            // is kept over the public file's.
            if (newest is null || SrvVersion.IsNewer(fromPublicFile.Version, newest.Version))
            {
                newest = fromPublicFile;
            }
        }

        return newest;
    }

    /// <summary>True when the release carries the node archive.</summary>
    private bool HasNodeArchive(AvailableRelease release)
    {
        var wanted = _options.AssetNameFor("win-x64");
        foreach (var asset in release.Assets)
        {
            if (string.Equals(asset, wanted, StringComparison.OrdinalIgnoreCase)) return true;
        }

        return false;
    }

    /// <summary>
    /// Opens a release's asset for reading, or <c>null</c> when the server does
    /// not hold it -- it does not exist, the repository is gone, or FenbeTix is
    /// unreachable.
    ///
    /// <paramref name="version"/> is the version the advertisement named, because
    /// the live latest is allowed to move between choosing a release and serving
    /// its bytes. The caller owns the stream and must dispose it.
    /// </summary>
    /// <remarks>
    /// When the release route refuses the asset, it is fetched through the
    /// repository's public route instead.
    /// </remarks>
    public async Task<Stream?> OpenAssetAsync(string version, string assetName, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(version);
        ArgumentException.ThrowIfNullOrWhiteSpace(assetName);
        // Argument checks come first, so bad arguments throw even when no repository is
        // configured.
        if (!_options.IsConfigured) return null;

        // Escaping keeps a version or asset name containing '/' or '+' inside a single path
        // segment.
        var target = $"/api/git/repos/{_options.Repository}/releases/" +
                     $"{Uri.EscapeDataString(version)}/assets/{Uri.EscapeDataString(assetName)}";

        try
        {
            var client = Client();
            // ResponseHeadersRead lets the body stream to the caller. On success the response is
            // not disposed here because the returned stream belongs to it.
            var response = await client.GetAsync(target, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                .ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning(
                    "FenbeTix answered {Status} for asset {Asset} of release {Version}.",
                    (int)response.StatusCode, assetName, version);
                // The failed response is released before the fallback opens a second connection.
                response.Dispose();
                // The public route carries no version, so this serves whatever asset of that name
                // the repository publishes publicly, which may differ from the requested version.
                return await OpenPublicAssetAsync(assetName, cancellationToken).ConfigureAwait(false);
            }

            return await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            _logger.LogWarning(
                "Could not download asset {Asset} of release {Version}: {Message}",
                assetName, version, ex.Message);
            return null;
        }
    }

    // --- Wire models: private to this server's release API ------------------

    /// <summary>
    /// A release as the releases endpoint lists it, reduced to what the control
    /// plane acts on.
    /// </summary>
    private sealed class FenbeTixRelease
    {
        [JsonPropertyName("tag")]
        public string? Tag { get; set; }

        [JsonPropertyName("prerelease")]
        public bool Prerelease { get; set; }

        [JsonPropertyName("assets")]
        public List<FenbeTixAsset>? Assets { get; set; }
    }

    private sealed class FenbeTixAsset
    {
        [JsonPropertyName("name")]
        public string? Name { get; set; }
    }

    // --- HTTP plumbing -------------------------------------------------------

    private async Task<List<AvailableRelease>?> FetchAsync(CancellationToken cancellationToken)
    {
        try
        {
            var client = Client();
            using var response = await client.GetAsync(
                    $"/api/git/repos/{_options.Repository}/releases", cancellationToken)
                .ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning(
                    "FenbeTix answered {Status} listing releases for {Repository}.",
                    (int)response.StatusCode, _options.Repository);
                return null;
            }

            var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            // The JSON check runs before parsing, so an HTML page answered with 200 falls back
            // quietly instead of being logged as a parse failure.
            if (!LooksLikeJson(response, body))
            {
                // 200 with a non-JSON body means the answer is not FenbeTix's
                // release list at all.
                _logger.LogDebug(
                    "FenbeTix release list for {Repository} was not JSON ({Status} {Media}); using the public version file.",
                    _options.Repository, (int)response.StatusCode,
                    response.Content.Headers.ContentType?.MediaType ?? "untyped");
                return null;
            }

            List<FenbeTixRelease>? parsed;
            try
            {
                parsed = JsonSerializer.Deserialize<List<FenbeTixRelease>>(body, Wire);
            }
            catch (JsonException ex)
            {
                _logger.LogWarning(
                    "FenbeTix release list was not usable: {Message}", ex.Message);
                return null;
            }

            // Deserialize returns null when the body is the JSON literal null.
            if (parsed is null) return null;

            var releases = new List<AvailableRelease>(parsed.Count);
            foreach (var release in parsed)
            {
                // Null tags and asset names become empty strings, so later code never sees null.
                releases.Add(new AvailableRelease(
                    release.Tag ?? string.Empty,
                    release.Prerelease,
                    [.. (release.Assets ?? []).Select(a => a.Name ?? string.Empty)]));
            }

            return releases;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            _logger.LogWarning("Could not reach FenbeTix for releases: {Message}", ex.Message);
            return null;
        }
    }

    private async Task<AvailableRelease?> LatestPublicAsync(CancellationToken cancellationToken)
    {
        try
        {
            var client = Client();
            using var response = await client.GetAsync(
                    $"/api/git/repos/{_options.Repository}/public/assets/{Uri.EscapeDataString(_options.VersionAssetName)}",
                    cancellationToken)
                .ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning(
                    "FenbeTix answered {Status} for the public version file of {Repository}.",
                    (int)response.StatusCode, _options.Repository);
                return null;
            }

            // Trimming drops the file's trailing newline, so the stamp check sees only the bare
            // version.
            var body = (await response.Content.ReadAsStringAsync(cancellationToken)
                .ConfigureAwait(false)).Trim();

            // This check precedes the stamp check, so HTML is logged at debug level rather than as
            // a warning.
            if (LooksLikeMarkup(body))
            {
                // A captive portal, proxy, or a wwwroot fallback answers with HTML.
                _logger.LogDebug(
                    "Public version file for {Repository} was HTML, not a stamp.", _options.Repository);
                return null;
            }

            if (!LooksLikeStamp(body))
            {
                _logger.LogWarning(
                    "Public version file was not a stamp: '{Value}'.", body);
                return null;
            }

            // The version file names no assets, so both archives are asserted to exist under the
            // names the options give.
            return new AvailableRelease(
                body,
                Prerelease: false,
                [_options.AssetNameFor("win-x64"), _options.ControlAssetNameFor("win-x64")]);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            _logger.LogWarning("Could not read the public version file: {Message}", ex.Message);
            return null;
        }
    }

    private async Task<Stream?> OpenPublicAssetAsync(string assetName, CancellationToken cancellationToken)
    {
        try
        {
            var client = Client();
            var response = await client.GetAsync(
                    $"/api/git/repos/{_options.Repository}/public/assets/{Uri.EscapeDataString(assetName)}",
                    HttpCompletionOption.ResponseHeadersRead,
                    cancellationToken)
                .ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning(
                    "FenbeTix answered {Status} for public asset {Asset}.",
                    (int)response.StatusCode, assetName);
                response.Dispose();
                return null;
            }

            return await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            _logger.LogWarning("Could not download public asset {Asset}: {Message}", assetName, ex.Message);
            return null;
        }
    }

    private HttpClient Client()
    {
        // Each CreateClient call returns a new HttpClient, so the base address and auth header are
        // set every time.
        var client = _httpClientFactory.CreateClient("releases");
        client.BaseAddress = Origin(_options.Server);

        // The token is optional. When it is blank, no Authorization header is sent.
        if (!string.IsNullOrWhiteSpace(_options.Token))
        {
            client.DefaultRequestHeaders.Authorization =
                new AuthenticationHeaderValue("Bearer", _options.Token);
        }

        return client;
    }

    /// <summary>
    /// The server root, whatever path the configured URL carried.
    /// </summary>
    /// <remarks>
    /// Every endpoint here names its full path from the root, so a path on the
    /// configured URL would otherwise be prefixed to it.
    /// </remarks>
    internal static Uri? Origin(Uri? server) =>
        server is null
            ? null
            : new UriBuilder(server) { Path = "/", Query = string.Empty, Fragment = string.Empty }.Uri;

    /// <summary>
    /// Whether a release answer is JSON — by its content type, or failing that its
    /// shape.
    /// </summary>
    internal static bool LooksLikeJson(HttpResponseMessage response, string body)
    {
        ArgumentNullException.ThrowIfNull(response);

        var media = response.Content.Headers.ContentType?.MediaType;
        // Any media type containing "json" counts, so application/problem+json is accepted too.
        if (media is not null && media.Contains("json", StringComparison.OrdinalIgnoreCase)) return true;

        var trimmed = body.AsSpan().TrimStart();
        // Leading whitespace is skipped. An empty or all-whitespace body is not JSON.
        return trimmed.Length > 0 && trimmed[0] is '[' or '{';
    }

    /// <summary>
    /// A body that is HTML rather than the thing asked for.
    /// </summary>
    internal static bool LooksLikeMarkup(string body)
    {
        var trimmed = body.AsSpan().TrimStart();
        // An empty or all-whitespace body is not markup, so it goes on to the stamp check.
        return trimmed.Length > 0 && trimmed[0] == '<';
    }

    /// <summary>Whether a tag is a version stamp.</summary>
    internal static bool LooksLikeStamp(string tag) => SrvVersion.IsStamp(tag);
}
