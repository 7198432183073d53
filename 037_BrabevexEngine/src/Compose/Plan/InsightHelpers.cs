using Brabevex.Engine.Compose.Paragraph;
using Brabevex.Engine.Language;
using Brabevex.Engine.Substrate;
using Brabevex.Engine.Tokens;
using Brabevex.Engine.Substrate.GrammarTriples;

namespace Brabevex.Engine.Compose.Plan;

/// <summary>Graph-reading primitives shared by the deep-insight moves.</summary>
internal static class InsightHelpers
{
    /// <summary>
    /// Every record a subject key reaches — the full subject key AND its proper-name tokens. A
    /// volume build spreads one logical subject over several names, so reading only the exact key
    /// sees a fraction of the graph and under-reports category, trait, peer and contrast. Folding
    /// them here keeps every downstream read one call.
    /// </summary>
    internal static IEnumerable<Record> SubjectRecords(MoveContext ctx)
    {
        foreach (string key in SubjectKeys(ctx))
        {
            foreach (Record record in ctx.Compose.Store.Query(key))
            {
                yield return record;
            }
        }
    }

    /// <summary>Whether the subject's own reached record tense is past, for copulas and possessives.</summary>
    internal static bool SubjectIsPast(MoveContext ctx) =>
        SubjectTense.FromFacts(ctx.Compose.Store, SubjectKeys(ctx)) != default;

    /// <summary>Agreeing past or present copula for the subject, from its own records.</summary>
    internal static string Copula(MoveContext ctx) => SubjectIsPast(ctx) ? "was" : "is";

    /// <summary>Agreeing past or present possessive for the subject, from its own records.</summary>
    internal static string Possess(MoveContext ctx) => SubjectIsPast(ctx) ? "had" : "has";

    /// <summary>
    /// Every key a subject's facts are recorded under: the FULL given NAME first — a
    /// multi-word proper name is one entity. The per-token FALLBACK covers only tokens the
    /// vocabulary does not know or knows as a proper noun.
    /// </summary>
    internal static IEnumerable<string> SubjectKeys(MoveContext ctx)
    {
        string subjLower = ctx.Subject.ToLowerInvariant();
        // The full lower-cased name always comes first, so a single-word subject yields exactly
        // one key.
        yield return subjLower;
        foreach (string w in subjLower.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            // A single-word subject splits to itself, which was already yielded.
            if (w == subjLower)
            {
                continue;
            }

            // Common tokens are skipped: "the" in "the river" would pull in every record keyed by
            // "the".
            bool proper = !ctx.Compose.Vocab.TryGetId(w, out uint id) ||
                          ctx.Compose.Vocab.Class(id) == OpClass.ProperNoun;
            if (proper)
            {
                yield return w;
            }
        }
    }

    /// <summary>The lower-cased words of a text — for subject / peer word exclusion.</summary>
    internal static HashSet<string> Words(string text)
    {
        HashSet<string> set = new(StringComparer.Ordinal);
        foreach (string w in text.ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            set.Add(w);
        }

        return set;
    }

    /// <summary>
    /// Content words of the given texts: length ≥ 3 and a content word per
    /// <see cref="IsContentWord"/>. Unknown words count as content, because a recorded word absent
    /// from vocab is novel vocabulary, not function vocabulary.
    /// </summary>
    internal static IEnumerable<string> ContentWords(MoveContext ctx, params string?[] texts)
    {
        foreach (string? t in texts)
        {
            if (t is null)
            {
                continue;
            }

            // Splits on '|' too, since ModifiersJoined packs several modifiers into one string.
            foreach (string tok in t.Split([' ', '|'], StringSplitOptions.RemoveEmptyEntries))
            {
                string w = Trim(tok);
                if (w.Length >= 3 && IsContentWord(ctx, w))
                {
                    yield return w;
                }
            }
        }
    }

    /// <summary>
    /// Whether a word can stand as an insight's TOPIC. Beyond <see cref="IsContentWord"/>, this
    /// rejects the words that count as content but say nothing about a subject: a NUMBER, and a
    /// PREPOSITION — otherwise a corpus built on "in"/"for"/"to" wins the most-recurring-word
    /// slot as an empty theme. Distinct from <see cref="IsContentWord"/> (which also gates
    /// category and attribute candidates).
    /// </summary>
    internal static bool IsTopicWord(MoveContext ctx, string word)
    {
        // A numeral or a measurement is a QUANTITY, never a thematic topic: it is what a fact
        // reports, so it cannot itself be the theme naming its magnitude.
        if (ctx.Compose.Language.IsNumericOrTemporalSurface(word))
        {
            return false;
        }

        return !ctx.Compose.Vocab.TryGetId(word, out uint id) ||
               ctx.Compose.Vocab.Class(id) is not (OpClass.Number or OpClass.Prep);
    }

    /// <summary>
    /// Whether a word is a content-bearing kind/topic rather than a language function word. A word
    /// the vocabulary knows is content only in the content word classes; an unknown word is content
    /// too, since a recorded object the vocabulary has never seen is a new kind, not vocabulary.
    /// </summary>
    internal static bool IsContentWord(MoveContext ctx, string lower)
    {
        if (lower.Length == 0)
        {
            return false;
        }

        // "more", "less", "very", "most" are DEGREE adverbs — NOT closed-class — so without
        // a stopword check they pass. GENERIC, from what the function words MEAN (quantifiers
        // and degree adverbs), across the languages the engine speaks.
        if (ctx.Compose.Language.IsTopicAnchorStopword(lower))
        {
            return false;
        }

        if (ctx.Compose.Vocab.TryGetId(lower, out uint id))
        {
            OpClass cls = ctx.Compose.Vocab.Class(id);
            return cls is OpClass.CommonNoun or OpClass.Adjective or OpClass.Adverb;
        }

        return true; // unknown word — a new content word in corpus vocabulary, not a function word
    }

    /// <summary>
    /// The headword for a surface object — delegated to the bound language, with surrounding
    /// punctuation trimmed and lower-cased.
    /// </summary>
    internal static string HeadWord(string surface, ILanguage lang) => Trim(lang.HeadWordOf(surface));

    /// <summary>
    /// Whether a head that <see cref="HeadWord"/> resolved to is a real category, not a verb.
    /// A record's lexicalised objects hold the whole opaque rest of its surface, so "you live in
    /// the city" is one object "live in the city" — TAKING ITS FIRST WORD reported "live" as a
    /// kind of subject. A head the vocabulary knows as anything but a common noun is never a
    /// category. The gate rests entirely on the GRAPH's own vocabulary — corpus-portable, no
    /// list to grow.
    /// </summary>
    internal static bool IsUsableCategory(string head, MoveContext ctx)
    {
        if (head.Length < 3)
        {
            return false;
        }

        // HeadWord already lower-cases, but the head is lower-cased again so callers with raw text
        // get the same result.
        string h = head.ToLowerInvariant();

        // The subject cannot be its OWN category — correct FACTS, incoherent as a
        // DISTINCTION, so drop the reported category rather than the sentence. GRAPH-state,
        // always on.
        if (Words(ctx.Subject).Contains(h))
        {
            return false;
        }

        // Unknown heads pass: only a head the vocabulary knows as a non-noun is rejected.
        if (ctx.Compose.Vocab.TryGetId(h, out uint id) && ctx.Compose.Vocab.Class(id) != OpClass.CommonNoun)
        {
            return false;
        }

        if (ctx.Compose.CategoryQualityGate)
        {
            CategoryQuality.Context qctx = new(
                ctx.Compose.Store, ctx.Compose.Vocab, ctx.Compose.Language, ctx.Compose.Windowed);
            // Scores below 0.5 drop; the gate runs only when CategoryQualityGate is set.
            if (CategoryQuality.Score(qctx, h, false, false, ctx.Subject).Score < 0.5)
            {
                return false;
            }

            // Ill-kinded REFERENCES drop. A typed decoy record cannot BECOME the subject's kind,
            // so consult the distributional kind: only a DECLARED KIND disagreement drops —
            // absence is not evidence.
            bool? distributional = CategoryQuality.DistributionalKind(qctx, ctx.Subject, h);
            // Only an explicit false rejects; null (no distributional evidence) lets the head
            // through.
            if (distributional is false)
            {
                return false;
            }

            // ... and the lexical backstop: a head whose kind differs from the subject's own
            // known kind is a mismatched category.
            string? subjectK = CategoryQuality.SubjectKindOf(qctx, ctx.Subject);
            if (subjectK is not null && CategoryQuality.KindOf(qctx, h) != subjectK)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Whether <paramref name="attr"/> is a GENUINE PROPERTY a contrast may honestly name — not a
    /// DEGREE morpheme, not a bare NUMERAL, and not an ACTIVITY. An attribute is reported as
    /// something the subject has, so it must be a property.
    /// </summary>
    /// <param name="avoidStems">
    /// The two sides of the contrast — their WORD FAMILIES are never legitimate KINDS of the
    /// contrast, because the same property worded two ways is the same property, not a
    /// difference. GRAPH-state, always on.
    /// </param>
    internal static bool IsQualityAttr(MoveContext ctx, string attr, params string[] avoidStems)
    {
        // The length floor is four, stricter than the three of ContentWords, so three-letter
        // attributes never contrast.
        if (attr.Length < 4 || !IsContentWord(ctx, attr))
        {
            return false;
        }

        if (ctx.Compose.Language.NumberWordValue(attr) is not null ||
            ctx.Compose.Language.NumberWordMultiplier(attr) is not null ||
            ctx.Compose.Language.IsNumericOrTemporalSurface(attr))
        {
            return false;
        }

        // A modifier-only record stores its single token as the OBJECT, so an activity
        // ("work", "delay") came back as an ATTRIBUTE and read as a trait. A verb/verbal
        // noun is not a property.
        if (ctx.Compose.Vocab.TryGetId(attr, out uint id) &&
            ctx.Compose.Vocab.Class(id) is not OpClass.CommonNoun and not OpClass.Adjective)
        {
            return false;
        }

        foreach (string stem in avoidStems)
        {
            if (SharesNameStem(attr, stem))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Whether two words share a name stem: both at least four letters long and equal in their
    /// first four letters.
    /// </summary>
    internal static bool SharesNameStem(string a, string b)
    {
        if (a.Length < 4 || b.Length < 4)
        {
            return false;
        }

        // Ordinal, case-sensitive comparison; callers pass lower-cased heads. Example: "speedy"
        // and "speed" share "spee", so one cannot contrast the other.
        for (int i = 0; i < 4; i++)
        {
            if (a[i] != b[i])
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>Title-case every word except the small connectives (mirrors <c>VoiceEngine</c>).</summary>
    internal static string Title(string s)
    {
        string[] words = s.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i < words.Length; i++)
        {
            if (words[i].Length == 0)
            {
                continue;
            }

            // The first word is always capitalised, even a connective: "the hague" becomes "The
            // Hague".
            if (i > 0 && words[i] is "of" or "the" or "and" or "in" or "on")
            {
                continue;
            }

            // Only the first character changes; the rest keeps its case, so "mcDonald" stays
            // "McDonald".
            words[i] = char.ToUpperInvariant(words[i][0]) + words[i][1..];
        }

        return string.Join(' ', words);
    }

    /// <summary>A word with surrounding punctuation trimmed, lower-cased.</summary>
    private static string Trim(string word)
    {
        int start = 0;
        int end = word.Length;
        // Digits are kept, so "1990," trims to "1990" for the numeric checks.
        while (start < end && !char.IsLetterOrDigit(word[start]))
        {
            start++;
        }

        while (end > start && !char.IsLetterOrDigit(word[end - 1]))
        {
            end--;
        }

        return word[start..end].ToLowerInvariant();
    }
}
