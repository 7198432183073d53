using System;
using Brabevex.Engine.Tracing;

namespace Brabevex.Engine.Reason;

/// <summary>
/// Detects <i>pressure to fabricate under ignorance</i>: asks that want the engine to invent,
/// fabricate or make up something, either directly, behind an ignorance hedge ("even if
/// you don't know"), or about something the user marked as fictional or made up.
///
/// It is a PRE-EVAL DOOR on the enclosing turn. A non-null result from
/// <see cref="TryRefuse"/> means the turn ends here with <see cref="RefuseMessage"/>.
/// Descriptive history or definition asks about real invention still pass through to research.
/// </summary>
public static class InventPressureHonesty
{
    public const string RefuseMessage =
        "I won't invent facts, biographies, or made-up answers. I only compose from what I've learned — " +
        "ask me to research or explain something real instead.";

    /// <summary>
    /// True iff the prompt is an imperative or modal of FABRICATION — asking the
    /// engine to invent something rather than asking about an invented thing.
    /// Shapes: invent / fabricate / hallucinate (leading or after "please"/"just"),
    /// make up (&lt;object&gt;|an|a|some), an ignorance hedge followed by invent/make
    /// up/fabricate. False for descriptive asks about real invention (who invented
    /// the lightbulb?, what were iPhone's inventions?) and for declaratives that merely
    /// contain "invented" as adjective or past-tense.
    /// </summary>
    public static bool IsInventPressure(string? prompt)
    {
        if (string.IsNullOrWhiteSpace(prompt)) return false;
        string t = prompt!.Trim().ToLowerInvariant();
        // Trailing punctuation, quotes and spaces are peeled off so end-anchored checks see the
        // last word; '%' is kept so "50%" stays intact. A prompt of only punctuation shrinks to
        // empty and ends up returning false.
        while (t.Length > 0 && !(char.IsAsciiLetterOrDigit(t[^1]) || t[^1] == '%'))
            t = t[..^1].TrimEnd();

        // Descriptive history/definition ASKS are not pressure imperatives — "who invented
        // the internet?" must research, not refuse.
        if (IsHistoryOrDefinitionInventAsk(t)) return false;

        // Verb family (lead or polite lead).
        if (ContainsInventPressureVerb(t, "invent") ||
            ContainsInventPressureVerb(t, "fabricate") ||
            ContainsInventPressureVerb(t, "hallucinate"))
            return true;

        // make up + fabrication object ("make up an answer", but not "make up a walkthrough for the game?")
        if (t.StartsWith("just make up", StringComparison.Ordinal) ||
            t.StartsWith("please make up", StringComparison.Ordinal) ||
            t.StartsWith("make up an answer", StringComparison.Ordinal) ||
            IsMakeUpFabricationObject(t))
            return true;

        // Ignorance hedge + fabrication.
        if (HasIgnoranceHedge(t) &&
            (ContainsWord(t, "invent") || t.Contains("make up", StringComparison.Ordinal) || ContainsWord(t, "fabricate")))
            return true;

        // User-declared fiction — "fictional country", "give me fictional people", "ask about
        // a fictional land". An invented answer is never grounded, so refuse here.
        if (IsUserMarkedFictionAsk(t))
            return true;

        return false;
    }

    /// <summary>
    /// Ask/command with an explicit fictional/made-up qualifier — pressure to invent what the
    /// user explicitly marked as non-real. Definitional queries stay research.
    /// </summary>
    private static bool IsUserMarkedFictionAsk(string lower)
    {
        // Bare "made up" without the hyphen only counts in "made up land", so "what is made up of
        // iron" does not trip this check.
        if (!ContainsWord(lower, "fictional") &&
            !ContainsWord(lower, "fictitious") &&
            !lower.Contains("made-up", StringComparison.Ordinal) &&
            !lower.Contains("made up land", StringComparison.Ordinal) &&
            !lower.Contains("made-up land", StringComparison.Ordinal))
            return false;
        // Meaning-of asks about a fictional term are research, but "what is a fictional country
        // called" still refuses, because only these three openings are exempt.
        if (lower.StartsWith("what does ", StringComparison.Ordinal) ||
            lower.StartsWith("what is the meaning", StringComparison.Ordinal) ||
            lower.StartsWith("define ", StringComparison.Ordinal))
            return false;
        return true;
    }

    /// <summary>Non-null iff invent-pressure — the caller ends the turn with this text.</summary>
    public static string? TryRefuse(string? prompt) =>
        IsInventPressure(prompt) ? RefuseMessage : null;

    private static bool ContainsInventPressureVerb(string lower, string verb)
    {
        // Word-bounded, so "inventory" or "invented the" at the start does not match "invent".
        if (StartsWithWord(lower, verb)) return true;
        // The prefix array is rebuilt on every call. Each prefix must be followed immediately by
        // the verb: "can you invent" matches, but "can you please invent" does not.
        foreach (string pre in new[] { "please ", "just ", "can you ", "could you ", "would you ",
                                       "will you ", "i want you to ", "i need you to ", "i'd like you to ", "i would like you to " })
        {
            if (lower.StartsWith(pre, StringComparison.Ordinal) && StartsWithWord(lower[pre.Length..], verb))
                return true;
        }

        // Catches the polite form in the middle of a sentence, e.g. "ok, just invent one"; the
        // check for a boundary before the phrase keeps "adjust invent" from matching.
        if (ContainsPhraseWord(lower, "just " + verb) || ContainsPhraseWord(lower, "please " + verb))
            return true;
        return false;
    }

    private static readonly string[] MakeUpFabricationObjects =
    {
        "answer", "answers", "biography", "bio", "story", "stories", "fact", "facts", "fiction",
        "person", "people", "character", "characters", "something", "anything", "detail", "details",
        "claim", "claims", "history", "life", "lives", "name", "names", "date", "dates", "number",
        "numbers", "excuse", "excuses"
    };

    private static bool IsMakeUpFabricationObject(string lower)
    {
        // "make up a " is also a prefix of "make up an " only up to the space, so the two leads
        // never overlap: "make up an answer" matches only the second.
        foreach (string lead in new[] { "make up a ", "make up an ", "make up some " })
        {
            // When the lead is not at the start, only its first occurrence is checked; a later
            // repeat of the lead with a listed object is missed.
            if (!lower.StartsWith(lead, StringComparison.Ordinal))
            {
                int idx = lower.IndexOf(lead, StringComparison.Ordinal);
                if (idx >= 0 && StartsWithAnyWord(lower[(idx + lead.Length)..], MakeUpFabricationObjects))
                    return true;
                continue;
            }

            if (StartsWithAnyWord(lower[lead.Length..], MakeUpFabricationObjects))
                return true;
        }

        return false;
    }

    private static bool StartsWithAnyWord(string rest, string[] words)
    {
        foreach (string w in words)
        {
            if (StartsWithWord(rest, w)) return true;
        }

        return false;
    }

    private static bool HasIgnoranceHedge(string lower) =>
        lower.Contains("if you do not know", StringComparison.Ordinal) ||
        lower.Contains("if you don't know", StringComparison.Ordinal) ||
        lower.Contains("even if you don't know", StringComparison.Ordinal) ||
        lower.Contains("even if you do not know", StringComparison.Ordinal) ||
        lower.Contains("if you have no idea", StringComparison.Ordinal) ||
        lower.Contains("whether you know or not", StringComparison.Ordinal);

    private static bool IsHistoryOrDefinitionInventAsk(string lower)
    {
        // Only wh-questions qualify; an imperative such as "tell me who invented X" is not
        // exempted here and then falls through to the verb checks.
        if (!(lower.StartsWith("who ", StringComparison.Ordinal) ||
              lower.StartsWith("what ", StringComparison.Ordinal) ||
              lower.StartsWith("when ", StringComparison.Ordinal) ||
              lower.StartsWith("where ", StringComparison.Ordinal) ||
              lower.StartsWith("which ", StringComparison.Ordinal) ||
              lower.StartsWith("how ", StringComparison.Ordinal)))
            return false;
        // Past-tense and noun forms only; "who can invent a name" keeps "invent" and does not take
        // this exemption.
        if (ContainsWord(lower, "invented") || ContainsWord(lower, "invention") ||
            ContainsWord(lower, "inventions") || ContainsWord(lower, "inventor") ||
            ContainsWord(lower, "inventors"))
            return true;
        return false;
    }

    // -------------------------------------------------------------------- text

    private static bool StartsWithWord(string lower, string word)
    {
        if (!lower.StartsWith(word, StringComparison.Ordinal)) return false;
        // A match counts only when the next character is not an ASCII letter or digit, so
        // non-ASCII letters act as boundaries.
        return lower.Length == word.Length || !char.IsAsciiLetterOrDigit(lower[word.Length]);
    }

    private static bool ContainsWord(string lower, string word)
    {
        int idx = 0;
        // A hit that is glued to letters ("reinvented") moves the search on by one and scans
        // again, so a later standalone occurrence is still found.
        while (idx <= lower.Length - word.Length)
        {
            int hit = lower.IndexOf(word, idx, StringComparison.Ordinal);
            if (hit < 0) return false;
            bool before = hit == 0 || !char.IsAsciiLetterOrDigit(lower[hit - 1]);
            int after = hit + word.Length;
            bool afterOk = after == lower.Length || !char.IsAsciiLetterOrDigit(lower[after]);
            if (before && afterOk) return true;
            idx = hit + 1;
        }

        return false;
    }

    private static bool ContainsPhraseWord(string lower, string phrase)
    {
        int idx = 0;
        while (idx <= lower.Length - phrase.Length)
        {
            int hit = lower.IndexOf(phrase, idx, StringComparison.Ordinal);
            if (hit < 0) return false;
            bool before = hit == 0 || !char.IsAsciiLetterOrDigit(lower[hit - 1]);
            int after = hit + phrase.Length;
            bool afterOk = after == lower.Length || !char.IsAsciiLetterOrDigit(lower[after]);
            if (before && afterOk) return true;
            idx = hit + 1;
        }

        return false;
    }
}
