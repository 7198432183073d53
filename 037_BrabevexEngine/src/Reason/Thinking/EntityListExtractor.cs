/*
 * Turns a coordinated list region into entity names. The region is split on the language's subject
 * coordination, and each part loses a leading determiner and any possessive tail. Parts longer
 * than maxWords are dropped, and case-insensitive duplicates keep their first spelling and
 * position.
 */
using Brabevex.Engine.Language;

namespace Brabevex.Engine.Reason.Thinking;

public static class EntityListExtractor {
    public static IReadOnlyList<string> Extract(ILanguage language, string region, int maxWords = 4) {
        ArgumentNullException.ThrowIfNull(language);
        ArgumentNullException.ThrowIfNull(region);

        var cleaned = language.TrimSentenceTerminators(region.Trim()).Trim();
        if (cleaned.Length == 0) return [];

        var parts = PromptSplitters.SplitSubjectCoordination(cleaned, language);
        var result = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in parts) {
            var p = Clean(language, raw);
            if (p.Length == 0) continue;
            var wordCount = p.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length;
            if (wordCount > maxWords) continue;
            if (seen.Add(p)) result.Add(p);
        }
        return result;
    }

    private static string Clean(ILanguage language, string part) {
        var p = part.Trim();
        if (p.Length == 0) return p;

        p = language.StripLeadingDeterminer(p).Trim();
        foreach (var det in language.DeterminerSurfaces) {
            // A part that is nothing but a determiner becomes empty and is dropped by Extract.
            if (p.Equals(det, StringComparison.OrdinalIgnoreCase)) return string.Empty;
        }

        p = StripPossessiveTail(p, language).Trim();
        return p;
    }

    private static string StripPossessiveTail(string part, ILanguage language) {
        var marker = language.PossessiveMarker;
        if (marker.Length == 0) return part;
        // Everything from the first marker on is cut. If the marker is absent, a trailing marker
        // with its right-side spaces trimmed is removed, so a part that ends in the possessive
        // still loses it.
        var idx = part.IndexOf(marker, StringComparison.Ordinal);
        if (idx >= 0) return part[..idx].Trim();
        var stem = marker.TrimEnd();
        return stem.Length > 0 && part.EndsWith(stem, StringComparison.Ordinal)
            ? part[..^stem.Length].Trim()
            : part;
    }
}
