using Brabevex.Engine.Compose.Paragraph;
using Brabevex.Engine.Language;

namespace Brabevex.Engine.Reason.Thinking;

/// <summary>
/// Free-standing helpers for the thinking layer: wrapping prose as a
/// comparator paragraph, detecting comparator paragraphs, and reading
/// the comparison intent of a prompt.
/// </summary>
public static class ThinkingHelpers
{
    /// <summary>Wrap a prose-shaped string in a comparator-typed
    /// <see cref="SubjectParagraph"/> so comparator-present detection
    /// (<see cref="IsComparatorParagraph"/>) works for executors that
    /// already shaped their output in prose.</summary>
    public static SubjectParagraph WrapProse(string prose)
    {
        // Emitted is fixed at 1, and one comparator line is created so that IsComparatorParagraph
        // returns true for the wrapped prose.
        ArgumentNullException.ThrowIfNull(prose);
        return new SubjectParagraph
        {
            Emitted = 1,
            Lines = { new ComposedLine { Shape = "comparator", Verify = "comparator", Sentence = prose } },
            Sentences = { prose },
        };
    }

    /// <summary>True iff the paragraph has at least one line tagged as
    /// comparator shape.</summary>
    public static bool IsComparatorParagraph(SubjectParagraph paragraph)
    {
        ArgumentNullException.ThrowIfNull(paragraph);
        foreach (var l in paragraph.Lines)
            if (string.Equals(l.Shape, "comparator", StringComparison.Ordinal)) return true;
        return false;
    }

    /// <summary>Comparative-intent detection from the prompt. An explicit
    /// "compare and contrast" asks for both; otherwise the contrast and
    /// compare markers of the active <see cref="ILanguage"/> adapter are
    /// checked in that order, defaulting to both.</summary>
    public static Brabevex.Engine.Compare.ComparisonIntent ComparisonIntentForPrompt(ILanguage language, string prompt)
    {
        ArgumentNullException.ThrowIfNull(language);
        ArgumentNullException.ThrowIfNull(prompt);
        // Markers are matched against the lower-cased prompt, so they only match if they are
        // stored in lower case.
        var lower = prompt.Trim().ToLowerInvariant();
        // Contains already covers StartsWith, so the phrase matches anywhere in the prompt.
        if (lower.StartsWith("compare and contrast", StringComparison.Ordinal) ||
            lower.Contains("compare and contrast", StringComparison.Ordinal))
            return Brabevex.Engine.Compare.ComparisonIntent.Both;
        // Contrast markers are checked first, so a prompt that carries both a contrast and a
        // compare marker is classed as Contrast.
        foreach (var m in language.ComparativeContrastMarkers)
            if (lower.StartsWith(m, StringComparison.Ordinal) || lower.Contains(m, StringComparison.Ordinal))
                return Brabevex.Engine.Compare.ComparisonIntent.Contrast;
        foreach (var m in language.ComparativeCompareMarkers)
            if (lower.StartsWith(m, StringComparison.Ordinal) || lower.Contains(m, StringComparison.Ordinal))
                return Brabevex.Engine.Compare.ComparisonIntent.Compare;
        // With no marker at all, the intent falls back to Both, the same as an explicit "compare
        // and contrast".
        return Brabevex.Engine.Compare.ComparisonIntent.Both;
    }
}
