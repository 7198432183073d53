/*
 * Runs a second, standalone web host that serves the wire-trace snapshot and clear routes for
 * tooling, bound to the URL chosen by ResolveListenUrl. ExecuteAsync validates that URL and binds
 * Kestrel to it. It then publishes the reachable address in the shared WireDebugListenState, so
 * snapshots can report it, and runs until the host stops. If binding or running fails before
 * shutdown, the address is cleared and a warning points to the main listener's /debug/wire.
 * ResolveListenUrl lets an environment variable disable the listener or override the default
 * loopback port.
 */
using System.Net;
using System.Net.Sockets;
using Zaltaria.Host.Orc;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Zaltaria.Host.Debug;

/// <summary>
/// Debug listener with <see cref="WireDebugEndpoints"/> at root and <c>/debug/wire</c>.
/// Enabled by default on <see cref="DefaultPort"/>. Set <c>ZALTARIA_DEBUG_LISTEN=off</c> to disable, or a URL to override.
/// </summary>
public sealed class WireDebugListener : BackgroundService
{
    private readonly WireTrace _trace;
    private readonly OrcMuxStatus _mux;
    private readonly HostRuntimeState _runtime;
    private readonly WireDebugListenState _lan;
    private readonly IWebHostEnvironment _env;
    private readonly ILogger<WireDebugListener> _log;

    public const int DefaultPort = 17323;

    public WireDebugListener(
        WireTrace trace,
        OrcMuxStatus mux,
        HostRuntimeState runtime,
        WireDebugListenState lan,
        IWebHostEnvironment env,
        ILogger<WireDebugListener> log)
    {
        _trace = trace;
        _mux = mux;
        _runtime = runtime;
        _lan = lan;
        _env = env;
        _log = log;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var url = ResolveListenUrl(_env.ApplicationName);
        // With no URL the method simply returns, so a disabled listener just ends this background
        // service.
        if (url is null)
        {
            return;
        }

        // Unparsable values, or ones whose port is not positive, are logged and skipped rather
        // than stopping the host.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Port <= 0)
        {
            _log.LogWarning("ZALTARIA_DEBUG_LISTEN is not a URL: {Url}", url);
            return;
        }

        // Dedicated host with its own Kestrel listener for plain JSON requests.
        try
        {
            // Wildcard hosts bind all IPv4 interfaces through IPAddress.Any; any other host binds
            // only the addresses its host part names.
            var anyInterface = uri.Host is "0.0.0.0" or "*" or "+" or "";
            var builder = WebApplication.CreateSlimBuilder();
            // The inner host gets no log providers, so its framework messages are not written
            // alongside the main host's.
            builder.Logging.ClearProviders();
            builder.WebHost.ConfigureKestrel(k =>
            {
                if (anyInterface)
                {
                    k.Listen(IPAddress.Any, uri.Port);
                    return;
                }

                // IP literals bind directly, and loopback names use ListenLocalhost. Other names
                // are resolved through DNS, and each returned address is bound.
                if (IPAddress.TryParse(uri.Host, out var ip))
                {
                    k.Listen(ip, uri.Port);
                }
                else if (uri.IsLoopback)
                {
                    k.ListenLocalhost(uri.Port);
                }
                else
                {
                    foreach (var addr in Dns.GetHostAddresses(uri.Host))
                    {
                        k.Listen(addr, uri.Port);
                    }
                }
            });

            var app = builder.Build();
            // This app's service container has nothing registered, so the handlers pass the
            // injected instances explicitly; / and /debug/wire serve the same snapshot.
            app.MapGet("/", (HttpRequest http) => WireDebugEndpoints.Get(http, _trace, _mux, _runtime, _lan));
            app.MapGet("/debug/wire", (HttpRequest http) => WireDebugEndpoints.Get(http, _trace, _mux, _runtime, _lan));
            app.MapPost("/debug/wire/clear", () => WireDebugEndpoints.Clear(_trace));

            // The address is set before RunAsync, so snapshots from either listener can report it;
            // Authority keeps both host and port.
            _lan.Url = $"http://{uri.Authority}";
            _log.LogInformation("ZALTARIA wire debug on {DebugUrl}/debug/wire and {Local}/debug/wire (last {InCap} in + {OutCap} out + {MediaCap} media).",
                _lan.Url, _runtime.ListenUrl.TrimEnd('/'), 1000, 1000, 1000);
            // The LAN addresses are listed only when the listener binds every interface.
            if (anyInterface)
            {
                try
                {
                    foreach (var lanUrl in Dns.GetHostAddresses(Dns.GetHostName())
                                 .Where(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a))
                                 .Select(a => $"http://{a}:{uri.Port}/debug/wire"))
                    {
                        _log.LogInformation("ZALTARIA wire debug LAN {Url}", lanUrl);
                    }
                }
                catch
                {
                    // best-effort logging only
                }
            }

            await app.RunAsync(stoppingToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
        {
            // The address is cleared so snapshots stop advertising a listener that is not serving.
            // The filter lets exceptions raised during shutdown propagate instead.
            _lan.Url = null;
            _log.LogWarning(ex, "Wire debug listen failed on {Url}. Use {Local}/debug/wire on loopback.", url, _runtime.ListenUrl.TrimEnd('/'));
        }
    }

    internal static string? ResolveListenUrl(string? applicationName = null)
    {
        var env = Environment.GetEnvironmentVariable("ZALTARIA_DEBUG_LISTEN");
        if (string.Equals(env, "off", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        if (!string.IsNullOrWhiteSpace(env))
        {
            return env.Trim();
        }

        // Default for automation runs — do not bind secondary debug port under the test host.
        var process = System.Diagnostics.Process.GetCurrentProcess().ProcessName;
        // The test check runs only when the variable is unset, so an explicit URL still binds
        // under tests.
        if (process.Contains("testhost", StringComparison.OrdinalIgnoreCase) ||
            (applicationName?.Contains("Tests", StringComparison.OrdinalIgnoreCase) == true))
        {
            return null;
        }

        return $"http://127.0.0.1:{DefaultPort}";
    }
}

/// <summary>
/// Mutable holder shared by the listener, which sets Url, and the snapshot routes, which read it;
/// null means no secondary listener is serving.
/// </summary>
public sealed class WireDebugListenState
{
    public string? Url { get; set; }
}
