using Brabevex.Engine.Language;

namespace Brabevex.Engine.Ingest;

/// <summary>D1: the doctrine's deception "primitives", the rhetorical tells of disinformation,
/// read from the language's word lists: anonymous authority ("sources say"), manufactured
/// certainty ("proven", "without a doubt"), and viral framing.</summary>
public static class DeceptionSignatures
{
    // Clause-local window: a hearsay-reporting verb must follow the anonymous-authority cue
    // within this many tokens.
    private const int ReportingVerbWindow = 3;

    /// <summary>The tells a sentence carries, in a fixed kind order (AnonymousAuthority,
    /// ManufacturedCertainty, ViralFraming) — at most one per kind.</summary>
    public static IReadOnlyList<DeceptionTell> Scan(string sentence, ILanguage language)
    {
        ArgumentNullException.ThrowIfNull(sentence);
        ArgumentNullException.ThrowIfNull(language);
        var tells = new List<DeceptionTell>();
        // Lowercasing once lets substring and token checks compare ordinally against lowercase
        // marker lists.
        var lower = sentence.ToLowerInvariant();
        var words = language.SplitWords(lower);

        // Tells are added in kind order, at most one each, whatever the sentence order.
        if (HasAnonymousAuthority(words, language))
            tells.Add(DeceptionTell.AnonymousAuthority);
        if (HasMarker(lower, words, language.CertaintyMarkers))
            tells.Add(DeceptionTell.CertaintyWithoutEvidence);
        if (HasMarker(lower, words, language.ViralFramingMarkers))
            tells.Add(DeceptionTell.ViralFraming);

        return tells;
    }

    // Anonymous authority: an anonymous-authority cue word followed within the window by a
    // hearsay-reporting verb.
    private static bool HasAnonymousAuthority(IReadOnlyList<string> words, ILanguage language)
    {
        for (var i = 0; i < words.Count; i++)
        {
            if (!Contains(language.AnonymousAuthorityWords, words[i])) continue; // exact source cue
            // Clamped to the word count; with a window of 3, a cue at index 2 checks indexes 3 to
            // 5.
            var end = Math.Min(words.Count, i + 1 + ReportingVerbWindow);
            for (var j = i + 1; j < end; j++)
            {
                // The first hit returns; a cue at the last word has an empty window and cannot
                // match.
                if (language.IsHearsayReportingVerb(words[j]))
                    return true;
            }
        }
        return false;
    }

    // Multi-word markers match as substrings of the sentence; single-word markers match whole tokens.
    private static bool HasMarker(
        string lowerSentence, IReadOnlyList<string> words, IReadOnlyList<string> markers)
    {
        foreach (var marker in markers)
        {
            // Markers with a space can't equal a single token, so they are matched as substrings
            // of the whole sentence.
            if (marker.Contains(' ', StringComparison.Ordinal))
            {
                // Substring matching can also hit inside longer words that contain the phrase.
                if (!lowerSentence.Contains(marker, StringComparison.Ordinal)) continue;
                return true;
            }
            else
            {
                // Single words need an exact token match, so "proven" does not match "unproven".
                if (!Contains(words, marker)) continue;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Linear ordinal scan; the lists are expected to be short and lowercase.
    /// </summary>
    private static bool Contains(IReadOnlyList<string> list, string word)
    {
        foreach (var item in list)
        {
            if (string.Equals(item, word, StringComparison.Ordinal)) return true;
        }
        return false;
    }
}
