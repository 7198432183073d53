using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Brabevex.Engine.Substrate;
using Brabevex.Engine.Tokens;

namespace Brabevex.Engine.Language.English;

/// <summary>
/// The English language pack: <see cref="ILanguage"/> implemented over the English word lists
/// and morphology rules.
/// </summary>
public sealed partial class English : ILanguage
{
    /// <summary>
    /// Matching is exact and case-sensitive. Each list includes the term's own forms. Any other
    /// term returns a one-element list holding just itself, never an empty list.
    /// </summary>
    public IReadOnlyList<string> RelationSynonyms(string term)
    {
        ArgumentNullException.ThrowIfNull(term);
        return term switch
        {
            "college" => new[] { "college", "university", "universities", "polytechnic", "institute", "school", "academy" },
            "studied" or "study" or "studying" => new[] { "study", "studied", "studying", "education", "educated", "school", "schooling", "academic", "scholar", "learned" },
            "school" => new[] { "school", "schools", "academy", "university", "college", "institute" },
            "degree" => new[] { "degree", "diploma", "doctorate", "phd", "bachelor", "master" },
            "discover" or "discovered" or "discovery" or "discoveries" => new[] { "discover", "discovered", "discovery", "discoveries", "find", "found", "finds", "develop", "developed", "develops",
                    "invent", "invented", "invents", "propose", "proposed", "proposes", "formulate", "formulated", "formulates", "explain", "explained", "explains",
                    "study", "studied", "studies", "create", "created", "creates", "theory", "theorem", "principle" },
            "invented" or "invent" or "invention" => new[] { "invent", "invented", "invention", "discover", "discovered", "develop", "developed", "create", "created", "design", "designed" },
            "receive" or "award" or "received" or "awards" or "win" or "won" => new[] { "win", "won", "winning", "winner", "award", "awarded", "awards", "receive", "received", "receives",
                    "prize", "medal", "honor", "honour" },
            "birth" or "born" => new[] { "born", "birth", "birthplace", "native", "hometown" },
            "death" or "die" or "died" => new[] { "die", "died", "death", "dead", "passed", "perished" },
            "married" or "marry" or "marriage" => new[] { "marry", "married", "marriage", "wife", "husband", "spouse", "wedding" },
            "lived" or "living" or "live" => new[] { "live", "lived", "living", "residence", "resided", "home", "dwelling" },
            "working" or "worked" or "work" => new[] { "work", "worked", "working", "employed", "employment", "job", "career", "position", "occupation", "profession" },
            "founded" or "founder" or "found" => new[] { "found", "founded", "founder", "established", "created", "originated" },
            "leader" or "led" or "lead" => new[] { "lead", "led", "leader", "leading", "headed", "directed", "commanded", "ruled" },
            "written" or "write" or "wrote" => new[] { "write", "wrote", "written", "author", "authored", "book", "publication", "published", "essay", "paper" },
            "say" or "said" => new[] { "say", "said", "stated", "claimed", "asserted", "wrote", "remarked" },
            "from" => new[] { "from", "born", "native", "originally" },
            "went" or "gone" or "go" => new[] { "go", "went", "gone", "traveled", "moved", "attended", "visited" },
            _ => new[] { term },
        };
    }

    public bool IsLikelyVerb(string word)
    {
        ArgumentNullException.ThrowIfNull(word);
        // The length limit excludes "bed" and "red"; "need" and longer words ending in -ed pass.
        return word.Length > 3 && word.EndsWith("ed", StringComparison.Ordinal);
    }

    public bool KeepAsAdjective(string word)
    {
        ArgumentNullException.ThrowIfNull(word);
        return KeepAsAdjectiveSet.Contains(word);
    }

    public bool IsLikelyAdverb(string word)
    {
        ArgumentNullException.ThrowIfNull(word);
        // The adverb suffix -wards.
        return word.Length > 6 && word.EndsWith("wards", StringComparison.Ordinal);
    }

    // A month name glued to a numeric date component, like "18 March".
    private System.Collections.Generic.HashSet<string> MonthLower =>
        _monthLowerCache ??= new System.Collections.Generic.HashSet<string>(
            System.Linq.Enumerable.Select(MonthNamesFull, m => m.ToLowerInvariant()),
            System.StringComparer.Ordinal);

    /// <summary>
    /// A month name is capitalised only when a neighbouring token is all digits. "18 march"
    /// qualifies, but "may" on its own does not, so the verb is left alone.
    /// </summary>
    public bool ShouldCapitalizeAsName(string surface, string previous, string next)
    {
        ArgumentNullException.ThrowIfNull(surface);
        return MonthLower.Contains(surface.ToLowerInvariant()) && (IsNumericRun(previous) || IsNumericRun(next));
    }

    private static bool IsNumericRun(string s)
    {
        // Null or empty neighbours count as non-numeric, so the first and last tokens of a
        // sentence can be checked safely.
        if (string.IsNullOrEmpty(s)) return false;
        foreach (var c in s)
        {
            // char.IsDigit also accepts digits from other Unicode scripts, not just 0 to 9.
            if (!char.IsDigit(c)) return false;
        }
        return true;
    }

    /// <summary>
    /// The stem is tested three ways. "making" tests "mak" and then "make". "running" tests "runn",
    /// then "runne", then "run" with the doubled letter removed.
    /// </summary>
    public bool IsLikelyGerund(string word, Func<string, bool> vocabContains)
    {
        ArgumentNullException.ThrowIfNull(word);
        ArgumentNullException.ThrowIfNull(vocabContains);
        // The -ing→verb-stem test: len>=5, ends in "ing", stem in the vocabulary.
        if (word.Length < 5 || !word.EndsWith("ing", StringComparison.Ordinal)) return false;
        var stem = word[..^3];
        if (vocabContains(stem)) return true;
        if (vocabContains(stem + "e")) return true;
        if (stem.Length >= 2 && stem[^1] == stem[^2])
        {
            var deduped = stem[..^1];
            if (vocabContains(deduped)) return true;
        }
        return false;
    }

    /// <summary>
    /// Straight quotes both open and close a span, but a curly opening quote is closed only by a
    /// curly closing one or a straight quote. Text inside a span is held back until the close
    /// decides whether it is kept or dropped.
    /// </summary>
    public string StripDirectQuotes(string sentence)
    {
        if (string.IsNullOrEmpty(sentence)) return sentence;
        if (sentence.IndexOfAny(QuoteChars) < 0) return sentence;
        var sb = new StringBuilder(sentence.Length);
        bool inQuote = false;
        int quoteStart = 0;
        for (int i = 0; i < sentence.Length; i++)
        {
            char c = sentence[i];
            bool isOpen = c == '"' || c == '“';
            bool isClose = c == '"' || c == '”';
            // The opening mark is not copied yet. If the span turns out to be kept, it is copied
            // back with its closing mark.
            if (!inQuote && isOpen) { inQuote = true; quoteStart = i; continue; }
            if (inQuote && isClose)
            {
                inQuote = false;
                // A quoted remark (a clause) is replaced by ONE space; any other quoted span
                // (a title, a single word, a number) stays as written, quotes included.
                if (IsQuotedClause(sentence.Substring(quoteStart + 1, i - quoteStart - 1))) sb.Append(' ');
                else sb.Append(sentence, quoteStart, i - quoteStart + 1);
                continue;
            }
            if (!inQuote) sb.Append(c);
        }
        // An unclosed quote keeps everything from the opening mark to the end as written, so a
        // stray quote never deletes the rest of the sentence.
        if (inQuote) sb.Append(sentence, quoteStart, sentence.Length - quoteStart);
        return sb.ToString();
    }

    // The quoted spans that read as titles, lifted out whole.
    public IReadOnlyList<string> QuotedTitleSpans(string sentence)
    {
        if (string.IsNullOrEmpty(sentence) || sentence.IndexOfAny(QuoteChars) < 0) return Array.Empty<string>();
        var result = new List<string>();
        bool inQuote = false;
        int quoteStart = 0;
        for (int i = 0; i < sentence.Length; i++)
        {
            char c = sentence[i];
            bool isOpen = c == '"' || c == '“';
            bool isClose = c == '"' || c == '”';
            if (!inQuote && isOpen) { inQuote = true; quoteStart = i; continue; }
            if (inQuote && isClose)
            {
                inQuote = false;
                var inner = sentence.Substring(quoteStart + 1, i - quoteStart - 1);
                // Not a remark, at least two words, and at least two capitalised words.
                if (!IsQuotedClause(inner) && CountWords(inner) >= 2 && CapitalisedWordCount(inner) >= 2)
                    result.Add(inner.Trim());
                continue;
            }
        }
        return result;
    }

    // A quoted span that is not a remark: trimmed + lowercased.
    public IReadOnlyList<string> FigurativeQuotedSpans(string sentence)
    {
        if (string.IsNullOrEmpty(sentence) || sentence.IndexOfAny(QuoteChars) < 0) return Array.Empty<string>();
        var out_ = new List<string>();
        bool inQuote = false;
        int quoteStart = 0;
        for (int i = 0; i < sentence.Length; i++)
        {
            char c = sentence[i];
            bool isOpen = c == '"' || c == '“';
            bool isClose = c == '"' || c == '”';
            if (!inQuote && isOpen) { inQuote = true; quoteStart = i; continue; }
            if (inQuote && isClose)
            {
                inQuote = false;
                // Trimmed before the empty test, so a span holding only spaces produces nothing.
                var inner = sentence.Substring(quoteStart + 1, i - quoteStart - 1).Trim();
                if (inner.Length > 0 && !IsQuotedClause(inner)) out_.Add(inner.ToLowerInvariant());
                continue;
            }
        }
        return out_;
    }

    // The quoted-clause discriminant the quote passes share: punctuation OR length.
    private static bool IsQuotedClause(string inner)
    {
        // A span counts as a remark if it holds any clause punctuation or has eight or more words.
        // A seven-word title without punctuation is therefore still kept as a title.
        return inner.IndexOfAny(ClausePunctuation) >= 0 || CountWords(inner) >= 8;
    }

    private static int CapitalisedWordCount(string s)
    {
        int n = 0; bool atWordStart = true;
        foreach (var c in s)
        {
            if (char.IsWhiteSpace(c)) { atWordStart = true; continue; }
            if (atWordStart && char.IsUpper(c)) n++;
            atWordStart = false;
        }
        return n;
    }

    public bool IsFunctionalPredicate(TripleRelation relation, string cue)
    {
        // Only the words this pack lists as birth/death cues phrase a biographical lifespan
        // relation, and only for place and time relations.
        if (string.IsNullOrEmpty(cue)) return false;
        // Only place and time relations can be lifespan relations. Any other relation returns
        // false whatever the cue.
        if (relation == TripleRelation.AtLoc || relation == TripleRelation.When)
            return BirthDeathCues.Contains(cue);
        return false;
    }

    public string BirthEventCue => "born";
    public string DeathEventCue => "died";
    public bool IsAgeAdjective(string word) { ArgumentNullException.ThrowIfNull(word); return string.Equals(word, "old", StringComparison.OrdinalIgnoreCase); }
    public bool IsBirthEventCue(string cue) => !string.IsNullOrEmpty(cue) && BirthCues.Contains(cue);
    public bool IsDeathEventCue(string cue) => !string.IsNullOrEmpty(cue) && DeathCues.Contains(cue);

    // ---------------- Move 1: assertive / hearsay reporting verbs ----------------

    public bool IsAssertiveReportingVerb(string verbLemma) => !string.IsNullOrEmpty(verbLemma) && AssertiveReportingVerbs.Contains(verbLemma);
    public bool IsHearsayReportingVerb(string word) => !string.IsNullOrEmpty(word) && HearsayReportingVerbs.Contains(word);

    // ---------------- Move 2: clause-taking verbs + simple coordinators ----------------

    public bool IsClauseTakingVerb(string word) { ArgumentNullException.ThrowIfNull(word); return ClauseTakingVerbs.Contains(word); }
    public bool IsSimpleCoordinator(string word) { ArgumentNullException.ThrowIfNull(word); return SimpleCoordinators.Contains(word); }
    public bool IsWantingVerb(string word) { ArgumentNullException.ThrowIfNull(word); return WantingVerbs.Contains(word); }

    // ---------------- Information-carrying verbs ----------------

    public bool IsInformationCarryingVerb(string word) { ArgumentNullException.ThrowIfNull(word); return InformationCarryingVerbs.Contains(word); }

    // The verb a deverbal noun derives from: "explanation" → "explain"-style candidates from the
    // -y / -ion / -ment / -al endings, the first that classifies as a regular verb.
    public string? DeverbalVerbOf(string noun)
    {
        ArgumentNullException.ThrowIfNull(noun);
        var w = noun.ToLowerInvariant();
        if (w.EndsWith("ies", StringComparison.Ordinal)) w = w[..^3] + "y";
        else if (w.EndsWith('s') && w.Length > 3) w = w[..^1];

        var candidates = new List<string>(4);
        if (w.EndsWith('y')) candidates.Add(w[..^1]);
        if (w.EndsWith("ion", StringComparison.Ordinal))
        {
            candidates.Add(w[..^3]);
            candidates.Add(w[..^3] + "e");
        }
        if (w.EndsWith("ment", StringComparison.Ordinal)) candidates.Add(w[..^4]);
        if (w.EndsWith("al", StringComparison.Ordinal))
        {
            candidates.Add(w[..^2]);
            candidates.Add(w[..^2] + "e");
        }

        foreach (var candidate in candidates)
        {
            // Candidates are tried in the order they were added, and irregular surface forms are
            // refused. Stems under three letters are ignored.
            if (candidate.Length >= 3 && Classify(candidate) == OpClass.Verb && IrregularInverse(candidate) == null)
                return candidate;
        }
        return null;
    }

    // ---------------- Move 3: possession / taking / naming verbs ----------------

    public bool IsPossessionVerb(string word) { ArgumentNullException.ThrowIfNull(word); return PossessionVerbs.Contains(word); }
    public bool IsTakingAwayVerb(string word) { ArgumentNullException.ThrowIfNull(word); return TakingAwayVerbs.Contains(word); }
    public bool IsNamingVerb(string word) { ArgumentNullException.ThrowIfNull(word); return NamingVerbs.Contains(word); }
    public bool IsExclusiveAdverb(string word) { ArgumentNullException.ThrowIfNull(word); return ExclusiveAdverbs.Contains(word); }
    public bool IsUndoingVerb(string word) { ArgumentNullException.ThrowIfNull(word); return UndoingVerbs.Contains(word); }
    public bool IsViewingVerb(string word) { ArgumentNullException.ThrowIfNull(word); return ViewingVerbs.Contains(word); }
    public bool IsHidingVerb(string word) { ArgumentNullException.ThrowIfNull(word); return HidingVerbs.Contains(word); }
    public bool IsListWord(string word) { ArgumentNullException.ThrowIfNull(word); return ListWords.Contains(word); }
    public bool IsRestoringAdverb(string word) { ArgumentNullException.ThrowIfNull(word); return RestoringAdverbs.Contains(word); }
    public bool IsSearchingVerb(string word) { ArgumentNullException.ThrowIfNull(word); return SearchingVerbs.Contains(word); }
    public bool IsFirstPositionWord(string word) { ArgumentNullException.ThrowIfNull(word); return FirstPositionWords.Contains(word); }
    public bool IsLastPositionWord(string word) { ArgumentNullException.ThrowIfNull(word); return LastPositionWords.Contains(word); }
    public bool IsBeginningVerb(string word) { ArgumentNullException.ThrowIfNull(word); return BeginningVerbs.Contains(word); }
    public bool IsCharacterWord(string word) { ArgumentNullException.ThrowIfNull(word); return CharacterWords.Contains(word); }
    public bool IsTaxonomicHedge(string word) { ArgumentNullException.ThrowIfNull(word); return TaxonomicHedges.Contains(word); }
    public bool IsFirstPersonSubjectPronoun(string word) { ArgumentNullException.ThrowIfNull(word); return FirstPersonSubjectPronouns.Contains(word); }
    public bool IsFirstPersonPossessive(string word) { ArgumentNullException.ThrowIfNull(word); return FirstPersonPossessives.Contains(word); }
    public bool IsDefiniteDeterminer(string word) { ArgumentNullException.ThrowIfNull(word); return DefiniteDeterminers.Contains(word); }

    // Plural-noun head singularisation by suffix rules.
    public string SingularizeNoun(string noun)
    {
        ArgumentNullException.ThrowIfNull(noun);
        var w = noun.ToLowerInvariant();

        // Irregular forms first.
        if (w == "people") return "person";
        if (w == "children") return "child";

        // Words under four letters are returned unchanged.
        if (w.Length < 4) return noun;               // "bus", "gas", "yes", "ms" — too short to stem
        if (w.Contains(' ')) return noun;            // multi-word noun phrases are never single nouns
        if (InvariantSingularsEndingInS.Contains(w)) return noun;

        // -IES (not after "ie") → Y: "countries" → "country"
        // -IES after "ie" base noun: "movies" → "movie" (strip only -S)
        if (w.EndsWith("ies", StringComparison.Ordinal) && w.Length >= 5)
        {
            // Check if stripping just the -S gives a known ie-ending noun.
            if (NounsEndingInIe.Contains(w[..^1])) return noun[..^1]; // strip just the -S
            return noun[..^3] + "y";
        }

        // -SSES, -CHES, -SHES, -XES, -ZES → strip "es" (not just "s")
        if (w.EndsWith("sses", StringComparison.Ordinal) ||
            w.EndsWith("ches", StringComparison.Ordinal) ||
            w.EndsWith("shes", StringComparison.Ordinal) ||
            w.EndsWith("xes", StringComparison.Ordinal) ||
            w.EndsWith("zes", StringComparison.Ordinal))
            return noun[..^2];

        // -US, -IS, -SS endings are invariant — never strip.
        if (w.EndsWith("s", StringComparison.Ordinal) &&
            !w.EndsWith("us", StringComparison.Ordinal) &&
            !w.EndsWith("is", StringComparison.Ordinal) &&
            !w.EndsWith("ss", StringComparison.Ordinal))
            return noun[..^1];

        return noun;
    }

    // The vocabulary-AWARE head rule: try the s-strip if that stem is in vocab (horses→horse,
    // resolvers→resolver); then the es-strip if that stem is in vocab (bushes→bush); then -ies→-y
    // if that stem is in vocab (cities→city); otherwise the suffix rules above.
    public string SingularizeNoun(string noun, Func<string, bool> vocabContains)
    {
        ArgumentNullException.ThrowIfNull(noun);
        ArgumentNullException.ThrowIfNull(vocabContains);
        var w = noun.ToLowerInvariant();

        // The single-"s" strip is tried first so that "horses" gives "horse" before "hors" is
        // considered. Words ending in -ss never take these paths.
        if (w.Length >= 4 && w.EndsWith('s') && !w.EndsWith("ss", StringComparison.Ordinal))
        {
            if (vocabContains(w[..^1])) return w[..^1];
            if (w.EndsWith("es", StringComparison.Ordinal) && vocabContains(w[..^2])) return w[..^2];
            if (w.EndsWith("ies", StringComparison.Ordinal) && vocabContains(w[..^3] + "y")) return w[..^3] + "y";
        }
        return SingularizeNoun(noun);
    }

    // Inflectional morphology: lemma recovery from a verb surface form.
    private static bool IsVowelChar(char c) => c is 'a' or 'e' or 'i' or 'o' or 'u' or 'A' or 'E' or 'I' or 'O' or 'U';

    /// <summary>
    /// The order of strategies matters, because the first stem that passes is returned. The
    /// irregular table is checked first, so "led" gives "lead" rather than the -ed rules stripping
    /// it to "l".
    /// </summary>
    public string? LemmatizeVerb(string surface, Func<string, bool> vocabContains)
    {
        ArgumentNullException.ThrowIfNull(surface);
        ArgumentNullException.ThrowIfNull(vocabContains);
        // An empty surface returns null rather than throwing; only null throws.
        if (string.IsNullOrEmpty(surface)) return null;

        // Strategy 0: irregular verb dictionary (100+ common irregulars)
        var irregularResult = IrregularInverse(surface.ToLowerInvariant());
        if (irregularResult is not null) return irregularResult;

        // Strategy 1a: -IED → -Y: "copied" → "copy", "applied" → "apply"
        if (surface.Length >= 4 && surface.EndsWith("ied", StringComparison.Ordinal))
        {
            var stem1a = surface[..^3] + "y";
            if (IsSafeLemma(stem1a, vocabContains)) return stem1a;
        }

        // Strategy 1b: Double-consonant -ED: "stopped" → "stop", "planned" → "plan"
        if (surface.Length >= 5 && surface.EndsWith("ed", StringComparison.Ordinal))
        {
            var lastChar = surface[^3];
            var secondLast = surface[^4];
            if (lastChar == secondLast && !IsVowelChar(lastChar))
            {
                var stem1b = surface[..^3];
                if (IsSafeLemma(stem1b, vocabContains)) return stem1b;
            }
        }

        // Strategy 1c: Regular -ED: "walked" → "walk" or "walke"
        if (surface.Length >= 4 && surface.EndsWith("ed", StringComparison.Ordinal))
        {
            // The stem with "e" is tried before the plain stem: "loved" gives "love" before "lov"
            // is considered. When both are known, the e-form wins.
            var withE = surface[..^1];
            var plain = surface[..^2];
            if (IsSafeLemma(withE, vocabContains)) return withE;
            if (IsSafeLemma(plain, vocabContains)) return plain;
        }

        // Strategy 1d: Word already ends in -ED-like form (like "loved" which ends in -ed after removing "e")
        if (surface.Length >= 3 && surface.EndsWith('d') && surface[^2] == 'e')
        {
            var stem1d = surface[..^1];
            if (IsSafeLemma(stem1d, vocabContains)) return stem1d;
        }

        // Strategy 2a: -IES → -Y: "carries" → "carry", "applies" → "apply"
        if (surface.Length >= 5 && surface.EndsWith("ies", StringComparison.Ordinal))
        {
            var stem2a = surface[..^3] + "y";
            if (IsSafeLemma(stem2a, vocabContains)) return stem2a;
        }

        // Strategy 2b: -ES: "finishes" → "finish", "matches" → "match"
        if (surface.Length >= 4 && surface.EndsWith("es", StringComparison.Ordinal))
        {
            // Dropping only the "s" is tried first, so "makes" gives "make"; dropping "es" handles
            // "finishes" → "finish".
            var stem2b = surface[..^1];
            var stem2bPlain = surface[..^2];
            if (IsSafeLemma(stem2b, vocabContains)) return stem2b;
            if (IsSafeLemma(stem2bPlain, vocabContains)) return stem2bPlain;
        }

        // Strategy 2c: -S: "walks" → "walk"
        if (surface.Length >= 4 && surface.EndsWith('s') && !surface.EndsWith("ss", StringComparison.Ordinal) && !surface.EndsWith("us", StringComparison.Ordinal) && !surface.EndsWith("is", StringComparison.Ordinal))
        {
            var stem2c = surface[..^1];
            if (IsSafeLemma(stem2c, vocabContains)) return stem2c;
        }

        // Strategy 3: -ING
        if (surface.Length >= 5 && surface.EndsWith("ing", StringComparison.Ordinal))
        {
            var stem3 = surface[..^3];
            if (stem3.Length >= 3)
            {
                // Double consonant: "running" → "RUN"
                if (stem3[^1] == stem3[^2] && !IsVowelChar(stem3[^1]))
                {
                    var stem3d = stem3[..^1];
                    if (IsSafeLemma(stem3d, vocabContains)) return stem3d;
                }
                if (IsSafeLemma(stem3, vocabContains)) return stem3;
                var stem3e = stem3 + "e";
                if (IsSafeLemma(stem3e, vocabContains)) return stem3e;
                // A stem ending in "v" gets "e" back without a vocabulary check, because English
                // words do not end in bare "v": "loving" → "love".
                if (stem3[^1] == 'v') return stem3e;
            }
        }

        // Strategy 4: -VED: "solved" → "solve"
        if (surface.Length >= 4 && surface.EndsWith("ved", StringComparison.Ordinal))
        {
            var stem4 = surface[..^2] + "e";
            return stem4;
        }

        return null;
    }

    /// <summary>
    /// A candidate that is itself an irregular surface form is rejected even if it is in the
    /// vocabulary. For example, "bored" cannot return "bore" (the table maps that to "bear"), so it
    /// falls through to the next candidate.
    /// </summary>
    private bool IsSafeLemma(string candidate, Func<string, bool> vocabContains)
    {
        // Passing needs either vocabulary membership or a verb classification, together with not
        // being an irregular form.
        return (vocabContains(candidate) || Classify(candidate) == OpClass.Verb)
            && IrregularInverse(candidate) == null;
    }

    private static string? IrregularInverse(string surface)
    {
        return IrregularInverseDirect(surface)
            ?? PrefixedIrregular(surface, IrregularInverseDirect);
    }

    // Direct irregular verb dictionary.
    private static string? IrregularInverseDirect(string surface) => surface switch
    {
        // Be
        "is" or "are" or "am" or "was" or "were" or "been" or "being" => "be",
        // Have
        "had" or "has" => "have",
        // Do
        "did" or "does" or "doing" => "do",
        // Go
        "went" or "gone" or "going" => "go",
        // Say
        "said" => "say",
        // Make
        "made" => "make",
        // Take
        "took" or "taken" => "take",
        // Come
        "came" => "come",
        // See
        "saw" or "seen" => "see",
        // Get
        "got" or "gotten" => "get",
        // Know
        "knew" or "known" => "know",
        // Think
        "thought" => "think",
        // Give
        "gave" or "given" => "give",
        // Find
        "found" => "find",
        // Tell
        "told" => "tell",
        // Become
        "became" => "become",
        // Show
        "showed" or "shown" => "show",
        // Leave
        "left" => "leave",
        // Feel
        "felt" => "feel",
        // Bring
        "brought" => "bring",
        // Begin
        "began" or "begun" => "begin",
        // Keep
        "kept" => "keep",
        // Hold
        "held" => "hold",
        // Write
        "wrote" or "written" => "write",
        // Stand
        "stood" => "stand",
        // Hear
        "heard" => "hear",
        // Mean
        "meant" => "mean",
        // Meet
        "met" => "meet",
        // Run
        "ran" => "run",
        // Pay
        "paid" => "pay",
        // Sit
        "sat" => "sit",
        // Speak
        "spoke" or "spoken" => "speak",
        // Lie
        "lay" or "lain" => "lie",
        // Lead
        "led" => "lead",
        // Grow
        "grew" or "grown" => "grow",
        // Lose
        "lost" => "lose",
        // Fall
        "fell" or "fallen" => "fall",
        // Send
        "sent" => "send",
        // Build
        "built" => "build",
        // Understand
        "understood" => "understand",
        // Draw
        "drew" or "drawn" => "draw",
        // Break
        "broke" or "broken" => "break",
        // Spend
        "spent" => "spend",
        // Cut — surface==lemma, omit
        // Rise
        "rose" or "risen" => "rise",
        // Drive
        "drove" or "driven" => "drive",
        // Buy
        "bought" => "buy",
        // Wear
        "wore" or "worn" => "wear",
        // Choose
        "chose" or "chosen" => "choose",
        // Fight
        "fought" => "fight",
        // Hit — surface==lemma, omit
        // Hurt — surface==lemma, omit
        // Let — surface==lemma, omit
        // Shut — surface==lemma, omit
        // Teach
        "taught" => "teach",
        // Catch
        "caught" => "catch",
        // Deal
        "dealt" => "deal",
        // Win
        "won" => "win",
        // Quit — surface==lemma, omit
        // Set — surface==lemma, omit
        // Put — surface==lemma, omit
        // Cast — surface==lemma, omit
        // Cost — surface==lemma, omit
        // Read — surface==lemma, omit
        // Throw
        "threw" or "thrown" => "throw",
        // Eat
        "ate" or "eaten" => "eat",
        // Fly
        "flew" or "flown" => "fly",
        // Swim
        "swam" or "swum" => "swim",
        // Sleep
        "slept" => "sleep",
        // Sing
        "sang" or "sung" => "sing",
        // Ring
        "rang" or "rung" => "ring",
        // Drink
        "drank" or "drunk" => "drink",
        // Ride
        "rode" or "ridden" => "ride",
        // Sell
        "sold" => "sell",
        // Shoot
        "shot" => "shoot",
        // Split — surface==lemma, omit
        // Spread — surface==lemma, omit
        // Stick — surface==lemma, omit
        // Wake
        "woke" or "woken" => "wake",
        // Bear (bore/born — context-dependent, mapping to bear is most common)
        "bore" or "born" => "bear",
        // Blow
        "blew" or "blown" => "blow",
        // Feed
        "fed" => "feed",
        // Bleed
        "bled" => "bleed",
        // Breed
        "bred" => "breed",
        // Speed
        "sped" => "speed",
        // Flee
        "fled" => "flee",
        // Can (could) / Will (would) / May (might) / Shall (should)
        "could" => "can",
        "would" => "will",
        "might" => "may",
        "should" => "shall",
        _ => null,
    };

    // An -ing participle reduced to its verb stem: "making" → "make", "running" → "run".
    private string? ReduceIngParticiple(string form)
    {
        // The length test and the vowel test below reject forms like "bring", whose stem "br" has
        // no vowel.
        if (form.Length < 5 || !form.EndsWith("ing", StringComparison.Ordinal)) return null;
        var stem = form[..^3];
        bool hasVowel = false;
        foreach (var c in stem)
        {
            if (IsVowelChar(c) || c == 'y' || c == 'Y') { hasVowel = true; break; }
        }
        if (stem.Length < 2 || !hasVowel) return null;

        var withE = stem + "e";
        // The "e" form is accepted first, so "making" gives "make" when that is an irregular or
        // content word.
        if (EnglishIrregularPast(withE) != null) return withE;
        if (Classify(withE).IsContent()) return withE;
        // Two-letter stems are accepted only through the "e" form above; otherwise they give null.
        if (stem.Length < 3) return null;
        if (stem[^1] == 'v') return withE;
        // A doubled final consonant is halved: "running" → "run".
        if (stem[^1] == stem[^2] && !IsVowelChar(stem[^1])) return stem[..^1];
        return stem;
    }

    public IReadOnlyList<string> VerbMatchForms(string verb)
    {
        ArgumentNullException.ThrowIfNull(verb);
        // A verb matches by its base form and, where it differs, by its past-tense form too.
        if (verb.Length == 0) return Array.Empty<string>();
        var past = PastTense(verb);
        if (!string.Equals(past, verb, StringComparison.Ordinal)) return new[] { verb, past };
        return new[] { verb };
    }
}
