using Brabevex.Engine.Language;
using Brabevex.Engine.Substrate;
using Brabevex.Engine.Substrate.GrammarTriples;
using Brabevex.Engine.Tokens;
using Brabevex.Engine.Vocab;

namespace Brabevex.Engine.Reason;

/// <summary>Substrate <b>fact</b> quality (engine policy, not English rules) — LLM claims stay raw.</summary>
public static class RecordQuality
{
    /// <summary>Entity, relation, and object surfaces must each be concept-like (vocab/lexicon agnostic).</summary>
    public static bool RecordIsHighQuality(Record record, Brabevex.Engine.Vocab.Vocab vocab, ILanguage lang)
    {
        ArgumentNullException.ThrowIfNull(record);
        ArgumentNullException.ThrowIfNull(vocab);
        ArgumentNullException.ThrowIfNull(lang);
        if (!SurfaceIsConceptLike(record.Subj.Surface, vocab, lang))
        {
            return false;
        }

        if (record.Obj is not { } obj)
        {
            return true;
        }

        // A fact whose object repeats its subject, ignoring case, carries nothing and is rejected.
        if (string.Equals(record.Subj.Surface, obj.Surface, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (!SurfaceIsConceptLike(obj.Surface, vocab, lang))
        {
            return false;
        }

        // Capability facts "X can Y" need a usable action Y: a function word or auxiliary is not an action object.
        var polar = record.Relation is TripleRelation.Can or TripleRelation.Cannot or TripleRelation.Unable;
        if (polar)
        {
            // Bare gerund / progressive object ("acknowledging") is clause leakage — never usable as "can V" Y.
            if (IsGerundObject(obj.Surface, lang))
            {
                return false;
            }

            if (!SurfaceIsUsableActionObject(obj.Surface, lang))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>False for capability-object shells that must not seed "can V" rendering.</summary>
    public static bool SurfaceIsUsableActionObject(string objectSurface, ILanguage lang)
    {
        ArgumentNullException.ThrowIfNull(lang);
        if (string.IsNullOrWhiteSpace(objectSurface))
        {
            return false;
        }

        // Lowercased so auxiliary and stopword checks see the same form as the lexicon.
        var words = objectSurface.Trim().ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0)
        {
            return false;
        }

        foreach (var w in words)
        {
            // "do find some articles" — polar YES/NO auxiliaries in an object shell are parser echo, not actions.
            if (lang.IsPolarYesNoAux(w) || lang.Classify(w) == OpClass.Aux)
            {
                return false;
            }
        }

        // Stopword and shell-noun checks apply only to one-word objects; in longer phrases they
        // may be modifiers.
        if (words.Length == 1)
        {
            var one = words[0];
            if (lang.IsTopicAnchorStopword(one) || lang.IsAbstractShellNoun(one))
            {
                return false;
            }
        }

        // The last word is taken as the phrase head; a trailing function word means the phrase was
        // cut off.
        var last = words[^1];
        var head = lang.Classify(last);
        return !head.IsFunction();
    }

    /// <summary>True when the object's last word reads as a bare gerund/progressive.</summary>
    public static bool IsGerundObject(string objectSurface, ILanguage lang)
    {
        ArgumentNullException.ThrowIfNull(lang);
        return !string.IsNullOrEmpty(objectSurface) && IsBareGerund(objectSurface, lang);
    }

    private static bool IsBareGerund(string surface, ILanguage lang)
    {
        var trimmed = surface.Trim();
        var last = trimmed.LastIndexOf(' ');
        var tail = (last >= 0 ? trimmed[(last + 1)..] : trimmed).ToLowerInvariant();
        // At least five letters, so short words like "king" or "ring" are not counted as gerunds;
        // "doing" is.
        if (tail.Length < 5 || !tail.EndsWith("ing", StringComparison.Ordinal))
        {
            return false;
        }

        // Gerunds the language treats as ordinary nouns, such as a lexicalized "building", stay
        // acceptable.
        return !lang.IsLexicalizedGerundNoun(tail);
    }

    /// <summary>
    /// Language-agnostic "is this a concept, not a leaked token?" — the <see cref="ILanguage"/> lexicon recognizes
    /// functional and modal surfaces; shape rules handle IDs, counts and possessive tails.
    /// </summary>
    public static bool SurfaceIsConceptLike(string surface, Brabevex.Engine.Vocab.Vocab vocab, ILanguage lang)
    {
        ArgumentNullException.ThrowIfNull(surface);
        ArgumentNullException.ThrowIfNull(vocab);
        ArgumentNullException.ThrowIfNull(lang);
        var trimmed = surface.Trim();
        var lower = trimmed.ToLowerInvariant();

        // The E-plus-digits check runs before the length limit so two-character forms like "E7"
        // pass.
        if (lower.Length > 1 && lower[0] == 'e' && AllAsciiDigits(lower, 1))
        {
            return true; // allow "E7" as a surface; "E" alone is not
        }

        if (trimmed.Length < 3)
        {
            return false;
        }

        // Pure counts or versions such as "1,000" or "3.14" are rejected; one letter among them
        // lets the surface through.
        if (AllNumberLike(trimmed))
        {
            return false;
        }

        if (trimmed.EndsWith("'s", StringComparison.Ordinal) || trimmed.EndsWith("’s", StringComparison.Ordinal))
        {
            return false; // possessive tails are parser debris, not concept heads
        }

        var hash = lower.IndexOf('#');
        // Text after '#' is dropped before lookup, so "they#2" is still judged by "they".
        var core = hash >= 0 ? lower[..hash] : lower;
        if (vocab.TryGetId(core, out var vid))
        {
            var opc = vocab.Class(vid);
            if (opc is OpClass.Pron or OpClass.Det or OpClass.Conj or OpClass.Prep or OpClass.Aux)
            {
                return false;
            }
        }

        if (lang.IsModalAux(core))
        {
            return false;
        }

        return true;
    }

    private static bool AllAsciiDigits(string s, int start)
    {
        for (var i = start; i < s.Length; i++)
        {
            if (!char.IsAsciiDigit(s[i]))
            {
                return false;
            }
        }

        // False when nothing follows the start index, so a bare "e" does not count as an id.
        return start < s.Length;
    }

    private static bool AllNumberLike(string s)
    {
        foreach (var ch in s)
        {
            if (!char.IsAsciiDigit(ch) && ch != '.' && ch != ',')
            {
                return false;
            }
        }

        return s.Length > 0;
    }
}
