using System.Globalization;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Serialization.Metadata;
using Elvitia.Srv.Abstractions.Admin;
using Elvitia.Srv.Abstractions.Api;
using Elvitia.Srv.Abstractions.Control;
using Elvitia.Srv.Abstractions.Json;

namespace Elvitia.Srv.Sdk;

/// <summary>
/// A client for a <c>Elvitia.Srv</c> control plane's management API. Knows nothing about
/// hosting providers — the control plane owns every big component. Thread-safe; dispose to close
/// the underlying connection pool.
/// </summary>
public sealed class SrvClient : IDisposable
{
    private readonly HttpClient _http;
    /// <summary>
    /// When true, Dispose disposes _http. A client supplied by the caller stays open and remains
    /// the caller's to dispose.
    /// </summary>
    private readonly bool _ownsClient;
    private readonly TimeSpan? _requestTimeout;
    private readonly TimeSpan? _uploadTimeout;

    /// <summary>
    /// Builds a client from the environment — the standard way a hosted Elvitia command finds
    /// its control plane, so a command never hardcodes an address or an operator hands one over
    /// as a flag. Reads <c>ELVITIA_SRV_URL</c> (falling back to <c>SRV_SERVER</c>) for the control
    /// plane — set automatically as a tray chip's connection — and <c>ELVITIA_SRV_TOKEN</c>
    /// /<c>SRV_TOKEN</c> for the bearer token. Throws when no control plane is configured, so a
    /// command run outside a chip fails with a clear message rather than a wrong address.
    /// </summary>
    public static SrvClient FromEnvironment()
    {
        // An unset token is allowed: FirstEnv returns null, and the constructor then sends no
        // Authorization header.
        var server = FirstEnv("ELVITIA_SRV_URL", "SRV_SERVER")
            ?? throw new InvalidOperationException(
                "Set ELVITIA_SRV_URL or SRV_SERVER to the control plane, e.g. http://192.168.1.54:7001.");
        if (!Uri.TryCreate(server, UriKind.Absolute, out var baseAddress))
        {
            throw new InvalidOperationException($"Control plane URL '{server}' is not an absolute http(s) URL.");
        }

        return new SrvClient(new SrvClientOptions
        {
            BaseAddress = baseAddress,
            Token = FirstEnv("ELVITIA_SRV_TOKEN", "SRV_TOKEN"),
        });
    }

    /// <summary>
    /// Names are checked in order and the first one that is set wins. A value of only whitespace
    /// counts as unset, and the returned value is trimmed.
    /// </summary>
    private static string? FirstEnv(params string[] names)
    {
        foreach (var name in names)
        {
            var value = Environment.GetEnvironmentVariable(name);
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }

        return null;
    }

    /// <summary>Creates a client that owns its <see cref="HttpClient"/>.</summary>
    public SrvClient(SrvClientOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        _http = new HttpClient
        {
            BaseAddress = Normalize(options.BaseAddress),
            // A passed Timeout bounds one request's WHOLE execution — including its response-body
            // read — so a big deploy or setup upload (slow to produce, then no response for
            // minutes) is cut mid-flight and reported as "canceled". The fixed client timeout is
            // therefore off entirely; each request applies its own deadline bounded by this
            // client's cancellation (see Deadline), so a cancelled caller still abandons and a
            // hung server still surfaces.
            Timeout = Timeout.InfiniteTimeSpan,
        };
        // A null Timeout means ordinary requests have no deadline beyond the caller's token.
        _requestTimeout = options.Timeout;
        _uploadTimeout = options.UploadTimeout;
        // A blank token leaves the Authorization header off entirely instead of sending "Bearer"
        // with an empty credential.
        if (!string.IsNullOrWhiteSpace(options.Token))
        {
            _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", options.Token);
        }

        _ownsClient = true;
    }

    /// <summary>Creates a client over an existing <see cref="HttpClient"/> (for tests or custom pipelines).</summary>
    public SrvClient(HttpClient http)
    {
        // This constructor sets no per-request or upload deadline, so requests are bounded only by
        // the supplied client's own Timeout and the caller's token. The base address is used as
        // given, not normalized.
        ArgumentNullException.ThrowIfNull(http);
        _http = http;
        _ownsClient = false;
    }

    /// <summary>Static-site authoring: publish, inspect, and manage sites.</summary>
    public SitesApi Sites => new(this);

    /// <summary>Node onboarding and host administration.</summary>
    public NodesApi Nodes => new(this);

    /// <summary>First-party, cookieless visitor analytics.</summary>
    public AnalyticsApi Analytics => new(this);

    /// <summary>Site password protection and Cloudflare Access.</summary>
    public AccessApi Access => new(this);

    /// <summary>Logs, metrics, tracing, alerts, health, and audit.</summary>
    public ObservabilityApi Observability => new(this);

    /// <summary>Controlled-domain management and DNS verification.</summary>
    public DomainsApi Domains => new(this);

    /// <summary>Managed certificates, the CA, and custom-domain ACME.</summary>
    public CertificatesApi Certificates => new(this);

    /// <summary>Bundle operations — the unit of work a node runs.</summary>
    public BundlesApi Bundles => new(this);

    /// <summary>The control plane's version and platform.</summary>
    public Task<ServerInfo> ServerInfoAsync(CancellationToken cancellationToken = default) =>
        GetAsync("api/v1/version", SrvJsonContext.Default.ServerInfo, cancellationToken);

    /// <summary>How the cluster is keeping itself up to date: whether it's enabled and
    /// checking, the current version, a pending update, and a humane summary.</summary>
    public Task<ClusterUpdateStatus> GetClusterUpdateAsync(CancellationToken cancellationToken = default) =>
        GetAsync("api/v1/updates/status", SrvJsonContext.Default.ClusterUpdateStatus, cancellationToken);

    /// <summary>Run an update scan NOW instead of waiting for the next interval — find a new release
    /// and stage it — and return the resulting status. Normally long: the control plane pulls the
    /// images and stages the devices, so this uses the upload/long timeout.</summary>
    public async Task<ClusterUpdateStatus> ForceClusterUpdateAsync(CancellationToken cancellationToken = default)
    {
        // Uses the upload deadline; when UploadTimeout is null, only the caller's token bounds
        // this call.
        using var deadline = Deadline.For(_uploadTimeout, cancellationToken);
        using var response = await _http.PostAsync("api/v1/updates/now", content: null, deadline.Token)
            .ConfigureAwait(false);
        return await ReadAsync(response, SrvJsonContext.Default.ClusterUpdateStatus, deadline.Token)
            .ConfigureAwait(false);
    }

    /// <summary>Who the caller is — the built-in CLI token or an operator account. The response
    /// lists every effective permission, resolving an empty set from the principal's roles.</summary>
    public async Task<Principal> WhoAmIAsync(CancellationToken cancellationToken = default) =>
        ControlDefaults.WithDefaults(
            await GetAsync("api/v1/me", SrvJsonContext.Default.Principal, cancellationToken).ConfigureAwait(false));

    /// <summary>
    /// Operator accounts in the cluster, for inviting by email AND assigning access. Each carries
    /// its effective permissions and its role assignments inline, so "who can do what" needs no
    /// role document nor a per-account lookup. Requires <c>accounts:read</c>.
    /// </summary>
    public Task<IReadOnlyList<AccountSummary>> ListAccountsAsync(CancellationToken cancellationToken = default) =>
        GetAsync("api/v1/accounts", SrvJsonContext.Default.IReadOnlyListAccountSummary, cancellationToken);

    /// <summary>
    /// A cheap reachability check — true when the control plane answers its health endpoint
    /// with a 2xx, false on any error or non-success status. Never throws.
    /// </summary>
    public async Task<bool> PingAsync(CancellationToken cancellationToken = default)
    {
        using var deadline = Deadline.For(_requestTimeout, cancellationToken);
        try
        {
            using var response = await _http.GetAsync("health", deadline.Token).ConfigureAwait(false);
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException)
        {
            return false;
        }
    }

    internal async Task<T> GetAsync<T>(string path, JsonTypeInfo<T> typeInfo, CancellationToken cancellationToken)
    {
        // A GET is idempotent, so a TRANSIENT gateway failure (502/503) is retried a few
        // times with backoff. This makes the whole CLI robust to a node/boot transition: 502 is
        // node responsibility momentarily having no bundle to answer (e.g. a control plane
        // restarting onto a new NODE_ID, where the shared gateway reaches it via host.docker.internal) —
        // it converges within seconds instead of surfacing "bad gateway service unavailable".
        // The whole call, retries included, shares one deadline; a backoff wait is ended by cancellation.
        using var deadline = Deadline.For(_requestTimeout, cancellationToken);
        // The response is disposed only after ReadAsync has consumed its body or built the error
        // from it.
        using var response = await GetWithRetryAsync(path, deadline.Token).ConfigureAwait(false);
        return await ReadAsync(response, typeInfo, deadline.Token).ConfigureAwait(false);
    }

    /// <summary>Attempts at one idempotent GET (3 = 1 try + 2 retries).</summary>
    internal const int MaxGetAttempts = 3;

    /// <summary>The backoff before retry <paramref name="retry"/>: 250 ms, 500 ms, 1 s, doubling.</summary>
    internal static TimeSpan RetryDelay(int retry) =>
        TimeSpan.FromMilliseconds(250L * (1 << (retry - 1)));

    /// <summary>
    /// Only 502 and 503 responses are retried; an exception thrown by GetAsync, including a
    /// deadline expiry, propagates at once. With MaxGetAttempts = 3 the waits are 250 ms and then
    /// 500 ms. All attempts and waits share the one token, so the total time never exceeds a single
    /// deadline.
    /// </summary>
    private async Task<HttpResponseMessage> GetWithRetryAsync(string path, CancellationToken cancellationToken)
    {
        var attempt = 1;
        while (true)
        {
            var response = await _http.GetAsync(path, cancellationToken).ConfigureAwait(false);
            if (attempt >= MaxGetAttempts || !IsTransientGateway(response.StatusCode))
            {
                return response;
            }

            // The rejected response is disposed before the wait, which releases its connection for
            // the next attempt. The final attempt's 502/503 is returned rather than disposed, so
            // ReadAsync turns it into an SrvApiException.
            response.Dispose();
            await Task.Delay(RetryDelay(attempt), cancellationToken).ConfigureAwait(false);
            attempt++;
        }
    }

    private static bool IsTransientGateway(System.Net.HttpStatusCode status) =>
        status is System.Net.HttpStatusCode.BadGateway
            or System.Net.HttpStatusCode.ServiceUnavailable;

    internal async Task<TResponse> SendAsync<TRequest, TResponse>(
        HttpMethod method,
        string path,
        TRequest body,
        JsonTypeInfo<TRequest> requestInfo,
        JsonTypeInfo<TResponse> responseInfo,
        CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(method, path)
        {
            Content = JsonContent.Create(body, requestInfo),
        };
        using var deadline = Deadline.For(_requestTimeout, cancellationToken);
        using var response = await _http.SendAsync(request, deadline.Token).ConfigureAwait(false);
        return await ReadAsync(response, responseInfo, deadline.Token).ConfigureAwait(false);
    }

    internal async Task<TResponse> PostEmptyAsync<TResponse>(
        string path,
        JsonTypeInfo<TResponse> responseInfo,
        CancellationToken cancellationToken)
    {
        // PostAsync(content: null) adds no Content-Length — appropriate for these control endpoints,
        // which take no body; authentication is a bearer token header, not the request body.
        using var deadline = Deadline.For(_requestTimeout, cancellationToken);
        using var response = await _http.PostAsync(path, content: null, deadline.Token).ConfigureAwait(false);
        return await ReadAsync(response, responseInfo, deadline.Token).ConfigureAwait(false);
    }

    internal async Task<TResponse> SendEmptyAsync<TResponse>(
        HttpMethod method,
        string path,
        JsonTypeInfo<TResponse> responseInfo,
        CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(method, path);
        using var deadline = Deadline.For(_requestTimeout, cancellationToken);
        using var response = await _http.SendAsync(request, deadline.Token).ConfigureAwait(false);
        return await ReadAsync(response, responseInfo, deadline.Token).ConfigureAwait(false);
    }

    internal async Task<TResponse> UploadAsync<TResponse>(
        string path,
        Stream content,
        JsonTypeInfo<TResponse> responseInfo,
        CancellationToken cancellationToken)
    {
        // A site zip is binary, so it is streamed raw with the zip content type — newline framing
        // like NDJSON would corrupt it.
        using var stream = new StreamContent(content);
        stream.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
        using var request = new HttpRequestMessage(HttpMethod.Post, path) { Content = stream };
        // Uploads use the upload deadline and go through SendAsync exactly once, with no retry.
        // StreamContent disposes the caller's stream when it is disposed here.
        using var deadline = Deadline.For(_uploadTimeout, cancellationToken);
        using var response = await _http.SendAsync(request, deadline.Token).ConfigureAwait(false);
        return await ReadAsync(response, responseInfo, deadline.Token).ConfigureAwait(false);
    }

    internal async Task SendNoContentAsync(HttpMethod method, string path, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(method, path);
        using var deadline = Deadline.For(_requestTimeout, cancellationToken);
        using var response = await _http.SendAsync(request, deadline.Token).ConfigureAwait(false);
        // Any success status is accepted and its body is never read.
        if (!response.IsSuccessStatusCode)
        {
            throw await ProblemAsync(response, cancellationToken).ConfigureAwait(false);
        }
    }

    private static async Task<T> ReadAsync<T>(
        HttpResponseMessage response,
        JsonTypeInfo<T> typeInfo,
        CancellationToken cancellationToken)
    {
        if (!response.IsSuccessStatusCode)
        {
            throw await ProblemAsync(response, cancellationToken).ConfigureAwait(false);
        }

        var value = await response.Content
            .ReadFromJsonAsync(typeInfo, cancellationToken)
            .ConfigureAwait(false);
        // Reached only on a success status whose body deserializes to null, such as a literal
        // "null". The exception carries that success status code, not an error status.
        return value ?? throw new SrvApiException(
            response.StatusCode, "empty_response", "The control plane returned an empty body.");
    }

    /// <summary>
    /// The body is read only after a non-success status. A JSON literal null yields a null problem
    /// and also falls through to the generic http_&lt;status&gt; error, for example "http_502" with
    /// "The control plane returned 502 Bad Gateway."
    /// </summary>
    private static async Task<SrvApiException> ProblemAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        // A body that isn't the structured problem shape (a proxy error page, an HTML 502, an
        // empty reply) must not leak a raw System.Text.Json exception — fall through to the
        // generic http_<status> error so the caller sees a clean line instead of a stack trace.
        try
        {
            var problem = await response.Content
                .ReadFromJsonAsync(SrvJsonContext.Default.ProblemPayload, cancellationToken)
                .ConfigureAwait(false);
            if (problem is not null)
            {
                return new SrvApiException(response.StatusCode, problem.Code, problem.Message);
            }
        }
        // ReadFromJson throws JsonException for a non-JSON or mismatched body AND NotSupportedException
        // for a content type it has no deserializer for — both mean "not the problem shape".
        catch (Exception ex) when (ex is System.Text.Json.JsonException or NotSupportedException)
        {
            // Fall through to the generic status error below.
        }

        return new SrvApiException(
            response.StatusCode,
            $"http_{(int)response.StatusCode}",
            $"The control plane returned {(int)response.StatusCode} {response.ReasonPhrase}.");
    }

    private static Uri Normalize(Uri baseAddress) =>
        // Relative request paths are appended to the base, so it must end with a slash.
        baseAddress.AbsoluteUri.EndsWith('/') ? baseAddress : new Uri(baseAddress.AbsoluteUri + "/");

    /// <summary>
    /// Pairs whose value is null or empty are dropped, and both names and values are escaped. For
    /// example, ("limit", "10") and ("q", null) yield "?limit=10"; if every value is empty the
    /// result is "" with no "?".
    /// </summary>
    internal static string Query(params (string Name, string? Value)[] parameters)
    {
        var pairs = new List<string>(parameters.Length);
        foreach (var (name, value) in parameters)
        {
            if (!string.IsNullOrEmpty(value))
            {
                pairs.Add($"{Uri.EscapeDataString(name)}={Uri.EscapeDataString(value)}");
            }
        }

        return pairs.Count == 0 ? string.Empty : "?" + string.Join('&', pairs);
    }

    /// <summary>
    /// Converts to UTC and formats as round-trip "O", so the text ends in "+00:00" whatever the
    /// caller's offset. A null input stays null, so Query omits the parameter.
    /// </summary>
    internal static string? Stamp(DateTimeOffset? value) =>
        value?.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);

    /// <summary>Closes the underlying connection pool when this client created it.</summary>
    public void Dispose()
    {
        if (_ownsClient)
        {
            _http.Dispose();
        }
    }

    /// <summary>
    /// A per-request deadline. The client is built with an infinite
    /// fixed timeout (because that timeout also aborts a long inbound RESPONSE-body read), so a
    /// configured <see cref="SrvClientOptions.Timeout"/> is applied here instead — linked to the
    /// caller's token, which still cancels it outright. A null or infinite timeout passes the
    /// cancellation token through unchanged, with nothing to dispose.
    /// </summary>
    private readonly struct Deadline : IDisposable
    {
        private readonly CancellationTokenSource? _source;

        private Deadline(CancellationTokenSource? source, CancellationToken token)
        {
            _source = source;
            Token = token;
        }

        public CancellationToken Token { get; }

        public static Deadline For(TimeSpan? timeout, CancellationToken cancellationToken)
        {
            // A null or infinite timeout creates no source, so Dispose has nothing to release and
            // the caller's token is used unchanged.
            if (timeout is not { } bounded || bounded == Timeout.InfiniteTimeSpan)
            {
                return new Deadline(null, cancellationToken);
            }

            // The linked source cancels on whichever comes first, the caller's token or the timer.
            // Disposing it releases the timer and the link registration, which is why every call
            // site holds the Deadline in a using.
            var source = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            source.CancelAfter(bounded);
            return new Deadline(source, source.Token);
        }

        public void Dispose() => _source?.Dispose();
    }
}
