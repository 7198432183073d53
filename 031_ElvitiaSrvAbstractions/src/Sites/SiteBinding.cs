using System.Diagnostics.CodeAnalysis;

namespace Elvitia.Srv.Abstractions.Sites;

/// <summary>
/// One host + path binding of a site. <c>PathPrefix</c> enables apps-on-a-hostname with the
/// customer in control: several bindings can share a host under different path prefixes, and
/// the longest matching prefix wins.
/// </summary>
public sealed record SiteBinding
{
    public required string Host { get; init; }

    /// <summary>
    /// The small integer the host is known by on the wire — the route's <c>hostRuntimeId</c>
    /// exchange value, minted by the controller at site creation and never changed (README
    /// §Runtime Identity). 0 until the controller mints one (proposed bindings awaiting DNS).
    /// </summary>
    public int RuntimeId { get; init; }

    /// <summary>
    /// "/" matches every path, so a binding without a prefix is the host's catch-all, and any
    /// longer prefix on the same host takes precedence.
    /// </summary>
    public string PathPrefix { get; init; } = "/";
    /// <summary>
    /// Acme is the default; switching to Byo also needs CertificateId set.
    /// </summary>
    public TlsMode Tls { get; init; } = TlsMode.Acme;

    /// <summary>For <see cref="TlsMode.Byo"/>: the id returned by the PFX upload endpoint.</summary>
    public string? CertificateId { get; init; }

    public bool RedirectHttpToHttps { get; init; } = true;
}
