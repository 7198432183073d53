namespace Elvitia.Srv.Abstractions.Admin;

/// <summary>
/// One DNS record at a customer's authoritative provider (Cloudflare). Wraps Cloudflare's
/// API record concept: the orchestrator advertises node IPs and verification tokens by
/// adding/deleting these against a customer's zone.
/// </summary>
public sealed record DnsRecord
{
    /// <summary>Cloudflare's record id. Present in responses, absent on create.</summary>
    public string? Id { get; init; }

    /// <summary>Fully-qualified domain name (or relative name within the zone).</summary>
    public required string Name { get; init; }

    /// <summary>The record type.</summary>
    public required DnsRecordType Type { get; init; }

    /// <summary>String representation of the value. For A records, the IP. For CNAME, the target.</summary>
    public required string Value { get; init; }

    /// <summary>Time to live, in seconds.</summary>
    public int TtlSeconds { get; init; } = 300;

    /// <summary>Cloudflare-only — when true, the record is fronted by Cloudflare's edge.</summary>
    public bool Proxied { get; init; }

    /// <summary>Priority for MX records. Null for other types.</summary>
    public int? Priority { get; init; }
}
