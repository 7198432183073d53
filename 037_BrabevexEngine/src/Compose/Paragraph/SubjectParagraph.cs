using System.Collections.Generic;

namespace Brabevex.Engine.Compose.Paragraph;

/// <summary>One tabular verb line composed as prose.</summary>
public sealed class ComposedLine
{
    /// <summary>The line shape: `relation -> verb` or `relation -> verb/arg2` when the parse carried a distinct second object.</summary>
    public string Shape { get; set; } = string.Empty;

    /// <summary>The template index.</summary>
    public int Variant { get; set; }

    /// <summary>The shape's total bank instantiation count.</summary>
    public int Variants { get; set; }

    /// <summary>The verdict tag: `backed`/`repaired`/`drift(reason)`/`no-triples`/`out-of-vocab`.</summary>
    public string Verify { get; set; } = string.Empty;

    /// <summary>A disjoint repair source accepted the line.</summary>
    public bool Repaired { get; set; }

    /// <summary>A pronoun leaf was filled for the line.</summary>
    public bool UsedPronoun { get; set; }

    /// <summary>The row's index in the whole-text merged verbs sequence the coverage is denominated
    /// on (null = a pronoun evidence row, outside the denominator).</summary>
    public int? SrcIdx { get; set; }

    /// <summary>The article that carried the row (the note's attribution).</summary>
    public uint ArticleId { get; set; }

    /// <summary>The verbatim sentence text.</summary>
    public string Sentence { get; set; } = string.Empty;
}

/// <summary>One subject's composed paragraph.</summary>
public sealed class SubjectParagraph
{
    /// <summary>The bounty key that names the subject (`location` / `language`).</summary>
    public string Subj { get; set; } = string.Empty;

    /// <summary>The subject key — `e{id}` for entities, the phrase otherwise (incl. numeric subjects).</summary>
    public string Key { get; set; } = string.Empty;

    /// <summary>The composed lines, in key-then-file order.</summary>
    public List<ComposedLine> Lines { get; } = [];

    /// <summary>The verified final sentences, in order (template + line).</summary>
    public List<string> Sentences { get; } = [];

    /// <summary>Source URLs of the sentences in the paragraph.</summary>
    public List<string> Sources { get; } = [];

    /// <summary>Rows the subject has (before model-keep and the limit).</summary>
    public int Total { get; set; }

    /// <summary>Rows that reached verification.</summary>
    public int Emitted { get; set; }

    /// <summary>Rows skipped by the model-keep.</summary>
    public int Skipped { get; set; }

    /// <summary>The subject's derived bank-template count (0 when none).</summary>
    public int BankTemplates { get; set; }

    /// <summary>The whole paragraph as display prose: sentences joined by spaces, with a single coalesced `<sup title="...">[src]</sup>` provenance mark.</summary>
    /// <remarks>A PURE READING. The source-URL list (URLs shortened free of `https://`/`www.` and HTML-escaped) becomes ONE annotation after the whole paragraph, separated by a space, instead of one per sentence.</remarks>
    public string AsProse()
    {
        string prose = string.Join(' ', Sentences);
        if (Sources.Count == 0)
        {
            return prose;
        }

        // One annotation per paragraph — source order, adjacent duplicates dropped.
        var displaySources = new List<string>(Sources.Count);
        string? lastDisplaySource = null;
        foreach (string source in Sources)
        {
            string shortened = ParagraphHelpers.ShortenSourceUrl(source);
            if (shortened != lastDisplaySource)
            {
                displaySources.Add(shortened);
                lastDisplaySource = shortened;
            }
        }

        string fullTitle = "sources: " + string.Join(", ", displaySources);
        // The whole title is escaped once here, so URLs containing `&` or `"` stay valid inside
        // the attribute quotes.
        string attr = ParagraphHelpers.HtmlAttrEscape(fullTitle);
        string sup = "<sup title=\"" + attr
            + "\">[src]</sup>";

        // With no sentences but some sources the result is the mark alone, without a leading
        // space.
        return prose.Length == 0 ? sup : prose + ' ' + sup;
    }
}

/// <summary>Shared paragraph helpers — a PURE READING of existing state.</summary>
public static class ParagraphHelpers
{
    /// <summary>The earliest year a grammar-triple record's own surfaces name.</summary>
    /// <remarks>A PURE READING of the row's own OBJ then MODIFIERS surfaces, word by word: each word loses its trailing non-alphanumeric characters; a remaining 4-character all-digit word in `1000..=2100` is a year. Any other token (`15-9`, `n184`, `248,797`, `28th`) is NOT a year.</remarks>
    /// <returns>The smallest such year, or 0 when none is found.</returns>
    public static uint RecordYearKey(Substrate.GrammarTriples.Record r)
    {
        ArgumentNullException.ThrowIfNull(r);
        // uint.MaxValue marks "none found" and is mapped to 0, which can never be a real year
        // given the 1000 floor.
        uint best = uint.MaxValue;
        string[] surfaces =
        [
            r.Obj?.Surface ?? string.Empty,
            r.ModifiersJoined,
        ];

        foreach (string surface in surfaces)
        {
            string[] words = surface.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            foreach (string word in words)
            {
                // Strip the trailing non-alphanumeric characters (`1949)`→`1949`, `15-9`→`15-9`).
                string core = TrimNonAlnumEnd(word);
                // The length and digit checks run before parsing so signs, spaces and non-ASCII
                // digits that TryParse might accept never count; `0999` is rejected later by the
                // range.
                if (core.Length != 4 || !AllDigits(core) || !uint.TryParse(core, out uint v))
                {
                    continue;
                }

                // Range-checked `1000..=2100`.
                if (v >= 1000 && v <= 2100 && v < best)
                {
                    best = v;
                }
            }
        }

        // The earliest year wins across both the object and the modifiers, e.g. object `1961` with
        // modifier `since 1949` gives 1949.
        return best == uint.MaxValue ? 0u : best;
    }

    private static string TrimNonAlnumEnd(string s)
    {
        int end = s.Length;
        while (end > 0 && !char.IsAsciiDigit(s[end - 1]) && !char.IsAsciiLetter(s[end - 1]))
        {
            end--;
        }

        return end == s.Length ? s : s[..end];
    }

    private static bool AllDigits(string s)
    {
        foreach (char ch in s)
        {
            if (!char.IsAsciiDigit(ch))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>Strip the `https://`/`http://` scheme prefix and a leading `www.` from a URL, leaving `host + path`.</summary>
    /// <param name="url">The full source URL.</param>
    /// <remarks>The scheme strip (removed once) then the `www.` strip. A PURE READING, no store touch.</remarks>
    /// <returns>The host + path.</returns>
    public static string ShortenSourceUrl(string url)
    {
        ArgumentNullException.ThrowIfNull(url);
        ReadOnlySpan<char> u = url;
        if (u.StartsWith("https://", StringComparison.Ordinal))
        {
            u = u[8..];
        }
        else if (u.StartsWith("http://", StringComparison.Ordinal))
        {
            u = u[7..];
        }

        if (u.StartsWith("www.", StringComparison.Ordinal))
        {
            u = u[4..];
        }

        return u.ToString();
    }

    /// <summary>Escape `&`, `"`, `<` and `>` for an HTML attribute value.</summary>
    /// <remarks>`&` MUST be escaped FIRST — escaping it after the `&quot;`/`&lt;`/`&gt;` replacements would re-escape the `&` those just produced (`&amp;quot;`).</remarks>
    /// <returns>The attribute-safe string.</returns>
    public static string HtmlAttrEscape(string s)
    {
        ArgumentNullException.ThrowIfNull(s);
        // The ampersand replacement must stay first; moving it later would turn the produced
        // `&quot;` into `&amp;quot;`.
        return s
            .Replace("&", "&amp;", StringComparison.Ordinal)
            .Replace("\"", "&quot;", StringComparison.Ordinal)
            .Replace("<", "&lt;", StringComparison.Ordinal)
            .Replace(">", "&gt;", StringComparison.Ordinal);
    }
}
