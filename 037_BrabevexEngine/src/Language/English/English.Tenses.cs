using System.Text;
using Brabevex.Engine.Lexicon;

namespace Brabevex.Engine.Language.English;

/// <summary>
/// English word tables (closed classes, cue lists, prompt leads) and the small lookups the other
/// English pieces read them through; plus question-shape parsing and participle tests.
/// Word sets are lowercase and compared ordinally.
/// </summary>
public sealed partial class English
{
    /// <summary>
    /// Every word set goes through this helper with ordinal comparison, so entries must be lower
    /// case and lookups lower-cased first; "The" never matches "the".
    /// </summary>
    private static HashSet<string> Set(params string[] words) => new(words, StringComparer.Ordinal);

    // ── Question shape ────────────────────────────────────────────────

    /// <summary>
    /// Parse a wh-question ("what is X", "who was Y, the painter", "why they hate A") into its
    /// subject, verb cue and determiner; null when the prompt is not such a question.
    /// </summary>
    public QuestionShape? ParseQuestion(string prompt)
    {
        ArgumentNullException.ThrowIfNull(prompt);
        // Splitting on ' ' with empty entries removed collapses runs of spaces to one. Tabs and
        // newlines are not separators here and stay inside words. Any mix of trailing ?, . and !
        // is removed: "what is X?!" → "what is X".
        var original = string.Join(' ', prompt.Trim().TrimEnd('?', '.', '!').Trim()
            .Split(' ', StringSplitOptions.RemoveEmptyEntries));
        // A prompt made only of spaces and end punctuation becomes empty here and yields null.
        if (original.Length == 0) return null;
        // ToLowerInvariant maps each UTF-16 character to exactly one character, so both strings
        // have the same length and an index found in one points at the same text in the other.
        return TryWhSplit(original.ToLowerInvariant(), original, out var shape) ? shape : null;
    }

    /// <summary>
    /// Question shape from a predicate: text after a comma is an appositive that names the sense
    /// ("Mercury, the planet") and goes to the sense cue.
    /// </summary>
    private static QuestionShape ShapeWithAppositive(string predicate, string verb, string? determiner = null)
    {
        var subject = predicate.Trim().TrimEnd('?', '.', '!').Trim();
        var senseCue = string.Empty;
        var comma = subject.IndexOf(',');
        // The comma must follow at least one character; a leading comma stays in the subject. Only
        // the first comma splits, so any later commas remain in the sense cue.
        if (comma > 0)
        {
            // "Mercury, the planet" gives subject "Mercury" and passes "the planet" to
            // StripLeadingDeterminers. Without a comma, the sense cue stays empty rather than
            // null.
            senseCue = StripLeadingDeterminers(subject[(comma + 1)..].Trim());
            subject = subject[..comma].Trim();
        }
        return new QuestionShape(subject, verb, determiner, senseCue);
    }

    // ── Participles and past tense ────────────────────────────────────

    private static readonly HashSet<string> IrregularPastParticiples = Set(
        "been", "gone", "done", "seen", "known", "taken", "given", "written", "spoken", "broken",
        "chosen", "driven", "eaten", "fallen", "forgotten", "frozen", "hidden", "ridden", "risen",
        "shaken", "stolen", "sworn", "thrown", "worn", "born", "borne", "begun", "drunk", "sung",
        "swum", "run", "come", "become", "made", "said", "paid", "laid", "held", "told", "sold",
        "found", "brought", "bought", "thought", "taught", "caught", "fought", "sought", "built",
        "sent", "spent", "lent", "meant", "left", "kept", "slept", "felt", "lost", "met", "led",
        "fed", "read", "heard", "stood", "understood", "won", "shot", "got", "gotten", "grown",
        "drawn", "flown", "shown", "blown", "put", "set", "cut", "hit", "hurt", "let", "shut");

    /// <summary>
    /// Every entry ends in "ing" and passes IsPresentParticiple's length and vowel test ("during"
    /// leaves "dur"), so each has to be excluded by name.
    /// </summary>
    private static readonly HashSet<string> NonParticipleIngWords = Set(
        "morning", "evening", "during", "nothing", "something", "anything", "everything", "ceiling",
        "pudding", "wedding", "sibling", "duckling", "herring", "sterling", "viking");

    public bool IsPastParticiple(string surface)
    {
        ArgumentNullException.ThrowIfNull(surface);
        var w = surface.Trim().ToLowerInvariant();
        if (IrregularPastParticiples.Contains(w)) return true;
        // The word needs more than three letters and a vowel (y counts) before "ed". "walked"
        // passes; "shed" fails because "sh" has no vowel; "bed" fails on length. Adjectives such
        // as "sacred" and "hundred" also pass this rule.
        return w.Length > 3 && w.EndsWith("ed", StringComparison.Ordinal) && HasVowel(w[..^2]);
    }

    public bool IsPresentParticiple(string surface)
    {
        ArgumentNullException.ThrowIfNull(surface);
        var w = surface.Trim().ToLowerInvariant();
        // The exclusion list is checked before the suffix rule, so a listed word is never treated
        // as a participle.
        if (NonParticipleIngWords.Contains(w)) return false;
        // The word needs at least five letters and a vowel (y counts) before "ing". "walking" and
        // "flying" pass; "king" fails on length; "bring" and "string" fail because "br" and "str"
        // have no vowel.
        return w.Length >= 5 && w.EndsWith("ing", StringComparison.Ordinal) && HasVowel(w[..^3]);
    }

    private static bool HasVowel(string s)
    {
        // Matches lower-case letters only, so callers lower-case first. Counting 'y' lets stems
        // such as "fly" and "try" qualify.
        foreach (var c in s) if (c is 'a' or 'e' or 'i' or 'o' or 'u' or 'y') return true;
        return false;
    }

    /// <summary>Irregular simple past of a base verb, or null when the verb is regular.</summary>
    private static string? EnglishIrregularPast(string verb) => verb switch
    {
        "be" => "was", "have" => "had", "do" => "did", "go" => "went", "say" => "said",
        "make" => "made", "take" => "took", "come" => "came", "see" => "saw", "know" => "knew",
        "get" => "got", "give" => "gave", "find" => "found", "think" => "thought", "tell" => "told",
        "become" => "became", "leave" => "left", "feel" => "felt", "bring" => "brought",
        "begin" => "began", "keep" => "kept", "hold" => "held", "write" => "wrote", "stand" => "stood",
        "hear" => "heard", "let" => "let", "mean" => "meant", "set" => "set", "meet" => "met",
        "run" => "ran", "pay" => "paid", "sit" => "sat", "speak" => "spoke", "lie" => "lay",
        "lead" => "led", "read" => "read", "grow" => "grew", "lose" => "lost", "fall" => "fell",
        "send" => "sent", "build" => "built", "understand" => "understood", "draw" => "drew",
        "break" => "broke", "spend" => "spent", "cut" => "cut", "rise" => "rose", "drive" => "drove",
        "buy" => "bought", "wear" => "wore", "choose" => "chose", "seek" => "sought", "throw" => "threw",
        "catch" => "caught", "deal" => "dealt", "win" => "won", "forget" => "forgot", "sell" => "sold",
        "fight" => "fought", "teach" => "taught", "eat" => "ate", "sing" => "sang", "swim" => "swam",
        "drink" => "drank", "fly" => "flew", "ride" => "rode", "shake" => "shook", "steal" => "stole",
        "bear" => "bore", "beat" => "beat", "bite" => "bit", "blow" => "blew", "feed" => "fed",
        "freeze" => "froze", "hide" => "hid", "hit" => "hit", "hurt" => "hurt", "lay" => "laid",
        "lend" => "lent", "light" => "lit", "put" => "put", "shoot" => "shot", "shut" => "shut",
        "sleep" => "slept", "slide" => "slid", "strike" => "struck", "swear" => "swore", "wake" => "woke",
        "found" => "founded",
        _ => null,
    };

    /// <summary>Simple past of a base verb: the irregular form, else the regular -ed spelling.</summary>
    public string PastTense(string verb)
    {
        // The result is always lower case, whatever the input's casing: "Walk" → "walked".
        var lower = verb.ToLowerInvariant();
        // The irregular table comes first and maps "found" to "founded", so "found" is treated as
        // its own base verb, not as a form of "find".
        if (EnglishIrregularPast(lower) is { } irregular) return irregular;
        // Only reached when the whole word is not in the table, so a listed compound such as
        // "understand" never goes through a prefix split.
        var prefixed = PrefixedIrregular(lower, EnglishIrregularPast);
        if (prefixed is not null) return prefixed;
        // Checked before the y and doubling rules: "bake" → "baked", "agree" → "agreed".
        if (lower.EndsWith('e')) return lower + "d";
        // A y after a consonant becomes "ied" ("carry" → "carried"), while "play" keeps its y →
        // "played". The length guard keeps lower[^2] in range.
        if (lower.Length > 2 && lower.EndsWith('y') && !IsVowelChar(lower[^2])) return lower[..^1] + "ied";
        // Consonant doubling applies only to three- and four-letter words: "stop" → "stopped",
        // "plan" → "planned". A final w, x or y never doubles ("fix" → "fixed"), and five-letter
        // words never double ("visit" → "visited").
        if (lower.Length >= 3 && lower.Length <= 4 && !IsVowelChar(lower[^1]) && lower[^1] is not ('w' or 'x' or 'y')
            && IsVowelChar(lower[^2]) && !IsVowelChar(lower[^3]))
            return lower + lower[^1] + "ed";
        return lower + "ed";
    }

    /// <summary>
    /// Third-person singular present of a base verb ("is", "has", "digs", "catches", "flies"); a
    /// stored surface that is already inflected ("was", "dug", "eats", "living") is returned as it
    /// is, and only the first word of a phrasal verb is inflected.
    /// </summary>
    public string PresentTenseThirdPerson(string verb)
    {
        var space = verb.IndexOf(' ');
        // A space at index 0 is not treated as a phrasal split. Only the first word is inflected;
        // the rest, with its space, is appended unchanged: "give up" → "gives up".
        if (space > 0) return PresentTenseThirdPerson(verb[..space]) + verb[space..];
        var lower = verb.ToLowerInvariant();
        if (lower == "be") return "is";
        if (lower == "have") return "has";
        // Returns the input unchanged and in its own casing, whereas the inflected paths below
        // return lower case. The -eed exception means the ending of "need" or "feed" does not by
        // itself block inflection. The -ss exception lets "pass" reach the -es rule.
        if (lower.Length == 0 || IrregularInverse(lower) is not null || IsPresentParticiple(lower)
            || lower.EndsWith("ed", StringComparison.Ordinal) && !lower.EndsWith("eed", StringComparison.Ordinal)
            || lower.EndsWith('s') && !lower.EndsWith("ss", StringComparison.Ordinal))
            return verb;
        // After the early return, an s ending here can only be "ss": "pass" → "passes", "catch" →
        // "catches".
        if (lower.EndsWith('s') || lower.EndsWith('x') || lower.EndsWith('z') || lower.EndsWith('o')
            || lower.EndsWith("sh", StringComparison.Ordinal) || lower.EndsWith("ch", StringComparison.Ordinal))
            return lower + "es";
        // "fly" → "flies"; a vowel before the y falls through to plain -s.
        if (lower.Length > 2 && lower.EndsWith('y') && !IsVowelChar(lower[^2])) return lower[..^1] + "ies";
        return lower + "s";
    }

    /// <summary>
    /// True when <paramref name="subject"/> takes a plural verb: its head is a plural pronoun or a
    /// plural noun — a lexicon plural, or a lower-case head whose singular differs ("otters"); a
    /// capitalised name ("Mars") is not read as plural from its ending.
    /// </summary>
    public bool TakesPluralAgreement(string subject)
    {
        var head = HeadWordOf(subject);
        var lower = head.ToLowerInvariant();
        // The singularising test applies only when the head has no upper-case letter, so "Mars" is
        // not made plural by its final s, while "otters" is. The pronoun test uses the head as
        // written.
        return IsThirdPersonPluralPron(head) || IsPluralNoun(lower)
            || head == lower && !string.Equals(SingularizeNoun(lower), lower, StringComparison.Ordinal);
    }

    /// <summary>Present or past "be" agreeing in number: is/are, was/were.</summary>
    public string CopulaFor(bool past, bool plural = false) =>
        plural ? (past ? "were" : "are") : past ? PastTense("be") : PresentTenseThirdPerson("be");

    /// <summary>
    /// Order matters only when two splits both hit the table; in that case the earlier prefix wins,
    /// which is why "under" comes before "un".
    /// </summary>
    private static readonly string[] IrregularPrefixes = { "under", "over", "with", "fore", "mis", "out", "re", "un" };

    /// <summary>
    /// Applies <paramref name="table"/> to the word after a verb prefix ("under"+"stood",
    /// "re"+"wrote") and puts the prefix back; null when no prefix split gives a table hit.
    /// </summary>
    private static string? PrefixedIrregular(string surface, Func<string, string?> table)
    {
        foreach (var prefix in IrregularPrefixes)
        {
            // The part after the prefix must be at least two letters. Prefixes are tried in array
            // order and the first split whose remainder is in the table wins; a miss moves on to
            // the next prefix. For example, "undertake" becomes "under" + "took" → "undertook",
            // and "mislead" becomes "misled".
            if (surface.Length <= prefix.Length + 1 || !surface.StartsWith(prefix, StringComparison.Ordinal)) continue;
            if (table(surface[prefix.Length..]) is { } hit) return prefix + hit;
        }
        return null;
    }

    // ── Text helpers ──────────────────────────────────────────────────

    private static int CountWords(string s) => s.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length;

    /// <summary>True when the text in <paramref name="buf"/> ends with a listed abbreviation ("Dr", "etc").</summary>
    private static bool EndsWithAbbreviation(StringBuilder buf)
    {
        // Trailing whitespace is skipped first, so "etc " still yields its last word.
        int end = buf.Length;
        while (end > 0 && char.IsWhiteSpace(buf[end - 1])) end--;
        int start = end;
        while (start > 0 && !char.IsWhiteSpace(buf[start - 1])) start--;
        // Reached when the buffer is empty or contains only whitespace.
        if (end == start) return false;
        // Only opening brackets, quotes and apostrophes are stripped from the front; anything at
        // the token's end, such as a full stop, stays. Stripping can leave nothing, hence the
        // length check below.
        var token = buf.ToString(start, end - start).TrimStart('(', '"', '“', '\'');
        return token.Length > 0 && IsAbbreviationWord(token);
    }

    private static readonly HashSet<string> TopicPrepositions = Set("about", "on", "regarding", "concerning", "of");
    private static readonly HashSet<string> TemporalPrepositions = Set("in", "during", "since", "until", "till", "before", "after", "at");

    private static bool IsTopicPreposition(string word) => TopicPrepositions.Contains(word);
    private static bool IsTemporalPreposition(string word) => TemporalPrepositions.Contains(word);

    /// <summary>
    /// Starts null and belongs to each instance, unlike the static tables.
    /// </summary>
    private System.Collections.Generic.HashSet<string>? _monthLowerCache;

    // ── Closed classes and cue sets ───────────────────────────────────

    private static readonly string[] Abbreviations =
    {
        "mr", "mrs", "ms", "dr", "prof", "st", "jr", "sr", "vs", "etc", "e.g", "i.e", "inc", "ltd", "co",
        "corp", "no", "fig", "approx", "dept", "est", "gen", "gov", "lt", "col", "capt", "sgt", "mt",
        "jan", "feb", "mar", "apr", "jun", "jul", "aug", "sep", "sept", "oct", "nov", "dec", "u.s", "u.k",
    };

    private static readonly HashSet<string> AbilityModals = Set("can", "could", "able");
    /// <summary>
    /// These are ordinal sets of whole strings. Multi-word entries such as "do it" or "go ahead"
    /// match only when the whole reply is looked up, never a single token. Some words appear in
    /// several sets ("right", "confirm", "cancel"), so membership in one does not exclude another.
    /// </summary>
    private static readonly HashSet<string> Affirmations = Set("yes", "y", "yeah", "yep", "yup", "sure", "ok", "okay", "correct", "right", "confirm", "do it", "go ahead", "please do", "yes please", "absolutely", "of course");
    private static readonly HashSet<string> Negations = Set("no", "n", "nope", "nah", "cancel", "stop", "don't", "do not", "never mind", "nevermind", "no thanks", "abort", "not now");
    private static readonly HashSet<string> AssertiveReportingVerbs = Set("say", "state", "claim", "assert", "report", "declare", "announce", "confirm", "argue", "maintain", "insist", "write", "note");
    private static readonly HashSet<string> HearsayReportingVerbs = Set("rumor", "rumour", "allege", "reportedly", "supposedly", "hear", "heard", "gossip", "whisper");
    private static readonly HashSet<string> BeginningVerbs = Set("begin", "begins", "began", "begun", "start", "starts", "started", "commence", "commenced", "launch", "launched", "open", "opened");
    private static readonly HashSet<string> BirthCues = Set("born", "birth", "birthplace", "birthday");
    private static readonly HashSet<string> DeathCues = Set("died", "die", "death", "dead", "deceased", "killed", "buried");
    /// <summary>
    /// Built from BirthCues and DeathCues during static initialization, which runs in textual order
    /// within this file. If this line is moved above either of them, it reads a null set and the
    /// type fails to initialize.
    /// </summary>
    private static readonly HashSet<string> BirthDeathCues = new(BirthCues.Concat(DeathCues), StringComparer.Ordinal);
    private static readonly HashSet<string> ChangingVerbs = Set("change", "changes", "changed", "alter", "altered", "modify", "modified", "update", "updated", "edit", "edited", "revise", "revised", "convert", "converted");
    private static readonly HashSet<string> CharacterWords = Set("character", "characters", "letter", "letters", "char", "chars");
    private static readonly char[] ClausePunctuation = { ',', ';', ':', '!', '?', '.' };
    private static readonly HashSet<string> ClauseTakingVerbs = Set("think", "believe", "know", "say", "said", "claim", "hope", "feel", "suppose", "guess", "doubt", "wonder", "suspect", "remember", "realize", "realise", "notice", "mean", "thinks", "believes", "knows", "says", "hopes");
    private static readonly HashSet<string> CorrectnessWords = Set("right", "correct", "true", "accurate", "valid", "exact");
    private static readonly HashSet<string> WrongnessWords = Set("wrong", "incorrect", "false", "inaccurate", "invalid", "mistaken", "untrue");
    private static readonly HashSet<string> DefiniteDeterminers = Set("the", "this", "that", "these", "those");
    private static readonly HashSet<string> DeonticSubjects = Set("you", "we", "i", "one", "people", "everyone", "everybody", "nobody", "they");
    private static readonly HashSet<string> EpistemicHedges = Set("maybe", "perhaps", "possibly", "probably", "apparently", "presumably", "arguably", "likely", "seemingly", "supposedly");
    private static readonly HashSet<string> EvaluativeDeonticPredicates = Set("good", "bad", "wrong", "right", "ok", "okay", "fine", "acceptable", "appropriate", "ethical", "moral", "legal", "illegal", "wise", "smart");
    private static readonly HashSet<string> ExclusiveAdverbs = Set("only", "just", "solely", "exclusively", "merely", "alone");
    private static readonly HashSet<string> ExtractionStopwords = Set("a", "an", "the", "this", "that", "these", "those", "it", "its", "of", "and", "or", "but", "is", "are", "was", "were", "be", "been", "to", "in", "on", "at", "by", "for", "with", "from", "as");
    private static readonly HashSet<string> FirstPersonSubjectPronouns = Set("i", "we");
    private static readonly HashSet<string> FirstPersonPronouns = Set("i", "me", "my", "mine", "myself", "we", "us", "our", "ours", "ourselves");
    private static readonly HashSet<string> FirstPersonPossessives = Set("my", "our", "mine", "ours");
    private static readonly HashSet<string> FirstPositionWords = Set("first", "1st", "initial", "opening", "earliest", "beginning", "start");
    private static readonly HashSet<string> LastPositionWords = Set("last", "final", "closing", "latest", "ending", "end");
    private static readonly HashSet<string> HidingVerbs = Set("hide", "hidden", "conceal", "mask", "cover", "obscure", "suppress");
    private static readonly HashSet<string> InformationCarryingVerbs = Set("know", "knows", "like", "likes", "love", "loves", "hate", "hates", "prefer", "prefers", "live", "lives", "work", "works", "study", "studies", "own", "owns", "need", "needs", "want", "wants", "am", "is", "was");
    private static readonly HashSet<string> InvariantSingularsEndingInS = Set("news", "physics", "mathematics", "economics", "ethics", "politics", "series", "species", "means", "bus", "gas", "lens", "virus", "status", "bonus", "census", "campus", "chaos", "corpus", "genus", "atlas", "iris", "analysis", "basis", "crisis", "thesis", "this", "is", "was", "has", "its", "his", "us", "yes", "plus", "always", "perhaps", "thus");
    private static readonly HashSet<string> KeepAsAdjectiveSet = Set("red", "bed", "sacred", "naked", "wicked", "rugged", "beloved", "learned", "aged", "blessed", "crooked", "jagged", "ragged", "wretched", "hundred", "kindred", "shed");
    private static readonly HashSet<string> KeepsItsF = Set("roof", "chief", "belief", "chef", "proof", "reef", "brief", "safe", "cafe", "giraffe", "grief", "serif", "motif", "dwarf", "handkerchief");
    private static readonly HashSet<string> LexicalizedGerundNouns = Set("building", "painting", "meeting", "feeling", "beginning", "ending", "setting", "being", "wedding", "morning", "evening", "clothing", "housing", "training", "funding", "writing", "reading", "drawing", "spelling", "warning", "learning", "understanding", "thing", "king", "ring", "spring", "string", "wing", "ceiling");
    private static readonly HashSet<string> LikelihoodWords = Set("likely", "unlikely", "probable", "improbable", "possible", "impossible", "certain", "uncertain");
    /// <summary>
    /// The clitic entries begin with an apostrophe, so they match only tokens that carry the
    /// apostrophe at their start.
    /// </summary>
    private static readonly HashSet<string> LinkingCopulaForms = Set("is", "are", "am", "was", "were", "be", "been", "being", "'s", "'re", "'m");
    private static readonly HashSet<string> ListWords = Set("list", "lists", "enumerate", "name", "names", "itemize");
    private static readonly HashSet<string> MeaningVerbs = Set("mean", "means", "meant", "signify", "signifies", "denote", "denotes", "stand");
    private static readonly HashSet<string> ModalAuxes = Set("can", "could", "may", "might", "must", "shall", "should", "will", "would", "ought");
    private static readonly HashSet<string> NecessityMarkers = Set("must", "necessarily", "certainly", "surely", "definitely", "always");
    private static readonly HashSet<string> PossibilityMarkers = Set("may", "might", "could", "possibly", "perhaps", "maybe", "can");
    private static readonly HashSet<string> ObligationMarkers = Set("must", "should", "ought", "required", "obliged", "obligated", "need", "have to", "has to");
    private static readonly HashSet<string> PermissionMarkers = Set("may", "can", "allowed", "permitted", "entitled");
    private static readonly HashSet<string> ProhibitionMarkers = Set("mustn't", "cannot", "can't", "forbidden", "prohibited", "banned", "shouldn't", "not allowed");
    private static readonly HashSet<string> NameParticles = Set("de", "da", "di", "del", "della", "der", "den", "van", "von", "la", "le", "du", "dos", "das", "bin", "ibn", "al", "el", "ter", "ten", "y");
    private static readonly HashSet<string> NamingVerbs = Set("name", "named", "call", "called", "title", "titled", "dub", "dubbed", "christen", "christened", "nickname", "nicknamed");
    private static readonly HashSet<string> NormativeSectionNouns = Set("rule", "rules", "law", "laws", "policy", "policies", "regulation", "regulations", "guideline", "guidelines", "requirement", "requirements", "code", "standard", "standards");
    private static readonly HashSet<string> NounsEndingInIe = Set("movie", "cookie", "pie", "tie", "lie", "die", "zombie", "rookie", "hippie", "selfie", "genie", "prairie", "calorie", "brownie", "goalie", "auntie", "eerie", "magpie", "pixie");
    private static readonly HashSet<string> OriginVerbs = Set("come", "comes", "came", "originate", "originates", "originated", "derive", "derives", "derived", "stem", "stems", "stemmed", "descend", "descended", "hail", "hails");
    private static readonly HashSet<string> PossessionVerbs = Set("have", "has", "had", "own", "owns", "owned", "possess", "possesses", "possessed", "hold", "holds", "held", "keep", "keeps", "kept");
    private static readonly HashSet<string> ProprietorshipVerbs = Set("own", "owns", "owned", "run", "runs", "ran", "manage", "manages", "managed", "operate", "operates", "operated", "found", "founded");
    /// <summary>
    /// Holds the same words as QuestionAuxiliaries but is a separate set, so editing one leaves the
    /// other unchanged.
    /// </summary>
    private static readonly HashSet<string> PrimaryAuxiliaries = Set("is", "are", "am", "was", "were", "do", "does", "did", "has", "have", "had", "can", "could", "will", "would", "should", "shall", "may", "might", "must");
    private static readonly HashSet<string> QuestionAuxiliaries = Set("is", "are", "am", "was", "were", "do", "does", "did", "has", "have", "had", "can", "could", "will", "would", "should", "shall", "may", "might", "must");
    private static readonly char[] QuoteChars = { '"', '“', '”' };
    private static readonly HashSet<string> RequestingVerbs = Set("ask", "asks", "asked", "request", "requests", "requested", "demand", "demands", "demanded", "beg", "begged", "order", "ordered");
    private static readonly HashSet<string> RestoringAdverbs = Set("back", "again", "anew");
    private static readonly HashSet<string> ScreenWords = Set("screen", "display", "monitor", "window", "page", "view");
    private static readonly HashSet<string> SearchingVerbs = Set("search", "find", "look", "seek", "hunt", "locate", "browse", "lookup");
    private static readonly HashSet<string> SecondaryDeterminers = Set("many", "few", "several", "some", "all", "both", "each", "every", "other", "another", "more", "most", "less", "least", "much", "enough", "various", "numerous");
    private static readonly HashSet<string> SimpleCoordinators = Set("and", "or", "but", "nor");
    private static readonly HashSet<string> TakingAwayVerbs = Set("take", "takes", "took", "remove", "removes", "removed", "subtract", "subtracts", "subtracted", "lose", "loses", "lost", "spend", "spends", "spent", "eat", "eats", "ate", "give", "gives", "gave");
    private static readonly HashSet<string> TaxonomicHedges = Set("kind", "sort", "type", "form", "variety");
    private static readonly HashSet<string> TopicAnchorStopwordExtras = Set("thing", "things", "stuff", "something", "anything", "everything", "nothing", "someone", "anyone", "everyone", "lot", "lots", "way", "ways", "kind", "sort", "type");
    private static readonly HashSet<string> UndoingVerbs = Set("undo", "revert", "restore", "rollback", "reverse", "cancel");
    private static readonly HashSet<string> ViewingVerbs = Set("show", "view", "see", "display", "open", "look", "watch", "print");
    private static readonly HashSet<string> WantingVerbs = Set("want", "wants", "wanted", "need", "needs", "needed", "wish", "wishes", "wished", "like", "would like", "hope", "hopes", "desire", "desires", "plan", "plans", "intend", "intends");

    /// <summary>
    /// Index initializers assign rather than add, so a repeated key silently keeps the last kind
    /// instead of throwing. Each word has exactly one kind: "since" and "as" are read as causal
    /// only, although "since" is also listed as a temporal preposition above.
    /// </summary>
    private static readonly Dictionary<string, SubordKind> SubordClasses = new(StringComparer.Ordinal)
    {
        ["because"] = SubordKind.Causal, ["since"] = SubordKind.Causal, ["as"] = SubordKind.Causal,
        ["when"] = SubordKind.Temporal, ["while"] = SubordKind.Temporal, ["after"] = SubordKind.Temporal,
        ["before"] = SubordKind.Temporal, ["until"] = SubordKind.Temporal, ["once"] = SubordKind.Temporal,
        ["whenever"] = SubordKind.Temporal,
        ["although"] = SubordKind.Concessive, ["though"] = SubordKind.Concessive, ["whereas"] = SubordKind.Concessive,
        ["if"] = SubordKind.Conditional, ["unless"] = SubordKind.Conditional, ["provided"] = SubordKind.Conditional,
    };

    // ── Article choice ────────────────────────────────────────────────

    private static readonly string[] SilentHOnsets = { "hour", "honest", "honor", "honour", "heir" };
    private static readonly string[] ConsonantSoundedVowelOnsets = { "uni", "use", "usu", "uti", "ure", "euro", "eu", "one", "once", "ewe", "ufo", "uk", "us" };

    // ── Prompt leads ──────────────────────────────────────────────────

    private static readonly string[] CounterfactualNegationSuffixes = { " had not happened", " hadn't happened", " did not happen", " didn't happen", " had never happened", " never happened", " had not existed", " hadn't existed", " did not exist", " didn't exist", " never existed" };
    /// <summary>
    /// Longer leads come before the shorter ones they begin with ("what if we " before "what if ",
    /// "suppose that " before "suppose "), so a first-match scan strips the whole lead. The lists
    /// below follow the same order.
    /// </summary>
    private static readonly string[] InterventionPrefixes = { "what would happen if ", "what happens if ", "what if we ", "what if i ", "what if ", "suppose that ", "suppose ", "imagine that ", "imagine ", "if we " };
    /// <summary>
    /// ", would " comes before " would " so that the comma is taken with the marker when both
    /// match.
    /// </summary>
    private static readonly string[] InterventionEffectMarkers = { ", would ", " would ", ", then ", " then " };
    private static readonly string[] CallsPrefixes = { "what calls ", "who calls ", "callers of ", "what uses ", "where is it called " };
    private static readonly string[] ImplementsPrefixes = { "what implements ", "who implements ", "implementations of ", "implementers of " };
    private static readonly string[] DefinesPrefixes = { "where is the definition of ", "definition of ", "what defines ", "who defines " };
    /// <summary>
    /// Used together with DefinedTail around a name: "where is X defined".
    /// </summary>
    private const string WhereIsDefinedLead = "where is ";
    private const string DefinedTail = " defined";
    private static readonly string[] CapabilityQueryPhrases = { "what can you do", "what are you able to do", "what are your capabilities", "what do you know how to do", "how can you help", "what can't you do", "what are you good at" };
    private static readonly string[] PlanPrefixes = { "make a plan to ", "make a plan for ", "plan how to ", "plan to ", "plan for ", "how should i ", "how do i plan " };
    private static readonly string[] DeletePrefixes = { "delete the tool ", "delete tool ", "remove the tool ", "remove tool ", "delete ", "remove " };
    private static readonly string[] DeactivatePrefixes = { "deactivate the tool ", "deactivate tool ", "disable the tool ", "disable tool ", "deactivate ", "disable " };
    private static readonly string[] ReactivatePrefixes = { "reactivate the tool ", "reactivate tool ", "enable the tool ", "enable tool ", "reactivate ", "enable " };
    private static readonly string[] ToolInvokePrefixes = { "run the tool ", "run tool ", "use the tool ", "use tool ", "invoke the tool ", "invoke tool ", "call the tool ", "call tool " };
    private static readonly string[] ToolListPhrases = { "list tools", "list your tools", "list the tools", "what tools", "which tools", "show tools", "show me your tools", "available tools" };
    private static readonly string[] RelationalAttributeLeads = { "what is the ", "what's the ", "what was the ", "what are the ", "tell me the " };
    /// <summary>
    /// ", and " is a prefix of ", and then ", and " and then " occurs inside it, so the longer
    /// separators come first. A scan that stops at its first match would otherwise split on the
    /// shorter one and leave "then" in the clause.
    /// </summary>
    private static readonly string[] CompoundClauseSeparators = { ", and then ", ", then ", " and then ", ", and ", "; " };
    private static readonly string[] WriteLeads = { "write me a ", "write me an ", "write me ", "write a ", "write an ", "write ", "compose a ", "compose an ", "compose ", "draft a ", "draft an ", "draft ", "create a ", "create an ", "make a ", "make an ", "generate a ", "generate an " };
    private static readonly string[] UnambiguousWriteLeads = { "write ", "compose ", "draft " };
    private static readonly string[] WriteTurnContinuationPrefixes = { "now ", "then ", "also ", "and ", "ok ", "okay ", "please ", "can you ", "could you ", "would you " };
    /// <summary>
    /// Each entry starts with a space, so only a separate trailing word matches.
    /// </summary>
    private static readonly string[] TrailingPoliteness = { " for me", " please", " thanks", " thank you" };
    private static readonly string[] SenseCorrectionLeads = { "no, i meant ", "no i meant ", "i meant ", "i mean ", "not that ", "i was asking about ", "i'm asking about " };
    private static readonly string[] SenseCorrectionBareNegs = { "no", "not that", "wrong one", "not that one", "that's not it", "wrong" };
    private static readonly string[] SenseCorrectionDets = { "the ", "a ", "an " };

    // ── Containments (Whole, Part, how many Parts in one Whole) ────────

    private static readonly (string Whole, string Part, double N)[] MeasureContainments =
    {
        ("mile", "yard", 1760), ("mile", "foot", 5280), ("yard", "foot", 3), ("foot", "inch", 12),
        ("kilometer", "meter", 1000), ("meter", "centimeter", 100), ("centimeter", "millimeter", 10),
        ("meter", "millimeter", 1000), ("liter", "milliliter", 1000), ("kilogram", "gram", 1000),
        ("pound", "ounce", 16), ("ton", "pound", 2000), ("dollar", "cent", 100), ("gallon", "quart", 4),
        ("quart", "pint", 2), ("pint", "cup", 2),
    };

    /// <summary>
    /// These are whole-number approximations. 52 weeks × 7 gives 364 days, while the year→day pair
    /// gives 365, so a year-to-day figure depends on which pair is used.
    /// </summary>
    private static readonly (string Whole, string Part, double N)[] TemporalContainments =
    {
        ("millennium", "century", 10), ("century", "decade", 10), ("decade", "year", 10),
        ("year", "month", 12), ("year", "week", 52), ("year", "day", 365), ("week", "day", 7),
        ("fortnight", "week", 2), ("fortnight", "day", 14), ("day", "hour", 24), ("hour", "minute", 60),
        ("minute", "second", 60),
    };

    // ── Lexicon-derived lists ─────────────────────────────────────────

    private static readonly Lazy<IReadOnlyList<string>> CausalVerbsLazy = new(() => VerbsWith(LexFeature.CausalVerb,
        "cause", "lead", "result", "produce", "trigger", "create", "induce", "bring"));

    /// <summary>
    /// Lazy defers the lexicon scan until the first .Value read. Its default thread-safety mode
    /// runs the factory once, even with concurrent readers.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<string>> PerceptionControlVerbsLazy = new(() => VerbsWith(LexFeature.PerceptionControlVerb,
        "see", "hear", "feel", "watch", "notice", "smell", "taste"));

    /// <summary>Bundled-lexicon surfaces carrying <paramref name="feature"/>; the seeds when it has none.</summary>
    private static IReadOnlyList<string> VerbsWith(LexFeature feature, params string[] seeds)
    {
        // Sorted ordinally so the list order does not depend on the dictionary's key order.
        var found = Engine.Lexicon.Lexicon.Bundled.Records.Keys
            .Where(k => Engine.Lexicon.Lexicon.Bundled.SeedHasFeature(k, feature))
            .OrderBy(k => k, StringComparer.Ordinal)
            .ToArray();
        // The seeds are used only when the lexicon yields no entry at all; they are never merged
        // with lexicon hits.
        return found.Length > 0 ? found : seeds;
    }

    private static readonly Lazy<IReadOnlyDictionary<string, string>> KindAnchorsLazy = new(BuildKindAnchorsFromLexicon);

    private static readonly (string Text, string Kind)[] KindAnchorsLegacyFallback =
    {
        ("person", "person"), ("people", "person"), ("man", "person"), ("woman", "person"), ("child", "person"),
        ("writer", "person"), ("artist", "person"), ("scientist", "person"), ("politician", "person"),
        ("place", "place"), ("city", "place"), ("town", "place"), ("country", "place"), ("region", "place"),
        ("river", "place"), ("mountain", "place"), ("island", "place"), ("continent", "place"),
        ("thing", "thing"), ("object", "thing"), ("tool", "thing"), ("device", "thing"), ("machine", "thing"),
        ("animal", "thing"), ("plant", "thing"), ("idea", "idea"), ("concept", "idea"), ("theory", "idea"),
        ("event", "event"), ("war", "event"), ("battle", "event"), ("festival", "event"),
    };
}
