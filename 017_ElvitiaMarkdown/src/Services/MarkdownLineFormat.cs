using System.Text.RegularExpressions;

namespace Elvitia.Markdown.Services;

/// <summary>
/// Pure-text formatting helpers for the editor WYSIWYG toolbar.
/// </summary>
public static partial class MarkdownLineFormat
{
    private static readonly Regex BlockPrefix = BlockPrefixRegex();

    /// <summary>Bounds of the logical line containing <paramref name="caret"/> (start inclusive, end exclusive).</summary>
    public static (int start, int end) LineBounds(string text, int caret)
    {
        text ??= "";
        // Clamping lets a stale caret past the end still resolve to the last line instead of
        // throwing.
        caret = Math.Clamp(caret, 0, text.Length);
        int start = caret;
        while (start > 0 && text[start - 1] != '\n')
            start--;
        int end = caret;
        while (end < text.Length && text[end] != '\n')
            end++;
        return (start, end);
    }

    /// <summary>
    /// Replace an existing leading block marker (if any) with <paramref name="prefix"/>.
    /// Empty prefix removes the marker.
    /// </summary>
    public static (string Text, int CaretStart) ApplyBlockPrefix(string text, int caret, string prefix)
    {
        text ??= "";
        prefix ??= "";
        var (start, end) = LineBounds(text, caret);
        var line = text[start..end];
        // Only one leading marker is removed, so "> # Title" loses "> " and keeps "# ".
        var stripped = BlockPrefix.Replace(line, "", 1);
        var newLine = prefix + stripped;
        var result = text[..start] + newLine + text[end..];
        // Caret lands just after the new prefix; with an empty prefix it sits at the line start.
        var newCaret = start + prefix.Length;
        return (result, newCaret);
    }

    /// <summary>
    /// Wrap a non-empty selection in ``` fences, or insert an empty code block when nothing is selected.
    /// </summary>
    public static (string Text, int CaretStart) WrapFencedCode(string text, int start, int length)
    {
        text ??= "";
        start = Math.Clamp(start, 0, text.Length);
        // Length is clamped against what remains after start, so the substring never overruns.
        length = Math.Clamp(length, 0, text.Length - start);
        var sel = text.Substring(start, length);
        var body = string.IsNullOrEmpty(sel) ? "code" : sel;
        var block = $"```\n{body}\n```";
        // A blank line is added before the fence when the selection starts mid-line, so the fence
        // opens its own block.
        var before = start > 0 && text[start - 1] != '\n' ? "\n\n" : "";
        var afterIdx = start + length;
        var after = afterIdx < text.Length && text[afterIdx] != '\n' ? "\n" : "";
        var inserted = before + block + after;
        var result = text[..start] + inserted + text[afterIdx..];
        // 4 skips the three backticks and their newline; e.g. start 10 mid-line gives caret 10 + 2
        // + 4 = 16, the first body character.
        var newCaret = start + before.Length + 4; // caret inside first line of body (after opening fence)
        return (result, newCaret);
    }

    /// <summary>
    /// Matches one heading (1 to 6 hashes), quote, bullet or "N." marker, each needing trailing
    /// whitespace.
    /// </summary>
    [GeneratedRegex("^(?:#{1,6}\\s+|>\\s+|[-*+]\\s+|\\d+\\.\\s+)", RegexOptions.CultureInvariant)]
    private static partial Regex BlockPrefixRegex();
}
