/*
 * Static, stateless helpers for beam search: one decides whether a token ends a sentence by
 * checking a metadata bit in its surface id and then asking the language about its surface text,
 * one turns a token sequence into display strings paired with raw token values, and one locates a
 * phrase inside text case-insensitively, falling back to a word-by-word match that tolerates
 * whitespace runs between words.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brabevex.Engine.Language;
using Brabevex.Engine.Substrate;
using Brabevex.Engine.Tokens;
using Brabevex.Engine.Vocab;

namespace Brabevex.Engine.Decode;

/// <summary>
/// Stateless helpers for beam search.
/// </summary>
public static class BeamHelpers
{
    // === IsTerminal ===

    /// <summary>
    /// A token is terminal when it is not a meta token and its surface ends a sentence
    /// according to the language.
    /// </summary>
    public static bool IsTokenTerminal(TokenId t, Vocab.Vocab vocab, ILanguage language)
    {
        ArgumentNullException.ThrowIfNull(vocab);
        ArgumentNullException.ThrowIfNull(language);
        uint sid = t.SurfaceId; // strip cat byte
        if ((sid & 0x800000u) != 0u)
        {
            // Meta tokens (cat byte = METADATA → high bit of surface) are not terminal.
            return false;
        }
        string surf = vocab.Surface(sid);
        return language.IsSentenceTerminal(surf);
    }

    public static List<(string Display, uint SurfaceId)> BeamTokensToTrace(
        IReadOnlyList<TokenId> seq, Vocab.Vocab vocab, CompoundStore compounds)
    {
        ArgumentNullException.ThrowIfNull(seq);
        ArgumentNullException.ThrowIfNull(vocab);
        ArgumentNullException.ThrowIfNull(compounds);
        var outList = new List<(string Display, uint SurfaceId)>(seq.Count);
        foreach (var t in seq)
        {
            uint sid = t.SurfaceId;
            string display;
            var compound = compounds.Get(sid);
            // A compound registered under the surface id supplies the display; only when none
            // exists does the vocabulary's display form get used.
            display = compound != null ? compound.Display : vocab.Display(sid);
            // The second element is t.Raw, not the sid used for the lookups above.
            outList.Add((display, t.Raw));
        }
        return outList;
    }

    public static (int Index, int Length)? FindPhrase(string text, string phrase)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(phrase);
        if (phrase.Length == 0) return null;
        string lowerText = text.ToLowerInvariant();
        string lowerPhrase = phrase.ToLowerInvariant();
        // The exact lowercase substring is tried first, so the returned length then equals the
        // phrase length.
        int idx = lowerText.IndexOf(lowerPhrase, StringComparison.Ordinal);
        if (idx >= 0) return (idx, lowerPhrase.Length);
        // The fallback compares words separately, so "new york" matches "New\n\tYork" as (0, 9):
        // first word at 0, matchEnd 3, whitespace skipped to 5, "york" ends at 9.
        string[] words = lowerPhrase.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return null;
        int search = 0;
        while (search < lowerText.Length)
        {
            int wordStart = lowerText.IndexOf(words[0], search, StringComparison.Ordinal);
            if (wordStart < 0) return null;
            int matchEnd = wordStart + words[0].Length;
            bool ok = true;
            for (int w = 1; w < words.Length; w++)
            {
                while (matchEnd < lowerText.Length && char.IsWhiteSpace(lowerText[matchEnd])) matchEnd++;
                if (matchEnd + words[w].Length > lowerText.Length
                    || !lowerText.AsSpan(matchEnd, words[w].Length).SequenceEqual(words[w].AsSpan(0, words[w].Length)))
                {
                    ok = false;
                    break;
                }
                matchEnd += words[w].Length;
            }
            if (ok)
            {
                return (wordStart, matchEnd - wordStart);
            }
            // A failed candidate start retries from the next character, so overlapping occurrences
            // of the first word are still tried.
            search = wordStart + 1;
        }
        return null;
    }
}
