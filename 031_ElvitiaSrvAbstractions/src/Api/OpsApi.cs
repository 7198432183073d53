/*
 * Immutable request and response shapes for the ops HTTP API: bootstrap cluster setup, telemetry
 * ingest results, domain and site operations, and provider credential state. Every property is
 * init-only, so values are fixed once a record is built. Members marked required must be set by
 * any object initializer, while the rest fall back to the defaults given here.
 */
using System.Text.Json.Serialization;
using Elvitia.Srv.Abstractions.Admin;
using Elvitia.Srv.Abstractions.Config;
using Elvitia.Srv.Abstractions.Control;

namespace Elvitia.Srv.Abstractions.Api;

/// <summary>Partial cluster setup for the one-shot bootstrap apply.</summary>
public sealed record ClusterSetup
{
    /// <summary>
    /// Starts from ClusterSettings.Default, so a partial setup that omits settings still holds a
    /// full settings object rather than null.
    /// </summary>
    public ClusterSettings Settings { get; init; } = ClusterSettings.Default;
    /// <summary>
    /// Defaults to an empty list, so an omitted host list means no hosts rather than null.
    /// </summary>
    public IReadOnlyList<HostSetup> Hosts { get; init; } = [];
    public string? JoinToken { get; init; }
    public ClusterDebug? Debug { get; init; }
}

/// <summary>POST <c>/api/telemetry</c> ingest response.</summary>
public sealed record IngestResponse
{
    public bool Ingested { get; init; }
    public int Events { get; init; }
    public string? SegmentId { get; init; }
}

/// <summary>Attach-a-domain request (POST <c>/api/domains/attach</c>).</summary>
public sealed record AttachDomainRequest
{
    public required string Name { get; init; }
    public bool Register { get; init; }
    /// <summary>
    /// Unless set, Years is 1 and AutoRenew is true.
    /// </summary>
    public int Years { get; init; } = 1;
    public bool AutoRenew { get; init; } = true;
    public string? DnsProvider { get; init; }
    public IReadOnlyList<string> Nameservers { get; init; } = [];
    public string? SiteId { get; init; }
    public string? AccountId { get; init; }
    public DomainContact? Contact { get; init; }
}

/// <summary>Point-at request (POST <c>/api/sites/{id}/point-at</c>).</summary>
public sealed record PointAtRequest
{
    public required string Address { get; init; }
    /// <summary>
    /// Unlike the other lists here this is nullable, so leaving it unset stays distinct from an
    /// explicitly empty list.
    /// </summary>
    public IReadOnlyList<string>? Names { get; init; }
    public bool Proxied { get; init; }
}

/// <summary>Mail-DNS request (POST <c>/api/domains/{name}/mail</c>).</summary>
public sealed record MailDnsRequest
{
    public required string Address { get; init; }
}

/// <summary>Certificate-issue request (POST <c>/api/sites/{id}/certificate</c>).</summary>
public sealed record IssueCertificateRequest
{
    public IReadOnlyList<string> DnsNames { get; init; } = [];
}

/// <summary>Pin-site request (POST <c>/api/sites/{id}/pin</c>).</summary>
public sealed record PinSiteRequest
{
    public required string Node { get; init; }
}

/// <summary>Mail-PTR request (POST <c>/api/domains/{name}/mail-ptr</c>).</summary>
public sealed record MailPtrRequest
{
    public required string Name { get; init; }
    public required string Address { get; init; }
}

/// <summary>Registrar / DNS-hosting provider credential state.</summary>
public sealed record ProviderStatus
{
    public required string Provider { get; init; }
    public required string Kind { get; init; }
    /// <summary>
    /// Unless set, this is false, so a provider counts as unconfigured.
    /// </summary>
    public bool Configured { get; init; }
}
