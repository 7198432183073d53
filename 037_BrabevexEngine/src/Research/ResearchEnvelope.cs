namespace Brabevex.Engine.Research;

/// <summary>
/// Pure JSON ENVELOPE reading for the network research path: did the internet
/// actually have this page, and what is in it. Split out as static so the
/// decisions test with no network at all.
/// </summary>
public static class ResearchEnvelope
{
    /// <summary>
    /// True when the envelope is the research service's own "no such page"
    /// answer rather than a document. The title reads "Article Not Found" or
    /// "Page Not Found", or starts with "Search results". This keys on the
    /// title rather than on HTTP status, because a missing page can still be
    /// reported as 200.
    /// </summary>
    public static bool IsNotFoundEnvelope(string body)
    {
        ArgumentNullException.ThrowIfNull(body);
        var title = ExtractJsonStringField(body, "title");
        if (title is null) return false;
        return title.Contains("Article Not Found", StringComparison.Ordinal)
            || title.Contains("Page Not Found", StringComparison.Ordinal)
            || title.StartsWith("Search results", StringComparison.Ordinal);
    }

    /// <summary>
    /// Pull readable text out of a document envelope for SKIM purposes:
    /// the <c>markdown</c> field, else the <c>plainText</c> field, else the
    /// raw body.
    /// </summary>
    public static string ExtractSkimMarkdown(string body)
    {
        ArgumentNullException.ThrowIfNull(body);
        if (ExtractJsonStringField(body, "markdown") is { } md) return md;
        if (ExtractJsonStringField(body, "plainText") is { } pt) return pt;
        // Not enveloped — the raw body may already be the document text.
        // Skim it as-is.
        return body;
    }

    /// <summary>
    /// Pull (link url, link-local markdown) pairs out of a research envelope,
    /// in document order. Each <c>"url"</c> field opens a hit that runs up to
    /// the next <c>"url"</c> field; its text is the first <c>markdown</c> or
    /// <c>plainText</c> field inside that span. A hit with no text is skipped.
    /// </summary>
    public static IReadOnlyList<(string Url, string Markdown)> ExtractResearchHits(string body)
    {
        ArgumentNullException.ThrowIfNull(body);
        var hits = new List<(string Url, string Markdown)>();
        var i = 0;
        while (i < body.Length)
        {
            // The search is for the key with no space before the value; a "url" field written as
            // "url": "…" is not matched and opens no hit.
            var urlKey = body.IndexOf("\"url\":\"", i, StringComparison.Ordinal);
            if (urlKey < 0) break;
            var vStart = urlKey + "\"url\":\"".Length;
            // A URL containing an escaped quote ends early here; the URL value is sliced raw and
            // is not unescaped.
            var vEnd = body.IndexOf('"', vStart);
            if (vEnd < 0) break;
            var url = body[vStart..vEnd];

            // The hit spans from this url's closing quote up to the next url field.
            var nextUrl = body.IndexOf("\"url\":\"", vEnd + 1, StringComparison.Ordinal);
            var objEnd = nextUrl < 0 ? body.Length : nextUrl;
            // The span starts after the url's closing quote, so a url key can never be read as
            // this hit's text field.
            var obj = body[(vEnd + 1)..objEnd];

            var mdKey = obj.IndexOf("\"markdown\"", StringComparison.Ordinal);
            var ptKey = obj.IndexOf("\"plainText\"", StringComparison.Ordinal);
            // Whichever text field comes first in the span wins, so a hit whose plainText precedes
            // its markdown yields the plainText.
            var keyAt = mdKey >= 0 && ptKey >= 0 ? System.Math.Min(mdKey, ptKey)
                : mdKey >= 0 ? mdKey
                : ptKey >= 0 ? ptKey : (int?)null;
            if (keyAt is { } k)
            {
                // Slicing from the key means ExtractSkimMarkdown reads this hit's field and not an
                // earlier one elsewhere in the body. If the field's value is not a string, the
                // slice itself comes back as the text.
                var md = ExtractSkimMarkdown(obj[k..]);
                if (md.Length > 0) hits.Add((url, md));
            }
            // Jumping to the next url key (or to the end) guarantees progress, so the loop always
            // terminates.
            i = objEnd;
        }
        return hits;
    }

    /// <summary>
    /// Minimal, dependency-free JSON string-field pull. Handles the common
    /// escapes. First match wins. Returns null when the field is absent or
    /// its value is not a string.
    /// </summary>
    public static string? ExtractJsonStringField(string body, string field)
    {
        ArgumentNullException.ThrowIfNull(body);
        ArgumentNullException.ThrowIfNull(field);
        var key = $"\"{field}\"";
        // Only the first occurrence of the key is examined, at any nesting depth; if its value is
        // not a string the result is null even when a later field of that name holds one.
        var keyAt = body.IndexOf(key, StringComparison.Ordinal);
        if (keyAt < 0) return null;
        var afterKey = keyAt + key.Length;
        if (afterKey >= body.Length) return null;
        // The colon is searched from the key onward without checking what lies between them.
        var colon = body.IndexOf(':', afterKey);
        if (colon < 0) return null;
        var i = colon + 1;
        while (i < body.Length && char.IsWhiteSpace(body[i])) i++;
        // A number, object, null or bool value returns null here, which callers read as an absent
        // field.
        if (i >= body.Length || body[i] != '"') return null;
        i++;

        // Capacity is the remaining length, an upper bound on the decoded value, so the builder
        // never grows.
        var sb = new System.Text.StringBuilder(body.Length - i);
        while (i < body.Length)
        {
            var c = body[i];
            if (c == '\\' && i + 1 < body.Length)
            {
                var esc = body[i + 1];
                char unesc;
                switch (esc)
                {
                    case 'n': unesc = '\n'; break;
                    case 't': unesc = '\t'; break;
                    case 'r': unesc = '\r'; break;
                    case '"': unesc = '"'; break;
                    case '\\': unesc = '\\'; break;
                    case '/': unesc = '/'; break;
                    case 'u':
                        if (i + 5 < body.Length)
                        {
                            if (uint.TryParse(body[(i + 2)..(i + 6)],
                                    System.Globalization.NumberStyles.HexNumber,
                                    System.Globalization.CultureInfo.InvariantCulture,
                                    out var codePoint))
                            {
                                try { sb.Append(char.ConvertFromUtf32((int)codePoint)); }
                                catch (ArgumentOutOfRangeException) { /* surrogate half — drop */ }
                            }
                            i += 6;
                            continue;
                        }
                        unesc = esc;
                        break;
                    // Unknown escapes keep the escaped character and drop the backslash; "\b"
                    // gives 'b'.
                    default: unesc = esc; break;
                }
                sb.Append(unesc);
                i += 2;
                continue;
            }
            if (c == '"') return sb.ToString();
            sb.Append(c);
            i++;
        }
        // Un-terminated string at EOF: return what was read.
        return sb.ToString();
    }
}
