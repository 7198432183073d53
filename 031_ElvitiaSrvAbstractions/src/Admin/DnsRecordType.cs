namespace Elvitia.Srv.Abstractions.Admin;

/// <summary>The record types a zone holds.</summary>
public enum DnsRecordType
{
    /// <summary>Address.</summary>
    A,
    /// <summary>IPv6 address.</summary>
    AAAA,
    /// <summary>Canonical name.</summary>
    CNAME,
    /// <summary>Text — SPF, DKIM, DMARC, ownership.</summary>
    TXT,
    /// <summary>Mail exchange.</summary>
    MX,
    /// <summary>Name server.</summary>
    NS,
    /// <summary>Certificate authority authorization.</summary>
    CAA,
}

/// <summary>The seam between the cluster and a DNS provider.</summary>
public interface IDnsProvider
{
    /// <summary>Stable provider id, e.g. <c>cloudflare</c>.</summary>
    string Provider { get; }

    /// <summary>Whether the provider accepts credentials right now.</summary>
    Task<bool> IsConfiguredAsync(CancellationToken cancellationToken = default);

    /// <summary>Lists the records of <paramref name="zone"/>, optionally filtered.</summary>
    Task<IReadOnlyList<DnsRecord>> ListAsync(
        string zone,
        DnsRecordType? type = null,
        string? name = null,
        CancellationToken cancellationToken = default);

    /// <summary>Creates or updates the record.</summary>
    Task<DnsRecord> UpsertAsync(string zone, DnsRecord record, CancellationToken cancellationToken = default);

    /// <summary>Deletes a record. Returns true when it existed.</summary>
    Task<bool> DeleteAsync(string zone, string recordId, CancellationToken cancellationToken = default);
}
