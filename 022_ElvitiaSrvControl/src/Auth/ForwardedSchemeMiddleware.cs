using System.Collections.Concurrent;
using System.Net;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;

namespace Elvitia.Srv.Control.Auth;

/// <summary>
/// Reads the <c>X-Forwarded-Proto</c> a <em>trusted</em> peer sends and sets the request's scheme from it.
/// The header is only believed when the immediate peer passes <see cref="TrustedProxyList"/>; from any
/// other peer it is ignored and the address is reported once in the log.
/// </summary>
public sealed class ForwardedSchemeMiddleware
{
    public const string HeaderName = "X-Forwarded-Proto";

    /// <summary>One warning per distinct untrusted address, capped so an unbounded set of callers
    /// cannot grow the set or flood the log.</summary>
    private const int MaxReportedAddresses = 32;

    /// <summary>
    /// Keyed by the normalised address; the byte value is unused.
    /// </summary>
    private readonly ConcurrentDictionary<IPAddress, byte> _reported = new();

    private readonly RequestDelegate _next;
    private readonly TrustedProxyList _proxies;
    private readonly ILogger<ForwardedSchemeMiddleware>? _logger;

    public ForwardedSchemeMiddleware(RequestDelegate next, TrustedProxyList proxies,
        ILogger<ForwardedSchemeMiddleware>? logger = null)
        => (_next, _proxies, _logger) = (next, proxies, logger);

    public async Task InvokeAsync(HttpContext context)
    {
        // The trust check runs only when the header yields a usable scheme, so requests without
        // the header never wait for a refresh.
        var scheme = ProxyScheme(context.Request.Headers[HeaderName]);
        if (scheme is not null)
        {
            var remote = context.Connection.RemoteIpAddress;
            // Loopback and configured entries answer at once; only a stale stored or node snapshot
            // waits for a refresh here.
            if (await _proxies.IsTrustedAsync(remote, context.RequestAborted).ConfigureAwait(false))
            {
                // A trusted "http" also applies, demoting a request that arrived here over TLS.
                context.Request.Scheme = scheme;
            }
            else
            {
                ReportUntrusted(remote, scheme);
            }
        }
        await _next(context);
    }

    private void ReportUntrusted(IPAddress? remote, string scheme)
    {
        // Once the cap is reached, no new address is reported for the rest of the process
        // lifetime.
        if (_logger is null || remote is null || _reported.Count >= MaxReportedAddresses)
            return;
        // Normalised so the mapped and plain forms of one client count once, and the suggested /32
        // matches what IsTrustedAsync tests.
        var address = remote.IsIPv4MappedToIPv6 ? remote.MapToIPv4() : remote;
        if (_reported.TryAdd(address, 0))
            _logger.LogWarning(
                "Ignoring X-Forwarded-Proto={Scheme} from untrusted {Address}. "
              + "If this is the proxy node in front of control, add {Address}/{Bits} with "
              + "PUT /api/v1/cluster/trusted-proxies or srv_trusted_proxies_set "
              + "(node endpoints that are hostnames are not resolved).",
                scheme, address.ToString(), address.ToString(),
                address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork ? 32 : 128);
    }

    /// <summary>
    /// The scheme the proxy reports, or null when absent or unusable; when the header lists several hops (<c>https, http</c>) the final value wins.
    /// </summary>
    internal static string? ProxyScheme(StringValues values)
    {
        // Only the last hop counts, across all header lines: "https, http" gives "http", "HTTPS"
        // gives "https", and "https," ends empty and gives null.
        string? last = null;
        foreach (var value in values)
        {
            if (value is null)
                continue;
            foreach (var hop in value.Split(','))
                last = hop.Trim();
        }
        if (string.IsNullOrEmpty(last))
            return null;
        if (last.Equals("https", StringComparison.OrdinalIgnoreCase))
            return "https";
        if (last.Equals("http", StringComparison.OrdinalIgnoreCase))
            return "http";
        return null;
    }
}
