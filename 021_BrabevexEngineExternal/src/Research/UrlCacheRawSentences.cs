using System.Text;
using System.Text.Json;
using Brabevex.Engine.Compose.Paragraph;
using Brabevex.Engine.Ingest;
using Brabevex.Engine.Language;
using Brabevex.Engine.Research;
using Brabevex.Engine.Substrate;

namespace Brabevex.Engine.External.Research;

/// <summary>
/// Real <see cref="CausalPassageComposer.IArticleRawSentences"/> (plan 038 P6) reading a cached
/// article's ORIGINAL sentences back from its on-disk <c>&lt;cache root&gt;/&lt;host&gt;/&lt;hash&gt;.jsonl</c>
/// file — the SAME document the KG's <c>ArticleChunkingProcessor</c>/<c>ArticleMarkdownProcessor</c>
/// ingest walks and embed, NEVER the leaking store rollup (see <see cref="CausalPassageComposer.IArticleRawSentences"/>'s
/// rationale: the store-backed <c>ArticleProvenanceStore</c> serves the distilled <c>Description</c> +
/// graph proximity only — Article Composition Plan).
///
/// <para>This is the <b>honest substrate path</b> the <c>PassageScenario</c> eval omits by design — the
/// scenario has no on-disk file to point at, so it wires a synthetic reader over its adversarial
/// <c>ArticleContentCorpus</c> (this mirror's counterpart is <c>ResearchArticleSource.GetRawSentences</c>'s
/// own internal <c>ExtractProse</c>, which is the path the passage driver uses for live articles).
/// Living in External — which already hosts the file-naming and CAS-URI layers (R-056 confinement) —
/// mirrors <c>UrlCacheStore</c>/<c>FetchToolRegistration</c>' ingest shape; <c>Brabevex.Engine</c> never
/// names a file or a cache path.</para>
/// </summary>
public sealed class UrlCacheRawSentences : CausalPassageComposer.IArticleRawSentences
{
    private readonly ILanguage _language;

    public UrlCacheRawSentences(ILanguage language)
    {
        ArgumentNullException.ThrowIfNull(language);
        _language = language;
    }

    /// <inheritdoc/>
    public IReadOnlyList<string>? GetRawSentences(Article? article)
    {
        // No cache root is passed, so this always reads under the helper's default root, unlike
        // UrlCacheRawBlocks, which takes one.
        ArgumentNullException.ThrowIfNull(article);
        // The on-disk cache file for this source — read by spinal URI at the compose pass.
        var path = IngestHelpers.CachePathForSource(article.Source);

        string[] lines;
        try
        {
            if (!File.Exists(path)) return null;
            lines = File.ReadAllLines(path);
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }

        var sentences = new List<string>();
        foreach (var line in lines)
        {
            // The skip rules are the same as in UrlCacheRawBlocks.ReadBlocks; keep the two in step
            // so both readers see the same lines.
            if (line.Contains("\"header\":true", StringComparison.Ordinal)) continue;
            var text = ResearchEnvelope.ExtractJsonStringField(line, "text");
            if (string.IsNullOrWhiteSpace(text)) continue;
            // Stop at the first trailing end-of-article section (a This-article-uses /
            // Citations / References / etc. marker): nothing after it is article prose.
            if (IsTrailingSectionCutoff(text!)) break;
            // Clean MarkdownIfy leftovers BEFORE extraction (per sentence, so the scanner's offsets
            // stay aligned with the original prose): strip parentheticals — auxiliary detail kept
            // out of the propositional layer (the same "delete parentheticals" the old ingest-time
            // cleanup pass did for HTML; re-applied here at compose extraction since MarkdownIfy
            // reintroduces them) — and repair sentence-terminal mojibake (line breaks went to
            // spaces at ingest, so the broken sequences are same-line).
            text = MarkdownClean.RepairMojibake(text!);
            // Stripping parentheses can empty a sentence such as "(citation)", so the length check
            // below runs after the cleanup, not before.
            text = StripParentheticals(text);
            text = StripEmptyBrackets(text);
            if (text.Length > 0) sentences.Add(text);
        }
        return sentences.Count > 0 ? sentences : null;
    }

    /// <summary>
    /// Nested parentheses are tracked by depth, so "a (b (c) d) e" becomes "a e". A stray ')' never
    /// drives the depth negative, and an unclosed '(' drops the rest of the text.
    /// </summary>
    private static string StripParentheticals(string text)
    {
        var sb = new StringBuilder(text.Length);
        int depth = 0;
        foreach (var c in text)
        {
            if (c == '(') { depth++; continue; }
            if (c == ')') { if (depth > 0) depth--; continue; }
            if (depth == 0) sb.Append(c);
        }
        var cleaned = sb.ToString();
        // Removal leaves double spaces and spaces before punctuation; repeat the replace until no
        // double space remains, because a single pass only halves a run.
        while (cleaned.Contains("  ", StringComparison.Ordinal))
            cleaned = cleaned.Replace("  ", " ");
        return cleaned.Replace(" .", ".").Replace(" ,", ",").Trim();
    }

    /// <summary>Removes empty bracket pairs (<c>[]</c>, <c>[ ]</c>) left behind in the prose.</summary>
    private static string StripEmptyBrackets(string text)
    {
        if (!text.Contains('[')) return text;
        var sb = new StringBuilder(text.Length);
        int i = 0;
        while (i < text.Length)
        {
            if (text[i] == '[')
            {
                int j = i + 1;
                while (j < text.Length && char.IsWhiteSpace(text[j])) j++;
                // Only an all-whitespace bracket pair is removed; "[1]" and an unclosed '[' are
                // kept as they are.
                if (j < text.Length && text[j] == ']') { i = j + 1; continue; }
            }
            sb.Append(text[i]);
            i++;
        }
        var cleaned = sb.ToString();
        while (cleaned.Contains("  ", StringComparison.Ordinal))
            cleaned = cleaned.Replace("  ", " ");
        return cleaned.Replace(" .", ".").Replace(" ,", ",").Trim();
    }

    /// <summary>Whether a sentence is a trailing end-of-article-section marker rather than prose —
    /// an exact heading (markers + the Technical additions, see
    /// <see cref="ILanguage.TrailingSectionHeadings"/>) or MarkdownIfy's footnote-definition residue.</summary>
    private bool IsTrailingSectionCutoff(string sentence)
    {
        // A line beginning with '^' is footnote-definition residue and ends the prose even though
        // it is not a listed heading.
        if (sentence.TrimStart().StartsWith('^')) return true;
        // Terminators are trimmed before comparison, so "References." matches as well as
        // "References". Matching is exact equality, not a prefix test.
        var lower = _language.TrimSentenceTerminators(sentence.Trim()).Trim().ToLowerInvariant();
        foreach (var marker in _language.TrailingSectionHeadings)
        {
            if (lower == marker) return true;
        }
        return false;
    }
}
