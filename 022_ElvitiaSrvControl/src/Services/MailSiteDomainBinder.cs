using Elvitia.Srv.Abstractions.Admin;
using Elvitia.Srv.Abstractions.Sites;
using Elvitia.Srv.Control.Snapshot;
using Elvitia.Srv.Data;

namespace Elvitia.Srv.Control.Services;

/// <summary>
/// Keeps the elvitiaMail site's hosted domains aligned with the managed mail domains.
/// </summary>
/// <remarks>
/// <para>Two operations, each idempotent:</para>
/// <list type="bullet">
///   <item><description><see cref="AttachAsync"/> -- called after a mail domain is attached. Adds
///   the domain to the mail site and republishes the snapshot.</description></item>
///   <item><description><see cref="ReplayOntoAsync"/> -- merges every managed mail domain the site's
///   workload is missing into it.</description></item>
/// </list>
///
/// <para>Neither method writes or republishes the snapshot when the workload is already up to date.</para>
/// </remarks>
public sealed class MailSiteDomainBinder
{
    private readonly ISrvStore _store;
    private readonly SnapshotBuilder _snapshots;

    public MailSiteDomainBinder(ISrvStore store, SnapshotBuilder snapshots)
    {
        _store = store;
        _snapshots = snapshots;
    }

    /// <summary>
    /// Records a newly attached mail domain on the mail site and, when that changes anything,
    /// republishes the desired-state snapshot.
    /// </summary>
    /// <param name="domain">The domain, as the operator typed it -- <see cref="MailSiteRules.WithHostedDomain"/>
    /// normalizes it.</param>
    /// <param name="accountId">The managed mail account behind it.</param>
    public async Task AttachAsync(string domain, string accountId, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(domain);
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);

        var sites = await _store.Sites.ListAsync(cancellationToken).ConfigureAwait(false);
        Site? site = null;
        // Only the first mail site in list order is updated, the same site the secrets reconciler
        // picks.
        foreach (var candidate in sites)
        {
            if (candidate.Workload is ElvitiaMailWorkload)
            {
                site = candidate;
                break;
            }
        }

        if (site?.Workload is not ElvitiaMailWorkload workload)
        {
            // No mail site yet; nothing to update.
            return;
        }

        var updated = MailSiteRules.WithHostedDomain(workload, domain, accountId);
        // This relies on WithHostedDomain returning a value equal to its input when the domain is
        // already hosted for this account. That equality is what keeps repeated calls from writing
        // or publishing.
        if (updated.Equals(workload))
        {
            // Already hosted for this account; nothing to write, nothing to publish.
            return;
        }

        // The site is stored before publishing, so the snapshot includes the new domain.
        await _store.Sites.UpdateAsync(site with { Workload = updated }, cancellationToken).ConfigureAwait(false);
        await _snapshots.PublishAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Merges every managed mail domain the mail site does not already carry into it.
    /// </summary>
    /// <param name="mail">The mail site to update.</param>
    /// <remarks>
    /// Returns the stored site after an update, or <paramref name="mail"/> unchanged when there was
    /// nothing to merge.
    /// </remarks>
    public async Task<Site> ReplayOntoAsync(Site mail, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(mail);

        if (mail.Workload is not ElvitiaMailWorkload workload)
        {
            return mail;
        }

        var domains = await _store.Domains.ListAsync(cancellationToken).ConfigureAwait(false);
        var merged = workload;
        foreach (var domain in domains)
        {
            // Domains without an account are not mail domains here and are skipped.
            if (!string.IsNullOrWhiteSpace(domain.AccountId))
            {
                // All domains are folded into one workload first, so a replay causes at most one
                // write and one publish.
                merged = MailSiteRules.WithHostedDomain(merged, domain.Name, domain.AccountId!);
            }
        }

        if (merged.Equals(workload))
        {
            return mail;
        }

        var updated = mail with { Workload = merged };
        await _store.Sites.UpdateAsync(updated, cancellationToken).ConfigureAwait(false);
        await _snapshots.PublishAsync(cancellationToken).ConfigureAwait(false);

        // Return the stored row, not the caller's copy.
        return await _store.Sites.GetAsync(mail.Id, cancellationToken).ConfigureAwait(false) ?? updated;
    }
}
