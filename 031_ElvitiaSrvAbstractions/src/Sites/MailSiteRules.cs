namespace Elvitia.Srv.Abstractions.Sites;

/// <summary>
/// The rules a elvitiaMail site is held to wherever a site is written (REST, admin UI, MCP): one
/// mail site per cluster, one pinned node, and no running state until the mail hostname's PTR is
/// verified. Every rule is a no-op for the other workload kinds.
/// </summary>
public static class MailSiteRules
{
    /// <summary>Message for a mail site asked to run before its PTR is verified.</summary>
    private const string PtrNotVerified = "Verify the mail hostname PTR before publishing MX or starting the site.";

    /// <summary>Lower-cases and trims the mail site's domain names (no trailing dot); other sites are returned as they are.</summary>
    public static Site Normalize(this Site site)
    {
        ArgumentNullException.ThrowIfNull(site);
        if (site.Workload is not ElvitiaMailWorkload mail)
        {
            return site;
        }

        var hosted = new List<MailDomainBinding>(mail.HostedDomains?.Count ?? 0);
        foreach (var binding in mail.HostedDomains ?? Array.Empty<MailDomainBinding>())
        {
            var domain = DomainName(binding.Domain);
            if (domain.Length > 0 && !hosted.Exists(d => d.Domain == domain))
            {
                hosted.Add(binding with { Domain = domain });
            }
        }

        return site with
        {
            Workload = mail with
            {
                MailDomain = DomainName(mail.MailDomain),
                Hostname = DomainName(mail.Hostname),
                HostedDomains = hosted,
            },
        };
    }

    /// <summary>Why the mail site's settings cannot be stored, or null when they can (or it is not a mail site).</summary>
    public static string? Validate(Site site)
    {
        ArgumentNullException.ThrowIfNull(site);
        if (site.Workload is not ElvitiaMailWorkload mail)
        {
            return null;
        }

        if (mail.InstancesPerNode > 1)
        {
            return "A mail site runs one instance: its store lives on one node.";
        }

        if (mail.SmtpPort is < 0 or > 65535 || mail.SubmissionPort is < 0 or > 65535 || mail.SmtpsPort is < 0 or > 65535)
        {
            return "Mail ports must be between 1 and 65535 (0 leaves submission and SMTPS off).";
        }

        if (!IsDomainName(mail.MailDomain, allowEmpty: true) || !IsDomainName(mail.Hostname, allowEmpty: true))
        {
            return $"'{(IsDomainName(mail.MailDomain, true) ? mail.Hostname : mail.MailDomain)}' is not a valid host name.";
        }

        foreach (var hosted in mail.HostedDomains ?? Array.Empty<MailDomainBinding>())
        {
            if (!IsDomainName(hosted.Domain, allowEmpty: false))
            {
                return $"'{hosted.Domain}' is not a valid mailbox domain.";
            }
        }

        return null;
    }

    /// <summary>Why the site may not be (desired) running, or null: a mail site runs only once its PTR is verified.</summary>
    public static string? RefuseRunning(Site site)
    {
        ArgumentNullException.ThrowIfNull(site);
        return site.DesiredState == SiteState.Running && IsGoLiveBlocked(site) ? PtrNotVerified : null;
    }

    /// <summary>True when another site than <paramref name="site"/> (by id) already is a mail site.</summary>
    public static bool IsDuplicateMailSite(Site site, IEnumerable<Site> sites)
    {
        ArgumentNullException.ThrowIfNull(site);
        ArgumentNullException.ThrowIfNull(sites);
        if (site.Workload.Kind != WorkloadKind.ElvitiaMail)
        {
            return false;
        }

        foreach (var other in sites)
        {
            if (other.Workload.Kind == WorkloadKind.ElvitiaMail && !string.Equals(other.Id, site.Id, StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>An unpinned mail site pinned to <paramref name="nodeId"/>; anything else (or no node) unchanged.</summary>
    public static Site WithDefaultPin(Site site, string? nodeId)
    {
        ArgumentNullException.ThrowIfNull(site);
        if (site.Workload.Kind != WorkloadKind.ElvitiaMail
            || !string.IsNullOrWhiteSpace(site.Policy.PinnedNodeId)
            || string.IsNullOrWhiteSpace(nodeId))
        {
            return site;
        }

        return SitePin.With(site, nodeId);
    }

    /// <summary>True for a mail site whose PTR is not verified: no MX is published and it is not started.</summary>
    public static bool IsGoLiveBlocked(Site site)
    {
        ArgumentNullException.ThrowIfNull(site);
        return site.Workload.Kind == WorkloadKind.ElvitiaMail && !site.PtrVerified;
    }

    /// <summary>
    /// PtrVerified for a save of <paramref name="incoming"/> over <paramref name="existing"/>: the stored
    /// proof carries over while the mail hostname stays the same; a form never sets it.
    /// </summary>
    public static bool PreservePtrVerified(Site existing, Site incoming)
    {
        ArgumentNullException.ThrowIfNull(existing);
        ArgumentNullException.ThrowIfNull(incoming);
        return existing.PtrVerified
            && existing.Workload is ElvitiaMailWorkload before
            && incoming.Workload is ElvitiaMailWorkload after
            && DomainName(before.Hostname) == DomainName(after.Hostname);
    }

    /// <summary>
    /// The workload hosting <paramref name="domain"/> for <paramref name="accountId"/>. Returns an equal
    /// workload when it already does; a domain hosted for another account moves to this one.
    /// </summary>
    public static ElvitiaMailWorkload WithHostedDomain(ElvitiaMailWorkload workload, string domain, string accountId)
    {
        ArgumentNullException.ThrowIfNull(workload);
        ArgumentException.ThrowIfNullOrWhiteSpace(domain);
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
        var name = DomainName(domain);
        var hosted = new List<MailDomainBinding>(workload.HostedDomains ?? Array.Empty<MailDomainBinding>());
        var index = hosted.FindIndex(d => DomainName(d.Domain) == name);
        if (index >= 0)
        {
            if (string.Equals(hosted[index].AccountId, accountId, StringComparison.Ordinal))
            {
                return workload;
            }

            hosted[index] = new MailDomainBinding { Domain = name, AccountId = accountId };
        }
        else
        {
            hosted.Add(new MailDomainBinding { Domain = name, AccountId = accountId });
        }

        return workload with { HostedDomains = hosted };
    }

    private static string DomainName(string? name) => (name ?? string.Empty).Trim().TrimEnd('.').ToLowerInvariant();

    private static bool IsDomainName(string? name, bool allowEmpty)
    {
        var value = DomainName(name);
        if (value.Length == 0)
        {
            return allowEmpty;
        }

        return value.Length <= 253
            && value.Split('.').All(label => label.Length is > 0 and <= 63
                && label[0] != '-' && label[^1] != '-'
                && label.All(c => char.IsAsciiLetterOrDigit(c) || c == '-'));
    }
}
