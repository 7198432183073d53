using System.Net;
using System.Reflection;
using System.Text;
using Elvitia.Srv.Data;

namespace Srv.Tests.Domains;

/// <summary>
/// A fake provider API on 127.0.0.1. The provider clients name their public API roots, so the
/// test HttpClient rewrites each request's scheme/host/port to this listener and keeps the path.
/// </summary>
internal sealed class LoopbackApi : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Func<HttpListenerRequest, string, (int Status, string Body)> _answer;
    public List<(string Method, string PathAndQuery, string? Auth, string Body)> Requests { get; } = [];

    public LoopbackApi(Func<HttpListenerRequest, string, (int Status, string Body)> answer)
    {
        _answer = answer;
        Port = HostCapture.FreePort();
        // HttpListener prefixes must end with a slash.
        _listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
        _listener.Start();
        // The accept loop runs in the background until Dispose closes the listener.
        _ = Task.Run(LoopAsync);
    }

    public int Port { get; }

    public HttpClient Client() => new(new Rewrite(Port) { InnerHandler = new HttpClientHandler() });

    private async Task LoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            // GetContextAsync throws once the listener is closed, and that ends the loop.
            try { context = await _listener.GetContextAsync(); } catch { return; }
            // The body is read first so the answer function can match on it and Requests records
            // it.
            var body = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
            // The loop runs on a pool thread while the test reads Requests.
            lock (Requests) Requests.Add((context.Request.HttpMethod, context.Request.Url!.PathAndQuery, context.Request.Headers["Authorization"], body));
            var (status, reply) = _answer(context.Request, body);
            var bytes = Encoding.UTF8.GetBytes(reply);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(bytes);
            // Close sends the response; without it the client would wait.
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();

    private sealed class Rewrite(int port) : DelegatingHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Only scheme, host and port are replaced. The path and query stay, so the routes
            // match the real API paths.
            request.RequestUri = new UriBuilder(request.RequestUri!) { Scheme = "http", Host = "127.0.0.1", Port = port }.Uri;
            return base.SendAsync(request, cancellationToken);
        }
    }

    /// <summary>An <see cref="ISrvStore"/> whose Domains store answers provider secrets from a dictionary.</summary>
    public static ISrvStore StoreWithSecrets(Dictionary<string, string> secrets)
    {
        // Only GetProviderSecretAsync is answered. Its first two arguments form the key, e.g.
        // "cloudflare" and "api-token" give "cloudflare/api-token". A missing key answers null.
        var domains = DispatchProxy.Create<IDomainStore, Answer>();
        ((Answer)(object)domains).Handle = (m, a) => m.Name == nameof(IDomainStore.GetProviderSecretAsync)
            ? Task.FromResult(secrets.GetValueOrDefault($"{a![0]}/{a[1]}"))
            : throw new NotSupportedException(m.Name);
        var store = DispatchProxy.Create<ISrvStore, Answer>();
        ((Answer)(object)store).Handle = (m, _) => m.Name == "get_Domains" ? domains : throw new NotSupportedException(m.Name);
        return store;
    }

    /// <summary>
    /// DispatchProxy.Create needs a non-sealed proxy class with a parameterless constructor.
    /// </summary>
    public class Answer : DispatchProxy
    {
        public Func<MethodInfo, object?[]?, object?> Handle { get; set; } = null!;
        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args) => Handle(targetMethod!, args);
    }
}
