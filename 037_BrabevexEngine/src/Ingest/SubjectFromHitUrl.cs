namespace Brabevex.Engine.Ingest;

/// <summary>
/// Recovers an entity name from a search hit's URL when the page is an entity page with a title
/// slug (".../wiki/New_York_City" → "New York City"). Search/query URLs and slug-less pages give
/// null.
/// </summary>
public static class SubjectFromHitUrl
{
    private static readonly string[] SlugMarkers = { "/wiki/", "/entity/", "/page/" };

    public static string? TryExtract(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return null;
        var path = url.Trim();
        int scheme = path.IndexOf("://", StringComparison.Ordinal);
        if (scheme >= 0) path = path[(scheme + 3)..];
        int end = path.IndexOfAny(['?', '#']);
        if (end >= 0) path = path[..end];

        foreach (var marker in SlugMarkers)
        {
            int at = path.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
            if (at < 0) continue;
            var slug = path[(at + marker.Length)..].Trim('/');
            // A namespaced page ("Special:Search", "Category:X") is not an entity page.
            if (slug.Length == 0 || slug.Contains('/') || slug.Contains(':')) return null;
            string text;
            try { text = Uri.UnescapeDataString(slug); }
            catch (UriFormatException) { return null; }
            text = string.Join(' ', text.Replace('_', ' ').Split(' ', StringSplitOptions.RemoveEmptyEntries));
            return text.Length > 0 ? text : null;
        }
        return null;
    }
}
