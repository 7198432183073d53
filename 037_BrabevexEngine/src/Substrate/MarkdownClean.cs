using System.Text;
using Brabevex.Engine.Research;

namespace Brabevex.Engine.Substrate;

/// <summary>
/// Pure markdown -> prose-only cleaner. Regex-free, span-walking.
///
/// <para>The substrate ingests fetched corpora as prose. Raw bytes from
/// Grokipedia / Wikipedia / news / community / code sites carry markup
/// residue (<c>**bold**</c>, <c>[link](url)</c>, inline code fences, HTML
/// tags, citation markers, trailing page chrome) that pollutes the
/// asserted segment-word set. <see cref="MarkdownClean"/> runs upstream
/// of the segmenter to produce clean prose.</para>
///
/// <para>Span-walking only: no <c>Regex</c>, no compiled rules. Each
/// source-specific cleaner composes a small set of generic primitives
/// (<see cref="StripEmphasis"/>, <see cref="StripInlineCode"/>,
/// <see cref="StripCodeBlocks"/>, <see cref="StripHtmlTags"/>, ...) with
/// per-source trailing-noise stripping. Deterministic: the same
/// <c>(source, markdown)</c> pair always yields the same prose.</para>
/// </summary>
public static class MarkdownClean
{
    /// <summary>
    /// Clean any markdown blob to prose. Runs the full source-agnostic
    /// stack: mojibake repair, code blocks, inline code, HTML tags,
    /// entity decoding, images, links, URLs, bracket escapes, citation
    /// markers, emphasis, line markers (headings, blockquotes, lists,
    /// tables), whitespace collapse.
    /// </summary>
    public static string CleanMarkdown(string md)
    {
        ArgumentNullException.ThrowIfNull(md);
        // Order matters: code is removed before tags and entities so code contents are never read
        // as markup; entities are decoded after tags so a decoded "&lt;b&gt;" survives as literal
        // text; images are removed before links so "![x](y)" is not flattened to "!x"; brackets
        // are unescaped before citation stripping so "\[1\]" is caught.
        return CollapseWhitespace(
            StripLineMarkers(
                StripEmphasis(
                    StripCitationMarkers(
                        UnescapeBrackets(
                            StripUrls(
                                StripLinks(
                                    StripImages(
                                        DecodeEntities(
                                            StripHtmlTags(
                                                StripInlineCode(
                                                    StripCodeBlocks(
                                                        RepairMojibake(md)))))))))))));
    }

    /// <summary>
    /// Prose cleanup for harvested/teaching surfaces. Removes markup, bare
    /// reference hosts, URL residue, citation punctuation leftovers, and
    /// whitespace noise. The result may still contain proper-name
    /// apostrophes and sentence punctuation from real prose.
    /// </summary>
    public static string CleanProseSurface(string surface)
    {
        ArgumentNullException.ThrowIfNull(surface);
        if (surface.Length == 0) return string.Empty;

        // Angle-bracket URLs are removed before CleanMarkdown because StripHtmlTags would drop the
        // brackets but keep the URL text inside.
        var s = StripAngleBracketUrls(surface);
        s = CleanMarkdown(s);
        s = StripBareReferenceHosts(s);
        // A second pass catches bracketed URLs that only become visible after entity decoding
        // turns &lt; and &gt; into brackets.
        s = StripAngleBracketUrls(s);
        s = CollapseWhitespace(s).Trim();

        // Trailing separators are peeled only when not preceded by a letter or digit, so "end."
        // keeps its period but "end ," or a lone "." loses the dangling mark.
        while (s.Length > 0
            && s[^1] is ',' or '.' or ':' or ';'
            && !(s.Length > 1 && char.IsLetterOrDigit(s[^2])))
        {
            s = s[..^1].TrimEnd();
        }

        return s.Trim();
    }

    /// <summary>
    /// True when a harvested surface is structural/citation noise rather
    /// than an admissible prose span. Detector, not silent cleanup.
    /// </summary>
    public static bool IsReferenceNoise(string surface)
    {
        if (string.IsNullOrWhiteSpace(surface)) return true;

        var raw = surface.Trim();
        // Checked on the raw text because cleaning strips angle brackets and the URL test would
        // then depend on StripUrls; ten characters is the minimum length accepted for this
        // shortcut.
        if (raw.Length >= 10 && raw[0] == '<' && raw[^1] == '>'
            && (raw.Contains("://", StringComparison.Ordinal)
                || raw.Contains("wikipedia.org", StringComparison.OrdinalIgnoreCase)
                || raw.Contains("wikidata.org", StringComparison.OrdinalIgnoreCase)))
            return true;

        var s = CleanProseSurface(surface);
        if (s.Length == 0) return true;
        if (s.Contains("://", StringComparison.Ordinal)) return true;

        var lower = s.ToLowerInvariant();
        if (lower.Contains("wikipedia.org", StringComparison.Ordinal)
            || lower.Contains("wikidata.org", StringComparison.Ordinal)
            || lower.Contains("grokipedia", StringComparison.Ordinal))
            return true;

        if (lower is "see also" or "references" or "external links" or "further reading"
            or "notes" or "bibliography")
            return true;

        // Reached only if cleaning leaves these literals; they are bracket shells left after their
        // contents were removed.
        if (lower is "<>" or "()")
            return true;

        return false;
    }

    private static string StripAngleBracketUrls(string s)
    {
        var sb = new StringBuilder(s.Length);
        int i = 0;
        while (i < s.Length)
        {
            if (s[i] == '<')
            {
                // An unclosed '<' is copied through as text; only a bracket with a later '>' is a
                // candidate for removal.
                int close = s.IndexOf('>', i + 1);
                if (close > i)
                {
                    var inner = s[(i + 1)..close].Trim();
                    if (inner.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                        || inner.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                        || inner.StartsWith("www.", StringComparison.OrdinalIgnoreCase)
                        || inner.Contains("wikipedia.org", StringComparison.OrdinalIgnoreCase)
                        || inner.Contains("wikidata.org", StringComparison.OrdinalIgnoreCase)
                        || inner.Contains("grokipedia", StringComparison.OrdinalIgnoreCase)
                        || inner.Length == 0)
                    {
                        i = close + 1;
                        continue;
                    }
                }
            }
            sb.Append(s[i]);
            i++;
        }
        return sb.ToString();
    }

    private static string StripBareReferenceHosts(string s)
    {
        ReadOnlySpan<string> hosts = ["wikipedia.org", "wikidata.org", "grokipedia.com"];
        var sb = new StringBuilder(s.Length);
        int i = 0;
        while (i < s.Length)
        {
            bool replaced = false;
            foreach (var host in hosts)
            {
                // Each host is searched from i on its own, and the first host in list order that
                // qualifies wins, not the earliest occurrence in the text.
                int hostStart = s.IndexOf(host, i, StringComparison.OrdinalIgnoreCase);
                if (hostStart < 0) continue;

                int labelStart = hostStart;
                // Backs up over subdomain labels, so "en.wikipedia.org" is removed whole rather
                // than leaving "en." behind.
                while (labelStart > i
                    && (char.IsAsciiLetterOrDigit(s[labelStart - 1])
                        || s[labelStart - 1] is '-' or '.'))
                {
                    labelStart--;
                }
                // A host glued to other text, such as "foo/wikipedia.org", is skipped so only
                // standalone host tokens are cut; that host is then not tried again at this
                // position.
                if (labelStart > i
                    && !char.IsWhiteSpace(s[labelStart - 1])
                    && s[labelStart - 1] is not ('"' or '\'' or '(' or '[' or '<'))
                    continue;

                if (labelStart > i) sb.Append(s, i, labelStart - i);

                int end = hostStart + host.Length;
                // Consumes the rest of the token, for example a path like "/wiki/X", up to
                // whitespace or '<'.
                while (end < s.Length && !char.IsWhiteSpace(s[end]) && s[end] is not '<')
                    end++;

                i = end;
                replaced = true;
                break;
            }
            if (!replaced)
            {
                sb.Append(s, i, s.Length - i);
                break;
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Per-source cleaning with knowledge of source-specific trailing
    /// noise. Source-agnostic markdown removal first, then per-source
    /// trailing-noise drop.
    /// </summary>
    public static string CleanFor(SourceKind source, string md)
    {
        ArgumentNullException.ThrowIfNull(md);
        var basic = CleanMarkdown(md);
        return source switch
        {
            SourceKind.Grokipedia => CleanGrokipedia(basic),
            SourceKind.Wikipedia  => CleanWikipedia(basic),
            SourceKind.News       => CleanNews(basic),
            SourceKind.Community  => CleanCommunity(basic),
            SourceKind.Code       => CleanCode(basic),
            _                     => basic,
        };
    }

    // ---- Mojibake repair -------------------------------------------------

    /// <summary>
    /// Reverse UTF-8-decoded-as-Latin-1 corruption. Re-decodes each maximal
    /// run of two or more high-bit chars through a UTF-8 decoder; replaces
    /// the run with the decoded text on success, and keeps it as it was on
    /// a malformed sequence.
    /// </summary>
    public static string RepairMojibake(string s)
    {
        // Iterate until stable (handles nested corruption from repeated
        // copy-paste). Bounded by 3 passes.
        var cur = s;
        // Each pass can unwrap one layer of double encoding; three passes cap the work on text
        // that never settles.
        for (int pass = 0; pass < 3; pass++)
        {
            var repaired = RepairMojibakePass(cur);
            if (repaired == cur) break;
            cur = repaired;
        }
        return cur;
    }

    private static string RepairMojibakePass(string s)
    {
        var sb = new StringBuilder(s.Length);
        int i = 0;
        while (i < s.Length)
        {
            if (s[i] < 0x80) { sb.Append(s[i]); i++; continue; }
            int j = i + 1;
            while (j < s.Length && s[j] >= 0x80) j++;
            int n = j - i;
            // A lone high-bit char cannot be a multi-byte UTF-8 sequence, so a genuine accented
            // letter such as 'é' is kept as is.
            if (n == 1) { sb.Append(s[i]); i = j; continue; }
            var bytes = new byte[n];
            // Masking to the low byte assumes each char was a Latin-1 byte; chars above 0xFF lose
            // their high bits, and the result usually fails decoding and the run is kept as it was.
            for (int k = 0; k < n; k++) bytes[k] = (byte)(s[i + k] & 0xFF);
            try
            {
                var decoded = System.Text.Encoding.UTF8.GetString(bytes, 0, bytes.Length);
                // Successful repair must shrink the run; for example "Ã©" (2 chars) decodes to "é"
                // (1 char). A run that decodes to the same length, or that contains U+FFFD, is
                // treated as not mojibake and kept as it was.
                if (decoded.Length < n && !decoded.Contains('\uFFFD'))
                    sb.Append(decoded);
                else
                    sb.Append(s, i, n);
            }
            catch (System.Text.DecoderFallbackException)
            {
                sb.Append(s, i, n);
            }
            i = j;
        }
        return sb.ToString();
    }

    // ---- Bracket-escape unmangle -----------------------------------------

    /// <summary>
    /// Flatten markdown bracket escapes <c>\[</c> and <c>\]</c> into
    /// plain <c>[</c>/<c>]</c> so the segmenter's separator-stripper doesn't
    /// turn the backslash into a delimiter.
    /// </summary>
    private static string UnescapeBrackets(string s)
    {
        var sb = new StringBuilder(s.Length);
        int i = 0;
        while (i < s.Length)
        {
            if (s[i] == '\\' && i + 1 < s.Length && (s[i + 1] == '[' || s[i + 1] == ']'))
            {
                sb.Append(s[i + 1]);
                i += 2;
            }
            else
            {
                sb.Append(s[i]);
                i++;
            }
        }
        return sb.ToString();
    }

    // ---- Per-source cleaners ---------------------------------------------

    private static readonly string[] GrokipediaTrailing =
    {
        "go home",
        "search for ",
        "last updated",
        "edit this page",
        "© grokipedia",
        "powered by",
    };

    private static readonly string[] WikipediaTrailing =
    {
        "references",
        "see also",
        "external links",
        "notes",
        "further reading",
        "sources",
        "bibliography",
        "footnotes",
        "citations",
        "hidden categories",
        "retrieved from",
    };

    private static readonly string[] NewsChrome =
    {
        "subscribe to",
        "read more at",
        "share this article",
        "follow us on",
        "advertisement",
        "sponsored content",
        "related articles",
        "more from",
        "trending now",
    };

    private static readonly string[] CommunityChrome =
    {
        "submitted ",
        "points by",
        "comments)",
        "permalink",
        "save",
        "report",
        "give award",
        "[deleted]",
        "edited ",
    };

    private static readonly string[] CodeChrome =
    {
        "build status",
        "passing build",
        "coverage ",
        "license:",
        "star this repo",
        "fork this repo",
        "contributing.md",
        "code of conduct",
    };

    private static string CleanGrokipedia(string s)
    {
        // The first trailing-marker line ends the article; everything after it is discarded, even
        // prose.
        var trimmed = DropAfterFirstTrailing(s, GrokipediaTrailing);
        var sb = new StringBuilder(trimmed.Length);
        bool first = true;
        foreach (var line in SplitLines(trimmed))
        {
            var t = line.Trim();
            if (t.StartsWith("on ", StringComparison.Ordinal)
                && t.Contains("Grokipedia", StringComparison.Ordinal))
                continue;
            if (t.StartsWith('#')
                && (t.EndsWith("Grokipedia", StringComparison.Ordinal)
                    || t.EndsWith("- Grokipedia", StringComparison.Ordinal)
                    || t.EndsWith("— Grokipedia", StringComparison.Ordinal)
                    || t.EndsWith("– Grokipedia", StringComparison.Ordinal)))
                continue;
            if (t.StartsWith("Fact-checked by Grok", StringComparison.Ordinal))
                continue;

            if (!first) sb.Append('\n');
            sb.Append(line);
            first = false;
        }
        return sb.ToString();
    }

    private static string CleanWikipedia(string s)
    {
        // Section markers such as "notes" match any line starting with that word once lowercased,
        // so a prose line that begins "Notes on..." also truncates the article here.
        var trimmed = DropAfterFirstTrailing(s, WikipediaTrailing);
        var sb = new StringBuilder(trimmed.Length);
        bool first = true;
        foreach (var line in SplitLines(trimmed))
        {
            var t = line.Trim();
            // Bibliographic metadata.
            if (t.StartsWith("ISBN ", StringComparison.Ordinal)
                || t.StartsWith("DOI:", StringComparison.Ordinal)
                || t.StartsWith("doi:", StringComparison.Ordinal)
                || t.StartsWith("ISSN ", StringComparison.Ordinal)
                || t.StartsWith("OCLC ", StringComparison.Ordinal))
                continue;
            // Table rows.
            if (t.StartsWith('|') && t.EndsWith('|'))
                continue;
            // Wikipedia mirrors that include trailing sidebar chrome.
            if (t.StartsWith("on ", StringComparison.Ordinal)
                && (t.Contains("wikipedia.org", StringComparison.Ordinal)
                    || t.Contains("Wikipedia", StringComparison.Ordinal)))
                continue;
            if (t.StartsWith('#') && t.EndsWith("- Wikipedia", StringComparison.Ordinal))
                continue;
            // Page navigation boilerplate: navigation section headings,
            // the tagline, jump links, coordinates, Wikidata Q-ids and the
            // [edit] affordance.
            if (t.StartsWith("##", StringComparison.Ordinal))   // navbox heading (single '#' is the title)
            {
                var sectionTitle = t.TrimStart('#').Trim().ToLowerInvariant();
                if (sectionTitle is "navigation" or "tools" or "languages" or "contents")
                    continue;
            }
            if (t == "From Wikipedia, the free encyclopedia"
                || t.StartsWith("Jump to ", StringComparison.Ordinal)
                || t.StartsWith("Coordinates:", StringComparison.Ordinal)
                || (t.StartsWith('Q') && t.Length <= 10 && t.Length >= 2 && AllDigits(t, 1))
                || t == "[edit]")
                continue;

            // Residue is stripped from the untrimmed line so its indentation is kept.
            var cleaned = StripPageCitationResidue(line);
            if (!first) sb.Append('\n');
            sb.Append(cleaned);
            first = false;
        }
        return sb.ToString();
    }

    /// <summary>
    /// News cleaning: drop chrome lines (subscribe-calls, share-buttons,
    /// advertisement) that appear anywhere in the body — news pages
    /// interleave them with prose.
    /// </summary>
    private static string CleanNews(string s) => DropLinesContaining(s, NewsChrome);

    /// <summary>
    /// Community cleaning: upvote/report/save chrome anywhere in the
    /// body; HN / Reddit pages put these on the same line as comment
    /// bodies occasionally, so we drop matching lines.
    /// </summary>
    private static string CleanCommunity(string s) => DropLinesContaining(s, CommunityChrome);

    /// <summary>
    /// Code cleaning: drop build-badge / coverage / fork-button chrome
    /// anywhere in the body.
    /// </summary>
    private static string CleanCode(string s) => DropLinesContaining(s, CodeChrome);

    // ---- Trailing-noise helpers ------------------------------------------

    /// <summary>
    /// Walk lines; emit prose until any line lowercased starts with one of
    /// the trailing markers; stop there. The pages cited typically pile
    /// URL footers + chrome into the tail.
    /// </summary>
    private static string DropAfterFirstTrailing(string s, IReadOnlyList<string> markers)
    {
        var sb = new StringBuilder(s.Length);
        foreach (var line in SplitLines(s))
        {
            var lower = line.Trim().ToLowerInvariant();
            bool tail = false;
            foreach (var m in markers)
            {
                // Markers are matched as prefixes, so the short marker "notes" also matches a
                // longer heading such as "notes and references".
                if (lower.StartsWith(m, StringComparison.Ordinal)) { tail = true; break; }
            }
            if (tail) break;
            sb.Append(line);
            sb.Append('\n');
        }
        return sb.ToString();
    }

    /// <summary>
    /// Drop every line whose lowercased content contains any of the
    /// markers as a word. Used for chrome that interleaves through the body rather
    /// than dumping at the tail.
    /// </summary>
    private static string DropLinesContaining(string s, IReadOnlyList<string> markers)
    {
        var sb = new StringBuilder(s.Length);
        bool first = true;
        foreach (var line in SplitLines(s))
        {
            var lower = line.Trim().ToLowerInvariant();
            bool hit = false;
            foreach (var m in markers)
            {
                if (ContainsMarker(lower, m)) { hit = true; break; }
            }
            if (hit) continue;
            if (!first) sb.Append('\n');
            sb.Append(line);
            first = false;
        }
        return sb.ToString();
    }

    /// <summary>
    /// True when the marker occurs as its own word: a marker end that is a letter may not touch
    /// another letter, so "report" matches "save report" but not "reported".
    /// </summary>
    private static bool ContainsMarker(string line, string marker)
    {
        for (int at = line.IndexOf(marker, StringComparison.Ordinal); at >= 0; at = line.IndexOf(marker, at + 1, StringComparison.Ordinal))
        {
            int end = at + marker.Length;
            if ((!char.IsLetter(marker[0]) || at == 0 || !char.IsLetter(line[at - 1]))
                && (!char.IsLetter(marker[^1]) || end == line.Length || !char.IsLetter(line[end])))
                return true;
        }
        return false;
    }

    // ---- Source-agnostic primitives --------------------------------------

    /// <summary>
    /// Remove fenced code blocks. CommonMark allows ``` or ~~~ as fences;
    /// a block is from the opening fence to the matching closing fence
    /// (or EOF if unterminated). Each kept line is followed by a newline
    /// so the surrounding prose keeps line discipline.
    /// </summary>
    private static string StripCodeBlocks(string s)
    {
        var sb = new StringBuilder(s.Length);
        bool inBlock = false;
        string? openFence = null;

        foreach (var line in SplitLines(s))
        {
            var trimmedStart = line.TrimStart();
            if (!inBlock)
            {
                // The closing fence must use the same character family as the opening one; a ~~~
                // line inside a ``` block is treated as content.
                if (trimmedStart.StartsWith("```", StringComparison.Ordinal))
                {
                    inBlock = true; openFence = "```";
                }
                else if (trimmedStart.StartsWith("~~~", StringComparison.Ordinal))
                {
                    inBlock = true; openFence = "~~~";
                }
                else
                {
                    sb.Append(line);
                    sb.Append('\n');
                }
            }
            else
            {
                // The fence lines themselves are never emitted; an unterminated fence swallows
                // everything to the end of the input.
                if (openFence is not null && trimmedStart.StartsWith(openFence, StringComparison.Ordinal))
                {
                    inBlock = false; openFence = null;
                }
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Remove inline-code spans delimited by single backticks. Content
    /// inside the spans is dropped (code identifiers are not prose).
    /// Unterminated spans keep the backtick and their content.
    /// </summary>
    private static string StripInlineCode(string s)
    {
        var sb = new StringBuilder(s.Length);
        foreach (var line in SplitLines(s))
        {
            bool inCode = false;
            var pending = new StringBuilder();
            var outLine = new StringBuilder();
            foreach (var c in line)
            {
                if (c == '`')
                {
                    if (inCode)
                    {
                        inCode = false;
                        // Closing a span discards its content; a doubled backtick pair "``" simply
                        // yields nothing.
                        pending.Clear();
                    }
                    else
                    {
                        inCode = true;
                    }
                    continue;
                }
                if (inCode) pending.Append(c);
                else        outLine.Append(c);
            }
            if (inCode)
            {
                // Unterminated; preserve the backtick + dropped content as-is
                // so we don't silently lose prose adjacent to a stray
                // backtick.
                outLine.Append('`');
                outLine.Append(pending);
            }
            sb.Append(outLine);
            sb.Append('\n');
        }
        return sb.ToString();
    }

    /// <summary>
    /// Remove HTML tags <c>&lt;foo&gt;</c>. Everything from a <c>&lt;</c>
    /// up to the next <c>&gt;</c> is dropped, brackets included; a stray
    /// <c>&gt;</c> is dropped as well, and a <c>&lt;</c> with no later <c>&gt;</c> is kept.
    /// </summary>
    private static string StripHtmlTags(string s)
    {
        var sb = new StringBuilder(s.Length);
        bool inTag = false;
        int lastClose = s.LastIndexOf('>');
        for (int i = 0; i < s.Length; i++)
        {
            var c = s[i];
            // A '<' with no later '>' is kept as text, such as the sign of "3 < 5".
            if (c == '<' && i < lastClose) { inTag = true; continue; }
            if (c == '>') { inTag = false; continue; }
            if (inTag) continue;
            sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Decode the standard named HTML entities. Anything outside this table
    /// is left unchanged.
    /// </summary>
    private static string DecodeEntities(string s)
        => s.Replace("&amp;", "&", StringComparison.Ordinal)
            .Replace("&lt;", "<", StringComparison.Ordinal)
            .Replace("&gt;", ">", StringComparison.Ordinal)
            .Replace("&quot;", "\"", StringComparison.Ordinal)
            .Replace("&apos;", "'", StringComparison.Ordinal)
            .Replace("&nbsp;", " ", StringComparison.Ordinal)
            .Replace("&#39;", "'", StringComparison.Ordinal)
            .Replace("&mdash;", "-", StringComparison.Ordinal)
            .Replace("&ndash;", "-", StringComparison.Ordinal);

    /// <summary>Remove <c>![alt text](url)</c> image embeds.</summary>
    private static string StripImages(string s)
    {
        var sb = new StringBuilder(s.Length);
        int i = 0;
        while (i < s.Length)
        {
            if (i + 1 < s.Length && s[i] == '!' && s[i + 1] == '[')
            {
                int? endBr = FindBalanced(s, i + 2, '[', ']');
                // An image needs a balanced "[...]" immediately followed by a balanced "(...)";
                // otherwise the '!' is kept as text.
                if (endBr is { } k && k + 1 < s.Length && s[k + 1] == '(')
                {
                    int? endP = FindBalanced(s, k + 2, '(', ')');
                    if (endP is { } q)
                    {
                        i = q + 1;
                        continue;
                    }
                }
            }
            sb.Append(s[i]);
            i++;
        }
        return sb.ToString();
    }

    /// <summary>Flatten <c>[link text](url)</c> links to <c>link text</c>.</summary>
    private static string StripLinks(string s)
    {
        var sb = new StringBuilder(s.Length);
        int i = 0;
        while (i < s.Length)
        {
            if (s[i] == '[')
            {
                int? endBr = FindBalanced(s, i + 1, '[', ']');
                if (endBr is { } k && k + 1 < s.Length && s[k + 1] == '(')
                {
                    int? endP = FindBalanced(s, k + 2, '(', ')');
                    if (endP is { } q)
                    {
                        // Only the link text is kept; the URL in the parentheses is dropped.
                        sb.Append(s, i + 1, k - (i + 1));
                        i = q + 1;
                        continue;
                    }
                }
            }
            sb.Append(s[i]);
            i++;
        }
        return sb.ToString();
    }

    /// <summary>
    /// Walk forward from <paramref name="start"/> tracking nested-open /
    /// close counts; return the index of the matching close char, or
    /// null if unterminated.
    /// </summary>
    private static int? FindBalanced(string s, int start, char open, char close)
    {
        // Depth starts at 1 because the caller has already consumed the opening char.
        int depth = 1;
        for (int i = start; i < s.Length; i++)
        {
            if (s[i] == open) depth++;
            else if (s[i] == close)
            {
                depth--;
                if (depth == 0) return i;
            }
        }
        return null;
    }

    /// <summary>
    /// Remove bare URLs (http/https/ftp/www). Trailing sentence punctuation
    /// and closing brackets/quotes are left in place.
    /// </summary>
    private static string StripUrls(string s)
    {
        var sb = new StringBuilder(s.Length);
        int i = 0;
        while (i < s.Length)
        {
            int prefixLen = MatchUrlPrefix(s, i);
            if (prefixLen > 0)
            {
                int end = i + prefixLen;
                while (end < s.Length)
                {
                    char c = s[end];
                    if (char.IsWhiteSpace(c)) break;
                    if (c is '"' or '\'' or ')' or '>' or ']' or '}') break;
                    if (c is ',' or '.' or '!' or '?' or ':' or ';')
                    {
                        // Punctuation inside a URL ("a.com/x.html") is consumed; only punctuation
                        // followed by whitespace or the end of the text ends the URL and stays in
                        // the output.
                        if (end + 1 >= s.Length || char.IsWhiteSpace(s[end + 1])) break;
                    }
                    end++;
                }
                i = end;
            }
            else
            {
                sb.Append(s[i]);
                i++;
            }
        }
        return sb.ToString();
    }

    private static int MatchUrlPrefix(string s, int start)
    {
        int remaining = Math.Min(8, s.Length - start);
        if (remaining < 4) return 0;
        var slice = s.Substring(start, remaining).ToLowerInvariant();
        if (slice.StartsWith("https://", StringComparison.Ordinal)) return 8;
        if (slice.StartsWith("http://",  StringComparison.Ordinal)) return 7;
        if (slice.StartsWith("ftp://",   StringComparison.Ordinal)) return 6;
        if (slice.StartsWith("www.",     StringComparison.Ordinal)) return 4;
        return 0;
    }

    /// <summary>
    /// Strip bracketed citation/edit markers &mdash; <c>[1]</c>, <c>[12]</c>,
    /// <c>[citation needed]</c>, <c>[edit]</c>, <c>[note 3]</c>, single ASCII
    /// letters (page footnotes). Markers never span a line break.
    /// </summary>
    private static string StripCitationMarkers(string s)
    {
        var sb = new StringBuilder(s.Length);
        int i = 0;
        while (i < s.Length)
        {
            if (s[i] == '[')
            {
                int end = i + 1;
                while (end < s.Length && s[end] != ']' && s[end] != '\n') end++;
                if (end < s.Length && s[end] == ']')
                {
                    var inner = s[(i + 1)..end].Trim();
                    if (IsCitationMarker(inner))
                    {
                        i = end + 1;
                        continue;
                    }
                }
            }
            sb.Append(s[i]);
            i++;
        }

        return sb.ToString();
    }

    /// <summary>Drop the marker on a numeric / known-edit-cue form.</summary>
    private static bool IsCitationMarker(string inner)
    {
        // Empty "[]" and single-letter markers such as "[a]" count as citations; a legitimate
        // one-letter bracket in prose is removed too.
        if (inner.Length == 0) return true;
        if (inner.All(char.IsAsciiDigit)) return true;
        if (inner.Length == 1 && char.IsAsciiLetter(inner[0])) return true;
        var lower = inner.ToLowerInvariant();
        return lower is "citation" or "citation needed" or "clarification needed"
                     or "needed" or "expand"
                     or "edit" or "update" or "verify"
                     or "dubious"
                     or "by whom?" or "when?" or "where?" or "who?"
                     or "according to whom?" or "vague"
                     or "stub"
            || lower.StartsWith("note ", StringComparison.Ordinal)
            || lower.StartsWith("ref ", StringComparison.Ordinal);
    }

    /// <summary>
    /// Strip matched emphasis runs (<c>**bold**</c>, <c>__bold__</c>,
    /// <c>*italic*</c>, <c>_italic_</c>, <c>~~strike~~</c>) per line.
    /// Markers are paired left to right; an unmatched marker is kept.
    /// </summary>
    private static string StripEmphasis(string s)
    {
        var sb = new StringBuilder(s.Length);
        foreach (var line in SplitLines(s))
        {
            sb.Append(StripEmphasisInLine(line));
            sb.Append('\n');
        }
        return sb.ToString();
    }

    private static string StripEmphasisInLine(string line)
    {
        var s = line;
        // Strong before italic — order matters so "**x**" is consumed as
        // strong wholly, not as two adjacent italic spans.
        foreach (var marker in new[] { "**", "__", "~~" })
            s = StripPaired(s, marker);
        foreach (var marker in new[] { "*", "_" })
            s = StripPaired(s, marker);
        return s;
    }

    private static string StripPaired(string s, string marker)
    {
        var sb = new StringBuilder(s.Length);
        int i = 0;
        while (true)
        {
            int first = s.IndexOf(marker, i, StringComparison.Ordinal);
            if (first < 0)
            {
                sb.Append(s, i, s.Length - i);
                break;
            }
            int contentStart = first + marker.Length;
            // Pairs can span word boundaries; "snake_case_name" becomes "snakecasename" because
            // underscores are treated as emphasis.
            int second = s.IndexOf(marker, contentStart, StringComparison.Ordinal);
            if (second < 0)
            {
                sb.Append(s, i, s.Length - i);
                break;
            }
            sb.Append(s, i, first - i);
            sb.Append(s, contentStart, second - contentStart);
            i = second + marker.Length;
        }
        return sb.ToString();
    }

    /// <summary>
    /// Remove leading markdown line markers (ATX headings, blockquotes,
    /// list bullets / numbers, table rows, horizontal rules). Runs once
    /// after emphasis stripping so the prose body remains; on lines that
    /// were entirely a horizontal rule, the line is dropped.
    /// </summary>
    private static string StripLineMarkers(string s)
    {
        var sb = new StringBuilder(s.Length);
        foreach (var line in SplitLines(s))
        {
            var stripped = line.TrimStart();
            if (IsHorizontalRule(stripped)) continue;

            // ATX heading markers.
            var afterHeading = stripped.TrimStart('#').TrimStart(' ', '\t');
            // Blockquote markers (one or more).
            var afterQuote = afterHeading.TrimStart('>').TrimStart();
            // List bullets / numbers.
            var afterList = StripListBullet(afterQuote);
            // Table rows: leading pipes.
            if (afterList.StartsWith('|')) continue;

            sb.Append(afterList);
            sb.Append('\n');
        }
        return sb.ToString();
    }

    private static bool IsHorizontalRule(string trimmedStart)
    {
        if (trimmedStart == "---" || trimmedStart == "***" || trimmedStart == "___")
            return true;
        if (trimmedStart.Length < 3) return false;
        char c = trimmedStart[0];
        if (c != '-' && c != '*' && c != '_') return false;
        // Requires three or more of one char with no spaces; "- - -" is not a rule and survives as
        // a list bullet.
        foreach (var ch in trimmedStart)
        {
            if (ch != c) return false;
        }
        return true;
    }

    private static string StripListBullet(string s)
    {
        // "- foo", "* foo", "+ foo"
        foreach (var p in new[] { "- ", "* ", "+ " })
        {
            if (s.StartsWith(p, StringComparison.Ordinal))
                return s[p.Length..];
        }
        // ordered list: "1. foo", "12) foo"
        int i = 0;
        while (i < s.Length && char.IsAsciiDigit(s[i])) i++;
        // Requires a space after the delimiter, so "3.14" and "2024." are not treated as list
        // numbers.
        if (i > 0 && i + 1 < s.Length
            && (s[i] == '.' || s[i] == ')')
            && s[i + 1] == ' ')
        {
            return s[(i + 2)..];
        }
        return s;
    }

    /// <summary>
    /// Collapse runs of whitespace to single spaces (space-class) or single
    /// newlines (newline-class). Drops leading/trailing whitespace at the
    /// blob boundary. Preserves the newline cue as the prose paragraph /
    /// sentence break signal — collapsing it to a space would fragment
    /// downstream sentence boundary detection.
    /// </summary>
    private static string CollapseWhitespace(string s)
    {
        var sb = new StringBuilder(s.Length);
        bool inSpace = false;
        bool inNewline = false;
        foreach (var c in s)
        {
            if (c == '\n')
            {
                // A run of newlines, including blank lines, collapses to one; whitespace after a
                // newline is dropped so lines don't start with a space.
                if (!inNewline) { sb.Append('\n'); inNewline = true; inSpace = false; }
                continue;
            }
            if (char.IsWhiteSpace(c))
            {
                if (!inSpace && !inNewline) { sb.Append(' '); inSpace = true; }
                continue;
            }
            sb.Append(c);
            inSpace = false;
            inNewline = false;
        }
        return sb.ToString().Trim();
    }

    private static IEnumerable<string> SplitLines(string s)
    {
        int start = 0;
        for (int i = 0; i < s.Length; i++)
        {
            if (s[i] == '\n')
            {
                yield return s[start..i];
                start = i + 1;
            }
        }
        // A trailing newline yields no empty final line, so the joins in callers don't grow the
        // text on each pass; an empty input yields no lines.
        if (start < s.Length) yield return s[start..];
    }

    private static bool AllDigits(string s, int startIndex)
    {
        for (int i = startIndex; i < s.Length; i++)
        {
            if (!char.IsAsciiDigit(s[i])) return false;
        }
        return true;
    }

    // ---- Page-specific citation residue -----------------------------------

    /// <summary>
    /// Remove orphaned page markers: ".:" followed by optional spaces and
    /// one to four digits that end the token (followed by a space or the
    /// end of the line). The marker and digits collapse to ". ".
    /// </summary>
    internal static string StripPageCitationResidue(string line)
    {
        if (line.IndexOf(".:", StringComparison.Ordinal) < 0) return line;
        var sb = new StringBuilder(line.Length);
        int i = 0;
        while (i < line.Length)
        {
            if (line[i] == '.' && i + 1 < line.Length && line[i + 1] == ':')
            {
                int j = i + 2;
                while (j < line.Length && line[j] == ' ') j++;
                int digStart = j;
                while (j < line.Length && char.IsAsciiDigit(line[j])) j++;
                int digCount = j - digStart;
                // Fire only when digits follow AND the next char is a
                // token end (space or end-of-string).
                if (digCount >= 1 && digCount <= 4)
                {
                    // The digit run must end at a space or end of line; ".:12a" is left intact,
                    // and so are five or more digits.
                    if (j >= line.Length || line[j] == ' ')
                    {
                        // For example "end.: 12 Next" becomes "end. Next".
                        sb.Append(". ");
                        while (j < line.Length && line[j] == ' ') j++;
                        i = j;
                        continue;
                    }
                }
            }
            sb.Append(line[i]);
            i++;
        }
        return sb.ToString();
    }
}

/// <summary>
/// DI-friendly <see cref="IMarkdownCleaner"/> adapter over the static
/// <see cref="MarkdownClean"/>.
/// </summary>
public sealed class MarkdownCleaner : IMarkdownCleaner
{
    public string Clean(SourceKind source, string markdown)
        => MarkdownClean.CleanFor(source, markdown);
}
