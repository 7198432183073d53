using System;
using System.Collections.Generic;
using System.Net;

namespace Brabevex.Engine.Reason.Chat;

/// <summary>
/// Pulls the citation markup out of a composed answer, for the chat UI
/// (DESIGN.md §10): the response is stored to the conversation <i>without</i> the
/// markup (so Rebuild re-grounds identically), and the source list is shown as a
/// collapsible panel beneath the reply rather than rendered inline.
///
/// The composer writes citations as <c>&lt;sup&gt;</c> elements carrying a
/// <c>title="…"</c> whose value starts with the source, e.g. <c>"AuthorName-W&lt;id&gt;: "+
/// sentence</c>, with repeats separated by <c>", sent "</c>. We split on the OPENING
/// tag and, within it, read its <c>title</c> value, surface its source — the text
/// before the first <c>", sent "</c> repeat — and leave the rest of the content
/// untouched.
/// </summary>
public static class CitationExtractor
{
    private const string SupClose = "</sup>";
    private const string TitleKey = "title=\"";

    /// <summary>
    /// Split a composed <paramref name="answer"/> at its citation markup, if it has
    /// any. Returns the answer with every terminated <c>&lt;sup&gt;…&lt;/sup&gt;</c>
    /// element removed entirely, and the source list drawn from those elements in
    /// order of first appearance (deduplicated, case-insensitive).
    ///
    /// Any <c>&lt;sup&gt;</c> is citation-only markup the chat never otherwise emits,
    /// so removing it can never touch ordinary content. With no
    /// <c>&lt;sup&gt;</c> present the answer is returned unchanged with no sources.
    /// </summary>
    public static (string Text, IReadOnlyList<string> Sources) Split(string answer)
    {
        ArgumentNullException.ThrowIfNull(answer);

        // Common path: most turns carry no citation markup; avoid the scan and StringBuilder.
        if (answer.IndexOf("<sup", StringComparison.OrdinalIgnoreCase) < 0)
            return (answer, Array.Empty<string>());

        var body = new System.Text.StringBuilder(answer.Length);
        var sources = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        int i = 0;
        while (i < answer.Length)
        {
            int open = answer.IndexOf("<sup", i, StringComparison.OrdinalIgnoreCase);
            if (open < 0)
            {
                body.Append(answer, i, answer.Length - i);   // no more citation markup
                break;
            }
            // Searching from the opening tag means the close found is the first after it; nested
            // sup elements are not paired.
            int close = answer.IndexOf(SupClose, open, StringComparison.OrdinalIgnoreCase);
            if (close < 0)
            {
                // An unterminated <sup> is not citation output; leave the rest intact.
                body.Append(answer, i, answer.Length - i);
                break;
            }

            body.Append(answer, i, open - i);   // readable content before the element
            // The segment excludes the closing tag but includes the opening tag and its content,
            // so a title inside the content would also be found.
            string? title = TitleOf(answer[open..close]);
            if (title is not null && title.Length > 0)
            {
                string source = SourceOf(title);
                // The HashSet gives case-insensitive dedup while the list keeps first-appearance
                // order and the first spelling seen.
                if (source.Length > 0 && IsRealSource(source) && seen.Add(source))
                    sources.Add(source);
            }
            // Advancing past the close tag drops the tag, its attributes and its visible content
            // together.
            i = close + SupClose.Length;        // drop the element
        }
        return (body.ToString(), sources);
    }

    /// <summary>
    /// The value of the <c>title="…"</c> attribute inside one
    /// <c>&lt;sup …&gt;</c> element, or <c>null</c> if it has none. The value runs to
    /// the next double quote; the composer HTML-encodes <c>&amp;</c>, <c>&lt;</c>,
    /// <c>&gt;</c> and <c>"</c> in it, so the value is decoded back to its original
    /// characters before name resolution.
    /// </summary>
    private static string? TitleOf(string supSegment)
    {
        int key = supSegment.IndexOf(TitleKey, StringComparison.OrdinalIgnoreCase);
        if (key < 0) return null;
        int start = key + TitleKey.Length;
        // The value is read raw up to the first quote; encoded quotes appear as entities, so they
        // do not end it early.
        int end = supSegment.IndexOf('"', start);
        if (end < 0) return null;                       // unterminated attribute
        // Decoding comes after slicing; decoding first would let a decoded quote cut the value
        // short.
        return WebUtility.HtmlDecode(supSegment[start..end]);
    }

    /// <summary>
    /// The source named by a <c>title</c> value: everything before the first
    /// <c>", sent "</c> repeat, trimmed; the whole title when there is no repeat.
    /// Dedup is on this key.
    /// </summary>
    private static string SourceOf(string title)
    {
        int sep = title.IndexOf(", sent ", StringComparison.Ordinal);  // first attribution = the source
        // Example: "Smith-W12: a, sent Smith-W12: b" yields "Smith-W12: a".
        string source = (sep >= 0 ? title[..sep] : title).Trim();
        return source;
    }

    /// <summary>
    /// <c>structural</c> and <c>?</c> are placeholders the bare-referent builder
    /// may substitute — not attributed prose. Either one is a dead-end label in the
    /// trailer, never a real source.
    /// </summary>
    private static bool IsRealSource(string source) =>
        !source.Equals("structural", StringComparison.OrdinalIgnoreCase)
        && source != "?";
}
