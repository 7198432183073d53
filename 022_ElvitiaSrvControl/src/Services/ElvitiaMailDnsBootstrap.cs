using Elvitia.Srv.Abstractions.Admin;
using Elvitia.Srv.Abstractions.Sites;
using Elvitia.Srv.Bundles;
using Elvitia.Srv.Data;
using Elvitia.Srv.Domains;
using Elvitia.Srv.Domains.Cloudflare;
using Microsoft.Extensions.Logging;

namespace Elvitia.Srv.Control.Services;

/// <summary>
/// Publishes a ready elvitiaMail site's DKIM public key as a
/// <c>&lt;selector&gt;._domainkey.&lt;zone&gt;</c> TXT record for every mailbox domain on the site, through
/// the DNS-provider registry.
/// </summary>
public sealed class ElvitiaMailDnsBootstrap
{
    /// <summary>
    /// Zones SRV is explicitly forbidden from writing DNS for. A zone row against one of them is refused here.
    /// </summary>
    internal static readonly IReadOnlyList<string> ProtectedZones = ["elvitia.ai"];

    private readonly ISrvStore _store;
    private readonly DnsProviderRegistry _providers;
    private readonly ControlOptions _options;
    private readonly Microsoft.Extensions.Logging.ILogger<ElvitiaMailDnsBootstrap> _logger;

    public ElvitiaMailDnsBootstrap(ISrvStore store, DnsProviderRegistry providers, ControlOptions options, Microsoft.Extensions.Logging.ILogger<ElvitiaMailDnsBootstrap> logger)
    {
        _store = store;
        _providers = providers;
        _options = options;
        _logger = logger;
    }

    /// <summary>
    /// Publishes the site's DKIM TXT on every mailbox zone, upserting each one so re-running is
    /// safe. Returns the records that were written; throws when no DNS provider is configured at all.
    /// </summary>
    public async Task<IReadOnlyList<DnsRecord>> PublishAsync(Site site, string address, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(site);
        ArgumentException.ThrowIfNullOrWhiteSpace(address);
        if (site.Workload is not ElvitiaMailWorkload workload)
        {
            throw new InvalidOperationException("Mail DNS can only be published for a elvitiaMail site.");
        }

        // The PTR gate runs before the address is checked, so a blocked site is refused whatever
        // address is passed.
        if (MailSiteRules.IsGoLiveBlocked(site))
        {
            throw new InvalidOperationException("Verify the mail hostname PTR before publishing MX or starting the site.");
        }

        if (!System.Net.IPAddress.TryParse(address, out _))
        {
            throw new ArgumentException($"'{address}' is not an IP address.", nameof(address));
        }

        // A blank selector falls back to "elvitia". Whitespace is trimmed before validation, so "
        // s1 " is accepted as "s1".
        var selector = string.IsNullOrWhiteSpace(workload.DkimSelector) ? "elvitia" : workload.DkimSelector.Trim();
        if (!IsValidSelector(selector))
        {
            throw new InvalidOperationException($"DKIM selector '{selector}' is invalid. Use letters, digits and hyphens (dot-separated labels, max 63 chars each).");
        }

        (var resolvedZones, var skippedProtected) = await ResolveZonesAsync(site, workload, cancellationToken).ConfigureAwait(false);
        // ResolveZonesAsync throws on its own for a missing or foreign row. An empty result here
        // means either no names at all or only protected ones, and the message tells the two
        // apart.
        if (resolvedZones.Count == 0)
        {
            throw new InvalidOperationException(skippedProtected > 0
                ? "Every mailbox domain on this site is in a protected zone (e.g. elvitia.ai) that SRV never writes DNS for. Nothing was published."
                : "No domain is attached to this site. Attach the mailbox domain first.");
        }

        // The key is read only after zones resolve, so an unattached or foreign domain is reported
        // ahead of a missing key.
        var dkim = await ReadDkimTxtAsync(site, workload, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("No DKIM key is available. Create the site so bootstrap can generate one.");
        // Providers are resolved for every zone before any write, so a missing provider throws
        // with nothing published.
        var targets = new List<(ManagedDomain Zone, IDnsProvider Provider)>();
        foreach (var domain in resolvedZones)
        {
            // The zone's own provider is tried first, then any configured provider.
            var provider = _providers.Find(domain.DnsProvider)
                ?? await _providers.FindConfiguredAsync(cancellationToken).ConfigureAwait(false)
                ?? throw new InvalidOperationException("No DNS provider is configured. Add credentials under /api/v1/providers.");
            targets.Add((domain, provider));
        }

        var saved = new List<DnsRecord>();
        var failures = new List<MailDnsZoneFailure>();
        foreach (var t in targets)
        {
            var domain = t.Zone;
            var provider = t.Provider;
            // Only provider, HTTP and timeout errors count as a zone failure. A
            // TaskCanceledException is a failure only while the caller's token is not cancelled; a
            // real cancellation propagates and stops the loop.
            try
            {
                saved.AddRange(await PublishZoneAsync(provider, domain.Name, selector, dkim, cancellationToken).ConfigureAwait(false));
                _logger.LogInformation("Published DKIM for site {Slug} on {Domain}.", site.Slug, domain.Name);
            }
            catch (Exception ex) when (ex is DnsProviderException or System.Net.Http.HttpRequestException || ex is TaskCanceledException && !cancellationToken.IsCancellationRequested)
            {
                // A single zone must not mask the rest: record the failure and keep going, then fail at the end.
                failures.Add(new MailDnsZoneFailure(domain.Name, ex.Message));
                _logger.LogWarning(ex, "Publishing DKIM for site {Slug} on {Domain} failed: {Error}", site.Slug, domain.Name, ex.Message);
            }
        }

        // Published is derived as targets minus failures. For example, 3 targets with 1 failure
        // logs 2 published.
        _logger.LogInformation("Mail DNS for site {Slug}: {Published} zone(s) published, {Failed} failed.", site.Slug, targets.Count - failures.Count, failures.Count);
        if (failures.Count > 0)
        {
            // Records already written are carried on the exception. Zones that succeeded keep
            // their TXT.
            throw new MailDnsPublishException(saved, failures);
        }

        return saved;
    }

    private static async Task<IReadOnlyList<DnsRecord>> PublishZoneAsync(IDnsProvider provider, string zone, string selector, string dkim, CancellationToken cancellationToken)
    {
        // The name is relative to the zone passed to UpsertAsync. Selector "s1" gives
        // "s1._domainkey", and the TTL is 300 seconds.
        var record = new DnsRecord
        {
            Name = selector + "._domainkey",
            Type = DnsRecordType.TXT,
            Value = DkimTxt.Chunk(dkim),
            TtlSeconds = 300
        };
        var dkimRecord = await provider.UpsertAsync(zone, record, cancellationToken).ConfigureAwait(false);
        return [dkimRecord];
    }

    /// <summary>
    /// Whether <paramref name="zone"/> is inside a zone SRV is not allowed to write DNS for.
    /// </summary>
    internal static bool IsProtectedZone(string zone)
    {
        // Comparison is ordinal on the lowercased name, so ProtectedZones entries must be
        // lowercase with no trailing dot. "Mail.Elvitia.AI." matches through the suffix check. The
        // "." prefix keeps "notelvitia.ai" from matching.
        var normalized = zone.Trim().TrimEnd('.').ToLowerInvariant();
        foreach (var protectedZone in ElvitiaMailDnsBootstrap.ProtectedZones)
        {
            if (normalized == protectedZone || normalized.EndsWith("." + protectedZone, StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// A DKIM selector applied as a TXT <i>name</i>, so anything the provider would reject outright is refused here
    /// first — both so the failure is named in plain terms and so a malformed selector can never reach the provider.
    /// </summary>
    internal static bool IsValidSelector(string selector)
    {
        // The 200 cap applies to the whole selector and 63 to each label. An empty label, as in
        // "a..b" or a leading or trailing dot, fails the length test.
        if (string.IsNullOrEmpty(selector) || selector.Length > 200)
        {
            return false;
        }

        foreach (var label in selector.Split('.'))
        {
            if (label.Length is < 1 or > 63 || label[0] == '-' || label[^1] == '-')
            {
                return false;
            }

            foreach (var c in label)
            {
                // Underscores and non-ASCII letters are rejected.
                if (!char.IsAsciiLetterOrDigit(c) && c != '-')
                {
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// The domain records for each zone SRV writes DNS on — the hosted mailbox domains and the mail domain —
    /// skipping protected zones and refusing rows owned by another site or account.
    /// </summary>
    private async Task<(List<ManagedDomain> Zones, int SkippedProtected)> ResolveZonesAsync(Site site, ElvitiaMailWorkload workload, CancellationToken cancellationToken)
    {
        // A null account id means the name is checked by site ownership; a non-null one means it
        // is checked by account.
        var names = new List<(string Name, string? AccountId)>();
        foreach (var hosted in workload.HostedDomains)
        {
            // A hosted domain with no account id is passed as empty. It is therefore checked by
            // account, and an empty id never counts as owned.
            AddZoneName(names, hosted.Domain, hosted.AccountId ?? string.Empty);
        }

        // The mail domain is added last. If it repeats a hosted domain, the hosted entry and its
        // account check win.
        AddZoneName(names, workload.MailDomain, null);

        var zones = new List<ManagedDomain>();
        var skippedProtected = 0;
        foreach (var (name, accountId) in names)
        {
            // Protected names are counted and never looked up in the store.
            if (IsProtectedZone(name))
            {
                skippedProtected++;
                _logger.LogWarning("Skipping mail DNS for {Domain}: SRV never writes DNS for that zone.", name);
                continue;
            }

            // A missing row aborts the whole publish before any record is written.
            var zone = await _store.Domains.FindByNameAsync(name, cancellationToken).ConfigureAwait(false)
                ?? throw new InvalidOperationException($"Mailbox domain '{name}' is not in Domains. Attach it with srv domain add.");
            var owned = accountId is not null
                ? !string.IsNullOrWhiteSpace(accountId) && string.Equals(zone.AccountId, accountId, StringComparison.Ordinal)
                : string.Equals(zone.SiteId, site.Id, StringComparison.Ordinal);
            if (!owned)
            {
                // The message depends on whether the row carries any owner at all: another owner
                // versus nobody.
                throw new InvalidOperationException((accountId is not null ? !string.IsNullOrWhiteSpace(zone.AccountId) : !string.IsNullOrWhiteSpace(zone.SiteId))
                    ? $"Mailbox domain '{name}' belongs to another site/account. SRV only writes DNS for domains attached to this site/account."
                    : $"Mailbox domain '{name}' is not attached to this site/account. Attach it before publishing.");
            }

            zones.Add(zone);
        }

        return (zones, skippedProtected);
    }

    private static void AddZoneName(List<(string Name, string? AccountId)> names, string domain, string? accountId)
    {
        if (string.IsNullOrWhiteSpace(domain))
        {
            return;
        }

        // Names are compared after trimming, removing one trailing dot and lowercasing. The first
        // occurrence is kept.
        var normalized = domain.Trim().TrimEnd('.').ToLowerInvariant();
        foreach (var existing in names)
        {
            if (string.Equals(existing.Name, normalized, StringComparison.Ordinal))
            {
                return;
            }
        }

        names.Add((normalized, accountId));
    }

    private async Task<string?> ReadDkimTxtAsync(Site site, ElvitiaMailWorkload workload, CancellationToken cancellationToken)
    {
        // Preferred: the dkim.pem key itself, re-read from the secrets bundle or dev path of the site.
        var pem = await ReadDkimPemAsync(workload, cancellationToken).ConfigureAwait(false);
        // The public TXT is re-derived from the private key, so it matches whatever key is
        // currently in the bundle or dev path.
        if (!string.IsNullOrWhiteSpace(pem))
        {
            return DkimKey.PublicTxt(pem);
        }

        // Fallback: the public key written to the state directory when the key was created.
        var publicTxt = System.IO.Path.Combine(_options.StateDirectory, $"daisimail-{site.Slug}-dkim.txt");
        // This file name matches the one ElvitiaMailSiteBootstrap writes. Its content is trimmed,
        // and a blank file counts as no key.
        if (!System.IO.File.Exists(publicTxt))
        {
            return null;
        }

        var text = (await System.IO.File.ReadAllTextAsync(publicTxt, cancellationToken).ConfigureAwait(false)).Trim();
        return text.Length > 0 ? text : null;
    }

    /// <summary>
    /// The SPF TXT already on a zone, or null where there is none. Matched on the <c>v=spf1</c> prefix rather
    /// than the whole value, so a record the operator curated with extra IP blocks still counts as present.
    /// </summary>
    internal static DnsRecord? FindSpf(IReadOnlyList<DnsRecord> records)
    {
        foreach (var record in records)
        {
            // Only TXT records are considered, and the first SPF match is returned.
            if (record.Type != DnsRecordType.TXT)
            {
                continue;
            }

            // One leading quote is stripped, so a stored value of "\"v=spf1 ..." still matches,
            // case-insensitively.
            var value = record.Value.Trim().TrimStart('"');
            if (value.StartsWith("v=spf1", StringComparison.OrdinalIgnoreCase))
            {
                return record;
            }
        }

        return null;
    }

    /// <summary>The site's <c>dkim.pem</c> from its activated bundle or its dev <c>SecretsPath</c>, or null when neither holds one.</summary>
    private async Task<string?> ReadDkimPemAsync(ElvitiaMailWorkload workload, CancellationToken cancellationToken)
    {
        // A missing bundle row, missing archive or blank entry all fall through to the dev path.
        if (!string.IsNullOrWhiteSpace(workload.SecretsPackageId))
        {
            var bundle = await _store.Bundles.GetAsync(workload.SecretsPackageId, cancellationToken).ConfigureAwait(false);
            if (bundle is not null && System.IO.File.Exists(bundle.StoragePath))
            {
                var fromBundle = MailSecretsFiles.ReadEntry(bundle.StoragePath, "dkim.pem");
                if (!string.IsNullOrWhiteSpace(fromBundle))
                {
                    return fromBundle;
                }
            }
        }

        if (!string.IsNullOrWhiteSpace(workload.SecretsPath))
        {
            var devPath = System.IO.Path.Combine(workload.SecretsPath, "dkim.pem");
            if (System.IO.File.Exists(devPath))
            {
                return await System.IO.File.ReadAllTextAsync(devPath, cancellationToken).ConfigureAwait(false);
            }
        }

        return null;
    }

    /// <summary>
    /// The name a host occupies relative to its zone, as providers store it: <c>@</c> for the apex, otherwise the
    /// leading labels. A host outside the zone is returned whole.
    /// </summary>
    internal static string RelativeName(string hostname, string zone)
    {
        // "mail.example.com" in "example.com" gives "mail", the zone itself gives "@", and
        // "other.net" stays "other.net". The slice drops the zone length plus its dot.
        var host = hostname.Trim().TrimEnd('.').ToLowerInvariant();
        var zoneName = zone.Trim().TrimEnd('.').ToLowerInvariant();
        if (host == zoneName)
        {
            return "@";
        }

        return host.EndsWith("." + zoneName, StringComparison.Ordinal)
            ? host[..^(zoneName.Length + 1)]
            : host;
    }
}

/// <summary>
/// One zone the Control could not publish on, so release fails with the zone named instead of swallowing the error.
/// </summary>
/// <param name="Zone">The zone the Control was writing on.</param>
/// <param name="Error">Why that write failed.</param>
public sealed record MailDnsZoneFailure(string Zone, string Error);

/// <summary>
/// The DKIM → DNS hook could not publish onto every zone, so the site release must stop. Carries the records that
/// <b>did</b> publish.
/// </summary>
public sealed class MailDnsPublishException : Exception
{
    /// <param name="published">The records that did land before a zone failed, so the caller can still surface them.</param>
    /// <param name="failures">One entry per zone the Control could not publish on.</param>
    public MailDnsPublishException(IReadOnlyList<DnsRecord> published, IReadOnlyList<MailDnsZoneFailure> failures)
        : base(Describe(published, failures))
    {
        Published = published;
        Failures = failures;
    }

    /// <summary>The records that did land before a zone failed, so the caller can still surface them.</summary>
    public IReadOnlyList<DnsRecord> Published { get; }

    /// <summary>One entry per zone the Control could not publish on.</summary>
    public IReadOnlyList<MailDnsZoneFailure> Failures { get; }

    private static string Describe(IReadOnlyList<DnsRecord> published, IReadOnlyList<MailDnsZoneFailure> failures)
    {
        // Example message: "DKIM published on 2 zone(s), failed on 1: a.com: timeout. Re-run ..."
        var zones = string.Join("; ", failures.Select(f => $"{f.Zone}: {f.Error}"));
        return $"DKIM published on {published.Count} zone(s), failed on {failures.Count}: {zones}. "
            + "Re-run to retry; it is safe to repeat.";
    }
}
