using System.Net;
using System.Text.RegularExpressions;

namespace AlnoVio.Server.Update;

/// <summary>
/// Where a self-update is allowed to come from: the release host and repository,
/// and the validation every feed, manifest, package and redirect URL must pass.
/// </summary>
public static partial class UpdateSource
{
    public const string Host = "updates.example";
    public const string Repository = "fenvinor/elvitia-srv";
    public const int MaxRedirects = 5;

    /// <summary>Validate a feed/manifest/package URL before the client is allowed to touch it. https only (a loopback test feed is the only plain-HTTP exception, and only with --insecure), release host only, release asset path only, so a tampered remote file or an off-feed redirect cannot point the update anywhere else.</summary>
    public static Uri Demand(string url, bool loopbackTestOverride, string what)
    {
        // Relative URLs are rejected here rather than resolved.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
            throw new InvalidOperationException($"{what} '{url}' is not an absolute URL");
        Demand(uri, loopbackTestOverride, what);
        return uri;
    }

    /// <summary>The same check on an already-parsed URI (the follow-redirect hop).</summary>
    public static void Demand(Uri uri, bool loopbackTestOverride, string what)
    {
        ArgumentNullException.ThrowIfNull(uri);
        var shown = uri.GetLeftPart(UriPartial.Path);
        // The override relaxes checks only for a loopback URI. Any other host gets the full
        // checks.
        bool loopback = loopbackTestOverride && IsLoopback(uri);
        if (!loopback && !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException($"{what} '{shown}' is not https; refusing (--insecure allows a loopback test feed only)");
        // With the override, https is still allowed on loopback. Any other scheme is refused.
        if (loopback && uri.Scheme is not ("http" or "https"))
            throw new InvalidOperationException($"{what} '{shown}' is not http(s)");
        if (!string.IsNullOrEmpty(uri.UserInfo))
            throw new InvalidOperationException($"{what} carries user info; refusing");
        if (!loopback)
        {
            // IdnHost is the punycode form, so a Unicode lookalike of the host name does not
            // compare equal.
            if (!string.Equals(uri.IdnHost, Host, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException($"{what} host '{uri.Host}' is not {Host}; updates only come from {Host} {Repository} releases");
            // An explicit :443 counts as the default port. Loopback test feeds may use any port.
            if (!uri.IsDefaultPort)
                throw new InvalidOperationException($"{what} uses port {uri.Port}; only the default https port is allowed");
        }
        // Query and fragment are refused even on loopback.
        if (!string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment))
            throw new InvalidOperationException($"{what} '{shown}' has a query or fragment; refusing");
        // The path rule applies to loopback too. AbsolutePath keeps percent escapes, and '%' fails
        // the pattern.
        if (!RouteRegex().IsMatch(uri.AbsolutePath))
            throw new InvalidOperationException($"{what} '{shown}' is not a {Repository} release asset " +
                "(/api/git/repos/fenvinor/elvitia-srv/releases/{version}/assets/{name})");
    }

    /// <summary>The release version of a feed URL, or null when the path is not a release asset.</summary>
    public static string? ReleaseTag(string? url)
    {
        // Only the path is read here, and host and scheme are not checked. For example,
        // ".../releases/1.2.0/assets/pkg.zip" gives "1.2.0".
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
            return null;
        var match = RouteRegex().Match(uri.AbsolutePath);
        return match.Success ? match.Groups["tag"].Value : null;
    }

    /// <summary>
    /// Brackets are trimmed so "[::1]" parses as an IPv6 address.
    /// </summary>
    private static bool IsLoopback(Uri uri) =>
        uri.IsLoopback || (IPAddress.TryParse(uri.Host.Trim('[', ']'), out var ip) && IPAddress.IsLoopback(ip));

    /// <summary>
    /// Tag and asset name exclude '/', so each must be exactly one path segment.
    /// </summary>
    [GeneratedRegex("^/api/git/repos/fenvinor/elvitia-srv/releases/(?<tag>[A-Za-z0-9._-]+)/assets/[A-Za-z0-9._-]+$", RegexOptions.CultureInvariant)]
    private static partial Regex RouteRegex();
}
