using Elvitia.Srv.Abstractions.Admin;

namespace Elvitia.Srv.Data;

/// <summary>
/// Which log rows belong to a site: rows stored with its id or slug, and untagged rows whose
/// message names it (a "[dmail:slug]" marker or the phrase "site slug").
/// </summary>
public static class LogSiteFilter
{
    private const string MailMarker = "[dmail:";

    /// <summary>The entry as it is stored: a blank site id becomes null, or the slug of a "[dmail:slug]" marker in the message.</summary>
    public static LogEntry Tag(LogEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        if (!string.IsNullOrWhiteSpace(entry.SiteId)) return entry;

        var start = entry.Message.IndexOf(MailMarker, StringComparison.Ordinal);
        var end = start < 0 ? -1 : entry.Message.IndexOf(']', start + MailMarker.Length);
        var slug = end > start ? entry.Message[(start + MailMarker.Length)..end].Trim() : null;
        return entry with { SiteId = string.IsNullOrEmpty(slug) ? null : slug };
    }

    /// <summary>The site's id and slug, looked up by id and then by slug; null when no site matches.</summary>
    public static async Task<(string Id, string Slug)?> ResolveAsync(ISiteStore sites, string idOrSlug, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(sites);
        var site = await sites.GetAsync(idOrSlug, cancellationToken).ConfigureAwait(false)
            ?? await sites.GetBySlugAsync(idOrSlug, cancellationToken).ConfigureAwait(false);
        return site is null ? null : (site.Id, site.Slug);
    }

    /// <summary>Whether a row (its stored site id and message) belongs to the site with this id and slug.</summary>
    public static bool Belongs(string? storedSiteId, string message, string siteId, string slug)
    {
        if (storedSiteId is not null)
            return string.Equals(storedSiteId, siteId, StringComparison.Ordinal)
                || string.Equals(storedSiteId, slug, StringComparison.Ordinal);

        return message.Contains(MailMarker + slug + "]", StringComparison.OrdinalIgnoreCase)
            || message.Contains("site " + slug, StringComparison.OrdinalIgnoreCase);
    }
}
