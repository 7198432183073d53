/*
 * Classifies a block of text as JSON, Markdown, plain text or unknown by running checks in a fixed
 * order on the trimmed input. It tries a strict JSON parse first, then a line-by-line Markdown
 * score, then a printable-character ratio. The first check that passes decides, so a JSON array
 * whose strings contain Markdown is still reported as JSON. The string overload only rejects null
 * and forwards to the span overload, which holds the logic, and the private helpers share no
 * state.
 */
namespace Brabevex.Engine.Ingest;

using System.Text.Json;

/// <summary>
/// Multipurpose <c>sniff(text) -&gt; format</c> for ingest and on-read paths.
/// Detects <see cref="IngestContentFormat.Json"/>, <see cref="IngestContentFormat.Markdown"/>,
/// or falls back to <see cref="IngestContentFormat.Plain"/> / <see cref="IngestContentFormat.Unknown"/>.
/// </summary>
public static class FormatSniffer
{
    public static IngestContentFormat Detect(string content)
    {
        ArgumentNullException.ThrowIfNull(content);
        return Detect(content.AsSpan());
    }

    public static IngestContentFormat Detect(ReadOnlySpan<char> content)
    {
        // Whitespace-only input trims to empty and is reported as Unknown, not Plain. Trimming
        // also lets leading blank lines before a JSON brace pass the first-character test.
        ReadOnlySpan<char> t = content.Trim();
        if (t.IsEmpty)
            return IngestContentFormat.Unknown;
        if (IsJsonDocument(t))
            return IngestContentFormat.Json;
        if (IsMarkdown(t))
            return IngestContentFormat.Markdown;
        return IsMostlyPrintableText(t) ? IngestContentFormat.Plain : IngestContentFormat.Unknown;
    }

    private static bool IsJsonDocument(ReadOnlySpan<char> text)
    {
        // Only text starting with '[' or '{' is ever parsed, so bare scalars such as 42 never
        // count as JSON. The text is non-empty here because Detect returns early on empty input.
        if (text[0] is not ('[' or '{'))
            return false;
        try
        {
            using JsonDocument doc = JsonDocument.Parse(
                text.ToString(),
                new JsonDocumentOptions { AllowTrailingCommas = false, CommentHandling = JsonCommentHandling.Disallow });
            return doc.RootElement.ValueKind is JsonValueKind.Object or JsonValueKind.Array;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Conservative markdown heuristic: ATX headings, fences, block quotes, unordered/ordered lists,
    /// pipe tables, setext underlines, or ordinary inline <c>[label](url)</c> links/images.
    /// </summary>
    private static bool IsMarkdown(ReadOnlySpan<char> text)
    {
        string whole = text.ToString();
        // Splitting on '\r' and '\n' separately turns each CRLF into a line plus an empty segment,
        // and empty segments are skipped below.
        string[] lines = whole.Split(['\r', '\n']);
        int score = 0;

        // Each non-blank line scores only from the first rule it matches, because the continue
        // statements stop one line from scoring twice.
        for (int i = 0; i < lines.Length; i++)
        {
            ReadOnlySpan<char> row = lines[i].AsSpan().TrimStart();
            if (row.IsEmpty)
                continue;
            if (IsAtxHeading(row))
            {
                score += 2;
                continue;
            }
            if (StartsWithFence(row))
            {
                score += 2;
                continue;
            }
            if (row[0] == '>' && (row.Length == 1 || row[1] is '\t' or ' '))
            {
                score++;
                continue;
            }
            if (IsUnorderedListItem(row) || IsOrderedListItem(row))
            {
                score++;
                continue;
            }
            // A row starting with '|' scores 3 only when the next non-blank line is a separator
            // row such as |---|:---:|.
            if (row[0] == '|' && HasPipeTableSeparatorAfter(lines, i))
            {
                score += 3;
                continue;
            }
            // An underline such as === or --- counts only when the split segment just before it is
            // non-blank, so a lone rule after a blank line scores nothing.
            if (IsSetextUnderline(row) && i > 0 && lines[i - 1].AsSpan().Trim().Length > 0)
                score += 2;
        }

        // Links are searched once over the whole text and add at most 2, however many there are.
        if (ContainsMarkdownLinkOrImage(whole))
            score += 2;

        // With a threshold of 2, one heading, fence, setext underline or link is enough, while
        // quote and list lines score 1 each. A single '- item' line is therefore Plain, but two
        // list lines are Markdown.
        return score >= 2;
    }

    private static bool IsAtxHeading(ReadOnlySpan<char> t)
    {
        int n = 0;
        while (n < t.Length && t[n] == '#')
            n++;
        // A heading needs 1 to 6 leading '#', then a space or tab, then a non-empty title. '##
        // Setup' passes, but '#tag', '####### x' and '# ' do not.
        if (n is < 1 or > 6)
            return false;
        if (n >= t.Length)
            return false;
        char sep = t[n];
        if (sep is not ('\t' or ' '))
            return false;
        ReadOnlySpan<char> title = t[(n + 1)..].Trim();
        return !title.IsEmpty;
    }

    private static bool StartsWithFence(ReadOnlySpan<char> t) =>
        t.StartsWith("```", StringComparison.Ordinal) || t.StartsWith("~~~", StringComparison.Ordinal);

    private static bool IsUnorderedListItem(ReadOnlySpan<char> t)
    {
        if (t.Length < 2)
            return false;
        if (t[0] is not ('-' or '*' or '+'))
            return false;
        return t[1] is '\t' or ' ';
    }

    private static bool IsOrderedListItem(ReadOnlySpan<char> t)
    {
        int digits = 0;
        while (digits < t.Length && char.IsAsciiDigit(t[digits]))
            digits++;
        // An ordered item needs digits, a '.', then a space or tab. '12. x' passes, but '12) x',
        // '12.x' and a bare '12.' do not.
        if (digits == 0 || digits >= t.Length)
            return false;
        if (t[digits] != '.')
            return false;
        if (digits + 1 >= t.Length)
            return false;
        char sep = t[digits + 1];
        return sep is '\t' or ' ';
    }

    private static bool IsSetextUnderline(ReadOnlySpan<char> t)
    {
        if (t.IsEmpty)
            return false;
        char c = t[0];
        if (c is not ('-' or '='))
            return false;
        for (int k = 1; k < t.Length; k++)
        {
            if (t[k] != c)
                return false;
        }

        // The row must have at least two characters, all equal to a leading '-' or '=', so a
        // single '-' or a mixed '-=' fails.
        return t.Length >= 2;
    }

    private static bool HasPipeTableSeparatorAfter(string[] lines, int headerIndex)
    {
        // Blank lines between the header row and the separator are skipped, and only the first
        // non-blank line after the header is judged.
        for (int j = headerIndex + 1; j < lines.Length; j++)
        {
            ReadOnlySpan<char> sep = lines[j].AsSpan().Trim();
            if (sep.IsEmpty)
                continue;
            return IsPipeTableSeparator(sep);
        }

        return false;
    }

    private static bool IsPipeTableSeparator(ReadOnlySpan<char> line)
    {
        if (!line.Contains('|'))
            return false;
        // maxDashes is the length of the current run of '-' and is reset by any other allowed
        // character. The row passes only if some run reaches three dashes and every other
        // character is '|', ':', a space or a tab. '|-|-|' fails, while '|---|:-:|' passes.
        int maxDashes = 0;
        bool hasDashTrio = false;
        for (int k = 0; k < line.Length; k++)
        {
            char ch = line[k];
            if (ch == '-')
            {
                maxDashes++;
                if (maxDashes >= 3)
                    hasDashTrio = true;
            }
            else
            {
                maxDashes = 0;
                if (ch is not ('|' or ' ' or ':' or '\t'))
                    return false;
            }
        }

        return hasDashTrio;
    }

    private static bool ContainsMarkdownLinkOrImage(string s)
    {
        for (int a = 0; a < s.Length; a++)
        {
            if (s[a] != '[')
                continue;
            int b = s.IndexOf(']', a + 1);
            // A '[' counts only when a later ']' is immediately followed by '('.
            if (b < 0 || b + 1 >= s.Length || s[b + 1] != '(')
                continue;
            int c = s.IndexOf(')', b + 2);
            // Requiring c > b + 2 means at least one character inside the parentheses: '[a](u)'
            // matches and '[a]()' does not. A missing ')' returns -1 and fails as well.
            if (c > b + 2)
                return true;
        }

        return false;
    }

    private static bool IsMostlyPrintableText(ReadOnlySpan<char> text)
    {
        int non = 0;
        // Only the first 4096 characters are sampled, which bounds the cost for long inputs.
        int limit = Math.Min(text.Length, 4096);
        for (int i = 0; i < limit; i++)
        {
            char c = text[i];
            // Any NUL character makes the text Unknown outright.
            if (c == '\0')
                return false;
            if (char.IsControl(c) && c is not ('\n' or '\r' or '\t'))
                non++;
        }

        // Fewer than one in twenty sampled characters may be other control characters. With 100
        // sampled, 4 passes (80 < 100) and 5 fails (100 < 100 is false).
        return non * 20 < limit;
    }
}
