/*
 * Decides whether a noun phrase gets an article before it goes into a composed sentence. The
 * result is the trimmed phrase, the phrase with the language's definite article, or the phrase
 * with its indefinite article. Both public entry points first try possessive and proper-name
 * rules. They then screen the phrase by the vocabulary classes of its first and last words, by
 * plural forms and by lemmas, and finally require evidence from the n-gram oracle's
 * article-to-word bigram counts. AddIsaCopularArticle also accepts evidence from the triple store
 * or from the caller's flag.
 */
using Brabevex.Engine.Language;
using Brabevex.Engine.Substrate;
using Brabevex.Engine.Tokens;
using Brabevex.Engine.Vocab;
using GrammarTriples = Brabevex.Engine.Substrate.GrammarTriples;

namespace Brabevex.Engine.Compose.Paragraph;

public static class ArticleAdder
{
    enum PossessiveDefiniteness { None, NoArticle, DefiniteThe }
    /// <summary>
    /// A possessive word anywhere together with a proper-noun word anywhere means no article.
    /// Otherwise, a possessive first word followed by at least two more words asks for the definite
    /// article. Anything else is None.
    /// </summary>
    static PossessiveDefiniteness DefinitePossessiveKind(
        string[] words,
        ILanguage lang,
        Brabevex.Engine.Vocab.Vocab vocab)
    {
        bool any = false;
        bool prop = false;
        bool firstPossessiveAcro = false;
        for (int i = 0; i < words.Length; i++)
        {
            if (lang.PossessiveBase(words[i]) is not null)
            {
                any = true;
                if (i == 0 && (words.Length - i - 1) >= 2) firstPossessiveAcro = true;
            }
            if (ClassOrNull(vocab, words[i].ToLowerInvariant())
                is OpClass.ProperNoun) prop = true;
        }
        if (any && prop) return PossessiveDefiniteness.NoArticle;
        if (firstPossessiveAcro) return PossessiveDefiniteness.DefiniteThe;
        return PossessiveDefiniteness.None;
    }
    // Returns a result computed from `trim` and `words`, or null if it doesn't apply.
    static string? ResolveDefinitePossessive(string trim, string[] words, ILanguage lang, Brabevex.Engine.Vocab.Vocab vocab)
    {
        // Null tells callers to go on with their other rules. A language without a definite
        // article gets the bare phrase.
        switch (DefinitePossessiveKind(words, lang, vocab))
        {
            case PossessiveDefiniteness.NoArticle: return trim;
            case PossessiveDefiniteness.DefiniteThe:
                return lang.DefiniteArticle.Length > 0 ? $"{lang.DefiniteArticle} {trim}" : trim;
            default: return null;
        }
    }
    // Returns a result computed from `trim` only, or null.
    public static string? ResolveProperCompound(string trim, ILanguage lang, Brabevex.Engine.Vocab.Vocab vocab, INgramOracle oracle)
    {
        uint whole;
        // Applies only when the whole lowercased phrase is one vocabulary entry whose display
        // reads as a proper name; any other phrase returns null.
        if (!vocab.TryGetId(trim.ToLowerInvariant(), out whole)) return null;
        if (!IsProperNameDisplay(vocab.Display(whole))) return null;
        var wholeTok = TokenId.From(whole);
        ulong defSup = 0uL;
        if (lang.DefiniteArticle.Length > 0
            && vocab.TryGetId(lang.DefiniteArticle, out var dart))
            defSup = oracle.Bigram(TokenId.From(dart), wholeTok);
        ulong indefSup = 0uL;
        foreach (string a in lang.IndefiniteArticleSurfaces)
            if (vocab.TryGetId(a, out var art))
                indefSup = SatAdd(indefSup, oracle.Bigram(TokenId.From(art), wholeTok));
        // Once the phrase is a proper name the result is never null, so callers stop here. The
        // definite article wins only with at least two definite bigrams and with half of them, by
        // integer division, reaching the indefinite total: 5 against 2 gives 2 ≥ 2 and adds the
        // article, while 5 against 3 leaves the phrase bare.
        return defSup >= 2uL && (defSup / 2uL) >= indefSup
            ? $"{lang.DefiniteArticle} {trim}"
            : trim;
    }
    /// <summary>
    /// True when there are two or more tokens, the first starts upper-case and at least one later
    /// token does too: "New York" passes, "New york" does not. RemoveEmptyEntries keeps each
    /// tokens[i][0] in range.
    /// </summary>
    static bool IsProperNameDisplay(string display)
    {
        string[] tokens = display.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (tokens.Length < 2) return false;
        if (!char.IsUpper(tokens[0][0])) return false;
        for (int i = 1; i < tokens.Length; i++)
            if (char.IsUpper(tokens[i][0])) return true;
        return false;
    }
    static bool HasLetter(string s)
    {
        foreach (char c in s)
            if (char.IsLetter(c)) return true;
        return false;
    }
    public static string AddIsaCopularArticle(
        string objSurface,
        ILanguage lang,
        Vocab.Vocab vocab,
        INgramOracle oracle,
        GrammarTriples.Store store,
        bool sourceIndefinite = false)
    {
        ArgumentNullException.ThrowIfNull(objSurface);
        ArgumentNullException.ThrowIfNull(lang);
        ArgumentNullException.ThrowIfNull(vocab);
        ArgumentNullException.ThrowIfNull(oracle);
        ArgumentNullException.ThrowIfNull(store);

        string trim = objSurface.Trim();
        // Blank input comes back unchanged and untrimmed; every later path returns the trimmed
        // phrase.
        if (trim.Length == 0) return objSurface;

        string[] words = trim.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return objSurface;

        if (ResolveDefinitePossessive(trim, words, lang, vocab) is { } pon) return pon;
        if (ResolveProperCompound(trim, lang, vocab, oracle) is { } compRes) return compRes;

        string firstLower = words[0].ToLowerInvariant();
        OpClass? firstC = ClassOrNull(vocab, firstLower);
        // A phrase that opens with a determiner or pronoun already has its own specifier.
        if (firstC is OpClass.Det or OpClass.Pron or OpClass.Pron)
            return trim;

        string lastSurf = words[^1];
        string lastLower = lastSurf.ToLowerInvariant();
        OpClass? lastC = ClassOrNull(vocab, lastLower);
        if (lastC is OpClass.ProperNoun) return trim;
        if (firstC is OpClass.Verb) return trim;
        bool hasLetter = HasLetter(lastSurf);
        // From here on, the last word must be a known common noun that contains a letter. Numbers,
        // symbols and unknown words stay bare.
        if (lastC is not OpClass.CommonNoun || !hasLetter) return trim;
        if (lang.IsLikelyPluralNoun(lastLower, s => vocab.TryGetId(s, out _))) return trim;

        bool hasOtherNoun = false;
        foreach (string w in words)
        {
            OpClass? c = ClassOrNull(vocab, w.ToLowerInvariant());
            if (c is OpClass.CommonNoun or OpClass.ProperNoun) { hasOtherNoun = true; break; }
        }
        if (!hasOtherNoun && (firstC is OpClass.Adjective or OpClass.Verb))
            return trim;

        // Only a base form is eligible: a last word whose non-empty lemma is a different form
        // returns bare.
        if (!vocab.TryGetId(lastLower, out var noun)) return trim;
        string synLemma = vocab.Lemma(noun);
        if (synLemma.Length > 0
            && !string.Equals(synLemma, lastLower, StringComparison.OrdinalIgnoreCase))
            return trim;

        var nounTok = TokenId.From(noun);
        // In a multi-word phrase, the bigrams of the first word with each indefinite article also
        // count as evidence, since a modifier can sit right after the article.
        TokenId? hd = words.Length > 1 && vocab.TryGetId(firstLower, out var h)
            ? TokenId.From(h) : (TokenId?)null;

        ulong indefinite = 0uL;
        foreach (string a in lang.IndefiniteArticleSurfaces)
        {
            if (!vocab.TryGetId(a, out var art)) continue;
            var artTok = TokenId.From(art);
            indefinite = SatAdd(indefinite, oracle.Bigram(artTok, nounTok));
            if (hd is TokenId hh)
                indefinite = SatAdd(indefinite, oracle.Bigram(artTok, hh));
        }

        // A phrase attested as a subject in the store, either by its last word or as a whole,
        // counts as evidence even with no bigram support.
        bool attestedSubject =
            store.BySubj.ContainsKey(lastLower)
            || store.BySubj.ContainsKey(trim.ToLowerInvariant());

        // Any one of bigram support, store attestation or the caller's flag is enough to add the
        // indefinite article.
        if (indefinite == 0uL && !attestedSubject && !sourceIndefinite)
            return trim;

        // The language picks the article surface from the phrase itself; an empty surface leaves
        // the phrase bare.
        string article = lang.IndefiniteArticle(trim);
        if (article.Length == 0) return trim;
        return article + " " + trim;
    }
    static OpClass? ClassOrNull(Brabevex.Engine.Vocab.Vocab vocab, string lower)
        => vocab.TryGetId(lower, out var id) ? vocab.Class(id) : null;
    public static string AddFromSubstrate(
        string objSurface,
        ILanguage lang,
        Vocab.Vocab vocab,
        INgramOracle oracle)
    {
        ArgumentNullException.ThrowIfNull(objSurface);
        ArgumentNullException.ThrowIfNull(lang);
        ArgumentNullException.ThrowIfNull(vocab);
        ArgumentNullException.ThrowIfNull(oracle);
        string trim = objSurface.Trim();
        if (trim.Length == 0) return objSurface;
        // Phrases containing whitespace take the multi-word path, which then splits on spaces
        // only.
        if (ContainsWhitespace(trim))
            return AddFromSubstrateMultiWord(trim, lang, vocab, oracle);
        string forms = trim.ToLowerInvariant();
        if (!vocab.TryGetId(forms, out var nounTokId)) return trim;
        var cls = vocab.Class(nounTokId);
        // Single words outside this list of classes continue; words in the list never get an
        // article here.
        if (cls is OpClass.ProperNoun or OpClass.Adverb or OpClass.Adjective
            or OpClass.Det or OpClass.Prep or OpClass.Conj
            or OpClass.Number or OpClass.Particle
            or OpClass.Pron or OpClass.Pron)
            return trim;
        if (lang.IsLikelyPluralNoun(forms, s => vocab.TryGetId(s, out _)))
            return trim;
        string synLemma = vocab.Lemma(nounTokId);
        if (synLemma.Length > 0
            && !string.Equals(synLemma, forms, StringComparison.OrdinalIgnoreCase))
            return trim;
        var nounTok = TokenId.From(nounTokId);
        ulong indefinite = 0uL;
        foreach (string a in lang.IndefiniteArticleSurfaces)
        {
            if (!vocab.TryGetId(a, out var art)) continue;
            var artTok = TokenId.From(art);
            indefinite = SatAdd(indefinite, oracle.Bigram(artTok, nounTok));
        }
        // Unlike the copular path, this entry needs at least one article bigram and has no store
        // or flag fallback.
        if (indefinite < 1uL) return trim;
        string article = lang.IndefiniteArticle(trim);
        if (article.Length == 0) return trim;
        return article + " " + trim;
    }
    static string AddFromSubstrateMultiWord(
        string trim,
        ILanguage lang,
        Brabevex.Engine.Vocab.Vocab vocab,
        INgramOracle oracle)
    {
        string[] words = trim.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return trim;
        if (ResolveDefinitePossessive(trim, words, lang, vocab) is { } pon) return pon;
        if (ResolveProperCompound(trim, lang, vocab, oracle) is { } compRes) return compRes;
        string firstLower = words[0].ToLowerInvariant();
        OpClass? firstC = ClassOrNull(vocab, firstLower);
        if (firstC is OpClass.Det or OpClass.Pron or OpClass.Pron)
            return trim;
        string lastSurf = words[^1];
        string lastLower = lastSurf.ToLowerInvariant();
        OpClass? lastC = ClassOrNull(vocab, lastLower);
        // Evidence on this path is the summed article bigrams of the last word and the first word.
        // A single hit from either word is enough.
        if (lastC is not OpClass.CommonNoun || !HasLetter(lastSurf)) return trim;
        if (lang.IsLikelyPluralNoun(lastLower, s => vocab.TryGetId(s, out _))) return trim;
        ulong indefSup = 0uL;
        foreach (string a in lang.IndefiniteArticleSurfaces)
        {
            if (!vocab.TryGetId(a, out var art)) continue;
            var artTok = TokenId.From(art);
            if (vocab.TryGetId(lastLower, out var last))
                indefSup = SatAdd(indefSup, oracle.Bigram(artTok, TokenId.From(last)));
            if (vocab.TryGetId(firstLower, out var first))
                indefSup = SatAdd(indefSup, oracle.Bigram(artTok, TokenId.From(first)));
        }
        if (indefSup < 1uL) return trim;
        string article = lang.IndefiniteArticle(trim);
        if (article.Length == 0) return trim;
        return article + " " + trim;
    }

    static bool ContainsWhitespace(string s)
    {
        foreach (char c in s)
            if (char.IsWhiteSpace(c)) return true;
        return false;
    }
    /// <summary>
    /// Saturating addition: an unsigned overflow wraps to a smaller value, so s &lt; a detects it
    /// and pins the total at ulong.MaxValue. For example, ulong.MaxValue - 1 plus 5 gives
    /// ulong.MaxValue.
    /// </summary>
    static ulong SatAdd(ulong a, ulong b)
    {
        ulong s = a + b;
        return s < a ? ulong.MaxValue : s;
    }
}
